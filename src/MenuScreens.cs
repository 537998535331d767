/*
 * Shows a menu bar button's screen inside the game's settings page. Open switches to Settings if
 * needed. Templates copies existing rows from the page, the button's BuildScreen fills the screen,
 * and Hide deactivates the page's own children, remembering them in PutAway so Restore can bring
 * them back. Update runs each frame to keep the screen in place. It closes the screen when the
 * page goes away, expires the toast and the pending confirmation, and takes the screen's pieces
 * down while a game popup is up. All of this shares static state, and a Harmony prefix on
 * ChangePage closes the screen unless Open itself is switching pages.
 */
using System;
using System.Collections.Generic;
using CellMenu;
using ForgeCore;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.EventSystems;
using Component = UnityEngine.Component;
using Object = UnityEngine.Object;

namespace ForgeUI;

/// <summary>Opens, holds and discards the open screen from inside the real settings page.</summary>
internal static class MenuScreens
{
    /// <summary>
    /// _button and _page stay set while a screen is open, and Rebuild needs both; a failed Build
    /// clears _button but leaves _page.
    /// </summary>
    private static MenuBarButton _button;
    private static MenuScreen _open;
    private static CM_PageSettings _page;
    /// <summary>
    /// Page children that Hide deactivated; Restore reactivates the live ones and empties the list.
    /// </summary>
    private static readonly List<GameObject> PutAway = [];
    /// <summary>
    /// True only during Open's own ChangePage call, so PageChanging does not close the screen being
    /// opened.
    /// </summary>
    private static bool _switching;
    private static string _toast = "";
    private static NoticeTone _toastTone;
    /// <summary>
    /// A negative value means no toast is timed; Update only expires toasts when this is zero or
    /// more.
    /// </summary>
    private static float _toastUntil = -1f;
    private static string _toastAction;
    private static Action _toastDo;

    private const float AskSeconds = 5f;
    /// <summary>
    /// Id of the item waiting for a second confirming press, or null; Update clears it AskSeconds
    /// after Ask.
    /// </summary>
    private static string _asking;
    private static float _askUntil;

    internal static bool IsOpen(MenuBarButton button) => _open != null && ReferenceEquals(_button, button);

    internal static void Toast(string text, NoticeTone tone, float seconds, string action, Action onAction)
    {
        _toast = text ?? "";
        _toastTone = tone;
        // The duration is floored at half a second, so 0.1 becomes 0.5 and a negative value also
        // becomes 0.5.
        _toastUntil = Frame.UnscaledTime + Math.Max(0.5f, seconds);
        _toastAction = action;
        _toastDo = onAction;
        var old = _open?.ToastPiece;
        // The old toast piece goes down at once; with a screen open, Rebuild then rebuilds it
        // under the new toast state.
        if (old != null && !old.WasCollected) old.SetActive(false);
        if (_open != null) Rebuild();
    }

    internal static bool ToastShowing => _toast.Length > 0 && Frame.UnscaledTime < _toastUntil;

    internal static void ShowToast(MenuScreen screen)
    {
        if (ToastShowing) screen.ShowToast(_toast, _toastTone, _toastAction, _toastDo);
    }

    internal static void CloseToast()
    {
        _toast = "";
        _toastUntil = -1f;
        _toastAction = null;
        _toastDo = null;
        var old = _open?.ToastPiece;
        if (old != null && !old.WasCollected) old.SetActive(false);
    }

    internal static bool Asking(string id) => _asking == id;

    /// <summary>
    /// The rebuild lets the screen redraw for the pending id; with no button or page set it does
    /// nothing.
    /// </summary>
    internal static void Ask(string id)
    {
        _asking = id;
        _askUntil = Frame.UnscaledTime + AskSeconds;
        Rebuild();
    }

    /// <summary>
    /// Returns whether a confirmation was pending, without rebuilding.
    /// </summary>
    internal static bool StopAsking()
    {
        var was = _asking != null;
        _asking = null;
        return was;
    }

