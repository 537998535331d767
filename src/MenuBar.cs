/*
 * Adds registered buttons to each of the game's ordinary menu bars and keeps them in step with the
 * registry. A global version number is bumped whenever registrations or their text change. Each
 * tracked bar stores the version it last synced to, and Update, the Setup postfix and the
 * UpdateMenuOptions postfix run Sync when the two differ, or only Layout when the screen size has
 * changed. Bars are keyed by native pointer, picked up by the Setup postfix or by Watch's scan,
 * and dropped in Update once collected. A click on a button runs a callback, opens a main-menu
 * screen, or toggles a popup page that is built on first use and closed when its bar hides,
 * another page opens, or the bar's popup overlay reports a press outside itself.
 */
using System;
using System.Collections.Generic;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// <summary>
///     Every ForgeUI button in the game's ordinary top menu bar. Each one becomes the same kind of control as "Return to
///     lobby" and opens a popup window with the same look.
///     The main menu has its own bar, rebuilt every time it appears, with one button that opens one of its own settings
///     pages. The two never meet: the popup control's outside-click handling closes the other bar's controls, which would
///     close a page while a script is still using it. Buttons added after a bar exists appear on the next frame.
/// </summary>
internal static class MenuBar
{
    /// <summary>
    /// Keyed by button Id. Its Ordered list sets the order in which Sync creates controls and
    /// Layout places them.
    /// </summary>
    private static readonly Registry<MenuBarButton> Registered = new();
    /// <summary>
    /// Keyed by the native object's pointer, so finding the same bar through Setup, Watch and
    /// ActiveBar always yields one shared Bar.
    /// </summary>
    private static readonly Dictionary<IntPtr, Bar> Bars = new();

    /// <summary>
    /// Only ever increases. A bar whose Version differs from this value is resynced on its next
    /// pass.
    /// </summary>
    private static int _version;
    /// <summary>
    /// Set only for the duration of Open's SetPopupVisible(false) call. While it is set, the
    /// BarPopups postfix returns at once, so overlay handling reached during that call neither
    /// raises PopupsHidden nor closes pages.
    /// </summary>
    private static bool _opening;

    /// <summary>
    /// Reused scratch list for the pointers of collected bars. They are removed after Update's
    /// loop, because Bars cannot change while it is being enumerated.
    /// </summary>
    private static readonly List<IntPtr> Gone = [];

    private sealed class Bar
    {
        public CM_MenuBar Native;
        /// <summary>
        /// Width and Height hold the screen size at the last Layout, so Update can relayout after a
        /// resize.
        /// </summary>
        public int Width;
        public int Height;
        /// <summary>
        /// Starts at -1, which _version never equals because it starts at 0 and only grows, so a
        /// newly tracked bar is always synced once.
        /// </summary>
        public int Version = -1;
        public readonly Dictionary<string, Entry> Entries = [];
    }

    /// <summary>
    /// One registered button as placed on one bar: its native control, its input route, and its
    /// lazily built page and tooltip.
    /// </summary>
    private sealed class Entry
    {
        public MenuBarButton Registration;
        public CM_MenuBarItem Item;
        /// <summary>
        /// Frame on which the page last closed. Click ignores a press on that same frame, so a
        /// press that closed the page earlier in the frame does not reopen it straight away.
        /// </summary>
        public int ClosedFrame = -1;
        /// <summary>
        /// Handle returned by Input.Route; Destroy hands it back to Input.Unroute.
        /// </summary>
        public nint Route;
        public MenuBarPage Page;
        public MenuBarTooltip Tip;
        /// <summary>
        /// MenuBarTooltip.On is tried at most once per entry; if it gives null, the entry stays
        /// without a tooltip.
        /// </summary>
        public bool TipTried;
    }

    // Where the page window sits on the game's bars, inside their own coordinates: one control's centre at half its
    // width, just below the bar.
    private const float PageY = -90f;
    /// <summary>
    /// Inset applied on every side of a page's content. With no background, a 1400 by 720 window
    /// gives content 1352 by 672.
    /// </summary>
    private const float ContentPadding = 24f;

    /// <summary>
    /// Upper bound passed to CorrectSizeToText, so a long title cannot widen a control past it.
    /// </summary>
    private const float MaxButtonWidth = 560f;

