using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CellMenu;
using SNet_Player = SNetwork.SNet_Player;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ForgeUI;

public sealed partial class UIKitMod
{
    /// <summary>
    /// Each screen layer maps to the ScreenLayer.Generation it was last warmed for; an entry whose
    /// stored number differs from the current generation counts as not yet warmed.
    /// </summary>
    private readonly Dictionary<object, int> _warmedFor = new();
    /// <summary>
    /// Built on first use of Texts and kept for the life of this object.
    /// </summary>
    private UITexts? _texts;

    internal UIKitMod(string id)
    {
        Id = id;
    }

    /// <summary>The full registration id for this dependency.</summary>
    public string Id { get; }

    /// <summary>This dependency's localized UI texts.</summary>
    public UITexts Texts => _texts ??= Language.ForPlugin(Id);

    /// <summary>One key's text in this dependency's texts.</summary>
    public string Text(string key) => Texts.Text(key);

    /// <summary>One key's text with the provider's arguments in .NET composite format.</summary>
    public string Text(string key, params object[] args) => Texts.Text(key, args);

    /// <summary>One API name, checked and joined to this dependency's id; null when the name is refused.</summary>
    internal string? Full(string name, string what)
    {
        // A non-null result is the reason the name was refused; it goes into the logged error, and
        // the caller gets null instead of an exception.
        string? problem = ModIds.Problem(name, what + " name");

        if (problem is not null)
        {
            Plugin.Error("ui-not-added", Id + ": " + what + " not added: " + problem + ".");
            return null;
        }

        // Only names that passed the check are joined, so every returned id carries this
        // dependency's id in front.
        return ModIds.Join(Id, name);
    }

    // \ lobby buttons /
    private static readonly Registry<InteractPrompt> Prompts = new();
    private static readonly Registry<object> ScreenEntries = new();

    public LobbyButton? AddLobbyButton(string name, UIText title, Action<CM_PlayerLobbyBar> onClick,
        Func<string>? note = null, Func<CM_PlayerLobbyBar, bool>? visible = null)
    {
        // A missing callback is a programming error and throws, while a refused name only logs and
        // returns null.
        ArgumentNullException.ThrowIfNull(onClick);
        string? full = Full(name, "lobby button");

        if (full is null)
            return null;

        // A null title becomes UIText.Empty, so the button is still added, just without a title.
        return LobbyButtons.Add(new LobbyButton(full, this, title ?? UIText.Empty, onClick, note, visible));
    }

    // \ the top menu bar /
    public MenuBarButton? AddMenuBarButton(string name, UIText title, Action onClick)
    {
        ArgumentNullException.ThrowIfNull(onClick);
        string? full = Full(name, "menu bar button");

        if (full is null)
            return null;

        // A plain button has a click action and neither builder; the page and screen variants
        // below fill exactly one builder slot instead.
        return MenuBar.Add(new MenuBarButton(full, this, title ?? UIText.Empty, onClick, null, null));
    }

    public MenuBarButton? AddMenuBarPage(string name, UIText title, Action<MenuBarPage> build, Action? clicked = null)
    {
        ArgumentNullException.ThrowIfNull(build);
        string? full = Full(name, "menu bar page");

        if (full is null)
            return null;

        // Here the click action is optional and the page builder holds the fourth argument.
        return MenuBar.Add(new MenuBarButton(full, this, title ?? UIText.Empty, clicked, build, null));
    }

    public MenuBarButton? AddMenuBarScreen(string name, UIText title, Action<MenuScreen> build, Action? clicked = null)
    {
        ArgumentNullException.ThrowIfNull(build);
        string? full = Full(name, "menu bar screen");

        if (full is null)
            return null;

        // Here the screen builder holds the last argument, so at most one of the two builders is
        // ever set.
        return MenuBar.Add(new MenuBarButton(full, this, title ?? UIText.Empty, clicked, null, build));
    }

    public HudElement? AddHud(string name, HudSlot slot, Action<HudElement> build)
    {
        ArgumentNullException.ThrowIfNull(build);
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        return Hud.Add(new HudElement(full, build, slot));
    }

    // \ built-in HUD elements /
    /// <summary>A skill slot showing the time left on a cooldown.</summary>
    public HudSkillSlot? AddSkillSlot(string name, Func<float> remaining, float cooldown,
        UIText? key = null, HudSlot? slot = null)
    {
        ArgumentNullException.ThrowIfNull(remaining);
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        // Default slot: bottom-left region, priority 20, 98 by 136.
        return Hud.Add(full, new HudSkillSlot(remaining, cooldown, key ?? UIText.Empty),
            slot ?? new HudSlot(HudRegion.BottomLeft, 20, 98f, 136f));
    }

