using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Unity.IL2CPP.Utils;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace ForgeUI;

/// <summary>
///     The gallery that replaces the game's loadout pop-up: a column of slot
///     buttons beside the window, the sort tabs as the window's headers, and
///     a stack of entry cards as its content.
/// </summary>
internal sealed partial class Picker
{
    private const float NativeWindowY = 350f;
    private const float Gap = 12f;
    private const float ContentPadding = 5f;
    private const float ColumnPadding = 14f;
    private const float TileGap = 10f;
    private const float TitleHeight = 52f;
    private const float MaxTile = 140f;
    private const float ListGap = 30f;
    /// <summary>The source whose picker was last taken down, kept for the frame it closed in.</summary>
    private static PickerSource? _lastClosed;
    private static int _closedFrame = -1;

    internal static Picker? Current { get; private set; }

    internal PickerSource Source { get; }

    /// <summary>Opens this origin's gallery, or takes it down when it is already open.</summary>
    internal static void Toggle(CM_PlayerLobbyBar bar, PickerSource source)
    {
        // A press from the source that is open, or that closed it this very
        // frame, only closes.
        if (Current?.Source == source || _closedFrame == Time.frameCount && _lastClosed == source)
        {
            Close();
            return;
        }
        Open(bar, source);
    }

    private static long _openRequest;

    /// <summary>Builds this origin's gallery, replacing any that is already open.</summary>
    internal static void Open(CM_PlayerLobbyBar bar, PickerSource source)
    {
        PatchGroups.Ensure(PatchGroup.Picker);
        // Each call takes a new request number. Close runs Source.Closed and other callbacks, and
        // one of them may open another picker. When that happens this request is no longer the
        // latest, so it gives way and does not build a second gallery over the newer one.
        var request = ++_openRequest;
        Close();
        if (request != _openRequest) return;
        try { _ = new Picker(bar, source); }
        catch (Exception error)
        {
            Plugin.Error("ui-picker-could-not-be-opened", "The picker could not be opened: " + error);
            // The constructor sets Current before any step that can throw, so a picker that failed
            // halfway is still current. Closing it here frees whatever it had already built. The
            // request check keeps this from closing a newer picker that was opened during the
            // failed build.
            if (request == _openRequest && Current != null) Close();
        }
    }

    /// <summary>Takes the gallery down and hides the game's window.</summary>
    internal static void Close()
    {
        var picker = Current;
        if (picker == null) return;
        try { picker._bar.HidePopup(); }
        catch (Exception error)
            { Plugin.Error("ui-hiding-picker-failed", "Hiding the picker failed: " + error); }
        picker.TakeDown(closing: true);
    }

    internal static void Tick()
    {
        Current?.Watch();
        // The closed source is kept for the whole frame it closed in, so a toggle later in that
        // frame still sees it. Destroyed objects also wait past that frame, so handlers running in
        // the same frame never reach a destroyed card.
        if (Time.frameCount == _closedFrame) return;
        _lastClosed = null;
        // Objects are only deactivated when they are released and are destroyed here, one frame
        // later. Entries that Unity has already collected are skipped.
        foreach (var dead in Dying)
            if (dead != null && !dead.WasCollected) UnityEngine.Object.Destroy(dead);
        Dying.Clear();
    }

    /// <summary>
    ///     Holds the gallery's place: the window goes back to the position it
    ///     was fitted to each time.
    /// </summary>
    internal static void Pin()
    {
        var picker = Current;
        // While the constructor is still running, _pinned has no fitted value yet, so holding the
        // window then would pull it to a zero position.
        if (picker == null || picker._disposed || picker._opening) return;
        try { picker.HoldStill(); }
        catch (Exception error)
            { Plugin.Error("ui-holding-picker-place-failed", "Holding the picker in place failed: " + error); }
    }

    private readonly CM_PlayerLobbyBar _bar;
    private readonly CM_ScrollWindow _window;
    private readonly GameObject _column;
    private readonly GameObject _decoration;
    private readonly GameObject _cardPrefab;
    private readonly List<(CM_LobbyScrollItem Button, PickerSlotSkin Skin, nint Route)> _slots = new();
    private readonly List<(CM_LobbyScrollItem Card, int Entry, PickerRowSkin Skin, nint Route)> _entryCards = new();
    private readonly PickerTabsSkin _tabSkin = new();
    private PickerColumnSkin? _columnSkin;
    private PickerDetailSkin? _detail;
    private nint _detailBox;
    private Rect _tile;
    private CM_Item? _columnHitArea;
    private nint _columnRoute;
    private readonly Vector3 _windowScale;
    private readonly Vector3 _windowPosition;
    private Vector2 _pinned;
    private bool _opening;
    private bool _disposed;
    private int _tab = -1;
    private int _slot;
    private int _focus = -1;
    private string? _warning;
    private string[] _tabs = Array.Empty<string>();
    private int _entriesTab = -2;
    private bool _hasClear;
    private string? _slotsHeader;