    /// <summary>Put the screen on the page.</summary>
    internal static bool Open(MenuBarButton button)
    {
        var layer = GuiManager.MainMenuLayer;
        if (layer == null || button.BuildScreen == null) return false;
        var page = layer.GetPage(eCM_MenuPage.Settings)?.TryCast<CM_PageSettings>();
        if (page == null) return false;
        // Closing first restores any page children an earlier screen hid before a new screen hides
        // them again.
        Close();
        if (layer.m_currentPageEnum != eCM_MenuPage.Settings)
        {
            // ChangePage runs the prefix below; the finally resets the flag even if the switch
            // throws.
            _switching = true;
            try { layer.ChangePage(eCM_MenuPage.Settings, false); }
            finally { _switching = false; }
        }
        _button = button;
        _page = page;
        Build();
        // A failed Build leaves _open null, so false means nothing is shown.
        return _open != null;
    }

    /// <summary>Discard the screen's own objects and build it again.</summary>
    internal static void Rebuild()
    {
        if (_button == null || _page == null) return;
        Discard();
        Build();
    }

    private static void Build()
    {
        CM_PageSettings page = _page;
        MenuScreen screen;
        try
        {
            screen = Templates(page, _button.Mod.Texts);
        }
        catch (Exception x)
        {
            // The page's hidden children are restored and the button forgotten, so Rebuild stops
            // until the next Open.
            Plugin.Error("ui-menu-screen-cannot-be-shown",
                "Menu screen '" + _button.Id + "' cannot be shown: " + x);
            Restore();
            _button = null;
            return;
        }
        try
        {
            _button.BuildScreen(screen);
            screen.Finish();
        }
        catch (Exception x)
        {
            Plugin.Error("ui-menu-screen-could-not-be-built",
                "Menu screen '" + _button.Id + "' could not be built: " + x);
            // The partly built screen may already hold routes and objects, so they are removed
            // before the page is restored.
            Teardown(screen);
            Restore();
            _button = null;
            return;
        }
        _open = screen;
        // Hide needs _open set because it skips objects the screen owns.
        Hide();
        MenuBar.ScreenChanged();
    }

    /// <summary>Find the page's own button rows and a settings item to serve as the screen's
    /// templates.</summary>
    private static MenuScreen Templates(CM_PageSettings page, UITexts texts)
    {
        RectTransform holder = page.m_movingContentHolder
                               ?? throw new InvalidOperationException("the settings page has no content holder");
        GameObject row = null, action = null;
        for (var i = 0; i < holder.childCount; i++)
        {
            var child = holder.GetChild(i).gameObject;
            // The kit's own copies are skipped so a rebuild never uses its earlier pieces as
            // templates.
            if (child.name.StartsWith("ForgeUI.", StringComparison.Ordinal)) continue;
            // The first red framed child becomes the action template and the first framed one the
            // row; only the row is required.
            if (action == null && child.name.StartsWith("CM_RedButtonFramed", StringComparison.Ordinal)) action = child;
            else if (row == null && child.name.StartsWith("CM_ButtonFramed", StringComparison.Ordinal)) row = child;
        }
        var windows = page.m_allSettingsWindows;
        CM_ScrollWindow window = windows != null && windows.Count > 0 ? windows[0] : null;
        if (row == null || window == null)
            throw new InvalidOperationException("the settings page has not built its sections and windows yet");

        CM_SettingsItem item = null;
        // Several rows may be built with empty input holders; prefer one whose holder has something in it.
        foreach (CM_SettingsItem i in window.GetComponentsInChildren<CM_SettingsItem>(true))
        {
            // The first item is a fallback. With items A and B empty and C filled, A is taken,
            // then C replaces it and the loop stops.
            if (item == null || (i.m_inputAlign != null && i.m_inputAlign.childCount > 0))
            {
                item = i;
                if (i.m_inputAlign != null && i.m_inputAlign.childCount > 0) break;
            }
        }
        if (item == null) throw new InvalidOperationException("the settings window has no rows to copy");
        return new MenuScreen(page, holder, texts, row, action, window, item);
    }

