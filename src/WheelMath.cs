using System;

namespace ForgeUI;

/// <summary>
/// The radial wheel's pointer arithmetic, host-free so a test runs what the player gets.
///
/// <para>Slot 0 is at the top and slots are counted clockwise; a slot owns the whole angle that points its way — half a slot either side of its centre — so the wheel has no gap between wedges, and for eight slots the boundary between two lies 22.5° off each centre.</para>
/// </summary>
public static class WheelMath
{
    /// <param name="x">The pointer from the wheel's centre, screen units, y up.</param>
    /// <param name="count">Slots, at least 0.</param>
    /// <param name="deadZone">Radius below which no slot is.</param>
    /// <returns>The slot whose arc owns (x, y), 0 at the top and rising clockwise, or -1 inside the dead zone or for a wheel with none.</returns>
    public static int Slot(float x, float y, int count, float deadZone)
    {
        if (count <= 0 || x * x + y * y <= deadZone * deadZone) return -1;
        // Atan2(x, y), not (y, x), measures from straight up and clockwise: (1, 0) gives 90°.
        var degrees = MathF.Atan2(x, y) * (180f / MathF.PI);
        if (degrees < 0f) degrees += 360f;
        var width = 360f / count;
        // Shifted half a wedge so each slot is centred on its direction; with 4 slots, 350° gives
        // floor(395 / 90) = 4, and % count wraps it to 0.
        return (int)MathF.Floor((degrees + width / 2f) / width) % count;
    }

    /// <summary>The unit direction of a slot's arc, for the point the pointer is drawn at.</summary>
    public static (float X, float Y) Direction(int slot, int count)
    {
        // Math.Max keeps a count of 0 from dividing by zero.
        var radians = slot * MathF.PI * 2f / Math.Max(1, count);
        return (MathF.Sin(radians), MathF.Cos(radians));
    }

    /// <summary>(x, y) held to no more than <paramref name="radius"/> from the origin, direction kept.</summary>
    public static (float X, float Y) Clamp(float x, float y, float radius)
    {
        var magnitude = MathF.Sqrt(x * x + y * y);
        // The zero test guards the division when the radius is negative.
        if (magnitude <= radius || magnitude <= 0f) return (x, y);
        return (x / magnitude * radius, y / magnitude * radius);
    }

    /// <summary>Moves a value toward a target, covering the whole gap in <paramref name="seconds"/>; instant at 0 or less.</summary>
    public static float Approach(float value, float target, float dt, float seconds)
    {
        if (seconds <= 0f) return target;
        var step = dt / seconds;
        // Clamped at the target so a large dt never overshoots it; the rate is one unit per second
        // of seconds, so a gap of 1 takes exactly that long.
        return value < target ? Math.Min(target, value + step) : Math.Max(target, value - step);
    }
}
