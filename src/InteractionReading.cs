namespace ForgeUI;

/// <summary>
/// The interaction and scan readings' plain arithmetic: the game's values in, the plug-in's out,
/// host-free so a test can run it.
/// </summary>
internal static class InteractionReading
{
    /// <summary>A bar's share, 0 to 1, of its full width, or -1 when the bar does not show.</summary>
    public static float Fill(bool shown, float width, float full) => shown ? MeterMath.Fraction(width, full) : -1f;

    /// <summary>The game's prompt style, which <see cref="InteractionStyle"/> follows by number.</summary>
    public static InteractionStyle Style(int style) => (InteractionStyle)style;

    /// <summary>The game's scan requirement, which <see cref="ScanRequirement"/> follows by number.</summary>
    public static ScanRequirement Requirement(int requirement) => (ScanRequirement)requirement;
}