    /// <summary>
    /// Size used for every page window that Open creates.
    /// </summary>
    internal static readonly Vector2 PageSize = new(1400f, 720f);

    /// <summary>
    ///     Shows a button. An Id that is already shown gives nothing back.
    /// </summary>
    internal static MenuBarButton Add(MenuBarButton button)
    {
        // A non-null result means the Id is already held. The new button is then not registered
        // and the caller gets null.
        var taken = Registered.Add(button.Id, button);
        if (taken != null)
        {
            Plugin.Error("ui-menu-bar-button-not-added", $"Menu bar button not added: {taken}.");
            return null;
        }

        // Stale version: every tracked bar creates the new control on its next Sync.
        _version++;

        Watch();

        // Screen buttons also depend on the MenuScreen patch group, which is switched on only when
        // such a button appears.
        if (button.BuildScreen != null) PatchGroups.Ensure(PatchGroup.MenuScreen);

        return button;
    }

    /// <summary>
    ///     Switches the bar patches on, for the first button or the first question's window. Bars built
    ///     before that point never reached the Setup postfix, so they are found and tracked here.
    /// </summary>
    internal static void Watch()
    {
        // The group check makes Watch run its scan at most once. Later bars reach Track through
        // the Setup postfix instead.
        if (PatchGroups.Has(PatchGroup.MenuBar)) return;

        PatchGroups.Ensure(PatchGroup.MenuBar);
        // Only tracked here, not synced. Their Version of -1 makes the next Update sync them.
        foreach (var found in UnityEngine.Object.FindObjectsOfType<CM_MenuBar>()) Track(found);
    }

    internal static void Remove(MenuBarButton button)
    {
        // Removes only when this very instance holds the Id; otherwise the version is left alone.
        // The control itself disappears at the next Sync, once its Id is no longer live.
        if (!Registered.Remove(button.Id, button)) return;

        _version++;
    }

    /// <summary>
    /// Sync rewrites every entry's title and size, so a bump is enough for changed text to show on
    /// every bar.
    /// </summary>
    internal static void Changed()
    {
        _version++;
    }

    /// <summary>
    /// Pages hold content built in the old language, so each built page is destroyed. Those that
    /// were open are rebuilt at once through Open; closed ones are rebuilt on their next Open.
    /// Titles follow through the version bump.
    /// </summary>
    internal static void LanguageChanged()
    {
        _version++;
        MenuScreens.Rebuild();
        foreach (var bar in Bars.Values)
        {
            // Collected bars are skipped here; Update removes them from Bars.
            if (bar.Native == null || bar.Native.WasCollected) continue;

            foreach (var entry in bar.Entries.Values)
            {
                if (entry.Page == null) continue;

                var wasOpen = entry.Page.IsOpen;
                // Clearing Page makes Open take its build path and call Build again.
                entry.Page.Destroy();
                entry.Page = null;
                if (wasOpen)
                    try
                    {
                        Open(bar, entry.Registration, entry);
                    }
                    catch (Exception e)
                    {
                        Plugin.Error("ui-menu-bar-page",
                            $"Menu bar page '{entry.Registration.Id}' could not be reopened in the new language: {e}");
                    }
            }
        }
    }

    internal static void Update()
    {
        // Screens are updated even when no bar is tracked.
        MenuScreens.Update();

        if (Bars.Count == 0) return;

        Gone.Clear();
        foreach (var (pointer, bar) in Bars)
            if (bar.Native == null || bar.Native.WasCollected)
            {
                Gone.Add(pointer);
            }
            else
                try
                {
                    // A bar that is hidden, or whose base page is hidden, must not keep pages open
                    // over whatever is shown now.
                    if (!bar.Native.gameObject.activeInHierarchy ||
                        (bar.Native.m_basePage != null && !bar.Native.m_basePage.gameObject.activeInHierarchy))
                        CloseAll(bar);

                    // Sync ends with its own Layout, so a separate relayout is needed only when
                    // the version matches but the screen size changed.
                    if (bar.Version != _version)
                        Sync(bar);
                    else if (bar.Width != Screen.width || bar.Height != Screen.height)
                        Layout(bar);

                    foreach (var entry in bar.Entries.Values)
                    {
                        // Open pages are recentred on every pass, following any movement of the
                        // game's own buttons.
                        if (entry.Page?.IsOpen == true) CenterWindow(bar.Native, entry.Page.Window);
                        Tooltip(entry);
                    }
                }
                catch (Exception e)
                {
                    // The catch is per bar, so one failing bar does not stop the others from
                    // updating.
                    Plugin.Error("ui-menu-bar-buttons-failed-update", $"Menu bar buttons failed to update: {e}");
                }

        foreach (var pointer in Gone)
        {
            // Entries of a collected bar are torn down before the bar is forgotten.
            foreach (var entry in Bars[pointer].Entries.Values) Destroy(entry);

            Bars.Remove(pointer);
        }
    }