    private Picker(CM_PlayerLobbyBar bar, PickerSource source)
    {
        Source = source;
        // Current is set first so that Toggle, Pin and the Harmony prefix can see the picker while
        // it is being built. _opening stays true until the column has been laid out.
        Current = this;
        _opening = true;
        _bar = bar;
        _window = bar.m_popupScrollWindow ?? throw new InvalidOperationException("the bar has no loadout pop-up window");
        _cardPrefab = bar.m_scrollWindowCardPrefab ?? throw new InvalidOperationException("the bar has no card prefab");
        var infoBoxPrefab = bar.m_popupInfoBoxWeaponPrefab ?? throw new InvalidOperationException("the bar has no weapon info box prefab");
        var size = new Vector2(PickerWidth, CM_PlayerLobbyBar.POPUP_HEIGHT);
        _windowScale = _window.transform.localScale;
        _windowPosition = _window.transform.localPosition;
        // Keeps the starting slot in the range 0 to SlotCount - 1. With no slots it falls back to
        // 0, and Refresh then sets it to -1.
        _slot = Math.Clamp(source.FirstSlot(), 0, Math.Max(0, source.SlotCount - 1));

        _window.hasInfoBox = true;
        _window.m_infoBoxWidth = CM_PlayerLobbyBar.WEAPON_INFOBOX_WIDTH;
        _window.RespawnInfoBoxFromPrefab(infoBoxPrefab);
        // The window goes over its item lists and calls each item's methods, so a destroyed entry
        // left in a list would fail once the window is sized and shown.
        DropDeadItems(_window); // Destroyed items left in the window's lists are dropped.
        _window.SetSize(size);
        _window.SetPosition(new Vector2(0, NativeWindowY));
        // The slot column belongs to the window, in the window's own layer.
        // LayOutColumn lays it out.
        _column = new GameObject("ForgeUI.PickerSlots") { layer = _window.gameObject.layer };
        _column.transform.SetParent(_window.transform, false);
        _decoration = new GameObject("ForgeUI.ColumnDecoration") { layer = _column.layer };
        _decoration.transform.SetParent(_column.transform, false);
        // Refresh runs while _opening is true, so it creates the slot buttons and cards but skips
        // the column layout and slot drawing. Those steps wait until the pop-up is shown.
        Refresh();
        // The pop-up has to be up before the column is laid out and the
        // window fitted.
        bar.ShowPopup();
        LayOutColumn(out var blockLeft);
        Fit(blockLeft);
        _window.UpdatePopupChildItems();
        // Runs after UpdatePopupChildItems, because that call lays out the headers and content in
        // the game's own way, and this step only adjusts what it produced.
        SettleLayout();
        _opening = false;
        // Slots and rows are drawn only after _opening is cleared. DrawSlots also needs _tile,
        // which only LayOutColumn sets.
        DrawSlots();
        DrawRows();
        PickerSkin.Clip(_window);
    }

    private void Watch()
    {
        if (_disposed || _opening) return;
        if (_window == null || _window.WasCollected) { TakeDown(closing: false); return; }
        // A window hidden from elsewhere closes the picker, so the bar does not
        // keep its pop-up registered.
        if (!_window.gameObject.activeInHierarchy) { Close(); return; }
    }

    private void Fit(float blockLeft)
    {
        var background = _window.m_background ?? throw new InvalidOperationException("the pop-up window has no background");
        var own = _window.transform;
        var panel = LocalBounds(background.bounds, own);
        var columnRight = panel.Left + PickerWidth;
        var wallHalf = CM_PlayerLobbyBar.POPUP_WIDTH / 2f;
        // Panning the page moves the window's parent, not the window.
        var pan = own.parent != null ? PagePan.Offset(CM_PageLoadout.Current, own) : Vector3.zero;
        // PickerFit returns a scale and a left edge for the block made of the column plus the
        // window, fitted between -POPUP_WIDTH/2 and +POPUP_WIDTH/2.
        var (scale, exactLeft) = PickerFit.Fit(blockLeft, columnRight, -wallHalf, wallHalf);
        var y = own.localPosition.y;
        own.localScale = _windowScale * scale;
        // _pinned holds the position without the page pan. HoldStill takes the current pan off
        // again every time, so the window stays where it was fitted while the page moves.
        _pinned = new Vector2(exactLeft, y);
        // The pan is taken off because localPosition is measured in the parent's space, and the
        // page's pan has already moved that parent.
        own.localPosition = new Vector3(exactLeft - pan.x, y - pan.y, own.localPosition.z);
    }

