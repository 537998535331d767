using System;
using System.Collections.Generic;
using System.Linq;
using CellMenu;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The mod buttons drawn down the HOST SERVER SETTINGS side of the lobby.
/// </summary>
/// <remarks>
/// One copy of each registered button on every lobby bar, cloned from the bar's own
/// APPAREL button the way <see cref="NativeUi"/> clones the accept prompt's yes and no.
/// <see cref="Update"/> keeps the copies beside the game's button and in step with it;
/// their own taps are listened for here.
/// </remarks>
internal static class LobbyButtons
{
    private static readonly Registry<LobbyButton> Registered = new();

    /// <summary>Per bar (native-pointer identity): the button id to its copy.</summary>
    private static readonly Dictionary<nint, Dictionary<string, Copy>> Copies = new();

    /// <summary>
    /// Reused every Update so collecting dead bars does not allocate each frame.
    /// </summary>
    private static readonly List<nint> Gone = new();

    internal static LobbyButton Add(LobbyButton button)
    {
        // A non-null result is the reason for refusal; the caller then gets null instead of the
        // button.
        var problem = Registered.Add(button.Id, button);
        if (problem is not null)
        {
            Plugin.Error("ui-lobby-button-not-added", "Lobby button not added: " + problem + ".");
            return null;
        }
        return button;
    }

    internal static void Remove(LobbyButton button)
    {
        // Only the exact registered instance removes the entry, so a stale handle cannot take out
        // a newer button with the same id.
        if (!Registered.Remove(button.Id, button))
            return;
        // Its copies on every bar go with it.
        foreach (var bar in Copies.Values)
            if (bar.Remove(button.Id, out var copy))
                Destroy(copy);
    }

    private sealed class Copy
    {
        internal GameObject Root;
        /// <summary>
        /// Handle from Input.Route, released in Destroy so taps stop reaching a discarded copy.
        /// </summary>
        internal nint Route;
        internal LobbyButtonSkin Skin;
        internal string Title, Note, Tip;
        /// <summary>
        /// Hover is set by the input route; ShownHover and Drawn record what the skin last drew, so
        /// a redraw happens only on change.
        /// </summary>
        internal bool Hover, ShownHover, Drawn;
    }

    private static void Destroy(Copy copy)
    {
        Input.Unroute(copy.Route);
        if (copy.Root != null && !copy.Root.WasCollected)
        {
            // Off before Destroy so a copy not yet cleared cannot flash for a frame.
            copy.Root.SetActive(false);
            UnityEngine.Object.Destroy(copy.Root);
        }
    }

    /// <summary>
    /// How many mod buttons the given bar is showing right now, counted from the bar's
    /// own copies rather than the registry, which also knows buttons that are registered
    /// but not visible to the local player. An unknown bar is 0.
    /// </summary>
    internal static int ShownOn(nint bar)
    {
        if (!Copies.TryGetValue(bar, out var copies))
            return 0;
        var shown = 0;
        foreach (var copy in copies.Values)
            if (copy.Root != null && !copy.Root.WasCollected && copy.Root.activeSelf)
                shown++;
        return shown;
    }

    internal static void Update()
    {
        // No copies and no buttons: nothing to clean up or draw.
        if (Copies.Count == 0 && Registered.Ordered.Count == 0)
            return;
        Gone.Clear();
        // A bar counts as alive if any one of its copies still has a live object; a bar whose
        // copies are all gone is dropped.
        foreach (var (key, bar) in Copies)
        {
            var alive = false;
            foreach (var copy in bar.Values)
            {
                if (copy.Root != null && !copy.Root.WasCollected)
                {
                    alive = true;
                    break;
                }
            }
            if (!alive)
                Gone.Add(key);
        }
        // Removal waits until the scan ends, since Copies cannot change while it is enumerated.
        foreach (var bar in Gone)
        {
            // The previous lobby's bars are gone; their copies go with them.
            foreach (var copy in Copies[bar].Values)
                Destroy(copy);
            Copies.Remove(bar);
        }

        var page = CM_PageLoadout.Current;
        // Without registered buttons nothing is synced, but dead bars were still cleared above.
        if (page == null || page.WasCollected || Registered.Ordered.Count == 0)
            return;
        var bars = page.m_playerLobbyBars;
        if (bars == null)
            return;
        for (var slot = 0; slot < bars.Length; slot++)
        {
            var bar = bars[slot];
            if (bar == null || bar.WasCollected)
                continue;
            try
            {
                // Each bar is synced in its own try, so one failing bar does not stop the rest.
                Sync(bar);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-lobby-buttons-failed-update", "Lobby buttons failed to update: " + e);
            }
        }
    }

