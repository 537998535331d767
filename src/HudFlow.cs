#nullable enable


namespace ForgeUI;

/// <summary>A widget's flow position, read from its region.</summary>
internal static class HudFlow
{
    /// <summary>
    /// Reads the flow position from the element's region alone.
    /// </summary>
    internal static (int Line, int Step) Of(HudElement hud) => HudRegions.Flow(hud.Region);
}