    /// <summary>The pan the page gave the window's parent, or none.</summary>
    private Vector3 PanOffset(Transform? parent)
        => parent != null ? PagePan.Offset(CM_PageLoadout.Current, _window.transform) : Vector3.zero;

    private void HoldStill()
    {
        if (_window == null || _window.WasCollected) return;
        var own = _window.transform;
        // The pan is parent-local, so the held position has to subtract it.
        var pan = PanOffset(own.parent);
        var held = new Vector3(_pinned.x - pan.x, _pinned.y - pan.y, own.localPosition.z);
        // The position is only written when it differs, so a window already in place is not
        // touched.
        if (own.localPosition != held) own.localPosition = held;
    }

    /// <summary>
    ///     Carries on tidying once the game has finished its own fitting.
    ///     It lifts the headers clear of the top of the background and
    ///     scrolls the content so its first card sits below the top of the
    ///     background.
    /// </summary>
    private void SettleLayout()
    {
        var preview = _window.m_background;
        if (preview == null) return;
        var previewTop = preview.bounds.max.y;
        // The window's settled scale, so the pad keeps its size when the
        // window is scaled to fit.
        var scale = _window.transform.lossyScale.y;

        var headers = _window.m_headers;
        var lowest = 0f;
        if (headers != null)
            foreach (var header in headers)
            {
                var cover = header?.GetComponentInChildren<BoxCollider2D>(true);
                if (cover != null)
                    lowest = Math.Max(lowest, previewTop + TileGap * scale - WorldY(cover, false));
            }
        if (lowest > 0f && headers != null)
            foreach (var header in headers)
                if (header != null) header.transform.position += new Vector3(0f, lowest, 0f);
        const float TopPad = 8f;
        var first = _entryCards.Count > 0 ? _entryCards[0].Card.GetComponentInChildren<BoxCollider2D>(true) : null;
        // A positive overhang means the first card's top edge sits above the background top less
        // an 8-unit pad, scaled. For example, a top at 5.2 with previewTop 5.0 and a scaled pad of
        // 0.08 gives 0.28.
        var overhang = first == null ? 0f : WorldY(first, true) - (previewTop - TopPad * scale);
        if (overhang <= 0f) return;
        // The content shifts down one overhang. The window's memory of the
        // resting position moves with it, or the window would fit itself back
        // to where it was drawn.
        var transform = _window.m_contentContainer.transform;
        // The world shift is turned into the container parent's local units, because
        // m_originalContentPosition is stored in that space.
        var local = transform.parent.InverseTransformVector(new Vector3(0f, -overhang, 0f)).y;
        transform.position += new Vector3(0f, -overhang, 0f);
        var original = _window.m_originalContentPosition;
        original.y += local;
        _window.m_originalContentPosition = original;
    }

    /// <summary>The world y of a collider's top edge or bottom edge.</summary>
    private static float WorldY(BoxCollider2D box, bool topEdge) => box.transform.TransformPoint(new Vector3(
        0f,
        box.offset.y + (topEdge ? 1f : -1f) * box.size.y / 2f,
        0f)).y;

    /// <summary>The parent's own space bounds of a world space bounds.</summary>
    private static (float Left, float Right, float Bottom, float Top) LocalBounds(Bounds bounds, Transform t)
    {
        // Both corners are transformed and then sorted with min and max. A mirrored or rotated
        // transform can swap which corner is the smaller one.
        var a = t.InverseTransformPoint(bounds.min);
        var b = t.InverseTransformPoint(bounds.max);
        return (Math.Min(a.x, b.x), Math.Max(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.y, b.y));
    }

    private const float PickerWidth = 1380f;
    private const float TileWidth = 330f;
    private const int MaxTabs = 5;
    private const float TabGap = 4f;
    private const float TabReach = 6f;
    private const float ListInset = 8f;

