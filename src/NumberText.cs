using System;
using System.Globalization;

namespace ForgeUI;

public static class NumberText
{
    // Strings built on first use and kept, so a number shown every frame is not rebuilt each time.
    const int WholeLimit = 1000;
    static readonly string[] Whole = new string[WholeLimit];
    static readonly string[] Tenths = new string[100];
    static readonly string[] Percents = new string[101];
    static readonly string[] MeterTexts = new string[WholeLimit];

    public static string Tabular(string digits)
    {
        // TextMeshPro's mspace gives every digit the same advance, so changing numbers do not
        // jitter.
        return "<mspace=0.6em>" + digits + "</mspace>";
    }

    static string Make(int n)
    {
        return n.ToString(CultureInfo.InvariantCulture);
    }

    public static string Count(int n)
    {
        // Values outside 0..999 are built fresh on every call.
        if (n < 0 || n >= WholeLimit) return Make(n);
        return Whole[n] ??= Make(n);
    }

    // A countdown's reading: tenths below ten seconds, whole seconds from there. Both round up, so the
    // reading never shows less time than is left.
    public static string Left(float seconds)
    {
        if (seconds <= 0f) return Count(0);

        // Example: 2.34s gives 24, shown "2.4". 9.95s gives 100, so whole seconds are shown
        // instead: "10".
        var left = (int)Math.Ceiling(seconds * 10f - 0.0001f);
        if (left >= 100) return Count((int)Math.Ceiling(seconds - 0.0001f));

        return Tenths[left] ??= Make(left / 10) + "." + Make(left % 10);
    }

    public static string Damage(float amount)
    {
        var tenths = (int)Math.Round(Math.Max(0f, amount) * 10f);
        if (tenths >= 100) return Count((int)Math.Round(amount));

        return Tenths[tenths] ??= Make(tenths / 10) + "." + Make(tenths % 10);
    }

    public static string Percent(int n)
    {
        // Clamped so every value has a cache slot.
        n = Math.Clamp(n, 0, 100);
        return Percents[n] ??= Make(n) + "%";
    }

    public static string Meters(int n)
    {
        // Negative distances read as 0 m.
        if (n < 0) n = 0;
        if (n >= WholeLimit) return Make(n) + " m";
        return MeterTexts[n] ??= Make(n) + " m";
    }
}
