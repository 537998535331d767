using System;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeUI;

/// <summary>
/// Shared helpers for the skinned pickers: handing the list's rows to its clipping, the art a panel shows, and an item's box.
/// </summary>
internal static class PickerSkin
{
    // Hands the list's rows to its clip feeder; after one failure it stops trying.
    private static bool _clipFailed;

    /// <summary>
    /// Only the first failure is logged; every later call returns at once, so a broken clip feeder
    /// costs one error rather than one per frame.
    /// </summary>
    internal static void Clip(CellMenu.CM_ScrollWindow window)
    {
        if (_clipFailed) return;
        try
        {
            var feeder = window.m_uiClipFeeder;
            if (feeder == null) return;
            // Runs on every call, so each redraw of the list hands the clip feeder its current
            // rows again.
            feeder.Setup(true);
        }
        catch (Exception e)
        {
            // Set before logging, so a failure inside the log call still leaves the flag raised.
            _clipFailed = true;
            Plugin.Error("ui-picker-rows-could-not-be-handed", "The picker rows could not be handed to the list's clipping: " + e);
        }
    }

    /// <summary>
    /// What fills a picker's art panel: the sprite trimmed to its silhouette; null for none.
    /// </summary>
    internal static Sprite Picture(Sprite icon) => icon == null ? null : IconSilhouette.Trimmed(icon);

    /// <summary>
    /// A row or a slot's plate, in its own frame: the box its collider marks, else <paramref name="fallback"/>.
    /// </summary>
    internal static Rect Box(Component item, Rect fallback)
        => MenuCanvas.BoxIn(item.transform, item.GetComponent<BoxCollider2D>() ?? item.GetComponentInChildren<BoxCollider2D>(true), fallback);
}

/// <summary>One of the pickers' cards: what it shows and how much it asks.</summary>
public sealed class PickerCard
{
    public string Title = "";
    public string Subtitle = "";
    public Sprite Icon;

    /// <summary>The tint of the card's rail and subtitle; <c>null</c> for the built-in look.</summary>
    public Color? Accent;

    /// <summary>Slots currently holding it — the card shows the count in a corner badge while it's above zero.</summary>
    public int Equipped;
}

/// <summary>What a picker's details box shows for the picked entry.</summary>
public sealed class PickerInfo
{
    public Color? Accent;
    public Sprite Icon;
    public string Title = "";
    public string Subtitle = "";
    public string Body = "";
    public System.Collections.Generic.IReadOnlyList<Sprite> Badges = Array.Empty<Sprite>();
    public System.Collections.Generic.IReadOnlyList<PickerStat> Stats = Array.Empty<PickerStat>();
    public System.Collections.Generic.IReadOnlyList<PickerReadout> Readouts = Array.Empty<PickerReadout>();
}

/// <summary>One stat bar of the details box: its value out of its maximum (1 to 10).</summary>
public readonly struct PickerStat
{
    public PickerStat(string label, int value, int max = 5)
    {
        Label = label ?? "";
        // Max is clamped first because Value is clamped against it: (7, 20) gives Max 10 and Value
        // 7, and (-3, 0) gives Max 1 and Value 0.
        Max = Math.Clamp(max, 1, 10);
        Value = Math.Clamp(value, 0, Max);
    }

    public string Label { get; }
    public int Value { get; }
    public int Max { get; }
}

/// <summary>One readout at the details box's foot: a value with its unit and a fill share, or an unlimited mark.</summary>
public readonly struct PickerReadout
{
    public PickerReadout(string label, string value, string unit = "", float fill = 0f)
    {
        Label = label ?? "";
        Value = value ?? "";
        Unit = unit ?? "";
        // A fill outside 0 to 1 is pinned to the range: 1.4 draws a full bar and -0.2 draws none.
        Fill = Math.Clamp(fill, 0f, 1f);
        Endless = false;
    }

    private PickerReadout(string label)
    {
        Label = label ?? "";
        Value = Unit = "";
        // An unlimited readout always shows a full fill bar, with no value or unit.
        Fill = 1f;
        Endless = true;
    }

    public static PickerReadout Unlimited(string label) => new PickerReadout(label);

    public string Label { get; }
    public string Value { get; }
    public string Unit { get; }
    public float Fill { get; }
    public bool Endless { get; }
}