    /// <summary>
    /// Raised by BarPopups for any menu bar whose overlay saw a press outside itself, whether or
    /// not that bar is tracked.
    /// </summary>
    internal static event Action<CM_MenuBar> PopupsHidden;

    /// <summary>
    ///     The bar whose page is shown right now, or nothing.
    /// </summary>
    internal static CM_MenuBar ActiveBar()
    {
        // Returns the first bar, in dictionary order, that is active and whose base page is active
        // or absent.
        foreach (var bar in Bars.Values)
        {
            if (bar.Native == null || bar.Native.WasCollected) continue;

            if (bar.Native.gameObject.activeInHierarchy &&
                (bar.Native.m_basePage == null || bar.Native.m_basePage.gameObject.activeInHierarchy))
                return bar.Native;
        }

        return null;
    }

    private static Bar Track(CM_MenuBar native)
    {
        // Adds a Bar on first sight of a native bar, with Version -1 so that it is still unsynced.
        if (!Bars.TryGetValue(native.Pointer, out var bar)) Bars[native.Pointer] = bar = new Bar { Native = native };

        return bar;
    }

    /// <summary>
    /// Brings a bar's entries in line with the registry: one live control per registered button, in
    /// registry order, with current titles.
    /// </summary>
    private static void Sync(Bar bar)
    {
        // Captured before any work, so a bump made while Sync runs leaves the bar stale for the
        // next pass instead of being marked done.
        var version = _version;
        var live = new HashSet<string>(StringComparer.Ordinal);

        var ordered = Registered.Ordered;
        for (var i = 0; i < ordered.Count; i++)
        {
            var button = ordered[i];
            live.Add(button.Id);

            // Rebuilds when there is no entry, when the Id now belongs to another registration
            // (removed and re-added), or when the game collected the control.
            if (!bar.Entries.TryGetValue(button.Id, out var entry) ||
                !ReferenceEquals(entry.Registration, button) || entry.Item == null || entry.Item.WasCollected)
            {
                if (entry != null)
                {
                    Destroy(entry);
                    bar.Entries.Remove(button.Id);
                }

                bar.Entries[button.Id] = entry = Create(bar, button);
            }

            // Text and size are rewritten for kept entries too; this is how a language or title
            // change reaches existing controls and open page headers.
            var text = button.ShownTitle;
            entry.Item.SetText(RichText.Plain(text));
            entry.Item.CorrectSizeToText(0f, MaxButtonWidth);
            entry.Page?.SetTitle(text);
        }

        // Ids no longer registered are collected first and removed afterwards, since the
        // dictionary cannot change during enumeration.
        var removed = new List<string>();
        foreach (var (id, entry) in bar.Entries)
            if (!live.Contains(id))
            {
                removed.Add(id);
                Destroy(entry);
            }

        foreach (var id in removed) bar.Entries.Remove(id);

        // Widths may have changed with the new text, so positions are recomputed.
        Layout(bar);
        bar.Version = version;
    }

    // A whole control with no text of its own has nothing for the tooltip to wear.
    private static void Tooltip(Entry entry)
    {
        var item = entry.Item;
        if (item == null || item.WasCollected) return;

        // A tooltip is not shown while the entry's page is open, even if the control is hovered.
        var hovering = item.m_isHovering && entry.Page is not { IsOpen: true };
        if (entry.Tip == null)
        {
            // The tooltip is only created on the first hover of a button that has tooltip text.
            if (!hovering || entry.TipTried || entry.Registration.Tooltip == null) return;

            entry.TipTried = true;
            entry.Tip = MenuBarTooltip.On(item);
            if (entry.Tip == null) return;
        }

        // Called on every pass, with null text when not hovering, so the tooltip is hidden once
        // the pointer leaves.
        entry.Tip.Show(hovering ? entry.Registration.ShownTooltip : null, hovering);
    }

