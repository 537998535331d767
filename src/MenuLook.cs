using System.Globalization;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The palette and the small vocabulary a menu is built from. Kept flat so a menu
/// and its widgets cannot disagree about what grey a rule is.
/// </summary>
internal static class MenuLook
{
    // Surfaces, darkest first.
    internal static readonly Color Ink = new(0.047f, 0.063f, 0.075f, 1f);    // --bg   #0C1013
    internal static readonly Color Panel = new(0.067f, 0.086f, 0.102f, 1f);  // --bg-1 #11161A
    internal static readonly Color Raised = new(0.118f, 0.145f, 0.165f, 1f); // --bg-2 #1E252A
    internal static readonly Color Bay = new(0.090f, 0.110f, 0.125f, 1f);    // --bg-3 #171C20

    // Rules are drawn in one near-white and graded by opacity rather than by picking
    // greys: mid on a plate, faint on the well, dim on an underline.
    internal static readonly Color Line = new(0.92f, 0.94f, 0.96f, 1f);            // --fg
    /// <summary>
    /// Same RGB as Line; only alpha differs, so Faded on Line reaches the same shades.
    /// </summary>
    internal static readonly Color LineMid = new(0.92f, 0.94f, 0.96f, 0.50f);      // --line-strong
    internal static readonly Color LineDim = new(0.92f, 0.94f, 0.96f, 0.22f);      // --line
    internal static readonly Color LineFaint = new(0.92f, 0.94f, 0.96f, 0.12f);    // --line-soft

    // Type in three register colours.
    internal static readonly Color Text = new(0.84f, 0.87f, 0.89f, 1f);          // --fg-1
    internal static readonly Color Body = new(0.73f, 0.76f, 0.78f, 1f);          // --fg-2
    internal static readonly Color Dim = new(0.561f, 0.608f, 0.631f, 1f);        // --fg-3
    // One accent.
    internal static readonly Color Amber = new(0.949f, 0.639f, 0.227f, 1f);      // --amber

    // Two-digit numerals for one to twelve; anything else prints as a plain number.
    private static readonly string[] Numbers = BuildNumbers();

    /// <summary>
    /// Indices one to twelve map onto the table, so Number(3) is "03"; zero, negatives and thirteen
    /// upwards fall through to plain invariant digits, as in "13" or "-1".
    /// </summary>
    internal static string Number(int n) =>
        n >= 1 && n <= Numbers.Length ? Numbers[n - 1] : n.ToString(CultureInfo.InvariantCulture);

    private static string[] BuildNumbers()
    {
        var numbers = new string[12];
        for (var i = 0; i < numbers.Length; i++) numbers[i] = (i + 1).ToString("00", CultureInfo.InvariantCulture);
        return numbers;
    }

    /// <summary>A colour as the six hex digits rich text takes.</summary>
    internal static string Hex(Color c)
    {
        // Each channel is clamped before scaling, so an out-of-range float still gives one byte:
        // 1.2 becomes 255, and 0.5 rounds 127.5 to 128 under banker's rounding.
        static int Channel(float v) => (int)System.Math.Round(System.Math.Clamp(v, 0f, 1f) * 255f);
        // Packed as RRGGBB with alpha dropped, so Amber prints as F2A33A; X6 keeps leading zeros,
        // so black is 000000.
        return ((Channel(c.r) << 16) | (Channel(c.g) << 8) | Channel(c.b)).ToString("X6", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Multiplies rather than replaces alpha, so fading LineMid by 0.5 gives 0.25, not 0.5.
    /// </summary>
    internal static Color Faded(Color c, float alpha) => new(c.r, c.g, c.b, c.a * alpha);
}