    private (CM_LobbyScrollItem Button, PickerSlotSkin Skin, nint Route) SlotButton(CM_LobbyScrollItem prefab, int slot)
    {
        var host = UnityEngine.Object.Instantiate(prefab.gameObject, _column.transform);
        host.name = "ForgeUI.Slot" + (slot + 1);
        NativeUi.StripLocalization(host);
        if (!host.activeSelf) host.SetActive(true);
        var item = host.GetComponent<CM_LobbyScrollItem>() ?? throw new InvalidOperationException("the APPAREL button copy has no CM_LobbyScrollItem");
        // A fresh press event replaces the one copied from the APPAREL button, so a press does not
        // also fire the game's clothes menu.
        item.m_onBtnPress = new UnityEngine.Events.UnityEvent();
        item.m_parentBar = _bar;
        item.m_useInfoPopup = false;
        item.ForcePopupLayer(true);
        var texts = host.GetComponentsInChildren<TextMeshPro>(true);
        foreach (var text in texts) NativeUi.SetText(text, "");
        // Routing the press picks this button's slot.
        var route = Input.Route(item, () => { Clicked(PickerClick.Slot); ChooseSlot(slot); });
        // Registered as a non-content item, so the window handles input for it but does not scroll
        // it with the cards.
        _window.AddNonContentItem(item);
        return (item, PickerSlotSkin.On(item, texts.Length > 0 ? texts[0] : null), route);
    }

    /// <summary>
    ///     Lays the slot buttons out as a column left of the window, one tile
    ///     per owned slot. The game sizes those buttons for its own menu, so
    ///     the copies are given the size the column needs.
    /// </summary>
    private void LayOutColumn(out float columnLeft)
    {
        var background = _window.m_background ?? throw new InvalidOperationException("the pop-up window has no background");
        var own = _window.transform;
        var panel = LocalBounds(background.bounds, own);
        var windowLeft = panel.Left;
        var bottom = panel.Bottom;
        var top = panel.Top;
        var height = top - bottom;

        // The first button's own rect is the rung the tiles are centred on.
        var rung = _slots.Count > 0 ? ItemRect(_slots[0].Button) : new Rect(-225f, -27.5f, 450f, 55f);
        var count = Math.Max(1, _slots.Count);
        var available = height - TitleHeight - ColumnPadding;
        // Each tile's height is the space left after the title and padding, split across the slots
        // with TileGap between them. It never goes above MaxTile. Its floor is the smaller of the
        // prefab's own height and an even share of the space. For example, a height of 600 and 3
        // slots give (600 - 52 - 14 - 20) / 3 = 171.3, which is clamped to 140.
        var tile = Math.Clamp((available - (count - 1) * TileGap) / count, Math.Min(rung.height, available / count), MaxTile);
        _tile = new Rect(rung.center.x - TileWidth / 2f, rung.center.y - tile / 2f, TileWidth, tile);

        // The column sits one gap clear of the window's left edge.
        const float ColumnWidth = TileWidth + ColumnPadding * 2f;
        var columnRight = windowLeft - Gap;
        // The value reported back is the column's left edge, which Fit uses as the left of the
        // whole block.
        columnLeft = columnRight - ColumnWidth;

        // The column sits at the depth of the content container, or of the
        // window when there is none.
        var frame = _window.m_contentContainer != null ? _window.m_contentContainer.transform : own;
        // The content container's depth, measured in the window's space, puts the column in the
        // same depth band as the cards.
        var rungZ = own.InverseTransformPoint(frame.position).z;
        _column.transform.localRotation = Quaternion.identity;
        _column.transform.localScale = Vector3.one;
        _column.transform.localPosition = new Vector3(0f, 0f, rungZ);

        // A clickable area behind the whole column, so a press between the
        // buttons lands on an item of the pop-up.
        if (_columnHitArea == null)
        {
            var area = new GameObject("ForgeUI.ColumnHitArea") { layer = _column.layer };
            area.transform.SetParent(_column.transform, false);
            _columnHitArea = area.AddComponent<CM_Item>();
            _columnHitArea.m_collider = area.AddComponent<BoxCollider2D>();
            _columnHitArea.Setup();
            _columnHitArea.m_onBtnPress = new UnityEngine.Events.UnityEvent();
            // The hit area answers nothing.
            _columnRoute = Input.Route(_columnHitArea, () => { });
            _columnHitArea.ForcePopupLayer(true);
            _window.AddNonContentItem(_columnHitArea);
        }
        // Over the window's own top and bottom. LayOutColumn runs again when
        // the column changes, so the box keeps pace with it.
        // z = 1 puts the hit area behind the slot buttons, which sit at z = 0, so a press on a
        // button reaches the button first.
        _columnHitArea.transform.localPosition = new Vector3((columnLeft + columnRight) / 2f, (bottom + top) / 2f, 1f);
        _columnHitArea.m_collider.size = new Vector2(ColumnWidth, height);

        if (_columnSkin == null)
        {
            var label = _slots.Count > 0 ? _slots[0].Button.GetComponentInChildren<TextMeshPro>(true) : null;
            _columnSkin = new PickerColumnSkin(_decoration.transform, background, label);
        }
        _columnSkin.Draw(Rect.MinMaxRect(columnLeft, bottom, columnRight, top), Source.SlotsHeader);

        // One tile per owned slot, stacked down from the title, each centred
        // on the column.
        var tileTop = top - TitleHeight;
        foreach (var (item, _, _) in _slots)
        {
            var part = item.transform;
            part.localRotation = Quaternion.identity;
            part.localScale = Vector3.one;
            // The collider's offset is in the button's own space, so the
            // tile's centre is subtracted before the button is hung on the
            // column's centre line.
            var box = item.m_collider ?? item.GetComponent<BoxCollider2D>();
            if (box != null)
            {
                box.offset = _tile.center;
                box.size = new Vector2(_tile.width, _tile.height);
            }
            // The collider is centred on _tile.center inside the button, so the button is moved by
            // that amount. This puts the tile's centre on the column's centre line, half a tile
            // below the running top.
            part.localPosition = new Vector3((columnLeft + columnRight) / 2f - _tile.center.x, tileTop - tile / 2f - _tile.center.y, 0f);
            tileTop -= tile + TileGap;
        }
    }

