using System;

namespace ForgeUI;

/// <summary>
/// A fixed pool of waypoint markers and the handles that name them, host-free so a test
/// can run it.
/// </summary>
/// <remarks>
/// <para>
/// A <see cref="WaypointId"/> is the slot it lives in plus the slot's generation at the
/// time it was made. Slots are reused, so without a generation a handle returned for a
/// waypoint that has since been evicted or cleared would quietly start naming another
/// marker. The generation makes every stale handle inert.
/// </para>
/// <para>
/// <see cref="WaypointId.None"/> is the value <c>default</c> gives, and no live slot ever
/// has generation 0, so a forgotten local can never alias a live waypoint.
/// </para>
/// </remarks>
internal sealed class WaypointBook
{
    private readonly int[] _generation;
    private readonly long[] _order;
    /// <summary>
    /// Remove and Clear only clear this flag; the generation is left as it was, which still leaves
    /// every old handle refused.
    /// </summary>
    private readonly bool[] _used;
    private long _next;
    private int _generations;

    /// <param name="capacity">Markers, at least one.</param>
    public WaypointBook(int capacity)
    {
        capacity = Math.Max(1, capacity);
        _generation = new int[capacity];
        _order = new long[capacity];
        _used = new bool[capacity];
    }

    public int Capacity => _used.Length;
    public int Count { get; private set; }

    /// <summary>Claims a free slot for a new waypoint, evicting the oldest when every one is taken.</summary>
    /// <param name="dropped">The evicted waypoint, or <see cref="WaypointId.None"/>.</param>
    public WaypointId Add(out WaypointId dropped)
    {
        dropped = WaypointId.None;
        var slot = -1;
        for (var i = 0; i < _used.Length && slot < 0; i++)
            if (!_used[i]) slot = i;

        if (slot < 0)
        {
            slot = 0;
            // The oldest is the lowest order stamp; _next only rises, so the stamps never tie.
            for (var i = 1; i < _used.Length; i++)
                if (_order[i] < _order[slot]) slot = i;
            dropped = new WaypointId(slot, _generation[slot]);
            // Decremented here and raised again below, so a full book stays at Capacity.
            Count--;
        }

        // A wrap would make None match a live slot, so restart at 1 rather than 0.
        _generations = _generations == int.MaxValue ? 1 : _generations + 1;
        _generation[slot] = _generations;
        _order[slot] = ++_next;
        _used[slot] = true;
        Count++;
        return new WaypointId(slot, _generations);
    }

    /// <summary>The slot id names, or -1 when it names nothing.</summary>
    public int SlotOf(WaypointId id)
    {
        // The unsigned cast rejects negative slots in the same test as slots past the end.
        if (id.IsNone || (uint)id.Slot >= (uint)_used.Length) return -1;
        if (!_used[id.Slot] || _generation[id.Slot] != id.Generation) return -1;
        return id.Slot;
    }

    public bool Contains(WaypointId id) => SlotOf(id) >= 0;
    public bool Used(int slot) => (uint)slot < (uint)_used.Length && _used[slot];

    /// <summary>Frees the slot id names; false when it names nothing.</summary>
    public bool Remove(WaypointId id)
    {
        var slot = SlotOf(id);
        if (slot < 0) return false;
        _used[slot] = false;
        Count--;
        return true;
    }

    public void Clear()
    {
        Array.Clear(_used);
        Count = 0;
    }
}