    // \ key indications /
    /// <summary>A key indication showing the name of the given key beside its label.</summary>
    public HudKeyHint? AddKeyHint(string name, KeyCode key, UIText label, HudSlot? slot = null)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        // The key name is read through a delegate on each use rather than fixed at creation.
        return Hud.Add(full, new HudKeyHint(() => UIKitKeys.Name(key), label ?? UIText.Empty),
            slot ?? new HudSlot(HudRegion.WeaponList, 0, 220f, 30f));
    }

    public HudKeyHint? AddKeyHint(string name, InputAction action, UIText label, HudSlot? slot = null)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        // action.ToString() is the fallback text when Binding has no name to give for the action.
        return Hud.Add(full, new HudKeyHint(() => UIKitKeys.Binding(action, action.ToString()), label ?? UIText.Empty),
            slot ?? new HudSlot(HudRegion.WeaponList, 0, 220f, 30f));
    }

    /// <summary>A key indication for your own key action; the badge shows the key it is bound to.</summary>
    public HudKeyHint? AddKeyHint(string name, KeyAction action, UIText label, HudSlot? slot = null)
    {
        ArgumentNullException.ThrowIfNull(action);
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        // The badge reads action.Name on each use, so it follows the key the action is bound to at
        // that moment.
        return Hud.Add(full, new HudKeyHint(() => action.Name, label ?? UIText.Empty),
            slot ?? new HudSlot(HudRegion.WeaponList, 0, 220f, 30f));
    }

    public HudHintLine? AddHintLine(string name, HudSlot? slot = null)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        return Hud.Add(full, new HudHintLine(), slot ?? new HudSlot(HudRegion.WeaponList, 0, 300f, 30f));
    }

    /// <summary>An element drawn where the given placement puts it. See HudPlaced.</summary>
    public HudPlaced? AddPlaced(string name, HudPlacement placement)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        return Hud.Add(full, new HudPlaced(placement), new HudSlot(HudRegion.World));
    }

    // \ the command list /
    /// <summary>A command list. It starts hidden and holds its own game HUD claim in Glass.</summary>
    public HudCommandList? AddCommandList(string name, UIText title, UIText heldTitle, UIText heldLabel,
        int maxItems, int maxSteps)
    {
        // Both limits are checked before the name, so a bad limit throws even when the name would
        // also be refused.
        if (maxItems < 1 || maxSteps < 1)
            throw new ArgumentOutOfRangeException(nameof(maxItems),
                "A command list needs at least one command with one step.");

        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        HudCommandList? list = Hud.Add(full, new HudCommandList(title ?? UIText.Empty, heldTitle ?? UIText.Empty,
            heldLabel ?? UIText.Empty, maxItems, maxSteps), new HudSlot(HudRegion.World));

        if (list is null)
            return null;

        // The list starts hidden; whoever holds the returned list shows it.
        list.Visible = false;
        // The claim's name is built from the bare name, because HideGameHud joins the mod id
        // itself. The keep mask lists almost every part, so little of the game HUD is hidden while
        // this claim is active.
        list.Glass = HideGameHud(name + "Glass",
            GameHudPart.Vitals | GameHudPart.WeaponList | GameHudPart.Objectives |
            GameHudPart.Crosshair | GameHudPart.Interaction | GameHudPart.NavMarkers |
            GameHudPart.Chat | GameHudPart.Subtitles | GameHudPart.Teammates | GameHudPart.Compass |
            GameHudPart.CrosshairFeedback | GameHudPart.ScreenFlash | GameHudPart.GlassShatter |
            GameHudPart.Stamina | GameHudPart.Watermark | GameHudPart.GlassCurve);
        return list;
    }

    public HudBanner? AddBanner(string name, int priority = 0) => BannerView.Register(this, name, priority);

    public HudNotices? AddNotices(string name) => NoticesView.Register(this, name);

    public HudWaypoints? AddWaypoints(string name, int capacity = 16)
    {
        string? full = Full(name, "HUD element");

        if (full is null)
            return null;

        // Capacity is clamped to 1..64; for example 0 becomes 1 and 100 becomes 64.
        return Hud.Add(full, new HudWaypoints(Math.Clamp(capacity, 1, 64)), new HudSlot(HudRegion.World));
    }

    // \ icons /
    public IconPack? Icons(string pack)
    {
        // A malformed pack name throws, but a pack already claimed by another dependency only
        // returns null.
        string? badPack = IconNames.CheckPack(pack);

        if (badPack is not null)
            throw new ArgumentException("ForgeUI: " + badPack + ".", nameof(pack));

        if (!UIKitIcons.Book.ClaimPack(pack, Id))
            return null;

        return new IconPack(this, pack);
    }
}

/// <summary>A question waiting for its answer.</summary>
internal sealed class ConfirmQuestion
{
    internal ConfirmQuestion(UIKitMod mod, UIText title, UIText body, Action<ConfirmAnswer> answered,
        UIText? confirm, UIText? cancel)
    {
        Mod = mod;
        Title = title;
        Body = body;
        Answered = answered;
        Yes = confirm;
        No = cancel;
    }