    private static void Destroy(Entry entry)
    {
        // Order: tooltip, input route, page, then the control's game object, which is destroyed
        // only if the game has not collected it already.
        entry.Tip?.Destroy();
        Input.Unroute(entry.Route);
        entry.Page?.Destroy();
        if (entry.Item != null && !entry.Item.WasCollected)
            UnityEngine.Object.Destroy(entry.Item.gameObject);
    }

    private static Entry Create(Bar bar, MenuBarButton button)
    {
        var native = bar.Native;
        // A missing prefab throws before anything is instantiated, so there is nothing to clean up
        // on that path.
        var go = UnityEngine.Object.Instantiate(native.m_menuBarItemPrefab ??
                                                throw new InvalidOperationException(
                                                    "the menu bar has no item prefab"), native.transform);
        try
        {
            go.name = "ForgeUI.MenuBar." + button.Id;
            NativeUi.StripLocalization(go);

            var item = go.GetComponent<CM_MenuBarItem>() ??
                       throw new InvalidOperationException("the menu bar item prefab has no CM_MenuBarItem");
            // Made like the game's own bar items, anchored top centre.
            item.SetAnchor(GuiAnchor.TopCenter, true);
            item.Setup(native.m_root, default);
            // Normal hover fading is on. Open turns it off while the page is open and Closed turns
            // it back on.
            item.m_alphaTextOnHover = true;
            item.CheckAndSetTextAlpha();

            var entry = new Entry { Registration = button, Item = item };
            // The click handler captures bar, button and entry, so a click always reaches this
            // exact entry.
            entry.Route = Input.Route(item, () => Click(bar, button, entry));
            return entry;
        }
        catch
        {
            // Any failure after instantiation deactivates and destroys the clone, then rethrows to
            // Sync.
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
            throw;
        }
    }


    /// <summary>
    /// Places the controls between the game's left-hand buttons and its right-hand controls.
    /// MenuBarLayout.Place gets the start, spacing, widths and limit, and gives an x or null for
    /// each control.
    /// </summary>
    private static void Layout(Bar bar)
    {
        var native = bar.Native;
        var screen = Screen.width;
        var height = Screen.height;

        var spacing = native.m_buttonLeftSpacing;
        float right = 0;
        // right is the far edge of the left-hand buttons, each counted as at least spacing wide. A
        // button at x 100 that is 80 wide, with spacing 120, gives 100 + 120 = 220.
        foreach (var p in new[] { native.m_settings, native.m_rundown, native.m_loadout })
            if (p != null && p.gameObject.activeSelf)
                right = Math.Max(right, p.transform.localPosition.x + Math.Max(p.GetSize().x, spacing));

        // The bar's far edge as it reaches: the near side of its lefthand-most shown control, the timer for a
        // running expedition next to the lobby's return buttons, or the party's status display.
        var left = float.PositiveInfinity;
        // left stays infinite when none of these right-hand controls is shown, leaving the row
        // unbounded.
        var rightButtons = new[] { native.m_exitLobbyAndExpedition, native.m_returnToLobby, native.m_quitGame };
        foreach (var p in rightButtons)
            if (p != null && p.gameObject.activeSelf)
                left = Math.Min(left, LeftEdge(native.transform, p.gameObject));

        if (native.m_expIcon != null && native.m_expIcon.gameObject.activeSelf)
            left = Math.Min(left, LeftEdge(native.transform, native.m_expIcon.gameObject));

        if (native.m_expText != null && native.m_expText.gameObject.activeInHierarchy)
            left = Math.Min(left, LeftEdge(native.transform, native.m_expText.gameObject));

        if (native.m_statusAlign != null && native.m_statusAlign.gameObject.activeInHierarchy)
            left = Math.Min(left, LeftEdge(native.transform, native.m_statusAlign.gameObject));

        var entries = new List<Entry>();
        var ordered = Registered.Ordered;
        // Only live controls, in registry order, so widths[i] and xs[i] line up with entries[i].
        for (var i = 0; i < ordered.Count; i++)
            if (bar.Entries.TryGetValue(ordered[i].Id, out var entry) &&
                entry.Item != null && !entry.Item.WasCollected)
                entries.Add(entry);

        var widths = new List<float>();
        foreach (var entry in entries) widths.Add(entry.Item.GetSize().x);

        var xs = MenuBarLayout.Place(right, spacing, widths, left);
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var item = entry.Item;
            var x = xs[i];

            // A control that does not fit is hidden and its page closed. The error is logged on
            // every Layout for as long as it still does not fit.
            if (x == null)
            {
                Plugin.Error("ui-menu-bar-button-does-not-fit",
                    $"Menu bar button '{item.gameObject.name}' does not fit before the game's status and right-hand buttons and is not shown.");
                entry.Page?.Close();
                item.SetVisible(false);
            }
            else
            {
                item.SetVisible(true);
                item.SetXOffset(x.Value);
            }
        }

