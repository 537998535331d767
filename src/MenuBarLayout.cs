using System;
using System.Collections.Generic;

namespace ForgeUI;

// Where the bar's top-level entries stand, given how wide each one is.
internal static class MenuBarLayout
{
    // Each entry at least spacing wide, entries that would not fit left empty.
    internal static float?[] Place(float start, float spacing, IReadOnlyList<float> widths, float limit)
    {
        var at = new float?[widths.Count];
        var x = start;
        for (var i = 0; i < widths.Count; i++)
        {
            // The first entry that will not fit ends the row, so every later one is left null even
            // when it is narrower.
            if (x + widths[i] > limit) break;
            at[i] = x;
            // A narrow entry still takes up spacing, for example widths 20 and 50 with spacing 40
            // move x by 40 and then 50.
            x += Math.Max(widths[i], spacing);
        }
        return at;
    }
}