    internal readonly UIKitMod Mod;
    internal readonly UIText Title;
    internal readonly UIText Body;
    internal readonly UIText? Yes;
    internal readonly UIText? No;
    internal readonly Action<ConfirmAnswer> Answered;
    internal string TitleText => Title.In(Mod.Texts);
    internal string BodyText => Body.In(Mod.Texts);
    /// <summary>
    /// Without a custom text, the library's own "confirm.yes" text is used, not this dependency's.
    /// </summary>
    internal string YesText => Yes is null ? UIKit.Kit.Text("confirm.yes") : Yes.In(Mod.Texts);
    internal string NoText => No is null ? UIKit.Kit.Text("confirm.no") : No.In(Mod.Texts);
}

/// <summary>The handle for one asked question.</summary>
public readonly struct ConfirmTicket
{
    private readonly int _ticket;

    /// <summary>
    /// Zero, and so default(ConfirmTicket), means the question was not queued; Asked and Withdraw
    /// both check for a positive ticket.
    /// </summary>
    internal ConfirmTicket(int ticket) => _ticket = ticket;

    /// <summary>True when the question was queued.</summary>
    public bool Asked => _ticket > 0;

    /// <summary>Takes the question back from the queue.</summary>
    public bool Withdraw() => _ticket > 0 && ConfirmDialogs.Queue.Withdraw(_ticket);
}

/// <summary>The confirmation window: questions are answered one at a time, in order, with the confirm and
///  cancel keys.</summary>
internal static class ConfirmDialogs
{
    /// <summary>
    /// A throwing callback is caught and logged so that one dependency's error cannot stop the
    /// queue from moving on.
    /// </summary>
    private static void Answered(ConfirmQuestion question, ConfirmAnswer answer)
    {
        try
        {
            question.Answered(answer);
        }
        catch (Exception e)
        {
            Plugin.Error("ui-confirmation-callback-failed",
                "Confirmation callback of '" + question.Mod.Id + "' failed: " + e);
        }
    }

    // \ the asking side /
    internal static readonly ConfirmQueue<ConfirmQuestion> Queue = new(Answered);

    private static KeyAction? _yes;
    private static KeyAction? _no;
    private static ConfirmView? _view;
    private static bool _keysTried;

    internal static ConfirmTicket Ask(UIKitMod mod, ConfirmQuestion question)
    {
        // The keys and the view are set up lazily, on the first question asked.
        Prepare();
        return new ConfirmTicket(Queue.Ask(mod.Id, question));
    }

    /// <summary>Registers the confirm and cancel keys, once.</summary>
    internal static void RegisterKeys()
    {
        // The flag is set before any work is done, so a failure partway through is never retried
        // and the PopupsHidden handler is attached only once.
        if (_keysTried)
            return;

        _keysTried = true;

        MenuBar.PopupsHidden += ConfirmWindow.BarHidPopups;

        // Default keys are Y and N in the "confirm" context.
        _yes = UIKit.Kit.AddKeyAction("Confirm", "keys.confirm", "keys.group", "Y", KeyMode.Press, "confirm");
        _no = UIKit.Kit.AddKeyAction("Cancel", "keys.cancel", "keys.group", "N", KeyMode.Press, "confirm");
    }

    private static void Prepare()
    {
        RegisterKeys();
        // Outside a level the question is a window on the menu bar, which only tracked bars give.
        MenuBar.Watch();

        // The view is added once under the library's own id, not the asking mod's.
        _view ??= Hud.Add(ModIds.Join("EvtaNix.ForgeUI", "Confirm"), new ConfirmView(),
            new HudSlot(HudRegion.World));
    }

    /// <summary>True while a level is being played.</summary>
    internal static bool InLevel => GameStateManager.CurrentStateName == eGameStateName.InLevel;

    /// <summary>The names of the confirm and cancel keys.</summary>
    internal static string YesKey => _yes?.Name ?? "";
    /// <summary>
    /// Empty text while the keys are not registered.
    /// </summary>
    internal static string NoKey => _no?.Name ?? "";

    /// <summary>Keeps the window in step with the queue and answers the showing question when its key is
    ///  pressed.</summary>
    internal static void Update()
    {
        // Without a queued question the window is closed on every frame.
        if (!Queue.Showing)
        {
            ConfirmWindow.Close();
            return;
        }

        bool level = InLevel;

        // In a level the question is shown through the HUD view, not the menu window.
        if (level)
            ConfirmWindow.Close();
        else
            ConfirmWindow.Follow();

        // Keys count only where the question is actually visible: in a level the view must be
        // drawn and the HUD must have focus; outside a level the window must be open.
        if (!(level ? ConfirmView.Drawn && !HudFocus.Away : ConfirmWindow.Open))
            return;

        // Confirm is checked first, so pressing both keys in the same frame confirms.
        if (_yes is not null && _yes.Pressed)
            Queue.Answer(ConfirmAnswer.Confirm);
        else if (_no is not null && _no.Pressed)
            Queue.Answer(ConfirmAnswer.Cancel);
    }
}