    private static Rect ItemRect(CM_Item item)
    {
        var box = item.m_collider ?? item.GetComponent<BoxCollider2D>();
        if (box == null) return new Rect(-225f, -27.5f, 450f, 55f);
        return new Rect(box.offset - box.size / 2f, box.size);
    }

    private void DrawSlots()
    {
        if (_tile.width <= 0f) return; // The column has not been laid out yet.
        for (var slot = 0; slot < _slots.Count; slot++)
            _slots[slot].Skin?.Draw(_tile, Source.SlotCard(slot, slot == _slot), slot + 1, slot == _slot);
    }

    private void Tabs()
    {
        _window.ResetHeaders();
        for (var index = 0; index < _tabs.Length; index++)
        {
            var captured = index;
            _window.AddHeader(RichText.Plain(_tabs[index]), index, new Action<int>(_ => SelectTab(captured)));
        }
    }

    /// <summary>A tab out of range only refreshes the window.</summary>
    private void SelectTab(int tab)
    {
        if (_disposed) return;
        try
        {
            // Tabs past MaxTabs have no header, so an index from there counts as out of range, the
            // same as a negative one.
            if (tab < 0 || tab >= Math.Min(Source.Tabs.Count, MaxTabs)) { Refresh(); return; }
            _tab = tab;
            _focus = -1;
            _warning = null;
            Refresh();
        }
        catch (Exception error)
            { Plugin.Error("ui-switching-picker-tab-failed", "Switching the picker to tab " + tab + " failed: " + error); }
    }

    /// <summary>
    ///     The game's own card, set up as a weapon picker card without its
    ///     info popup and with a press event of its own.
    /// </summary>
    private CM_LobbyScrollItem Card(Transform parent, string name)
    {
        var host = UnityEngine.Object.Instantiate(_cardPrefab, parent);
        host.name = name;
        NativeUi.StripLocalization(host);
        var item = host.GetComponent<CM_LobbyScrollItem>() ?? throw new InvalidOperationException("the card prefab has no CM_LobbyScrollItem");
        var slotItem = item.TryCast<CM_InventorySlotItem>();
        if (slotItem != null)
            slotItem.SetupAsWeaponPicker();
        item.m_useInfoPopup = false;
        if (item.m_infoPopup != null) item.m_infoPopup.gameObject.SetActive(false);
        item.m_onBtnPress = new UnityEngine.Events.UnityEvent();
        item.ForcePopupLayer(true);
        return item;
    }

    private static Il2CppSystem.Collections.Generic.List<iScrollWindowContent> Content(IEnumerable<CM_LobbyScrollItem> cards)
    {
        var list = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
        // The window takes its content as iScrollWindowContent wrappers built on each card's
        // native pointer.
        foreach (var card in cards) list.Add(new iScrollWindowContent(card.Pointer));
        return list;
    }

