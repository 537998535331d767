namespace ForgeUI;

/// <summary>
/// Whether the game has an input to itself, tracked once per frame. A change refreshes
/// the screen layers.
/// </summary>
internal static class HudFocus
{
    private static bool _logged;

    /// <summary>True while the game has its own input in a level.</summary>
    internal static bool Away { get; private set; }

    internal static void Update()
    {
        Track();
        // The pointer reads Away through InLevelPlay, so it has to update after the focus is
        // tracked in the same frame.
        HudPointer.Update();
    }

    private static void Track()
    {
        bool away;
        var focus = eFocusState.Nothing;
        try
        {
            focus = FocusStateManager.CurrentState;
            away = GameStateManager.CurrentStateName == eGameStateName.InLevel && IsAway(focus);
        }
        catch (Exception ex)
        {
            // Logged once only, since this runs every frame and would otherwise flood the log.
            if (!_logged)
            {
                _logged = true;
                Plugin.Error(
                    "ui-reading-games-focus-state-failed",
                    $"Reading the game's focus state failed: {ex}");
            }

            // A failed read counts as not away, so the HUD is never hidden because the state could
            // not be read.
            away = false;
        }

        if (away == Away)
        {
            return;
        }

        Away = away;
        // Refreshed only on a change, never on a frame where the state stayed the same.
        ScreenLayer.Refresh();
    }

    private static bool IsAway(eFocusState focus) => focus switch
    {
        eFocusState.Inventory or eFocusState.GameChoice or eFocusState.WarpWarning or eFocusState.InGameMenu or eFocusState.CM_PageGear
            or eFocusState.CustomizeGear => true,
        _ => false,
    };
}
