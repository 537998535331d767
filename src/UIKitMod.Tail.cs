/*
 * Registers one mod's features under its own id. Most methods pass the bare name through Full,
 * which checks it, logs any refusal and joins it to Id, and return null at once when Full refuses
 * it. They then build the object and hand it to a registry (Hud, GameHud, the screen entries, the
 * prompts and others), which can still turn it down. Where a method has already set something up
 * before the registry answers, such as a game HUD claim, a chat space or a marker anchor, it
 * undoes that on refusal. WarmNextLayer walks the shared screen entries and keeps a per-entry
 * record in _warmedFor of the layer generation each one was warmed for.
 */
using System;
using System.Collections.Generic;
using SNet_Player = SNetwork.SNet_Player;
using UnityEngine;

namespace ForgeUI;

public sealed partial class UIKitMod
{
    // \ asking questions /
    public ConfirmTicket Confirm(UIText title, UIText body, Action<ConfirmAnswer> answered,
        UIText? confirm = null, UIText? cancel = null)
    {
        // Checked here because the callback only runs later, when the queue answers; a null would
        // then only be caught and logged inside ConfirmDialogs.Answered.
        ArgumentNullException.ThrowIfNull(answered);
        // Ask first registers the confirm and cancel keys once, starts menu bar tracking and
        // creates the shared view, then queues the question; the ticket counts as asked only for a
        // positive number from the queue.
        return ConfirmDialogs.Ask(this, new ConfirmQuestion(this, title, body, answered, confirm, cancel));
    }

    // \ attachments on the centre target /
    /// <summary>An attachment at the crosshair; null when it could not be added.</summary>
    public CrosshairAttachment? AddCrosshairAttachment(string name)
    {
        // Full has already logged the reason for any refusal, so the caller only sees null.
        string? full = Full(name, "crosshair attachment");

        if (full is null)
            return null;

        CrosshairAttachment attachment = new(full);
        // When the registry refuses the attachment, the object built on the line above is dropped
        // and null is returned.
        return CrosshairAttachments.Add(attachment) ? attachment : null;
    }

    // \ entity health bars /
    /// <summary>Health bars on enemies, drawn in the given style or the default one.</summary>
    public EnemyHealthBar? AddEnemyHealthBars(string name, EnemyHealthBarStyle? style = null)
    {
        string? full = Full(name, "enemy health bars");

        if (full is null)
            return null;

        if (style is null)
            style = new EnemyHealthBarStyle();

        // Problem returns a reason text, or null when the style can be used; a refused style is
        // logged under the full id.
        string? why = style.Problem();

        if (why is not null)
        {
            Plugin.Error("ui-enemy-health-bars-not-added", full + ": enemy health bars not added: " + why + ".");
            return null;
        }

        return EnemyHealthBars.Add(new EnemyHealthBar(full, style));
    }

    // \ declaring the HUD out of the game /
    public bool HudAlone
    {
        // Only one mod id can hold the HUD at a time; setting true takes it over from any other
        // mod.
        get => Hud.AloneMod == Id;
        set
        {
            if (value)
            {
                Hud.AloneMod = Id;
                return;
            }

            // Clearing only when this mod holds it means one mod's false cannot release another
            // mod's claim.
            if (Hud.AloneMod == Id)
                Hud.AloneMod = null;
        }
    }

    public GameHudHide? HideGameHud(string name,
        GameHudPart keep = GameHudClaims.DefaultKeep)
    {
        string? full = Full(name, "game HUD claim");

        if (full is null)
            return null;

        // The claim goes into Claims before the id is registered, so a refused registration must
        // remove it again, as below.
        GameHudHide hide = new(full, GameHud.Claims.AddHide(full, keep));

        if (GameHud.Register(full, hide))
            return hide;

        GameHud.Claims.Remove(hide.Claim);
        return null;
    }

    public GameHudHide? HideGameHudParts(string name, GameHudPart parts)
    {
        string? full = Full(name, "game HUD claim");

        if (full is null)
            return null;

        // Same order and rollback as HideGameHud, but the claim is built from the given parts
        // instead of the keep parts.
        GameHudHide hide = new(full, GameHud.Claims.AddHideOnly(full, parts));

        if (GameHud.Register(full, hide))
            return hide;

        GameHud.Claims.Remove(hide.Claim);
        return null;
    }

