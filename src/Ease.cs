using System;

namespace ForgeUI;

// Shape functions over a normalised 0..1 progress, so every animation can name the type of travel it
// wants instead of inlining constants at each site.
public static class Ease
{
    public static float Clamp01(float t)
    {
        // NaN reads as no progress.
        if (float.IsNaN(t)) return 0f;
        if (t < 0f) return 0f;
        if (t > 1f) return 1f;
        return t;
    }

    public static float Lerp(float from, float to, float t)
    {
        return from + (to - from) * Clamp01(t);
    }

    public static float OutCubic(float t)
    {
        t = Clamp01(t);
        var rev = 1f - t;
        return 1f - rev * rev * rev;
    }

    public static float InCubic(float t)
    {
        t = Clamp01(t);
        return t * t * t;
    }

    public static float InOutCubic(float t)
    {
        t = Clamp01(t);
        // The halves meet at 0.5 with value 0.5.
        return t < 0.5f ? 4f * t * t * t : 1f - MathF.Pow(-2f * t + 2f, 3f) / 2f;
    }

    // Overshoots 1 by design and never goes below 0, so a scale or a position may ride the spring.
    public static float OutBack(float t)
    {
        t = Clamp01(t) - 1f;
        // Gives 0 at t 0 and exactly 1 at t 1, rising above 1 in between.
        return 1f + t * t * (2.70158f * t + 1.70158f);
    }

    // The first half of each cycle is on and the rest is off, so it rests fully on or off, unlike a sine.
    public static float Blink(float seconds, float hertz)
    {
        return seconds * hertz % 1f < 0.5f ? 1f : 0f;
    }

    // Rises from 0 to 1 and back once per cycle, smooth at both ends.
    public static float Pulse(float seconds, float hertz)
    {
        // Starts at 0 when seconds is 0.
        return 0.5f - 0.5f * MathF.Cos(seconds * hertz * 2f * MathF.PI);
    }

    // One frame's step towards a value that is always current. At a fixed rate this approaches the value
    // exponentially, so it reverses the instant the value does and takes the same time either way, where
    // moving a constant fraction of the way closes the gap in a shrinking number of frames.
    public static float Damp(float current, float target, float rate, float dt)
    {
        // A negative rate or dt counts as zero, so the value holds. Example: rate 18 at 60 fps
        // closes about 26% of the gap per frame.
        return current + (target - current) * (1f - MathF.Exp(-Math.Max(0f, rate) * Math.Max(0f, dt)));
    }
}