    private static void Sync(CM_PlayerLobbyBar bar)
    {
        var anchor = bar.m_clothesButton;
        if (anchor == null || anchor.WasCollected)
        {
            // No APPAREL button to copy from: these buttons simply do not show.
            Plugin.Error("ui-lobby-buttons-cannot-be-shown-lobby",
                "Lobby buttons cannot be shown: a lobby bar has no APPAREL button to copy.");
            return;
        }
        if (!Copies.TryGetValue(bar.Pointer, out var copies))
            Copies[bar.Pointer] = copies = new Dictionary<string, Copy>();

        var origin = anchor.transform.localPosition;
        var barActive = anchor.gameObject.activeInHierarchy;
        // Counts only visible buttons, so hidden ones leave no gap in the layout.
        var slot = 0;
        var ordered = Registered.Ordered;
        for (var index = 0; index < ordered.Count; index++)
        {
            var button = ordered[index];
            // A handler can remove another registration mid-loop.
            if (!Registered.Contains(button.Id, button))
                continue;
            // A throwing check hides only its own button.
            bool visible;
            try
            {
                // With no Visible check, a button shows only on the local player's bar, and never
                // while the bar itself is inactive.
                visible = barActive && (button.Visible?.Invoke(bar) ?? bar.m_player != null && bar.m_player.IsLocal);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-lobby-button-visibility-check-failed",
                    $"Lobby button '{button.Id}' visibility check failed: {e}");
                visible = false;
            }
            // Checked again after each callback, since the visibility check or the note can also
            // unregister the button.
            if (!Registered.Contains(button.Id, button))
                continue;
            string note = null;
            if (visible)
                note = NoteThisFrame(button);
            if (!Registered.Contains(button.Id, button))
                continue;
            if (!copies.TryGetValue(button.Id, out var copy) || copy.Root == null || copy.Root.WasCollected)
            {
                // A copy whose object the game destroyed is built again.
                if (copy != null)
                    Destroy(copy);
                copies[button.Id] = copy = Create(bar, anchor, button);
            }

            // SetActive is called only on change, so an unchanged state costs nothing per frame.
            if (copy.Root.activeSelf != visible)
                copy.Root.SetActive(visible);
            if (!visible)
                continue;

            // For example, the third visible button takes slot 2, whatever hidden buttons come
            // before it.
            var (dx, dy) = LobbyLayout.Offset(slot++, Plugin.OffsetX, Plugin.OffsetY);
            var target = new Vector3(origin.x + dx, origin.y + dy, origin.z);
            if (copy.Root.transform.localPosition != target)
                copy.Root.transform.localPosition = target;

            var title = button.ShownTitle;
            var shownTip = copy.Hover ? button.ShownTooltip : null;
            // Redrawing only on change keeps the canvas work off frames where nothing moved.
            if (copy.Drawn && copy.Title == title && copy.Note == note &&
                copy.ShownHover == copy.Hover && copy.Tip == shownTip)
                continue;
            // A copy with no skin shows as a plain APPAREL clone with nothing drawn on it.
            copy.Skin?.Draw(title, note, copy.Hover, shownTip);
            copy.Title = title;
            copy.Note = note;
            copy.Tip = shownTip;
            copy.ShownHover = copy.Hover;
            copy.Drawn = true;
        }
    }

    /// <summary>
    /// The note for the button, asked at most once per frame however many bars are being
    /// drawn: it is a shared state (a vote, a timer), not a function of the bar.
    /// </summary>
    private static string NoteThisFrame(LobbyButton button)
    {
        if (button.Note == null)
            return null;
        // With four bars drawn in one frame, Note runs once and the other three reuse its value.
        if (button.NoteFrame == Time.frameCount)
            return button.NoteValue;
        // The frame is stamped before the call, so a throwing note is not retried on other bars in
        // the same frame.
        button.NoteFrame = Time.frameCount;
        try
        {
            button.NoteValue = button.Note();
        }
        catch (Exception e)
        {
            Plugin.Error("ui-lobby-button-note-failed",
                $"Lobby button '{button.Id}' note failed: {e}");
            button.NoteValue = null;
        }
        return button.NoteValue;
    }

    /// <summary>A clone of the bar's own APPAREL button whose own press does nothing.</summary>
    private static Copy Create(CM_PlayerLobbyBar bar, CM_LobbyScrollItem clothes, LobbyButton button)
    {
        // Parented beside the original, so localPosition offsets are measured from the APPAREL
        // button.
        var go = UnityEngine.Object.Instantiate(clothes.gameObject, clothes.transform.parent);
        go.name = "ForgeUI.LobbyButton." + button.Id;
        // Stripped before the labels are used, so the game's localization cannot write its APPAREL
        // text back over them.
        NativeUi.StripLocalization(go);
        var item = go.GetComponent<CM_LobbyScrollItem>()
                   ?? throw new System.InvalidOperationException("the APPAREL button copy has no CM_LobbyScrollItem");
        // An empty event, so a press on the copy never does what APPAREL does.
        item.m_onBtnPress = new UnityEngine.Events.UnityEvent();
        // Keeps the parent bar of the original on the copy.
        item.m_parentBar = clothes.m_parentBar;
        var copy = new Copy { Root = go };
        copy.Skin = LobbyButtonSkin.On(item);
        // A tap on this copy goes to the registration the copy was built for.
        copy.Route = Input.Route(item, () =>
        {
            try
            {
                button.OnClick(bar);
            }
            catch (Exception e)
            {
                Plugin.Error("ui-lobby-button-click-failed",
                    $"Lobby button '{button.Id}' click failed: {e}");
            }
        }, inside => copy.Hover = inside);
        return copy;
    }
}