    public GameChatMove? MoveGameChat(string name, HudRegion region = HudRegion.BottomRight, int priority = 0,
        float width = 460f, int lines = 6)
    {
        string? full = Full(name, "game HUD claim");

        if (full is null)
            return null;

        // Lines are normalised by ChatDockMath and the width is raised to at least 20, so a width
        // of 5 becomes 20 before the slot height is worked out from the line count.
        lines = ChatDockMath.Lines(lines);
        width = Math.Max(20f, width);
        // The chat space is placed first; if Hud refuses it, no claim has been made yet and
        // nothing needs undoing.
        ChatSpace? space = Hud.Add(full, new ChatSpace(),
            new HudSlot(region, priority, width, ChatDockMath.SlotHeight(lines, 20f, 25f)));

        if (space is null)
            return null;

        space.Visible = false;
        GameChatMove move = new(full, GameHud.Claims.AddChatMove(full, priority), space, width, lines);

        if (GameHud.Register(full, move))
            return move;

        // Both the claim and the placed space are undone, in that order, when the claim id is
        // refused.
        GameHud.Claims.Remove(move.Claim);
        space.Remove();
        return null;
    }

    public WeaponListLine ClaimWeaponListLine(string name)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("A weapon list line needs the text it claims.", nameof(name));

        // Unlike UIKit.ClaimWeaponListLine, which passes no texts, this line is tied to this mod's
        // texts.
        return new WeaponListLine(name, Texts);
    }

    public InteractPrompt? AddInteractPrompt(string name)
    {
        string? full = Full(name, "interaction prompt");

        if (full is null)
            return null;

        InteractPrompt prompt = new(full);
        // Prompts.Add reports a reason, or null on success; the registry does not log the reason
        // itself, so it is logged here.
        string? problem = Prompts.Add(full, prompt);

        if (problem is null)
            return prompt;

        Plugin.Error("ui-interaction-prompt-not-added", "Interaction prompt not added: " + problem + ".");
        return null;
    }

    public NavMarkerHandle? AddCountdownMarker(Vector3 position, UIText name, float arriveAt, Color accent)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The nav marker needs an object to follow, so a bare anchor is made at the position.
        GameObject anchor = new("ForgeUI.CountdownMarker");
        anchor.transform.position = position;
        MarkerCountdown countdown = new(position, name, Texts, arriveAt, accent);
        // AddNavMarker logs its own failure and returns null; the anchor made above is then
        // destroyed so it does not remain in the scene.
        NavMarkerHandle? handle = UIKit.AddNavMarker(anchor, countdown.Label(), true);

        if (handle is null)
        {
            UnityEngine.Object.Destroy(anchor);
            return null;
        }

        // The handle takes the anchor and the countdown; the label passed above is only the
        // countdown's first text.
        handle.Attach(anchor, countdown);
        return handle;
    }

    public HitFeedback? AddHitFeedback(string name, HitFeedbackStyle? style = null)
    {
        string? full = Full(name, "hit feedback");

        if (full is null)
            return null;

        if (style is null)
            style = new HitFeedbackStyle();

        string? why = style.Problem();

        if (why is not null)
        {
            Plugin.Error("ui-hit-feedback-not-added", full + ": hit feedback not added: " + why + ".");
            return null;
        }

        return HitFeedbacks.Add(new HitFeedback(full, style));
    }

    // \ keys /
    public KeyAction? AddKeyAction(string name, string nameKey, string groupKey, string defaultKey,
        KeyMode mode = KeyMode.Press, string context = "", KeyModes allowed = KeyModes.All)
        => KeyBinds.Add(this, name, nameKey, groupKey, defaultKey, mode, context, allowed);

    public void TakeGameInput(string context) => KeyBinds.Book.TakeGameInput(context);

    // \ lobby strips /
    public LobbyStrip? AddLobbyStrip(string name, Func<SNet_Player, IReadOnlyList<LobbyStripItem>> items, int maxItems = 6)
    {
        ArgumentNullException.ThrowIfNull(items);
        string? full = Full(name, "lobby strip");

        if (full is null)
            return null;

        // The item count is clamped: 0 becomes 1 and 20 becomes 12.
        LobbyStrip strip = new(full, this, items, Math.Clamp(maxItems, 1, 12));
        return LobbyStrips.Add(strip) ? strip : null;
    }

    // \ screen layers /
    public ScreenPowerOn? AddPowerOn(string name, PowerOnSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);

        // Checked before the name, so this error shows the bare name. For example, a spec with 3
        // panels whose timeline names 2 blocks is refused.
        if (spec.Timeline is null || spec.Timeline.Panels != spec.Panels.Count)
        {
            Plugin.Error("ui-power-not-registered-timeline-must-name", "Power-on '" + name +
                "' not registered: its timeline must name a block for each of its " + spec.Panels.Count + " panels.");
            return null;
        }

        string? full = Full(name, "screen layer");

        if (full is null)
            return null;

        ScreenPowerOn powerOn = new(full, spec);
        return Register(full, powerOn) ? powerOn : null;
    }

    /// <summary>Warms the next of this mod's screen layers not yet warmed for the current generation and
    ///  returns its id; null when there is none left.</summary>
    public string? WarmNextLayer()
    {
        // The slash keeps other mods out: with Id "Ab" the prefix is "Ab/", so an entry "AbC/x" is
        // skipped.
        string prefix = Id + "/";
        IReadOnlyList<object> entries = ScreenEntries.Ordered;

        for (int i = 0; i < entries.Count; i++)
        {
            object entry = entries[i];
            // Entry types not listed map to an empty id, which never starts with the prefix and so
            // is never warmed.
            string id = entry switch
            {
                ScreenPanels panels => panels.Id,
                ScreenPowerOn powerOn => powerOn.Id,
                HitEdge edge => edge.Id,
                Visor visor => visor.Id,
                _ => ""
            };

            if (!id.StartsWith(prefix, StringComparison.Ordinal))
                continue;

            // An entry is due again whenever ScreenLayer.Generation moves past the generation
            // recorded for it.
            if (_warmedFor.TryGetValue(entry, out int generation) && generation == ScreenLayer.Generation)
                continue;

            switch (entry)
            {
                case ScreenPanels panels:
                    panels.Warm();
                    break;
                case ScreenPowerOn powerOn:
                    powerOn.Warm();
                    break;
                case HitEdge edge:
                    edge.Warm();
                    break;
                case Visor visor:
                    visor.Warm();
                    break;
            }

            // Recorded only after Warm returns, so if Warm throws, the same entry is tried again
            // on the next call.
            _warmedFor[entry] = ScreenLayer.Generation;
            // Each call warms at most one entry; warming all of them takes repeated calls until
            // null comes back.
            return id;
        }

        return null;
    }

    /// <summary>
    /// Shared by AddPowerOn, AddHitEdge and AddVisor: ScreenEntries.Add returns a reason, or null
    /// when the id was taken in.
    /// </summary>
    internal static bool Register(string id, object entry)
    {
        string? problem = ScreenEntries.Add(id, entry);

        if (problem is null)
            return true;

        Plugin.Error("ui-screen-layer-not-registered", "Screen layer not registered: " + problem + ".");
        return false;
    }

    public HitEdge? AddHitEdge(string name)
    {
        string? full = Full(name, "screen layer");

        if (full is null)
            return null;

        HitEdge edge = new(full);

        if (!Register(full, edge))
            return null;

        // The edge joins the screen stack only after its id was accepted, so a refused edge is
        // never drawn.
        ScreenStack.AddEdge(edge);
        return edge;
    }

    public ScreenEffect PushScreenEffect(ScreenChannel channel, in ScreenEffectSpec spec)
        => ScreenStack.PushOwned(Id, channel, in spec);

    public Visor? AddVisor(string name)
    {
        string? full = Full(name, "screen layer");

        if (full is null)
            return null;

        Visor visor = new(full);
        return Register(full, visor) ? visor : null;
    }

    // \ teammates /
    public TeammateTagSource? AddTeammateTag(string name, Func<SNet_Player, TeammateTag> read,
        TeammateTagPlace place = TeammateTagPlace.Row)
    {
        ArgumentNullException.ThrowIfNull(read);
        string? full = Full(name, "teammate tag");

        if (full is null)
            return null;

        return TeammateTags.Add(new TeammateTagSource(full, read, place));
    }

    // \ more HUD elements /
    public HudLoadout? AddLoadout(string name, HudSlot? slot = null)
    {
        string? full = Full(name, "HUD element");
        HudLoadout? loadout = full is null
            ? null
            : Hud.Add(full, new HudLoadout(), slot ?? new HudSlot(HudRegion.BottomRight, 10, 340f, 330f));

        // Marked only when Hud accepted the element; a refused or misnamed loadout returns null
        // without touching anything.
        if (loadout is not null)
            loadout.Element.Entry.WeaponListStandIn = true;

        return loadout;
    }

    public HudSegmentBar? AddSegmentBar(string name, Func<float> value, int segments, HudSlot? slot = null)
    {
        ArgumentNullException.ThrowIfNull(value);
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        // At least one segment: a count of 0 or below becomes 1.
        return Hud.Add(full, new HudSegmentBar(value, Math.Max(1, segments)),
            slot ?? new HudSlot(HudRegion.TopCenter, 50, 600f, 44f));
    }

    public HudArcGauge? AddArcGauge(string name, Func<float> value, ArcSide side)
    {
        ArgumentNullException.ThrowIfNull(value);
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        return Hud.Add(full, new HudArcGauge(value, side), new HudSlot(HudRegion.World));
    }

    public HudBearingArc? AddBearingArc(string name, int capacity = 24, HudSlot? slot = null)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        // The capacity is clamped to 1 through 256, so 0 becomes 1 and 500 becomes 256.
        return Hud.Add(full, new HudBearingArc(Math.Clamp(capacity, 1, 256)), slot ?? new HudSlot(HudRegion.World));
    }

    public HudSilhouette? AddSilhouette(string name, IReadOnlyList<Sprite> layers, HudSlot? slot = null)
    {
        ArgumentNullException.ThrowIfNull(layers);
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        for (int i = 0; i < layers.Count; i++)
        {
            // An empty layer is only logged; the silhouette is still added, and that layer is not
            // drawn.
            if (layers[i] == null)
                Plugin.Error("ui-silhouette-layer-has-no-picture",
                    "Silhouette '" + full + "': layer " + i + " has no picture; that layer is not drawn.");
        }

        return Hud.Add(full, new HudSilhouette(layers), slot ?? new HudSlot(HudRegion.BottomLeft, 0, 170f, 190f));
    }

    public HudObjectives? AddObjectives(string name, HudSlot? slot = null)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        return Hud.Add(full, new HudObjectives(), slot ?? new HudSlot(HudRegion.Notices, 100, 480f, 160f));
    }

    public HudInteraction? AddInteraction(string name)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        return Hud.Add(full, new HudInteraction(), new HudSlot(HudRegion.World));
    }

    public HudSubtitles? AddSubtitles(string name)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        return Hud.Add(full, new HudSubtitles(), new HudSlot(HudRegion.World));
    }

    public HudTeammates? AddTeammates(string name, HudSlot? slot = null)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        return Hud.Add(full, new HudTeammates(), slot ?? new HudSlot(HudRegion.BottomLeft, 40, 400f, 220f));
    }

    public HudLabel? AddLabel(string name, params Func<string>[] lines) => AddLabel(name, default(HudSlot?), lines);

    public HudLabel? AddLabel(string name, HudSlot? slot, params Func<string>[] lines)
    {
        // Lines are checked before the name, so an empty or null line throws even when the name
        // would also be refused.
        if (lines is null || lines.Length == 0)
            throw new ArgumentException("A label needs at least one line.", nameof(lines));

        foreach (Func<string> line in lines)
        {
            if (line is null)
                throw new ArgumentException("A label line is null.", nameof(lines));
        }

        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        // The array is cloned so later changes to the caller's array do not reach the label; the
        // default height is 21 per line plus 8, so 3 lines give 71.
        return Hud.Add(full, new HudLabel((Func<string>[])lines.Clone()),
            slot ?? new HudSlot(HudRegion.TopLeft, 0, 320f, 21f * lines.Length + 8f));
    }

    public HudTimeline? AddTimeline(string name)
    {
        string? full = Full(name, "time bar");

        if (full is null)
            return null;

        HudTimeline? timeline = Hud.Add(full, new HudTimeline(), new HudSlot(HudRegion.World));

        // A new time bar starts hidden and only shows once the caller sets it visible.
        if (timeline is not null)
            timeline.Visible = false;

        return timeline;
    }

    public HudWheel? AddWheel(string name, KeyAction key)
    {
        ArgumentNullException.ThrowIfNull(key);
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        HudWheel? wheel = Hud.Add(full, new HudWheel(key), new HudSlot(HudRegion.World));

        // The wheel likewise starts hidden.
        if (wheel is not null)
            wheel.Visible = false;

        return wheel;
    }

    public HudBootMessage? AddBootMessage(string name, BootMessageBeats beats, BootMessageLook look, HudSlot? slot = null)
    {
        ArgumentNullException.ThrowIfNull(beats);
        ArgumentNullException.ThrowIfNull(look);
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        // The default slot takes its size from the look, so the banner area matches the look's
        // width and height.
        return Hud.Add(full, new HudBootMessage(beats, look),
            slot ?? new HudSlot(HudRegion.CenterBanner, 100, look.Width, look.Height));
    }
}