    /// <summary>
    ///     Replaces the entry cards with one card per entry, and a Clear card
    ///     first when there is one, and hands them to the window as its content.
    /// </summary>
    private void BuildEntries(int count, bool hasClear)
    {
        // The old cards are released first.
        foreach (var (item, _, _, route) in _entryCards) Release(item, route);
        _entryCards.Clear();
        // The Clear card uses entry index -1, so the entries keep their indices 0 to count - 1, in
        // step with Source.Entries.
        if (hasClear) AddEntry(-1, "ForgeUI.Clear");
        for (var entry = 0; entry < count; entry++) AddEntry(entry, "ForgeUI.Entry" + entry);
        _entriesTab = _tab;
        _hasClear = hasClear;
        _window.SetContentItems(Content(_entryCards.Select(entry => entry.Card)), 5f);
    }

    private void AddEntry(int entry, string name)
    {
        var card = Card(_window.transform, name);
        var route = Input.Route(card, () =>
        {
            Clicked(PickerClick.Entry);
            Pick(entry);
        }, inside =>
        {
            // Only entering a card changes the focus. Hovering the card that already has focus
            // does not redraw it.
            if (!inside || _disposed || _focus == entry) return;
            _focus = entry;
            _warning = null;
            try
            {
                DrawRows();
                Info();
            }
            catch (Exception error)
                { Plugin.Error("ui-picker-source-failed-describe-cards", "Picker source " + Source.GetType().FullName + " failed to describe its cards: " + error); }
        });
        _entryCards.Add((card, entry, PickerRowSkin.On(card), route));
    }

    private static void Release(CM_LobbyScrollItem card, nint route)
    {
        Input.Unroute(route);
        // The route is always unrouted, even when the card is already gone, so no handler is left
        // holding the card.
        if (card == null || card.WasCollected) return;
        card.gameObject.SetActive(false);
        Dying.Add(card.gameObject);
    }

    /// <summary>
    ///     Takes from the window's lists anything the window still holds but the game has already
    ///     destroyed, since the window goes over both lists and reaches each entry's own methods.
    /// </summary>
    private static void DropDeadItems(CM_ScrollWindow window)
    {
        var content = window.m_contentItems;
        if (content != null)
        {
            // Goes backwards so that removing an item does not shift the items still to be
            // checked.
            for (var index = content.Count - 1; index >= 0; index--)
            {
                // Content entries are interface wrappers, so each one is cast back to a Unity
                // object to see whether it has been destroyed.
                var item = content[index]?.TryCast<UnityEngine.Object>();
                if (item == null || item.WasCollected) content.RemoveAt(index);
            }
        }
        var extra = window.m_nonContentItems;
        if (extra != null)
        {
            for (var index = extra.Count - 1; index >= 0; index--)
                if (extra[index] == null || extra[index].WasCollected) extra.RemoveAt(index);
        }
    }

    private void Clicked(PickerClick click)
    {
        if (_disposed) return;
        try { Source.Clicked(click); }
        catch (Exception error)
            { Plugin.Error("ui-picker-source-failed-click", "Picker source " + Source.GetType().FullName + " failed on a " + click + " click: " + error); }
    }

    private void ChooseSlot(int slot)
    {
        if (_disposed) return;
        if (slot < 0 || slot >= Source.SlotCount) { Refresh(); return; }
        _slot = slot;
        _focus = -1;
        _warning = null;
        Refresh();
    }

    private void Pick(int entry)
    {
        if (_disposed) return;
        string? warning;
        try
        {
            // The state is checked again before calling the source, because the source's tabs,
            // slots or entries may have changed since the cards were built. Any mismatch only
            // redraws the window.
            if (_slot < 0 || _slot >= Source.SlotCount || _tab < 0 || _tab >= Math.Min(Source.Tabs.Count, MaxTabs)
                || entry < -1 || (entry == -1 ? Source.ClearCard == null : entry >= Source.Entries(_tab).Count))
            { Refresh(); return; }
            warning = Source.Pick(_slot, _tab, entry);
        }
        catch (Exception error)
        {
            Plugin.Error("ui-picker-source-failed-pick", "Picker source " + Source.GetType().FullName + " failed to pick: " + error);
            return;
        }
        _focus = entry;
        _warning = warning;
        // A clean pick moves on, so a run of picks fills the owned slots in
        // order and a second trip is not needed to reach the next one.
        if (warning == null) _slot = Source.SlotAfterPick(_slot);
        Refresh();
    }