/// <summary>One content card's row in a picker's list, drawn over the game's card.</summary>
internal sealed class PickerRowSkin
{
    private readonly MenuCanvas _canvas;
    private readonly CellMenu.CM_LobbyScrollItem _card;

    private PickerRowSkin(MenuCanvas canvas, CellMenu.CM_LobbyScrollItem card)
    {
        _canvas = canvas;
        _card = card;
    }

    /// <summary>Whether the canvas grew since it was last asked.</summary>
    internal bool Grew => _canvas.TakeGrown();

    internal static PickerRowSkin On(CellMenu.CM_LobbyScrollItem card)
    {
        var sprite = card.GetComponentInChildren<SpriteRenderer>(true);
        var text = card.m_nameText ?? card.GetComponentInChildren<TextMeshPro>(true);
        if (sprite == null || text == null)
        {
            Plugin.Error("ui-picker-card-has-no-sprite", "A picker card has no sprite or text to draw its row with; it shows the game's card.");
            return null;
        }
        // The row's canvas sorts one above the card's topmost renderer so it draws over the game's
        // art.
        var canvas = new MenuCanvas(card.transform, "ForgeUI.Row", sprite, text, MenuCanvas.TopOrder(card) + 1);
        // The game's own sprites and text are hidden so only the skinned row shows.
        canvas.VeilOriginals();
        return new PickerRowSkin(canvas, card);
    }

    /// <param name="data">What the row shows.</param>
    /// <param name="focus">The cursor is on it.</param>
    /// <param name="listRight">The right edge of the list: the row's plate is cut back to it where it reaches past, never
    /// narrower than it is tall.</param>
    internal void Draw(PickerCard data, bool focus, float listRight)
    {
        var art = PickerSkin.Box(_card, new Rect(-400f, -60f, 800f, 120f));
        // Puts the list's right edge into the card's local space, using the card's own y and z, so
        // it compares with the collider box.
        var local = ((Component)_card).transform.InverseTransformPoint(new Vector3(listRight, ((Component)_card).transform.position.y, ((Component)_card).transform.position.z)).x;
        // The right edge is only pulled in, never pushed out, and never past xMin + height, so the
        // row stays at least as wide as it is tall. Example: box -400..400, height 120, edge at
        // -350 gives -400..-280.
        if (local < art.xMax) art = Rect.MinMaxRect(art.xMin, art.yMin, Math.Max(art.xMin + art.height, local), art.yMax);
        var plate = MenuCanvas.Inset(art, 2f);
        var h = plate.height;
        var cy = plate.center.y;
        var r = h * 0.12f;
        var equipped = data.Equipped > 0;

        var canvas = _canvas;
        canvas.Begin();
        canvas.Plate(plate, r, focus ? MenuLook.Raised : MenuLook.Panel);
        canvas.Frame(plate, r, focus ? MenuLook.Line : equipped ? MenuLook.LineMid : MenuLook.LineDim);
        // the card's state rail at the plate's left: lit while focused, else the accent faded
        canvas.Rect(Rect.MinMaxRect(plate.xMin + 2f, plate.yMin + h * 0.16f, plate.xMin + (focus ? 6f : 4f), plate.yMax - h * 0.16f), focus ? MenuLook.Line : MenuLook.Faded(data.Accent ?? MenuLook.LineDim, 0.7f), 0f);

        // the picture in its bay, or a short rule where there is none
        var inset = h * 0.07f;
        // The bay is 1.55 times the plate's height wide: a 116-high plate gives a bay about 180
        // wide, starting about 14 in from the left edge.
        var bay = Rect.MinMaxRect(plate.xMin + inset + 6f, plate.yMin + inset, plate.xMin + inset + 6f + h * 1.55f, plate.yMax - inset);
        canvas.Plate(bay, h * 0.08f, MenuLook.Bay);
        var picture = PickerSkin.Picture(data.Icon);
        if (picture != null) canvas.Icon(picture, MenuCanvas.Inset(bay, h * 0.05f), Color.white);
        else canvas.Rect(new Rect(bay.center.x - bay.width * 0.15f, bay.center.y - 1f, bay.width * 0.3f, 2f), MenuLook.LineDim, 0f);

        var left = bay.xMax + h * 0.20f;
        // The text stops short of the corner, further back when the count badge needs room: 0.95
        // of the height then, otherwise 0.20.
        var corner = equipped ? plate.xMax - h * 0.95f : plate.xMax - h * 0.20f;
        bool twoLines = data.Subtitle.Length > 0;
        // With no subtitle the title sits on the centre line; with one it moves up 0.13 of the
        // height to make room below.
        canvas.Text(data.Title, left, twoLines ? cy + h * 0.13f : cy, h * 0.30f, focus || equipped ? MenuLook.Line : MenuLook.Text, HudAlign.Left, corner - left);
        if (twoLines)
        {
            var dotSize = h * 0.085f;
            var qy = cy - h * 0.22f;
            canvas.Rect(new Rect(left, qy - dotSize / 2f, dotSize, dotSize), data.Accent ?? MenuLook.Dim, 0f);
            canvas.Text(data.Subtitle, left + dotSize * 1.8f, qy, h * 0.17f, data.Accent ?? MenuLook.Dim, HudAlign.Left, corner - left - dotSize * 1.8f);
        }

        // how many slots already hold it, in a badge at the corner
        if (equipped)
        {
            // The badge spans 0.85 to 0.19 of the height in from the right edge, which falls
            // inside the 0.95 the text leaves clear.
            var badge = new Rect(plate.xMax - h * 0.85f, cy - h * 0.22f, h * 0.66f, h * 0.44f);
            canvas.Plate(badge, h * 0.10f, MenuLook.Amber);
            canvas.Text(MenuLook.Number(data.Equipped), badge.center.x, badge.center.y, h * 0.3f, MenuLook.Ink, HudAlign.Centre);
        }

        canvas.End();
    }
}

