namespace ForgeUI;

/// <summary>
/// The arithmetic and the ways of reading that the gauges share, kept to plain values, so they run without a
/// screen and their edge cases are tested rather than seen.
/// </summary>
public static class GaugeMath
{
    /// <summary>How long an alarm driven by a one-off event lasts before the gauge settles for good.</summary>
    public const float FlashSeconds = 0.6f;

    /// <summary>How full one of <paramref name="count"/> cells is when the gauge shows <paramref name="value"/>.</summary>
    public static float Segment(float value, int index, int count)
    {
        // A count below 1 is taken as one cell, so there is no divide and no empty gauge.
        if (count < 1) count = 1;
        // With value 0.5 over 4 cells, cells 0 and 1 are full, cell 2 reads 0 and cell 3 reads 0
        // too.
        return Ease.Clamp01((Ease.Clamp01(value) * count) - index);
    }

    /// <summary>How bright a gauge is in its alarm state, as a factor of its lit colour.</summary>
    public static float CriticalAlpha(MeterPulse mode, float since, float now)
    {
        // A negative since means the gauge is not in alarm, so it is shown at full brightness.
        if (since < 0f) return 1f;
        return mode switch
        {
            MeterPulse.Pulse => 0.55f + (0.45f * Ease.Pulse(now, 2.5f)),
            MeterPulse.FlashThenSteady => since < FlashSeconds ? 0.35f + (0.65f * Ease.Blink(since, 6f)) : 1f,
            _ => 1f,
        };
    }

    /// <summary>The angle in degrees of a point on an arc's sweep, from the middle of the sweep outward.</summary>
    public static float ArcAngle(ArcSide side, float sweep, float t)
    {
        // The sweep is kept within 1 to 180 degrees; a sweep of 90 runs from -45 to 45 on the
        // right side and from 225 down to 135 on the left.
        var half = System.Math.Clamp(sweep, 1f, 180f) / 2f;
        var angle = -half + (Ease.Clamp01(t) * 2f * half);
        return side == ArcSide.Right ? angle : 180f - angle;
    }

    /// <summary>How full an arc is while its fill comes back from <paramref name="from"/> to full.</summary>
    public static float Refill(float from, float progress) => Ease.Lerp(Ease.Clamp01(from), 1f, Ease.OutCubic(progress));

    /// <summary>
    /// The damage colour an arc wears at a layer: 0 sound, 1 part of the way there, 2 near the end. Shared so
    /// a gauge that draws damage always reads the same way.
    /// </summary>
    public static int DamageBand(float damage) => damage < 0.34f ? 0 : damage < 0.67f ? 1 : 2;

    /// <summary>
    /// How far the middle of a drawn cell is pulled towards the arc's centre, for a cell at arc-position
    /// <paramref name="t"/>: <paramref name="curve"/> at the ends, none at the middle.
    /// </summary>
    public static float Droop(float t, float curve)
    {
        // u runs from -1 to 1 across the arc, so t = 0.25 gives u = -0.5 and a quarter of curve.
        var u = (2f * Ease.Clamp01(t)) - 1f;
        return curve * u * u;
    }

    /// <summary>
    /// The rectangle an arc gauge can draw into around its own centre, from its own numbers: the radius and
    /// sweep it is authored at and how tall the bar is. The readout is measured by the caller when it has
    /// one and passed as <paramref name="readoutWidth"/>; <paramref name="labelWidth"/> is 0 when there is no
    /// tab.
    /// </summary>
    public static HudBox ArcExtent(ArcSide side, float radius, float sweep, float thickness, float readoutWidth, float labelWidth)
    {
        static void Add(ref (float near, float far, float low, float high) box, float x, float y)
        {
            box.near = Math.Min(box.near, x);
            box.far = Math.Max(box.far, x);
            box.low = Math.Min(box.low, y);
            box.high = Math.Max(box.high, y);
        }
        var dir = side == ArcSide.Right ? 1f : -1f;
        var outer = radius + (thickness / 2f);
        // The inner edge reaches a further bar thickness and 5 units inside the bar, so the box
        // also covers whatever is drawn just within the arc.
        var inner = radius - thickness - 5f - (thickness / 2f);
        // The box starts inverted so the first point added sets every edge.
        var box = (float.MaxValue, float.MinValue, float.MaxValue, float.MinValue);
        // Nine samples along the sweep; a sweep that peaks between two samples can reach a little
        // past the box.
        for (var i = 0; i <= 8; i++)
        {
            var a = ArcAngle(side, sweep, i / 8f) * MathF.PI / 180f;
            Add(ref box, MathF.Cos(a) * outer, MathF.Sin(a) * outer);
            Add(ref box, MathF.Cos(a) * inner, MathF.Sin(a) * inner);
        }
        // The readout sits just past the start of the sweep and grows away from it.
        var a0 = (ArcAngle(side, sweep, 0f) - (dir * 6f)) * MathF.PI / 180f;
        var rx = MathF.Cos(a0) * (radius + 12f);
        var ry = MathF.Sin(a0) * (radius + 12f);
        Add(ref box, rx, ry - 9f);
        Add(ref box, rx + (dir * readoutWidth), ry + 9f);
        // Room for a 14-unit square just past the end of the sweep, 10 units outside the radius.
        var a1 = (ArcAngle(side, sweep, 1f) + (dir * 7f)) * MathF.PI / 180f;
        var cx = MathF.Cos(a1) * (radius + 10f);
        var cy = MathF.Sin(a1) * (radius + 10f);
        Add(ref box, cx - 7f, cy - 7f);
        Add(ref box, cx + 7f, cy + 7f);
        // The unit tab extends outward from the arc on the side it is drawn.
        if (labelWidth > 0f)
        {
            Add(ref box, dir * (radius + 16f), -7f);
            Add(ref box, dir * (radius + 16f + labelWidth), 7f);
        }
        // The tuple is laid out as near, far, low, high, and HudBox takes them as near, low, far,
        // high.
        return new HudBox(box.Item1, box.Item3, box.Item2, box.Item4);
    }

    /// <summary>A band gauge's cell count: what the data asks for, held down when a room has fewer places than that; non-positive means there are none.</summary>
    public static int ArcCells(int cells, int maxCells) => cells <= 0 ? 0 : maxCells <= 0 || cells <= maxCells ? cells : maxCells;

    /// <summary>
    /// Which look a cell strip's cell shows at <paramref name="value"/>: 0 full, 1 low, 2 empty.
    /// <paramref name="warnBelow"/> is the fraction under which a cell is low.
    /// </summary>
    public static int CellState(float value, float warnBelow)
    {
        // Empty is checked first, so a zero value reads as empty even when warnBelow is above 0.
        if (value <= 0f) return 2;
        return value < warnBelow ? 1 : 0;
    }

    /// <summary>
    /// How much of a marker's usual opacity is left at <paramref name="distance"/>: 1 when nothing fades it,
    /// where <paramref name="end"/> is not positive or no greater than <paramref name="start"/>; 0 from
    /// <paramref name="end"/> on.
    /// </summary>
    public static float DistanceFade(float distance, float start, float end)
    {
        if (end <= 0f || end <= start) return 1f;
        // With start 10 and end 30, a distance of 20 leaves 0.5, and anything under 10 leaves 1.
        return 1f - Ease.Clamp01((distance - start) / (end - start));
    }
}
