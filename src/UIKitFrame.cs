/*
 * Runs the plugin's per-frame work and defines a full-screen power-on effect. Update and
 * LateUpdate call the UI pieces in a fixed order, and InPlay chooses between menu-only work and
 * in-level work. In LateUpdate the gear icons and screen stack each sit in their own try, so a
 * throw is logged rather than skipping the rest. ScreenPowerOn builds its ScreenPanels from a
 * PowerOnSpec on first use and drives them from a time value for power-on, power-down or a plain
 * fade.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

// Drives the shared frame and tracks whether the player is in a level.
internal static class UIKitFrame
{
    /// <summary>
    /// Holds the previous frame's InPlay result so Update can spot the frame that play begins. It
    /// starts false, so a first frame already in play also counts as that start.
    /// </summary>
    private static bool _playing;

    /// <summary>
    /// True only in the InLevel state with FPS focus. If reading either throws, the error is logged
    /// and the frame counts as not in play, so the menu updates run.
    /// </summary>
    internal static bool InPlay()
    {
        try
        {
            return GameStateManager.CurrentStateName == eGameStateName.InLevel
                   && FocusStateManager.CurrentState == eFocusState.FPS;
        }
        catch (Exception exception)
        {
            Plugin.Error("ui-forge-ui-could-not-read-game", $"Forge UI could not read the game state: {exception}");
            return false;
        }
    }

    internal static void Update()
    {
        Language.Update();
        KeyBinds.Update();
        SettingsPages.Update();
        Input.PruneDestroyed();
        bool playing = InPlay();
        // Out of play, lobby buttons and the menu bar update every frame. On the first frame of
        // play MenuBar.Hidden is called once, and later in-play frames leave the menu bar alone.
        if (!playing)
        {
            LobbyButtons.Update();
            MenuBar.Update();
        }
        else if (!_playing) MenuBar.Hidden();
        _playing = playing;
        ConfirmDialogs.Update();
        HudFocus.Update();
        Hud.Update();
        LobbyStrips.Update();
        if (PatchGroups.Has(PatchGroup.Objectives)) UIKit.ObjectivesReading.Tick();
        Picker.Tick();
        NavMarkerHandle.Tick();
    }

    internal static void LateUpdate()
    {
        Picker.Pin();
        GameHud.LateUpdate();
        CrosshairAttachments.LateUpdate();

        // A throw from the gear icons is caught, so the screen stack still ticks and no exception
        // leaves the late update.
        try { GearIcons.Update(); }
        catch (Exception exception) { Plugin.Error("ui-gear-icon-update-failed", $"Gear icon update failed: {exception}"); }
        // Last, after every piece above.
        try { ScreenStack.Tick(); }
        catch (Exception exception) { Plugin.Error("ui-screen-effect-stack-update-failed", $"Screen effect stack update failed: {exception}"); }
    }
}

// Settings for a full-screen power-on effect.
public sealed class PowerOnSpec
{
    /// <summary>
    /// Float arrays passed as they are into ScreenPanelsSpec; both are empty by default.
    /// </summary>
    public IReadOnlyList<float[]> Panels { get; init; } = Array.Empty<float[]>();

    public IReadOnlyList<float[]> Seams { get; init; } = Array.Empty<float[]>();

    /// <summary>
    /// Has no real default and must be set, since every PowerOn and PowerDown call reads it.
    /// </summary>
    public PowerOnTimeline Timeline { get; init; } = null!;

    // null resolves to the shared shader loaded by embedded resource.
    public Shader? Shader { get; init; }

    public Color Tint { get; init; } = new(0.8f, 0.94f, 1f, 1f);
    public Color ChannelLeft { get; init; } = new(1f, 0, 0, 1f);
    public Color ChannelMiddle { get; init; } = new(0, 1f, 0, 1f);
    public Color ChannelRight { get; init; } = new(0, 0, 1f, 1f);
    /// <summary>
    /// Goes both to the ScreenPanels constructor and to ScreenPowerOn.Priority.
    /// </summary>
    public int Priority { get; init; } = 50;
}

public sealed class ScreenPowerOn
{
    private const string BuiltIn = "ForgeUI.PowerOn";

    private readonly PowerOnSpec _spec;
    private ScreenPanels? _panels;
    /// <summary>
    /// Set before building, so if the shader load or construction throws, later calls get null and
    /// do not try again.
    /// </summary>
    private bool _made;
    /// <summary>
    /// Lets Hide do nothing when nothing has been shown since the last hide, including before the
    /// panels exist.
    /// </summary>
    private bool _visible;

    internal ScreenPowerOn(string id, PowerOnSpec spec)
    {
        Id = id;
        _spec = spec;
    }

    public string Id { get; }
    public int Priority => _spec.Priority;
    public PowerOnTimeline Timeline => _spec.Timeline;

    // Creates the panels while they are hidden.
    public bool Warm() => Panels()?.Warm() ?? false;

    /// <summary>
    /// A non-positive alpha hides everything. Otherwise every panel is switched off, the seams are
    /// cleared and the whole set is faded by alpha, without the timeline.
    /// </summary>
    public void Fade(float alpha)
    {
        if (alpha <= 0f)
        {
            Hide();
            return;
        }
        ScreenPanels? panels = Panels();
        if (panels == null) return;
        _visible = true;
        for (int p = 0; p < panels.PanelCount; p++) panels.Panel(p, false, default, 0);
        panels.Seams(0);
        panels.Fade(alpha);
    }

    // Draws one frame; true once the screen is assembled.
    public bool PowerOn(float s)
    {
        // Returns false while still assembling or when the panels could not be built. A Plain
        // panel is off, and any other gets (shift, alpha, 1, seed), with alpha 1 only while Black.
        PowerOnTimeline t = _spec.Timeline;
        if (t.IsAssembled(s))
        {
            Hide();
            return true;
        }
        ScreenPanels? panels = Panels();
        if (panels == null) return false;

        _visible = true;
        panels.Fade(0);
        for (int p = 0; p < panels.PanelCount; p++)
        {
            if (t.Plain(p, s))
            {
                panels.Panel(p, false, default, 0);
                continue;
            }
            float alpha = t.Black(p, s) ? 1f : 0f;
            panels.Panel(p, true, new Vector4(t.Shift(p, s), alpha, 1f, t.Seed(p)), alpha);
        }
        panels.Seams(t.SeamAlpha(s));
        return false;
    }

    /// <summary>
    /// Everything hides once d reaches DownSeconds. A panel with shift at or below 0 is off; others
    /// get (shift, black, alpha, seed) and drawn opacity black times alpha, so 0.5 and 0.8 give
    /// 0.4.
    /// </summary>
    public void PowerDown(float d)
    {
        PowerOnTimeline t = _spec.Timeline;
        if (d >= t.DownSeconds)
        {
            Hide();
            return;
        }
        ScreenPanels? panels = Panels();
        if (panels == null) return;

        _visible = true;
        panels.Fade(0);
        float alpha = t.DownAlpha(d);
        for (int p = 0; p < panels.PanelCount; p++)
        {
            float shift = t.DownShift(p, d);
            if (shift <= 0f)
            {
                panels.Panel(p, false, default, 0);
                continue;
            }
            float black = t.DownBlack(p, d);
            panels.Panel(p, true, new Vector4(shift, black, alpha, t.Seed(p)), black * alpha);
        }
        // At d = 0 the seams stay hidden; after that they follow the power-down alpha.
        panels.Seams(d > 0f ? alpha : 0f);
    }

    public void Hide()
    {
        if (!_visible) return;
        _visible = false;
        _panels?.Hide();
    }

    /// <summary>
    /// Builds the panels on the first call only, from the spec's layout, shader, priority and four
    /// named colour properties.
    /// </summary>
    private ScreenPanels? Panels()
    {
        if (_made) return _panels;
        _made = true;
        Shader shader = _spec.Shader ?? UIKit.LoadShader(BuiltIn, PowerOnShaderBytes.Read, "Assets/ForgeUIPowerOn.shader");
        _panels = new ScreenPanels(Id, new ScreenPanelsSpec
        {
            Panels = _spec.Panels,
            Seams = _spec.Seams,
            Shader = shader,
            Colours = new[]
            {
                ("_Tint", _spec.Tint),
                ("_ChannelLeft", _spec.ChannelLeft),
                ("_ChannelMiddle", _spec.ChannelMiddle),
                ("_ChannelRight", _spec.ChannelRight),
            },
        }, _spec.Priority);
        return _panels;
    }
}
