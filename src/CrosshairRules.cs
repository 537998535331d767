namespace ForgeUI;

/// <summary>
/// Which of the crosshair's graphics is worth painting, and whether the crosshair is drawn at all, both
/// entirely from the flags the owner asks for. Nothing here touches a graphic or a handle, so the decision
/// that has to be right every frame is one a test can make instead of a tester.
/// </summary>
public static class CrosshairRules
{
    /// <summary>Whether anything of the crosshair reaches the screen this frame.</summary>
    public static bool Drawn(bool visible, bool hideWhileAiming, bool aiming) => visible && !(hideWhileAiming && aiming);

    /// <summary>
    /// How many of its graphics the crosshair has to maintain this frame.
    /// </summary>
    public static int Graphics(bool visible, bool hideWhileAiming, bool aiming, bool ring, bool dot, int ticks, bool mark) =>
        !Drawn(visible, hideWhileAiming, aiming) ? 0
            : (ring ? 1 : 0) + (dot ? 1 : 0) + Math.Max(0, ticks) + (mark ? 1 : 0);
}