    internal static void Update()
    {
        if (_open == null) return;
        // A collected or inactive page means the game has left it, so the screen closes.
        if (_page == null || _page.WasCollected || !_page.gameObject.activeInHierarchy) { Close(); return; }
        if (_toastUntil >= 0f && Frame.UnscaledTime >= _toastUntil) CloseToast();
        // An expired confirmation needs a rebuild so the screen stops showing the question.
        if (_asking != null && Frame.UnscaledTime >= _askUntil)
        {
            _asking = null;
            Rebuild();
        }
        // A failed rebuild leaves no screen to hold.
        if (_open == null) return;
        Yield(FocusStateManager.CurrentState == eFocusState.POPUP_WINDOW);
        // Hiding each frame catches page children the game turned back on; ones already inactive
        // are skipped, so PutAway gets no repeats.
        Hide();
        _open.Hold();
    }

    /// <summary>A game dialog takes the keyboard and the quit watcher, so the screen's own routes
    /// would let a keypress reach both at once. Take the screen's pieces down while one is up and
    /// put them back after, without touching the page.</summary>
    private static void Yield(bool popup)
    {
        if (popup)
        {
            // Only the first popup frame takes pieces down; later frames find Yielded filled and
            // return.
            if (Yielded.Count > 0 || _open == null) return;
            foreach (GameObject piece in _open.Created)
                if (piece != null && !piece.WasCollected && piece.activeSelf)
                {
                    piece.SetActive(false);
                    Yielded.Add(piece);
                }
        }
        else
        {
            foreach (GameObject piece in Yielded)
                if (piece != null && !piece.WasCollected) piece.SetActive(true);
            Yielded.Clear();
        }
    }

    private static readonly List<GameObject> Yielded = [];

    internal static void Close()
    {
        // The pending confirmation is dropped even when no screen is open.
        _asking = null;
        if (_open == null) return;
        CloseToast();
        Discard();
        Restore();
        _button = null;
        _page = null;
        MenuBar.ScreenChanged();
    }

    private static void Discard()
    {
        if (_open == null) return;
        Teardown(_open);
        _open = null;
    }

    private static void Teardown(MenuScreen screen)
    {
        // Input routes go first so no keypress reaches a piece being destroyed.
        foreach (var route in screen.Routes) Input.Unroute(route);
        screen.Routes.Clear();
        foreach (GameObject piece in screen.Created)
            if (piece != null && !piece.WasCollected)
            {
                // Destroy takes effect later in the frame, so the piece is hidden at once.
                piece.SetActive(false);
                Object.Destroy(piece);
            }
        screen.Created.Clear();
        screen.Mine.Clear();
        // Yielded may hold the destroyed pieces, and reactivating them later must not happen.
        Yielded.Clear();
    }

    private static void Hide()
    {
        RectTransform content = _page?.m_movingContentHolder;
        if (content == null || _open == null) return;
        // The resolution holder and tooltip are never hidden; children are matched by native
        // pointer, with IntPtr.Zero when either is missing.
        IntPtr resolution = _page.m_resolutionHolder != null ? _page.m_resolutionHolder.gameObject.Pointer : IntPtr.Zero;
        IntPtr tip = _page.m_tooltip != null ? _page.m_tooltip.gameObject.Pointer : IntPtr.Zero;
        for (var i = 0; i < content.childCount; i++)
        {
            var child = content.GetChild(i).gameObject;
            if (!child.activeSelf || child.Pointer == resolution || child.Pointer == tip) continue;
            if (_open.Mine.Contains(child.Pointer)) continue;
            child.SetActive(false);
            PutAway.Add(child);
        }
    }

    private static void Restore()
    {
        foreach (GameObject child in PutAway)
            if (child != null && !child.WasCollected) child.SetActive(true);
        PutAway.Clear();
    }

    internal static void PageChanging()
    {
        if (_switching) return;
        // A failed close is logged, not thrown into the game's ChangePage.
        try { Close(); }
        catch (Exception x) { Plugin.Error("ui-closing-menu-screen-failed", "Closing the menu screen failed: " + x); }
    }

    /// <summary>Close the screen when the game changes page. ChangePage is also how we opened Settings
    /// in the first place, so the close is suppressed while our own switch is running.</summary>
    [PatchGroup(PatchGroup.MenuScreen)]
    [HarmonyPatch(typeof(MainMenuGuiLayer), nameof(MainMenuGuiLayer.ChangePage))]
    private static class PageChange
    {
        /// <summary>
        /// The prefix runs before the game changes page, while the settings page's objects still
        /// exist.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix() => MenuScreens.PageChanging();
    }
}