    /// <summary>Lays the window out for what is there now, and keeps the rest.</summary>
    internal void Refresh()
    {
        if (_disposed) return;
        try
        {
            var tabs = Source.Tabs.Take(MaxTabs).ToArray();
            // _entriesTab starts at -2 so the first Refresh always builds the headers, even when
            // there are no tabs.
            var tabsChanged = _entriesTab == -2 || !tabs.AsSpan().SequenceEqual(_tabs);
            if (tabsChanged)
            {
                _tabs = tabs;
                _tab = tabs.Length == 0 ? -1 : 0;
                _focus = -1;
                _warning = null;
                Tabs();
            }

            var slots = Math.Max(0, Source.SlotCount);
            // With no slots, _slot becomes -1, and Pick and the focus check treat that as having
            // no slot.
            var clamped = slots == 0 ? -1 : Math.Clamp(_slot, 0, slots - 1);
            if (clamped != _slot) { _slot = clamped; _focus = -1; _warning = null; }
            var slotsChanged = _slots.Count != slots;
            if (slotsChanged)
            {
                foreach (var (item, _, route) in _slots)
                {
                    // The old buttons are taken out of the window's input list before they are
                    // released, so the window never reaches a deactivated button.
                    if (_window.m_nonContentItems != null && item != null && !item.WasCollected)
                        _window.m_nonContentItems.Remove(item);
                    Release(item, route);
                }
                _slots.Clear();
                var prefab = _bar.m_clothesButton ?? throw new InvalidOperationException("the bar has no APPAREL button");
                for (var slot = 0; slot < slots; slot++) _slots.Add(SlotButton(prefab, slot));
            }

            var entries = _tab >= 0 ? (IReadOnlyList<PickerCard>)Source.Entries(_tab) : Array.Empty<PickerCard>();
            var clear = _tab >= 0 ? Source.ClearCard : null;
            var entriesChanged = tabsChanged || _entriesTab != _tab || _hasClear != (clear != null)
                || _entryCards.Count != entries.Count + (clear != null ? 1 : 0);
            if (entriesChanged)
            {
                // The focus index points at the card it was set on, and that
                // card may have been filtered out.
                _focus = -1;
                BuildEntries(entries.Count, clear != null);
            }
            // -1 means no focus. Any focus without a slot or tab, or past the end of the list, is
            // reset to -1.
            if (_slot < 0 || _tab < 0 || _focus < -1 || _focus >= entries.Count) _focus = -1;
            var slotsHeader = Source.SlotsHeader;
            if (!_opening && (slotsChanged || _slotsHeader != slotsHeader))
            {
                // The scale and position go back to their native values before the layout runs
                // again. LayOutColumn and Fit measure from the current transform, so they would
                // otherwise build on the last fit.
                _window.transform.localScale = _windowScale;
                _window.transform.localPosition = new Vector3(0f, NativeWindowY, _windowPosition.z);
                LayOutColumn(out var blockLeft);
                Fit(blockLeft);
                PickerSkin.Clip(_window);
            }
            _slotsHeader = slotsHeader;

            if (!_opening)
                DrawSlots();
            DrawRows(entries, clear);
            if (tabsChanged || entriesChanged || slotsChanged)
            {
                if (_tab >= 0) _window.SelectHeader(_tab);
                _window.UpdatePopupChildItems();
                SettleLayout();
            }
            _tabSkin.Draw(_window, _tabs, _tab);
            Info();
        }
        catch (Exception error)
            { Plugin.Error("ui-picker-source-failed-describe-cards", "Picker source " + Source.GetType().FullName + " failed to describe its cards: " + error); }
    }

    /// <summary>Draws the cards again from the source's current entries.</summary>
    private void DrawRows()
    {
        var entries = _tab >= 0 ? (IReadOnlyList<PickerCard>)Source.Entries(_tab) : Array.Empty<PickerCard>();
        DrawRows(entries, _tab < 0 ? null : Source.ClearCard);
    }

    /// <summary>
    ///     Draws the cards from the entries they were given. The cards match
    ///     the entries by their list index: a card with no entry is skipped.
    /// </summary>
    private void DrawRows(IReadOnlyList<PickerCard> entries, PickerCard? clear)
    {
        var grew = false;
        var listRight = ListRight();
        foreach (var (_, entry, skin, _) in _entryCards)
        {
            if (skin == null) continue;
            var card = entry < 0 ? clear : entry < entries.Count ? entries[entry] : null;
            if (card == null) continue;
            skin.Draw(card, entry == _focus, listRight);
            grew |= skin.Grew;
        }
        // A card that grew is clipped back inside the window.
        if (grew) PickerSkin.Clip(_window);
    }

