namespace ForgeUI;

/// <summary>The arithmetic of a bar on this HUD: how full it is, how many cells cover the fraction,
/// and whether it reads normal, caution or critical. Nothing here allocates.</summary>
public static class MeterMath
{
    /// <summary>0..1. A meter with no range (max 0 or less) reads empty rather than dividing by zero.</summary>
    public static float Fraction(float value, float max) => max > 0f ? Ease.Clamp01(value / max) : 0f;

    /// <summary>Caution at <paramref name="warnAt"/> of the range, critical at <paramref name="criticalAt"/>. When
    /// <paramref name="higherIsWorse"/> is set the thresholds are crossed going up; otherwise going down.</summary>
    public static MeterTone Tone(float fraction, float warnAt, float criticalAt, bool higherIsWorse)
    {
        // Both branches test critical first, so a critical threshold that also passes the warn
        // test still reads critical.
        if (higherIsWorse)
        {
            if (fraction >= criticalAt) return MeterTone.Critical;
            return fraction >= warnAt ? MeterTone.Warn : MeterTone.Normal;
        }
        // Going down, the comparisons are inclusive: a fraction exactly at criticalAt is already
        // critical.
        if (fraction <= criticalAt) return MeterTone.Critical;
        return fraction <= warnAt ? MeterTone.Warn : MeterTone.Normal;
    }

    /// <summary>How many of <paramref name="count"/> cells a fill of <paramref name="fraction"/> shows. The
    /// <c>- 0.0001f</c> keeps a fill sitting exactly on a cell boundary from rounding up to the next cell.</summary>
    public static int Cells(float fraction, int count)
        => count <= 0 || fraction <= 0f
            ? 0
            : Math.Clamp((int)MathF.Ceiling(fraction * count - 0.0001f), 1, count);
}
