/*
 * draws a roster of up to eight teammates from UIKit.Teammates, stacked downward from the top of a
 * block aligned by the hud's flow, with an optional header divider above. Each row shows a backing
 * plate, a picture or dash, and the name with speaking and trouble markers. It then fills leftward
 * from the right edge with an ammo gauge, a health number and tags, and ends with a health bar
 * plus infection and tag sub-bars. Per-row arrays, indexed by row position rather than by player,
 * hold when trouble began and the last health text. Tick draws nothing until Build has made the
 * canvas.
 */
using System;
using System.Collections.Generic;
using SNetwork;
using UnityEngine;
using RootTransform = UnityEngine.Transform;

namespace ForgeUI;

// one row per player. Segments draws a chamfered cell gauge instead of the thin line.
public sealed class HudTeammates : HudWidget
{
    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    public Color IconColour { get; set; } = UIKitColors.Faded(UIKitColors.Orange, 0.95f);
    // label on the divider above the rows
    public UIText Header { get; set; } = UIText.Empty;
    public Color RowBacking { get; set; } = UIKitColors.Faded(UIKitColors.Plate, 0.34f);
    // hairline round each row; clear draws none
    public Color RowFrame { get; set; } = Color.clear;
    public float Chamfer { get; set; } = 8.0f;
    public bool ShowNumber { get; set; } = true;
    public bool ShowInfection { get; set; } = true;
    public Color InfectionColour { get; set; } = new(0.35f, 0.85f, 0.45f, 0.9f);
    public bool ShowAmmo { get; set; } = true;
    public int AmmoCells { get; set; } = 4;
    public float AmmoWarnBelow { get; set; } = 0.25f;
    public Color AmmoWarnColour { get; set; } = UIKitColors.Amber;
    public float RowHeight { get; set; } = 38.0f;
    public float RowStep { get; set; } = 46.0f;
    public float Width { get; set; } = 300.0f;

    const int MaxRows = 8;
    const float HeaderHeight = 22.0f, CellGap = 2.0f, CellLean = 2.0f, CellHeight = 5.0f;
    /// <summary>
    /// the time each row entered trouble, or -1 while it is not in trouble; the flash is timed from
    /// it.
    /// </summary>
    readonly float[] _troubleSince = new float[MaxRows];
    /// <summary>
    /// the last health percentage per row and its formatted text, so the string is rebuilt only
    /// when the rounded value changes; -1 forces the first format.
    /// </summary>
    readonly int[] _healthShown = new int[MaxRows];
    readonly string[] _healthText = new string[MaxRows];
    /// <summary>
    /// scratch space for tag reads, reused row by row and regrown to twice the tag count when the
    /// registered tags outnumber it.
    /// </summary>
    TeammateTag[] _tags = new TeammateTag[4];
    bool[] _tagShown = new bool[4];

    internal HudTeammates()
    {
        for (int i = 0; i < MaxRows; i++) { _troubleSince[i] = -1.0f; _healthShown[i] = -1; _healthText[i] = ""; }
    }

    HudCanvas? _canvas;
    // returns null for a player with no picture; any exception turns the callback off rather than repeating each frame
    public Func<SNet_Player, Sprite?>? Icon { get; set; }
    public Sprite? HeaderIcon { get; set; }
    public int Segments { get; set; }

