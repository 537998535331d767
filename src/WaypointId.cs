using System;

namespace ForgeUI;

/// <summary>A handle to one waypoint: the slot it lives in and the slot's generation when it was made. <c>default</c> is <see cref="None"/>.</summary>
public readonly struct WaypointId : IEquatable<WaypointId>
{
    internal WaypointId(int slot, int generation)
    {
        Slot = slot;
        Generation = generation;
    }

    internal int Slot { get; }
    internal int Generation { get; }

    public static WaypointId None => default;

    /// <summary>
    /// Only the generation decides None, since Add never hands out generation 0.
    /// </summary>
    public bool IsNone => Generation == 0;

    public bool Equals(WaypointId other) => Slot == other.Slot && Generation == other.Generation;

    public override bool Equals(object? obj) => obj is WaypointId other && Equals(other);

    /// <summary>
    /// Generations grow by one for each Add, so hashing mixes the slot in to keep handles that
    /// share a generation apart.
    /// </summary>
    public override int GetHashCode() => Slot * 397 ^ Generation;
}