/// <summary>
/// One slot card of a picker: its number, its art and its name, with an arrow while it is the chosen one.
/// </summary>
internal sealed class PickerSlotSkin
{
    private readonly MenuCanvas _canvas;

    private PickerSlotSkin(MenuCanvas canvas) => _canvas = canvas;

    internal static PickerSlotSkin On(CellMenu.CM_LobbyScrollItem slot, TextMeshPro text)
    {
        var sprite = slot.GetComponentInChildren<SpriteRenderer>(true);
        if (sprite == null || text == null)
        {
            Plugin.Error("ui-picker-slot-has-no-sprite", "A picker slot has no sprite or text to draw its tile with; it shows the game's button.");
            return null;
        }
        var canvas = new MenuCanvas(slot.transform, "ForgeUI.SlotTile", sprite, text, MenuCanvas.TopOrder(slot) + 1);
        canvas.VeilOriginals();
        return new PickerSlotSkin(canvas);
    }

    internal void Draw(Rect box, PickerCard data, int number, bool chosen)
    {
        var canvas = _canvas;
        var cut = 12f;
        var picture = PickerSkin.Picture(data.Icon);
        bool clear = picture == null;
        canvas.Begin();

        var h = box.height;
        var w = box.width;
        // the card's plate, its rail lit while chosen, and the slot's number at the corner
        canvas.Plate(box, cut, chosen ? MenuLook.Raised : MenuLook.Panel);
        canvas.Frame(box, cut, chosen ? MenuLook.Line : MenuLook.LineDim);
        // A card's accent overrides the chosen state's colour for the rail; only the rail's width,
        // 6 or 4, still marks the choice.
        canvas.Rect(Rect.MinMaxRect(box.xMin + 3f, box.yMin + 3f, box.xMin + (chosen ? 9f : 7f), box.yMax - cut - 2f), data.Accent ?? (chosen ? MenuLook.Amber : MenuLook.LineDim), 0f);
        canvas.Text(MenuLook.Number(number), box.xMax - 12f, box.yMax - 15f, 16f, chosen ? MenuLook.Line : MenuLook.Dim, HudAlign.Right);

        var nameColor = clear ? MenuLook.Dim : chosen ? MenuLook.Line : MenuLook.Text;
        Rect art;
        // Cards 100 or taller stack the name above the art. Shorter ones put the art at the left,
        // 1.3 times the height wide.
        if (h >= 100f)
        {
            art = Rect.MinMaxRect(box.xMin + 24f, box.yMin + 46f, box.xMax - 40f, box.yMax - 10f);
            canvas.Text(data.Title, box.xMin + 18f, box.yMin + 25f, 22f, nameColor, HudAlign.Left, w - 36f);
        }
        else
        {
            // short cards: the art box leads at the left, the name runs to its right
            art = Rect.MinMaxRect(box.xMin + 16f, box.yMin + 6f, box.xMin + 16f + h * 1.30f, box.yMax - 6f);
            canvas.Text(data.Title, art.xMax + 14f, box.center.y, 22f, nameColor, HudAlign.Left, box.xMax - 40f - art.xMax - 14f);
        }
        if (picture != null) canvas.Icon(picture, art, Color.white);
        else
        {
            // no art: a small cross in its place
            var c = art.center;
            canvas.Rect(new Rect(c.x - 9f, c.y - 1f, 18f, 2f), MenuLook.LineDim, 0f);
            canvas.Rect(new Rect(c.x - 1f, c.y - 9f, 2f, 18f), MenuLook.LineDim, 0f);
        }

        // the chosen slot's arrow, past the card's right edge
        if (chosen) canvas.Picture(UIKitSprites.Arrow(ArrowDirection.Right), new Rect(box.xMax + 4f, box.center.y - 9f, 12f, 18f), MenuLook.Line);

        canvas.End();
    }
}

