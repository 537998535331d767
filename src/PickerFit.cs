using System;

namespace ForgeUI;

// How much a grid of pictures has to shrink, and where it has to go, to fit in what is visible.
internal static class PickerFit
{
    internal const float MinScale = 0.6f;

    // low, high: where the icons stand.  visibleLow, visibleHigh: the stretch that is showing.
    internal static (float, float) Fit(float low, float high, float visibleLow, float visibleHigh)
    {
        // The floor of 0.001 keeps an empty range from dividing by zero.
        var span = Math.Max(0.001f, high - low);
        // Shrinks no further than 0.6 and never grows, so a grid too big for that still spills
        // over.
        var wanted = Math.Clamp(Math.Max(0f, visibleHigh - visibleLow) / span, MinScale, 1f);
        // Centres the scaled grid on what is showing: with low 0, high 10, visible 0 to 5, scale
        // 0.6 gives a shift of -0.5.
        var shift = (visibleLow + visibleHigh) / 2f - wanted * (low + high) / 2f;
        return (wanted, shift);
    }
}