        // Recorded only after placing, so Update relayouts only when the screen size differs from
        // this pass.
        bar.Width = screen;
        bar.Height = height;
    }

    // A control can span several bits of display, so its leftmost point is the smallest point on any of them.
    private static float LeftEdge(Transform bar, GameObject go)
    {
        // Stays infinite when nothing under the control is enabled, so that control does not limit
        // the row.
        var left = float.PositiveInfinity;
        foreach (var r in go.GetComponentsInChildren<Renderer>(false))
            if (r.enabled)
                left = Math.Min(left, bar.InverseTransformPoint(r.bounds.min).x);

        foreach (var c in go.GetComponentsInChildren<Collider2D>(false))
            if (c.enabled)
                left = Math.Min(left, bar.InverseTransformPoint(c.bounds.min).x);

        return left;
    }

    /// <summary>
    /// Accumulator for ButtonSpan, passed by ref through Extend. It starts at +infinity and
    /// -infinity, so the first shown button sets both ends.
    /// </summary>
    private struct ButtonArea
    {
        public CM_MenuBar native;
        public float left;
        public float right;
    }

    private static void Extend(CM_MenuBarItem item, ref ButtonArea area)
    {
        // Inactive items and items without a collider leave the span unchanged. The collider's
        // bounds are converted into the bar's local x.
        if (item == null || !item.gameObject.activeSelf || item.m_collider == null) return;

        area.left = Math.Min(area.left,
            area.native.transform.InverseTransformPoint(item.m_collider.bounds.min).x);
        area.right = Math.Max(area.right,
            area.native.transform.InverseTransformPoint(item.m_collider.bounds.max).x);
    }

    private static void Click(Bar bar, MenuBarButton button, Entry entry)
    {
        // Screen buttons call the click callback first, then open the screen; the callback runs
        // even when the screen cannot be opened.
        if (button.BuildScreen != null)
        {
            Notify(button.Id, button.OnClick);
            if (!MenuScreens.Open(button))
                Plugin.Error("ui-menu-bar-screen",
                    $"Menu bar screen '{button.Id}' could not be opened: the main menu has no settings page.");

            return;
        }

        // Without a page builder, the button is only a click callback, with its own error logging.
        if (button.Build == null)
        {
            try
            {
                button.OnClick();
            }
            catch (Exception e)
            {
                Plugin.Error("ui-menu-bar-button-click-failed",
                    $"Menu bar button '{button.Id}' click failed: {e}");
            }

            return;
        }

        Notify(button.Id, button.OnClick);

        // A click on a button whose page is open closes it, so the button toggles.
        if (entry.Page is { IsOpen: true })
        {
            entry.Page.Close();
            return;
        }

        if (entry.ClosedFrame == Time.frameCount) return;

        try
        {
            Open(bar, button, entry);
        }
        catch (Exception e)
        {
            Plugin.Error("ui-menu-bar-menu-bar-page",
                $"Menu bar page '{button.Id}' could not be opened: {e}");
        }
    }

    /// <summary>
    /// Hides the game's own popups, closes every page on this bar, builds this page on first use,
    /// then shows and centres it.
    /// </summary>
    private static void Open(Bar bar, MenuBarButton button, Entry entry)
    {
        var native = bar.Native;

        _opening = true;
        try
        {
            native.SetPopupVisible(false);
        }
        finally
        {
            _opening = false;
        }

        CloseAll(bar);

        if (entry.Page == null)
        {
            // The window and content root are made before Build, which then fills the page.
            var window = CreateWindow(native, RichText.Plain(button.ShownTitle), PageSize, out var root, out var size);
            var page = new MenuBarPage(button.Id, button.Mod.Texts, window, root, size, () => Closed(entry),
                button.OnClick) { Bar = native };
            try
            {
                // If Build throws, the half-built page is destroyed and the exception goes to the
                // caller. entry.Page stays null, so the next click tries again.
                button.Build(page);
            }
            catch
            {
                page.Destroy();
                throw;
            }

            entry.Page = page;
        }

        entry.Page.Show();
        CenterWindow(native, entry.Page.Window);
        // The title stays fully visible while the page is open; Closed restores hover fading.
        entry.Item.m_alphaTextOnHover = false;
        if (entry.Item.m_text != null)
            entry.Item.m_text.alpha = 1f;
    }

    /// <summary>
    ///     Opens one of this mod's bar buttons by Id and gives back whether it worked. Opening when it is already open gives
    ///     true without doing anything.
    /// </summary>
    internal static bool OpenNow(MenuBarButton button)
    {
        // Only page buttons can be opened this way.
        if (button.Build == null) return false;

        var bar = ActiveBar();
        if (bar == null) return false;

        var track = Track(bar);
        // Syncs a stale bar first, so a button added since the last pass already has its entry
        // here.
        if (track.Version != _version) Sync(track);

        if (!track.Entries.TryGetValue(button.Id, out var entry)) return false;
        if (entry.Page?.IsOpen == true) return true;

        try
        {
            Open(track, button, entry);
            return true;
        }
        catch (Exception e)
        {
            Plugin.Error("ui-menu-bar-menu-bar-page",
                $"Menu bar page '{button.Id}' could not be opened: {e}");

            return false;
        }
    }

    /// <summary>
    /// Tolerates a null callback and logs a throwing one, so the click's main action still runs.
    /// </summary>
    internal static void Notify(string id, Action clicked)
    {
        if (clicked == null) return;

        try
        {
            clicked();
        }
        catch (Exception e)
        {
            Plugin.Error("ui-menu-bar-page-click-callback-failed",
                $"Menu bar page '{id}' click callback failed: {e}");
        }
    }

    private static void Closed(Entry entry)
    {
        // Recorded before the control check, so the same-frame guard in Click still works even if
        // the control is gone.
        entry.ClosedFrame = Time.frameCount;
        if (entry.Item == null || entry.Item.WasCollected) return;

        entry.Item.m_alphaTextOnHover = true;
        entry.Item.CheckAndSetTextAlpha();
    }

    /// <summary>
    /// Screen buttons follow their screen the same way page buttons follow their page: while the
    /// screen is open, hover fading is off and the text stays fully visible.
    /// </summary>
    internal static void ScreenChanged()
    {
        foreach (var bar in Bars.Values)
        {
            if (bar.Native == null || bar.Native.WasCollected) continue;

            foreach (var entry in bar.Entries.Values)
            {
                if (entry.Registration.BuildScreen == null ||
                    entry.Item == null || entry.Item.WasCollected) continue;

                var open = MenuScreens.IsOpen(entry.Registration);
                entry.Item.m_alphaTextOnHover = !open;
                entry.Item.CheckAndSetTextAlpha();
                if (open && entry.Item.m_text != null)
                    entry.Item.m_text.alpha = 1f;
            }
        }
    }

    /// <summary>
    /// Closes every open page on every live bar, each bar in its own try so one failure does not
    /// stop the rest.
    /// </summary>
    internal static void Hidden()
    {
        // Before the bars: a screen that still fires on the leaving bar would slide back on top of the open
        // settings page and put the menu back to where it was before it opened.
        MenuScreens.Update();

        foreach (var bar in Bars.Values)
        {
            if (bar.Native == null || bar.Native.WasCollected) continue;

            try
            {
                CloseAll(bar);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-closing-menu-bar-pages-failed", $"Closing menu bar pages failed: {e}");
            }
        }
    }

    private static void CloseAll(Bar bar)
    {
        foreach (var entry in bar.Entries.Values)
            if (entry.Page is { IsOpen: true })
                entry.Page.Close();
    }

    // A popup window hung from a bar's own control: the game's popup window prefab, with its chrome kept and
    // anything of its own that says Settings or Options stripped. Content goes where it belongs, inside the
    // window's edges and below its title, chrome at the back.
    internal static CM_ScrollWindow CreateWindow(CM_MenuBar native, string title, Vector2 windowSize,
        out Transform root, out Vector2 size)
    {
        // The prefab is instantiated under the bar, so the window lives in the bar's coordinate
        // space.
        var go = UnityEngine.Object.Instantiate(native.m_popupWindowPrefab ??
                                                 throw new InvalidOperationException(
                                                     "the menu bar has no pop-up window prefab"),
            native.transform);
        CM_ScrollWindow window = null;
        try
        {
            go.name = "ForgeUI.MenuBarPage";
            NativeUi.StripLocalization(go);

            window = go.GetComponent<CM_ScrollWindow>() ??
                     throw new InvalidOperationException("the pop-up window prefab has no CM_ScrollWindow");
            window.Setup(native.m_root);
            // Presents the bar itself as the window's popup controller, with the bar's base page.
            window.SetupFromButton(new iCellMenuPopupController(native.Pointer), native.m_basePage);
            window.SetAnchor(GuiAnchor.TopCenter, true);
            // Starting position only; CenterWindow shifts x to the buttons' centre once the page
            // is shown.
            window.SetPosition(new Vector2(300f, PageY));
            window.SetSize(windowSize);
            window.SetHeader(title);
            window.ForcePopupLayer(true);
            window.SetVisible(true);

            var parent = window.transform;
            var background = window.m_background;
            var content = new GameObject("ForgeUI.PageContent") { layer = go.layer };
            content.transform.SetParent(parent, false);

            // Fallback used when the window has no background: the requested size minus padding on
            // each side.
            size = windowSize - new Vector2(ContentPadding * 2f, ContentPadding * 2f);
            if (background != null)
            {
                // Content is placed at the background's top left, inset by ContentPadding, at the
                // content container's depth. A background spanning x -700..700 and y -360..360
                // gives the point (-676, 336) and size 1352 by 672.
                var min = parent.InverseTransformPoint(background.bounds.min);
                var max = parent.InverseTransformPoint(background.bounds.max);
                var depth = window.m_contentContainer != null
                    ? parent.InverseTransformPoint(window.m_contentContainer.transform.position).z
                    : 0f;

                content.transform.localPosition = new Vector3(Math.Min(min.x, max.x) + ContentPadding,
                    Math.Max(min.y, max.y) - ContentPadding, depth);
                size = new Vector2(Math.Abs(max.x - min.x) - ContentPadding * 2f,
                    Math.Abs(max.y - min.y) - ContentPadding * 2f);
            }

            root = content.transform;
            // Hidden until shown: each reopening animates it back in from the bar.
            window.SetVisible(false);
            return window;
        }
        catch
        {
            // On failure, the window's listener is removed from the base page before the clone is
            // destroyed.
            if (window != null) MenuBarPage.RemoveListener(native.m_basePage, window.Pointer);
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
            throw;
        }
    }

    // Centres the page's background under the span of the game's own shown bar buttons.
    private static void CenterWindow(CM_MenuBar native, CM_ScrollWindow window)
    {
        var span = ButtonSpan(native);
        var background = window.m_background;
        if (span == null || background == null) return;

        var backgroundLeft = native.transform.InverseTransformPoint(background.bounds.min).x;
        var backgroundRight = native.transform.InverseTransformPoint(background.bounds.max).x;

        // Moves the background's midpoint onto the span's midpoint. A span of -400..600 with a
        // background of -700..700 gives a shift of 100 - 0 = 100.
        var shift = (span.Value.left + span.Value.right) / 2f - (backgroundLeft + backgroundRight) / 2f;

        var transform = window.transform;
        // The shift is measured in the bar's local space, so it goes through world space into the
        // window parent's local space.
        transform.localPosition += transform.parent.InverseTransformVector(native.transform.TransformVector(
            new Vector3(shift, 0f, 0f)));
    }

    private static (float left, float right)? ButtonSpan(CM_MenuBar native)
    {
        var area = new ButtonArea { native = native, left = float.PositiveInfinity, right = float.NegativeInfinity };
        Extend(area.native.m_settings, ref area);
        Extend(area.native.m_rundown, ref area);
        Extend(area.native.m_loadout, ref area);
        Extend(area.native.m_exitLobbyAndExpedition, ref area);
        Extend(area.native.m_returnToLobby, ref area);
        Extend(area.native.m_quitGame, ref area);

        // Null when no shown button with a collider widened the area, since left then stays above
        // right.
        return area.left < area.right ? (area.left, area.right) : null;
    }

    /// <summary>
    /// Tracks each bar as the game sets it up. With no registrations, it only marks the bar
    /// current, so Update does not sync it needlessly.
    /// </summary>
    [PatchGroupAttribute(PatchGroup.MenuBar)]
    [HarmonyPatch(typeof(CM_MenuBar), "Setup")]
    private static class BarSetup
    {
        [HarmonyPostfix]
        private static void Postfix(CM_MenuBar __instance)
        {
            try
            {
                var bar = Track(__instance);
                if (Registered.Ordered.Count > 0)
                    Sync(bar);
                else
                    bar.Version = _version;
            }
            catch (Exception e)
            {
                Plugin.Error("ui-adding-menu-bar-buttons-failed", $"Adding menu bar buttons failed: {e}");
            }
        }
    }

    /// <summary>
    /// After the game rearranges its own options, our controls are synced or re-placed to fit the
    /// new gaps. Bars are not tracked here while nothing is registered.
    /// </summary>
    [PatchGroupAttribute(PatchGroup.MenuBar)]
    [HarmonyPatch(typeof(CM_MenuBar), "UpdateMenuOptions")]
    private static class BarLayout
    {
        [HarmonyPostfix]
        private static void Postfix(CM_MenuBar __instance)
        {
            if (Registered.Ordered.Count == 0) return;

            try
            {
                var bar = Track(__instance);
                if (bar.Version != _version)
                    Sync(bar);
                else
                    Layout(bar);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-placing-menu-bar-buttons-failed", $"Placing menu bar buttons failed: {e}");
            }
        }
    }

    // The bar's popup overlay handles its own outside-click closing; once it has, the pages on that bar close too.
    [PatchGroupAttribute(PatchGroup.MenuBar)]
    [HarmonyPatch(typeof(CM_PopupOverlay), "OnBtnPressAnywhere")]
    private static class BarPopups
    {
        [HarmonyPostfix]
        private static void Postfix(CM_PopupOverlay __instance,
            Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem> hoverItems)
        {
            // Only overlays whose controller is a menu bar matter. PopupsHidden fires even for
            // bars not in Bars; pages close only on tracked ones.
            var native = __instance.m_controller?.TryCast<CM_MenuBar>();
            if (native == null || _opening || !PressedOutside(__instance, hoverItems)) return;

            try
            {
                PopupsHidden?.Invoke(native);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-window-menu-bar-failed-close", $"A window on the menu bar failed to close: {e}");
            }

            if (!Bars.TryGetValue(native.Pointer, out var bar)) return;

            try
            {
                CloseAll(bar);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-closing-menu-bar-pages-failed", $"Closing menu bar pages failed: {e}");
            }
        }

        /// <summary>
        /// False when the overlay is disabled or has no hover list, or when any hovered item is the
        /// overlay itself or one of its children. An empty hover list counts as outside.
        /// </summary>
        private static bool PressedOutside(CM_PopupOverlay popup,
            Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem> hover)
        {
            if (!popup.m_enabled || hover == null) return false;

            Il2CppReferenceArray<iCellMenuCursorItem> children = popup.m_childItems;
            for (var i = 0; i < hover.Count; i++)
            {
                var id = hover[i].ID;
                if (id == popup.ID) return false;

                if (children != null)
                    foreach (var child in children)
                        if (child.ID == id)
                            return false;
            }

            return true;
        }
    }
}