/// <summary>One column's panel of a picker, with its heading.</summary>
internal sealed class PickerColumnSkin
{
    private readonly MenuCanvas _canvas;

    internal PickerColumnSkin(Transform parent, SpriteRenderer like, TextMeshPro text)
        => _canvas = new MenuCanvas(parent, "ForgeUI.ColumnPanel", like, text, like.sortingOrder + 1);

    internal void Draw(Rect box, string heading)
    {
        var canvas = _canvas;
        canvas.Begin();

        canvas.Plate(box, 16f, MenuLook.Ink);
        canvas.Frame(box, 16f, MenuLook.LineMid);
        canvas.Text(heading, box.xMin + 18f, box.yMax - 22f, 16f, MenuLook.Dim, HudAlign.Left, box.width - 36f);
        // the heading's underline
        canvas.Rect(Rect.MinMaxRect(box.xMin + 18f, box.yMax - 41f, box.xMax - 18f, box.yMax - 39.5f), MenuLook.LineDim, 0f);

        canvas.End();
    }
}

/// <summary>
/// A picker's tabs, each drawn on a canvas over the game's header.
/// </summary>
internal sealed class PickerTabsSkin
{
    private readonly System.Collections.Generic.List<(CellMenu.CM_ScrollWindowHeader header, MenuCanvas canvas)> _tabs = new();

    private static MenuCanvas Make(CellMenu.CM_ScrollWindowHeader header)
    {
        var sprite = header.GetComponentInChildren<SpriteRenderer>(true);
        var text = header.GetComponentInChildren<TextMeshPro>(true);
        if (sprite == null || text == null)
        {
            Plugin.Error("ui-picker-tab-has-no-sprite", "A picker tab has no sprite or text to draw with; it shows the game's tab.");
            return null;
        }
        var canvas = new MenuCanvas(header.transform, "ForgeUI.Tab", sprite, text, MenuCanvas.TopOrder(header) + 1);
        canvas.VeilOriginals();
        return canvas;
    }