    /// <summary>The right edge the list may reach: the info box's left edge less a gap, or an unclipped stand in.</summary>
    private float ListRight()
    {
        var box = _window.InfoBox?.m_collider;
        // With no info box, the list has no right limit, and the rows are drawn unclipped.
        if (box == null || box.WasCollected) return float.PositiveInfinity;
        var panel = box.transform.TransformPoint(new Vector3(box.offset.x - box.size.x / 2f, box.offset.y, 0f));
        return panel.x - ListGap * _window.transform.lossyScale.x;
    }

    private void TakeDown(bool closing)
    {
        if (_disposed) return;
        _disposed = true;
        // Current is cleared before the cleanup below runs. Source.Closed may open a new picker,
        // and that picker must not be taken down here.
        if (Current == this) Current = null;
        // Remembered so a press in this same frame only closes.
        _lastClosed = Source;
        _closedFrame = Time.frameCount;
        try
        {
            if (_window != null && !_window.WasCollected)
            {
                // Hidden on the way out, so nothing of the picker shows while
                // the pop-up finishes closing.
                if (closing) _window.SetVisible(false);
                // The content list is replaced instead of cleared, so the window no longer holds
                // the released cards.
                _window.m_contentItems = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
                var extras = _window.m_nonContentItems;
                if (extras != null)
                {
                    foreach (var (item, _, _) in _slots)
                        if (item != null && !item.WasCollected) extras.Remove(item);
                    if (_columnHitArea != null && !_columnHitArea.WasCollected) extras.Remove(_columnHitArea);
                }
                // The info box's main icon is turned back on for the game's own
                // next use of the window.
                if (_window.InfoBox?.m_infoMainIcon != null) _window.InfoBox.m_infoMainIcon.enabled = true;
                _window.transform.localScale = _windowScale;
                _window.transform.localPosition = _windowPosition;
            }
        }
        catch (Exception error)
            { Plugin.Error("ui-emptying-pop-up-lists-after-picker", "Emptying the pop-up lists after the picker failed: " + error); }
        try
        {
            _tabSkin.Destroy();
            _detail?.Destroy();
            _detail = null;
        }
        catch (Exception error)
            { Plugin.Error("ui-removing-pickers-tabs-details-failed", "Removing the picker's tabs and details failed: " + error); }
        foreach (var (item, _, route) in _slots) Release(item, route);
        foreach (var (item, _, _, route) in _entryCards) Release(item, route);
        _slots.Clear();
        _entryCards.Clear();
        Input.Unroute(_columnRoute);
        if (_column != null && !_column.WasCollected)
        {
            _column.SetActive(false);
            Dying.Add(_column);
        }
        // Last, once everything the cards were riding on is gone.
        try { if (closing && _window != null && !_window.WasCollected) _window.ClearContent(); }
        catch (Exception error)
            { Plugin.Error("ui-clearing-pop-up-after-picker-failed", "Clearing the pop-up after the picker failed: " + error); }
        try { Source.Closed(); }
        catch (Exception error)
            { Plugin.Error("ui-picker-source-failed-closing", "Picker source " + Source.GetType().FullName + " failed on closing: " + error); }
    }

    private static readonly List<GameObject> Dying = new();

    /// <summary>
    ///     Another pop-up of the bar opening while the gallery is still up takes
    ///     the gallery down first, and drops destroyed items from the window's
    ///     lists before the game's own pop-up uses them.
    /// </summary>
    [PatchGroup(PatchGroup.Picker)]
    [HarmonyPatch]
    private static class BarShowOwnPopup
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.ShowWeaponSelectionPopup));
            yield return AccessTools.Method(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.ShowClothesSelect));
            yield return AccessTools.Method(typeof(CM_PlayerLobbyBar), nameof(CM_PlayerLobbyBar.ShowBoosterImplantTeamView));
            // Every overload of this one.
            foreach (var method in AccessTools.GetDeclaredMethods(typeof(CM_PlayerLobbyBar)))
                if (method.Name == nameof(CM_PlayerLobbyBar.ShowBoosterImplantSelect)) yield return method;
        }

        [HarmonyPrefix]
        private static void Prefix(CM_PlayerLobbyBar __instance)
        {
            try
            {
                var picker = Picker.Current;
                // The gallery is not taken down while it is still being built. The constructor
                // calls ShowPopup, and that call must not take down the picker it is building.
                if (picker != null && !picker._opening) picker.TakeDown(closing: false);
                if (__instance.m_popupScrollWindow != null)
                    DropDeadItems(__instance.m_popupScrollWindow);
            }
            catch (Exception error)
                { Plugin.Error("ui-preparing-games-own-pop-up-failed", "Preparing the game's own pop-up failed: " + error); }
        }
    }

}