    internal override void Build(HudElement hud) => _canvas = new HudCanvas(hud, -100, -50, -5, -20);

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas is null || !_canvas.Begin()) return;
        float unit = _canvas.Unit;
        GameTeammates data = UIKit.Teammates;
        // players beyond MaxRows are not drawn.
        int count = Math.Min(data.Count, MaxRows);
        float width = Width * unit, step = RowStep * unit, rowH = RowHeight * unit;
        string header = Show(Header);
        bool divider = count > 0 && (header.Length > 0 || HeaderIcon != null);
        float head = divider ? HeaderHeight * unit : 0.0f;
        // the last row adds only its height, not a full step. For example, three rows with a
        // header at unit 1: 22 + 2 × 46 + 38 = 152.
        float contentH = head + (count > 0 ? (count - 1) * step + rowH : 0.0f);
        (int align, int vSide) = HudFlow.Of(hud);
        float left = ScreenMath.Span(align, width);
        float top = ScreenMath.Span(vSide, contentH) + contentH;
        if (divider)
        {
            float cy = top - head / 2.0f + 2.0f * unit, cx = left;
            if (HeaderIcon != null)
            {
                _canvas.Icon(HeaderIcon, cx + 7.0f * unit, cy, 12.0f * unit, 12.0f * unit, UIKitColors.Faded(UIKitColors.Cockpit, 0.6f));
                cx += 18.0f * unit;
            }
            if (header.Length > 0) cx += _canvas.Text(header, cx, cy, 12.0f, UIKitColors.Faded(UIKitColors.Cockpit, 0.72f), HudAlign.Left, true) + 8.0f * unit;
            float end = left + width - 6.0f * unit;
            // a hairline runs from the end of the label to 6 units short of the right edge, and is
            // skipped when the label runs past that point. A 7-unit tick closes it.
            if (end > cx) _canvas.Rect((cx + end) / 2.0f, cy, end - cx, unit, UIKitColors.Faded(UIKitColors.Cockpit, 0.2f));
            _canvas.Rect(end + 0.5f * unit, cy - 0.5f * unit, unit, 7.0f * unit, UIKitColors.Faded(UIKitColors.Cockpit, 0.45f));
            top -= head;
        }
        float low = Chamfer * unit;
        for (int row = 0; row < count; row++)
        {
            TeammateState state = data.Get(row);
            float rowY = top - rowH / 2.0f;
            Sprite? picture = null;
            try { if (Icon is not null) picture = Icon(state.Player); }
            catch (Exception ex) { Plugin.Error("ui-teammates-picture-callback-failed-turned-off", "Teammates '" + Id + "' picture callback failed and is turned off: " + ex); Icon = null; }
            bool trouble = state.Downed || !state.Alive || state.Held == PlayerHold.Grabbed;
            // the start time is set only on the first frame of trouble, so the flash runs from
            // when the trouble began. Any clear frame resets it.
            if (trouble) { if (_troubleSince[row] < 0.0f) _troubleSince[row] = now; }
            else _troubleSince[row] = -1.0f;
            float flash = GaugeMath.CriticalAlpha(MeterPulse.FlashThenSteady, trouble ? now - _troubleSince[row] : -1.0f, now);
            Color colour = trouble ? UIKitColors.Faded(UIKitColors.Red, 0.95f * flash) : UIKitColors.Faded(UIKitColors.Cockpit, 0.92f);
            if (RowBacking.a > 0.0f) _canvas.Plate(left + width / 2.0f, rowY, width, rowH, low, RowBacking);
            if (trouble) _canvas.Frame(left + width / 2.0f, rowY, width, rowH, low, UIKitColors.Faded(UIKitColors.Red, 0.8f * flash));
            else if (RowFrame.a > 0.0f) _canvas.Frame(left + width / 2.0f, rowY, width, rowH, low, RowFrame);
            const float edge = 4.0f;
            _canvas.Rect(left + edge * unit, rowY, 2.0f * unit, Math.Max(unit, rowH - 16.0f * unit), trouble ? colour : UIKitColors.Faded(UIKitColors.Cockpit, 0.55f));
            float inner = left + (edge + 8.0f) * unit, line1 = rowY + 7.0f * unit;
            if (picture != null)
            {
                _canvas.Icon(picture, inner + 8.0f * unit, line1, 14.0f * unit, 14.0f * unit, trouble ? colour : IconColour);
            }
            else
            {
                // neutral dash while the portrait isn't there yet, so a blank box doesn't read as a broken tile
                _canvas.Rect(inner + 7.5f * unit, line1, 9.0f * unit, 1.5f * unit, UIKitColors.Faded(UIKitColors.Cockpit, 0.42f));
            }
            inner += HeaderHeight * unit;
            // name becomes the right edge of the name text plus 6 units. It is the left limit for
            // the items placed from the right.
            float name = inner + _canvas.Text(state.Name, inner, line1, 14.0f, colour, HudAlign.Left, false) + 6.0f * unit;
            if (state.Speaking)
            {
                _canvas.Rect(name + 1.5f * unit, line1, 2.5f * unit, 9.0f * unit, UIKitColors.Orange);
                name += 9.0f * unit;
            }
            if (trouble)
            {
                string status = state.Held == PlayerHold.Grabbed ? UIKit.Kit.Text("teammates.grabbed") : UIKit.Kit.Text("teammates.downed");
                _canvas.Text(status, name, line1, 12.0f, colour, HudAlign.Left, true);
            }
            // line1Right is the running right edge. The ammo gauge, health number and tags each
            // take their width off it, moving leftward.
            float line1Right = left + width - 9.0f * unit;
            // a negative ammo value hides the gauge.
            if (ShowAmmo && state.Ammo >= 0.0f)
            {
                _canvas.CellGauge(line1Right - 2.5f * unit, rowY, 5.0f * unit, Math.Max(unit, rowH - 14.0f * unit), AmmoCells, state.Ammo, AmmoWarnBelow, UIKitColors.Faded(UIKitColors.Cockpit, 0.85f), AmmoWarnColour);
                line1Right -= 12.0f * unit;
            }
            if (ShowNumber)
            {
                // health is clamped and rounded to a whole percent; for example, 0.456 shows 46.
                int shown = (int)MathF.Round(Ease.Clamp01(state.Health) * 100.0f);
                if (shown != _healthShown[row]) { _healthShown[row] = shown; _healthText[row] = NumberText.Count(shown); }
                line1Right -= _canvas.Text(_healthText[row], line1Right, line1, 13.0f, colour, HudAlign.Right, true) + 6.0f * unit;
            }
            IReadOnlyList<TeammateTagSource> tags = TeammateTags.All;
            if (_tags.Length < tags.Count) { _tags = new TeammateTag[tags.Count * 2]; _tagShown = new bool[tags.Count * 2]; }
            for (int i = 0; i < tags.Count; i++)
            {
                TeammateTagSource source = tags[i];
                // a tag counts only when it is placed on the row and its read succeeds. The result
                // is kept for the sub-bar pass below.
                _tagShown[i] = source.Place == TeammateTagPlace.Row && source.Read(state.Player, out _tags[i]);
                if (!_tagShown[i]) continue;
                TeammateTag value = _tags[i];
                Color tagColour = trouble ? colour : value.Colour ?? source.Colour;
                // text needs more than 24 units between the running edge and the name, and an icon
                // more than 16; otherwise the item is dropped.
                if (!string.IsNullOrEmpty(value.Text) && line1Right - name > 24.0f * unit)
                    line1Right -= _canvas.Text(value.Text!, line1Right, line1, 12.0f, tagColour, HudAlign.Right, true) + 5.0f * unit;
                if (value.Icon != null && line1Right - name > 16.0f * unit)
                {
                    _canvas.Icon(value.Icon, line1Right - 6.0f * unit, line1, 12.0f * unit, 12.0f * unit, tagColour);
                    line1Right -= 17.0f * unit;
                }
            }
            // the bar runs from the name column and stops 23 units short of the right edge when
            // ammo shows, or 10 units short otherwise. It is never narrower than 10 units.
            float barLeft = inner, barWidth = Math.Max(10.0f * unit, left + width - (edge + (ShowAmmo ? 19.0f : 6.0f)) * unit - barLeft), barY = rowY - 6.0f * unit;
            // in trouble, the health tone's alpha follows the same flash as the red frame.
            Color tone = UIKitColors.Faded(UIKitColors.Tone(MeterMath.Tone(state.Health, 0.4f, 0.25f, false), UIKitColors.Cockpit), 0.92f * (trouble ? flash : 1.0f));
            if (Segments > 0) Cells(barLeft, barY, barWidth, state.Health, tone, unit);
            else Bar(barLeft, barY, barWidth, 3.0f * unit, state.Health, tone);
            // sub-bars start under the health bar, lower when cells are drawn, and stack 3 units
            // apart: infection first, then each shown tag that has a Bar value.
            float hold = barY - (Segments > 0 ? 5.5f : 4.0f) * unit;
            if (ShowInfection && state.Infection > 0.0f)
            {
                Bar(barLeft, hold, barWidth, 1.5f * unit, state.Infection, InfectionColour);
                hold -= 3.0f * unit;
            }
            for (int i = 0; i < tags.Count; i++)
            {
                if (!_tagShown[i] || _tags[i].Bar is not float segment) continue;
                Bar(barLeft, hold, barWidth, 1.5f * unit, segment, _tags[i].Colour ?? tags[i].Colour);
                hold -= 3.0f * unit;
            }
            top -= step;
        }
        _canvas.End();
    }

    /// <summary>
    /// draws a grey track across the full width, then the fill from the left edge; value is clamped
    /// to 0..1 first.
    /// </summary>
    void Bar(float left, float y, float width, float height, float value, Color colour)
    {
        value = Ease.Clamp01(value);
        _canvas!.Rect(left + width / 2.0f, y, width, height, UIKitColors.Faded(UIKitColors.Cockpit, 0.13f));
        if (value > 0.0f) _canvas.Rect(left + width * value / 2.0f, y, width * value, height, colour);
    }

    // chamfered cells, each owning its own fill; every cell shares one lean, and a partial cell leans in proportion
    void Cells(float left, float y, float width, float value, Color colour, float u)
    {
        int segments = Segments;
        float gap = CellGap * u, lean = CellLean * u, height = CellHeight * u;
        // for example, width 200 with four segments and gap 2 at unit 1: (200 - 6) / 4 = 48.5
        // units per cell. When the gaps leave no room, the plain 3-unit bar is drawn instead.
        float cell = (width - gap * (segments - 1)) / segments;
        if (cell <= 0.0f) { Bar(left, y, width, 3.0f * u, value, colour); return; }
        value = Ease.Clamp01(value);
        for (int i = 0; i < segments; i++)
        {
            float x = left + i * (cell + gap);
            // each cell's share of value comes from GaugeMath.Segment, and its fill is drawn from
            // the cell's left edge.
            float part = GaugeMath.Segment(value, i, segments);
            _canvas!.Skew(x + cell / 2.0f, y, cell, height, lean, UIKitColors.Faded(UIKitColors.Cockpit, 0.12f));
            if (part > 0.0f) _canvas.Skew(x + cell * part / 2.0f, y, cell * part, height, lean * part, colour);
        }
    }
}