    /// <summary>Draws <paramref name="tabs"/> over the window's headers, one plate and label each, the
    /// <paramref name="selected"/> one lit.</summary>
    internal void Draw(CellMenu.CM_ScrollWindow window, string[] tabs, int selected)
    {
        var headers = window.m_headers;
        var count = headers == null ? 0 : Math.Min(headers.Length, tabs.Length);
        for (var i = 0; i < count; i++)
        {
            var header = headers[i];
            if (header == null || header.WasCollected) continue;
            // The window makes new headers when the tabs change, so a canvas on a header that is gone
            // is dropped and the new header gets its own.
            if (i < _tabs.Count && (_tabs[i].header == null || _tabs[i].header.WasCollected || _tabs[i].header.Pointer != header.Pointer))
            {
                _tabs[i].canvas?.Destroy();
                _tabs[i] = (header, Make(header));
            }
            else if (i == _tabs.Count) _tabs.Add((header, Make(header)));

            // A header with nothing to draw with keeps the game's own look.
            var canvas = _tabs[i].canvas;
            if (canvas == null) continue;
            var lit = i == selected;
            var box = MenuCanvas.BoxIn(header.transform, header.GetComponentInChildren<BoxCollider2D>(true), new Rect(-120f, -25f, 240f, 50f));
            // A gap between neighbouring tabs, so the plates read as separate.
            var plate = MenuCanvas.Inset(box, 2f);
            var cut = Math.Min(10f, plate.height * 0.25f);
            canvas.Begin();
            canvas.Plate(plate, cut, lit ? MenuLook.Raised : MenuLook.Panel);
            canvas.Frame(plate, cut, lit ? MenuLook.Line : MenuLook.LineDim);
            // The chosen tab's amber underline.
            if (lit) canvas.Rect(Rect.MinMaxRect(plate.xMin + cut, plate.yMin + 2f, plate.xMax - cut, plate.yMin + 5f), MenuLook.Amber, 0f);
            canvas.Text(tabs[i], plate.center.x, plate.center.y, plate.height * 0.42f, lit ? MenuLook.Line : MenuLook.Dim,
                HudAlign.Centre, plate.width - 2f * cut);
            canvas.End();
        }
    }

    internal void Destroy()
    {
        // A tab entry's canvas may be null, hence the null check.
        foreach (var (_, canvas) in _tabs) canvas?.Destroy();
        _tabs.Clear();
    }
}

/// <summary>
/// A picker's details box: the picked entry's art in a bay, its subtitle and title, a row of badges, then its warning, stat
/// bars and body, and its readouts along the foot.
/// </summary>
internal sealed class PickerDetailSkin
{
    private const int MaxBadges = 12;
    private const int MaxReadouts = 4;

    private readonly MenuCanvas _canvas;
    private readonly Rect _box;
    private readonly System.Text.StringBuilder _body = new System.Text.StringBuilder();

    private PickerDetailSkin(MenuCanvas canvas, Rect box)
    {
        _canvas = canvas;
        _box = box;
    }

    internal static PickerDetailSkin On(CellMenu.CM_ScrollWindowInfoBox box)
    {
        var plate = box.m_infoMainIcon ?? box.GetComponentInChildren<SpriteRenderer>(true);
        var text = box.m_infoDescriptionText ?? box.m_infoMainTitleText;
        if (plate == null || text == null)
        {
            Plugin.Error("ui-pickers-details-box-has-no-sprite", "The picker's details box has no sprite or text to draw with; it shows the game's box.");
            return null;
        }
        // the box's seat: its collider's box, else a fallback
        var place = MenuCanvas.BoxIn(box.transform, box.m_collider, new Rect(-300f, -350f, 600f, 700f));
        var canvas = new MenuCanvas(box.transform, "ForgeUI.Details", plate, text, MenuCanvas.TopOrder(box) + 1);
        return new PickerDetailSkin(canvas, place);
    }

    internal void Destroy() => _canvas.Destroy();

