using System;
using System.Globalization;

namespace ForgeUI;

// What a slider's handle does and what it says, unity-free so it can be proved.
internal static class SliderMath
{
    // Move the handle by a step, kept between the track's ends
    internal static float Step(float position, float delta, float left, float right)
    {
        // Non-finite input resets the handle to the left end rather than spreading NaN.
        if (!float.IsFinite(position) || !float.IsFinite(delta)) return left;
        // Subtracting delta moves the handle opposite to the sign of the step. The clamp works
        // even when left is greater than right.
        return Math.Clamp(position - delta, Math.Min(left, right), Math.Max(left, right));
    }

    // Where the handle sits -> the 0-1 it answers a read with.
    internal static float ValueAt(float position, float left, float right)
    {
        var travel = right - left;
        // A zero, negative or NaN travel reads as 0, so a reversed track always answers 0.
        if (!(travel > 1e-6f) || !float.IsFinite(position)) return 0f;
        return Math.Clamp((position - left) / travel, 0f, 1f);
    }

    // A 0-1 value -> where the handle is, the two slider halves agreeing on one
    // mapping.
    internal static float PositionOf(float value, float left, float right)
        => left + (right - left) * (float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f);

    // What the caption reads: the value as a whole number out of 100, rounded
    // half to even.
    internal static string Text(float value)
    {
        var clamped = float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0f;
        // MathF.Round rounds half to even, so 0.125 reads 12. InvariantCulture keeps the digits
        // the same whatever the locale.
        return ((int)MathF.Round(clamped * 100f)).ToString(CultureInfo.InvariantCulture);
    }
}