    internal void Draw(PickerInfo info, string warning)
    {
        var canvas = _canvas;
        var plate = _box;
        var w = plate.width;
        var h = plate.height;
        // The padding is 4% of the width, but never under 12: a 600-wide box gets 24, a 200-wide
        // one gets 12.
        var pad = Math.Max(12f, w * 0.04f);
        var left = plate.xMin + pad;
        var width = w - 2f * pad;
        canvas.Begin();

        // the box's plate, then the picture's bay at its top
        canvas.Plate(plate, 0f, MenuLook.Ink);
        // The picture bay takes the top 40% of the height; the rest of the layout is walked
        // downward from its bottom edge in y.
        var pic = new Rect(left, plate.yMax - pad - h * 0.4f, width, h * 0.4f);
        canvas.Plate(pic, 14f, MenuLook.Bay);
        if (info.Accent is { } acc)
        {
            // the accent's glow behind the art
            var side = Math.Min(pic.width, pic.height) * 1.05f;
            canvas.Picture(UIKitSprites.GlowBlob, new Rect(pic.center.x - side / 2f, pic.center.y - side / 2f, side, side), MenuLook.Faded(acc, 0.3f));
        }
        var art = PickerSkin.Picture(info.Icon);
        if (art != null) canvas.Icon(art, MenuCanvas.Inset(pic, h * 0.035f), Color.white);

        // corner brackets just inside the bay
        Brackets(canvas, MenuCanvas.Inset(pic, 8f));

        // the subtitle with its accent dot, then the title
        float y = pic.yMin - h * 0.045f;
        if (info.Subtitle.Length > 0)
        {
            var d = h * 0.02f;
            var ruleTint = info.Accent ?? MenuLook.Dim;
            canvas.Rect(new Rect(left, y - d / 2f, d, d), ruleTint, 0f);
            canvas.Text(info.Subtitle, left + d * 1.7f, y, h * 0.03f, ruleTint, HudAlign.Left, width - d * 1.7f);
        }
        y -= h * 0.065f;
        canvas.Text(info.Title, left, y, h * 0.065f, MenuLook.Line, HudAlign.Left, width);

        // a row of badges, up to MaxBadges
        y -= h * 0.07f;
        // Badges past the twelfth are dropped, since they would run off the row.
        var flags = Math.Min(info.Badges.Count, MaxBadges);
        if (flags > 0)
        {
            var d = h * 0.056f;
            var gap = d * 0.2f;
            for (var i = 0; i < flags; i++)
            {
                var flag = new Rect(left + i * (d + gap), y - d / 2f, d, d);
                canvas.Plate(flag, d * 0.22f, MenuLook.Raised);
                canvas.Frame(flag, d * 0.22f, MenuLook.Line);
                // A null badge still gets its framed tile, just with no picture in it.
                if (info.Badges[i] is var headline && headline != null) canvas.Picture(headline, MenuCanvas.Inset(flag, d * 0.24f), MenuLook.Line);
            }
            y -= d / 2f + h * 0.035f;
        }
        else y += h * 0.02f;

        // room for the readouts at the foot, and a rule under the header
        var readouts = Math.Min(info.Readouts.Count, MaxReadouts);
        var band = h * 0.15f;
        // With readouts the body stops above their band, which is 15% of the height, plus a 3%
        // gap; without them it runs down to the padding.
        float bottom = readouts > 0 ? plate.yMin + pad + band + h * 0.03f : plate.yMin + pad;
        canvas.Rect(new Rect(left, y + h * 0.012f, width, 1.5f), MenuLook.LineDim, 0f);

        // the body: the warning, the stat bars and the text, between the rule and the readouts
        _body.Clear();
        if (!string.IsNullOrEmpty(warning))
            _body.Append("<color=#FF6B6B>").Append(RichText.Plain(warning)).Append("</color>\n\n");
        Stats(_body, info.Stats);
        _body.Append(info.Body);
        // The paragraph is skipped when the header has already passed the readouts' top, since the
        // rect would be inverted.
        if (_body.Length > 0 && y > bottom) canvas.Paragraph(_body.ToString(), Rect.MinMaxRect(left, bottom, left + width, y), h * 0.027f, MenuLook.Body, true);

        // the readouts, even boxes along the foot
        if (readouts > 0)
        {
            var gap = w * 0.02f;
            // The readouts split the inner width evenly after their gaps: 552 wide with 3 cells
            // and 12 gaps gives (552 - 24) / 3 = 176 each.
            var cell = (width - gap * (readouts - 1)) / readouts;
            for (var i = 0; i < readouts; i++) DrawReadout(canvas, info.Readouts[i], new Rect(left + i * (cell + gap), plate.yMin + pad, cell, band));
        }

        canvas.End();
    }

    /// <summary>The art panel's corner brackets: an L at each of the four corners.</summary>
    private static void Brackets(MenuCanvas c, Rect r)
    {
        var tick = MenuLook.Faded(MenuLook.Line, 0.8f);
        const float arm = 16f;
        c.Rect(new Rect(r.xMin, r.yMax - 2f, arm, 2f), tick, 0f);
        c.Rect(new Rect(r.xMin, r.yMax - arm, 2f, arm), tick, 0f);
        c.Rect(new Rect(r.xMax - arm, r.yMax - 2f, arm, 2f), tick, 0f);
        c.Rect(new Rect(r.xMax - 2f, r.yMax - arm, 2f, arm), tick, 0f);
        c.Rect(new Rect(r.xMin, r.yMin, arm, 2f), tick, 0f);
        c.Rect(new Rect(r.xMin, r.yMin, 2f, arm), tick, 0f);
        c.Rect(new Rect(r.xMax - arm, r.yMin, arm, 2f), tick, 0f);
        c.Rect(new Rect(r.xMax - 2f, r.yMin, 2f, arm), tick, 0f);
    }

    /// <summary>One readout at the foot: its label at the top, its value and unit (or an infinity mark) below, and a thin bar
    /// of its fill along its foot.</summary>
    private static void DrawReadout(MenuCanvas c, in PickerReadout readout, Rect r)
    {
        var h = r.height;
        var pad = Math.Min(14f, r.width * 0.08f);
        c.Plate(r, 10f, MenuLook.Panel);
        c.Frame(r, 10f, MenuLook.LineDim);
        c.Text(readout.Label, r.xMin + pad, r.yMax - h * 0.2f, h * 0.15f, MenuLook.Dim, HudAlign.Left, r.width - 2f * pad);
        // unlimited: an infinity mark in place of the value
        if (readout.Endless) c.Picture(UIKitSprites.Infinity, new Rect(r.xMin + pad, r.yMin + h * 0.3f, h * 0.56f, h * 0.28f), MenuLook.Line);
        else c.Quantity(readout.Value, readout.Unit, r.xMin + pad, r.yMin + h * 0.46f, h * 0.44f, MenuLook.Line, MenuLook.Dim, r.width - 2f * pad);
        var rail = new Rect(r.xMin + pad, r.yMin + h * 0.12f, r.width - 2f * pad, 4f);
        c.Rect(rail, MenuLook.LineFaint, 0f);
        // The bar scales the rail's width by the fill, which was clamped to 0 to 1 when the
        // readout was built.
        if (readout.Fill > 0f) c.Rect(new Rect(rail.xMin, rail.yMin, rail.width * readout.Fill, rail.height), MenuLook.Amber, 0f);
    }

    /// <summary>The stat bars ahead of the body: one row per stat, its label, then its value in lit <c>|</c> rules and the rest
    /// up to its maximum in dim ones, followed by a blank line.</summary>
    private static void Stats(System.Text.StringBuilder text, System.Collections.Generic.IReadOnlyList<PickerStat> stats)
    {
        // Returns before the trailing blank line, so a box with no stats doesn't open its body
        // with an empty line.
        if (stats == null || stats.Count == 0) return;
        foreach (var stat in stats)
            text.Append(RichText.Plain(stat.Label))
                .Append("<pos=45%><mspace=0.55em>")
                .Append("<color=#F2A33A>").Append('|', stat.Value).Append("</color>")
                .Append("<color=#FFFFFF40>").Append('|', stat.Max - stat.Value).Append("</color>")
                .Append("</mspace>\n");
        text.Append('\n');
    }
}
