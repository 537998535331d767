using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>The loadout card, a HUD widget: one row per held inventory item; the selected item
/// opens into a full-height card within the stack.</summary>
public sealed class HudLoadout : HudWidget {
    /// <summary>Most rows drawn; anything past the cap stays out.</summary>
    private const int MaxRows = 12;
    /// <summary>Slot values that can take a mark or a lock; higher slots keep their stock look.</summary>
    private const int SlotKinds = 16;

    public UIText Title { get; set; } = UIText.Empty;
    public float CardWidth { get; set; } = 340f;
    public float CardHeight { get; set; } = 132f;
    public float RowWidth { get; set; } = 300f;
    public float RowHeight { get; set; } = 26f;
    public float RowGap { get; set; } = 6f;
    public bool CellStrip { get; set; } = true;
    public bool KindLabels { get; set; } = true;
    public Color Accent { get; set; } = UIKitColors.Orange;
    /// <summary>Clip fraction at or under which the readout goes critical.</summary>
    public float LowAt { get; set; } = .15f;

    // Per-row cached text, reformatted only when the inputs change.
    private readonly float[] _height = new float[MaxRows];
    private readonly Player.InventorySlot[] _slotOf = new Player.InventorySlot[MaxRows];
    private readonly int[] _clip = new int[MaxRows], _reserve = new int[MaxRows], _percent = new int[MaxRows];
    private readonly string[] _clipText = new string[MaxRows], _reserveText = new string[MaxRows];
    private readonly string[] _pairText = new string[MaxRows], _percentText = new string[MaxRows];
    /// <summary>Time of the last reserve increase per row, for the row's pickup flash.</summary>
    private readonly float[] _flashAt = new float[MaxRows];
    /// <summary>Time the clip last ran dry per row, -1 when loaded. Drives the critical pulse.</summary>
    private readonly float[] _emptySince = new float[MaxRows];
    private HudCanvas _canvas;
    private bool _primed;
    private int _count;
    private float _total, _carryHeight, _titleHeight;

    private const string Infinite = "∞"; // ∞
    // Card plate and frame translucency.
    private const float CardPlate = .62f, CardFrame = .45f;

    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    internal HudLoadout() {
        for (int i = 0; i < MaxRows; i++) {
            _clip[i] = _reserve[i] = _percent[i] = int.MinValue;
            _clipText[i] = _reserveText[i] = _pairText[i] = _percentText[i] = "";
            _flashAt[i] = -10f;
            _emptySince[i] = -1f;
        }
    }

    /// <summary>Supplies a slot's live ammo, polled per frame. Return null to keep the
    /// inventory's own figures.</summary>
    public Func<Player.InventorySlot, LoadoutAmmo?> AmmoSource { get; set; }

    /// <summary>Gives a slot's rows an accent icon and a kind caption. Pass null to use the stock ones.</summary>
    public void Mark(Player.InventorySlot slot, Sprite icon, UIText kind) {
        int i = (byte)slot;
        if ((uint)i >= SlotKinds) return;
        _markIcon[i] = icon;
        _markKind[i] = kind;
    }

    /// <summary>Greys the slot's row to 30 percent and hides its key.</summary>
    public void Lock(Player.InventorySlot slot, bool locked) {
        int i = (byte)slot;
        if ((uint)i < SlotKinds) _locked[i] = locked;
    }

    /// <summary>Accent icon per built-in slot. Null restores the stock look.</summary>
    private readonly Sprite[] _markIcon = new Sprite[SlotKinds];
    /// <summary>Accent kind caption per built-in slot, the stock one replaced. Null restores it.</summary>
    private readonly UIText[] _markKind = new UIText[SlotKinds];
    /// <summary>Greys the row and hides its key.</summary>
    private readonly bool[] _locked = new bool[SlotKinds];

    private float _lastPrepare = -1f;

    internal override void Build(HudElement hud) {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
    }

    internal override void Prepare(HudElement hud, float now) {
        // Frame delta measured between Prepare calls, zero on the first call and capped at .1 s so
        // a long stall doesn't snap every easing row to its target in one step.
        float dt = _lastPrepare < 0f ? 0f : Math.Clamp(now - _lastPrepare, 0f, .1f);
        _lastPrepare = now;
        // Clearing _primed makes the next visible frame set heights straight to target instead of
        // easing from stale values.
        if (_canvas == null || !hud.Visible) { _primed = false; return; }

        // Scale unit against a 1080-high reference: a half height of 540 gives u = 1, 1080 gives u
        // = 2.
        var u = hud.HalfHeight > 0f ? hud.HalfHeight / 540f : 1f;
        var inv = UIKit.Inventory;
        // Inventory rows past MaxRows are neither measured nor drawn.
        int count = Math.Min(inv.Count, MaxRows);
        float expanded = CardHeight * u, compact = RowHeight * u, gap = RowGap * u;
        // Frame-rate independent easing: at dt = 1/60 s about 37% of the gap closes per frame, and
        // at dt = 0 nothing moves.
        float ease = 1f - MathF.Exp(-dt * 28f);
        float total = 0f;
        for (int i = 0; i < count; i++) {
            var r = RowOf(inv, i);
            // A slot change resets the cached figures to int.MinValue so Track reformats them and
            // doesn't take the new item's reserve as a pickup.
            if (_slotOf[i] != r.Slot) {
                _slotOf[i] = r.Slot;
                _clip[i] = _reserve[i] = _percent[i] = int.MinValue;
                // A row that changed slot settles its height at once rather than easing
                // from the previous item's.
                _height[i] = r.Selected ? expanded : compact;
            }
            float target = r.Selected ? expanded : compact;
            _height[i] = _primed ? _height[i] + (target - _height[i]) * ease : target;
            // Gaps come only between rows, so n rows add n - 1 gaps.
            total += _height[i] + (i > 0 ? gap : 0f);
            Track(i, in r, now);
        }
        _primed = true;
        _count = count;
        bool carrying = inv.Carrying;
        _carryHeight = carrying ? 44f * u : 0f;
        _titleHeight = Show(Title).Length > 0 ? 24f * u : 0f;
        // The carry card gets a gap below it only when at least one row follows; Tick subtracts
        // the same amount so both passes stay in step.
        _total = _titleHeight + _carryHeight + (carrying && count > 0 ? gap : 0f) + total;
        // Reports the widget's drawn size; the layout uses it to place the widget.
        hud.SetDrawn(CardWidth * u, _total);
    }

    internal override void Tick(HudElement hud, float now, float dt) {
        if (_canvas == null || !_canvas.Begin()) return;
        float u = _canvas.Unit;
        var inv = UIKit.Inventory;
        // Clamped to the count Prepare measured as well, since the inventory can shrink between
        // Prepare and Tick and _height only holds rows Prepare filled.
        int count = Math.Min(_count, Math.Min(inv.Count, MaxRows));
        float compact = RowHeight * u, expanded = CardHeight * u, gap = RowGap * u;
        string title = Show(Title);
        bool showing = inv.Carrying && _carryHeight > 0f;
        float carryH = _carryHeight, titleH = _titleHeight, total = _total;

        var (sign, side) = HudFlow.Of(hud);
        // Right edge and top of the stack, taken from the widget's flow direction; everything
        // below is laid out leftward and downward from these.
        float right = ScreenMath.Span(sign, CardWidth * u) + CardWidth * u;
        float top = ScreenMath.Span(side, total) + total;
        if (title.Length > 0) {
            float widthT = _canvas.Text(title, right, top - 8f * u, 14f,
                UIKitColors.Faded(UIKitColors.Cockpit, .7f), HudAlign.Right, bold: false);
            // The rule under the title fills what remains of the row width after the title and a
            // 10-unit margin; it is skipped when the title is too wide to leave any.
            float line = RowWidth * u - widthT - 10f * u;
            if (line > 0f) _canvas.Rect(right - widthT - 10f * u - line / 2f, top - 8f * u, line, u,
                UIKitColors.Faded(UIKitColors.Cockpit, .15f));
            top -= titleH;
        }
        if (showing) {
            float width = CardWidth * u, cy = top - carryH / 2f, cl = right - width;
            _canvas.Plate(right - width / 2f, cy, width, carryH, 12f * u, UIKitColors.Faded(UIKitColors.Plate, CardPlate));
            _canvas.Frame(right - width / 2f, cy, width, carryH, 12f * u, UIKitColors.Faded(UIKitColors.Cockpit, CardFrame));
            _canvas.Rect(right - 1.5f * u, cy, 3f * u, carryH - 12f * u, Accent);
            _canvas.Text(UIKit.Kit.Text("loadout.carrying"), cl + 14f * u, cy + 9f * u, 14f, Accent, HudAlign.Left, bold: false);
            _canvas.Text(inv.CarryName, right - 14f * u, cy - 6f * u, 21f,
                UIKitColors.Faded(UIKitColors.Cockpit, .95f), HudAlign.Right, bold: true);
            top -= carryH + (count > 0 ? gap : 0f);
        }
        for (int i = 0; i < count; i++) {
            var r = RowOf(inv, i);
            float h = _height[i];
            float cy = top - h / 2f;
            // Openness runs 0 at compact height to 1 at card height; the Max keeps the division
            // safe when CardHeight is not above RowHeight.
            float open = Ease.Clamp01((h - compact) / Math.Max(1f, expanded - compact));
            // A row switches between card and compact drawing at the halfway point of its height
            // animation.
            if (open > .5f) Card(i, in r, right, cy, h, open, now, u);
            else Compact(i, in r, right, cy, h, now, u, inv);
            top -= h + gap;
        }
        _canvas.End();
    }

    /// <summary>The inventory's row with the ammo source's figures applied, if it gives any.</summary>
    private InventoryRow RowOf(GameInventory inventory, int i) {
        var raw = inventory.Row(i);
        // A null from AmmoSource, or no source at all, keeps the inventory's own figures.
        return AmmoSource?.Invoke(raw.Slot) is LoadoutAmmo a ? raw.WithAmmo(in a) : raw;
    }

    /// <summary>Caches formatted ammo per row and stamps the pickup flash, so Tick formats
    /// without allocating.</summary>
    private void Track(int i, in InventoryRow r, float now) {
        int c = r.Clip, rv = r.Reserve;
        // ReserveRel below zero means no reserve fraction, cached as -1 so the percent text stays
        // empty.
        int p = r.ReserveRel >= 0f ? (int)MathF.Round(r.ReserveRel * 100f) : -1;
        if (c != _clip[i] || rv != _reserve[i]) {
            // Flash on a reserve increase.
            if (_reserve[i] != int.MinValue && rv > _reserve[i]) _flashAt[i] = now;
            _clipText[i] = c >= 0 ? NumberText.Tabular(NumberText.Count(c)) : "";
            _reserveText[i] = rv >= 0 ? "/" + NumberText.Tabular(NumberText.Count(rv)) : "";
            // Stacked slots show a count; the rest show clip and reserve.
            _pairText[i] = (byte)r.Slot is >= 5 and <= 7 or 9 ? (rv >= 0 ? "×" + NumberText.Count(rv)
                    : c >= 0 ? "×" + NumberText.Count(c) : "")
                : c >= 0 && rv >= 0 ? NumberText.Tabular(NumberText.Count(c) + " | " + NumberText.Count(rv))
                : c >= 0 ? NumberText.Tabular(NumberText.Count(c))
                : rv >= 0 ? NumberText.Tabular(NumberText.Count(rv)) : "";
            _clip[i] = c; _reserve[i] = rv;
        }
        if (p != _percent[i]) {
            _percentText[i] = p >= 0 ? NumberText.Count(p) + "%" : "";
            _percent[i] = p;
        }

        // A counted, empty, finite clip starts the critical pulse.
        if (r.ClipSize > 0 && r.Clip >= 0 && !r.Infinite && r.Clip == 0) {
            if (_emptySince[i] < 0f) _emptySince[i] = now;
        } else {
            _emptySince[i] = -1f;
        }
    }

    /// <summary>The expanded row: kind, key, name, icon, ammo figures, the clip cell strip and
    /// the reserve line.</summary>
    private void Card(int i, in InventoryRow r, float right, float cy, float h, float open, float now, float u) {
        float width = CardWidth * u, cl = right - width;
        float a = open;   // the selected card fades in as it opens
        _canvas.Plate(right - width / 2f, cy, width, h, 14f * u, UIKitColors.Faded(UIKitColors.Plate, CardPlate * a));
        _canvas.Frame(right - width / 2f, cy, width, h, 14f * u, UIKitColors.Faded(UIKitColors.Cockpit, CardFrame * a));
        _canvas.Rect(right - 1.5f * u, cy, 3f * u, h - 16f * u, UIKitColors.Faded(Accent, a));

        float topRow = cy + h / 2f;
        int slot = (byte)r.Slot;
        // Slot values of SlotKinds or above can't index the mark and lock arrays and always keep
        // the stock look.
        bool markedFx = (uint)slot < (uint)SlotKinds &&
            (_markIcon[slot] != null || _markKind[slot] != null);
        string kind = KindLabels ? Kind(in r, slot) : "";
        // A kind caption identical to the item name, ignoring case, is left out rather than shown
        // twice.
        if (kind.Length > 0 && !string.Equals(kind, r.Name, StringComparison.OrdinalIgnoreCase))
            _canvas.Text(kind, cl + 14f * u, topRow - 15f * u, 14f,
                UIKitColors.Faded(Accent, a), HudAlign.Left, bold: false);

        float cur = right - 14f * u;
        // A locked slot hides its hotkey, and the name then starts right at the margin.
        if (!((uint)slot < (uint)SlotKinds && _locked[slot]) && r.Key.Length > 0) {
            float wKey = KeyCap.Width(_canvas, r.Key);
            KeyCap.Draw(_canvas, cur - wKey / 2f, topRow - 18f * u, wKey, 22f * u, r.Key,
                UIKitColors.Faded(Accent, .9f * a), UIKitColors.Faded(UIKitColors.Bright, a), 0f, default);
            cur -= wKey + 10f * u;
        }
        float nameWidth = _canvas.Text(r.Name, cur, topRow - 18f * u, 21f,
            UIKitColors.Faded(UIKitColors.Cockpit, a), HudAlign.Right, bold: true);
        if (markedFx && _markIcon[slot] != null)
            _canvas.Icon(_markIcon[slot], cur - nameWidth - 16f * u, topRow - 18f * u, 22f * u, 22f * u,
                UIKitColors.Faded(Accent, a));

        float valueTop = cy - 4f * u;
        if (r.Icon != null && IconSilhouette.Of(r.Icon) is Sprite art)
            _canvas.Icon(art, right - width + 14f * u + 96f * u, valueTop + 2f * u,
                192f * u, 62f * u, UIKitColors.Faded(UIKitColors.Bright, a));

        float fraction = r.ClipSize > 0 && r.Clip >= 0 ? (float)r.Clip / r.ClipSize : 1f;
        // Low uses the LowAt fraction: with a clip size of 30 and LowAt of .15, a clip of 4 or
        // fewer turns red.
        bool low = !r.Infinite && r.Clip >= 0 && r.ClipSize > 0 && fraction <= LowAt;
        // The critical pulse, timed from when the clip last ran dry.
        float pulse = GaugeMath.CriticalAlpha(MeterPulse.FlashThenSteady,
            _emptySince[i] < 0f ? -1f : now - _emptySince[i], now);
        var ammoColour = low
            ? UIKitColors.Faded(UIKitColors.Red, .95f * a * pulse)
            : UIKitColors.Faded(UIKitColors.Cockpit, .95f * a);
        float figureRight = right - 14f * u;
        // Figures are picked in order: the infinity sign, then clip with reserve, then the stacked
        // count pair, then the percent.
        if (r.Infinite) {
            _canvas.Text(Infinite, figureRight, valueTop, 54f, ammoColour, HudAlign.Right, bold: true);
        } else if (r.Clip >= 0) {
            // The reserve with its RSV caption, then the clip to its left.
            float reserveWidth = _reserveText[i].Length > 0
                ? _canvas.Text(_reserveText[i], figureRight, valueTop - 10f * u, 20f,
                    UIKitColors.Faded(UIKitColors.Cockpit, .72f * a), HudAlign.Right, bold: false)
                : 0f;
            if (reserveWidth > 0f)
                _canvas.Text("RSV", figureRight, valueTop + 12f * u, 14f,
                    UIKitColors.Faded(UIKitColors.Cockpit, .6f * a), HudAlign.Right, bold: false);
            _canvas.Text(_clipText[i], figureRight - reserveWidth - 6f * u, valueTop, 54f, ammoColour,
                HudAlign.Right, bold: true);
        } else if (_pairText[i].Length > 0) {
            _canvas.Text(_pairText[i], figureRight, valueTop, 34f, ammoColour, HudAlign.Right, bold: true);
        } else if (_percentText[i].Length > 0) {
            _canvas.Text(_percentText[i], figureRight, valueTop, 34f, ammoColour, HudAlign.Right, bold: true);
        }

        // The clip cell strip along the card's bottom margin.
        float barTop = cy - h / 2f, barLeft = right - width + 14f * u, barW = width - 28f * u;
        float totalRel = r.TotalRel;
        if (CellStrip && r.ClipSize > 0 && r.Clip >= 0) {
            // Cell count comes from clip size through GaugeMath.ArcCells with 60 as its second
            // argument.
            int cells = GaugeMath.ArcCells(r.ClipSize, 60);
            float cell = barW / cells;
            // TotalRel, when set, fills the strip in place of the clip fraction; for example a .5
            // fraction over 20 cells lights 10.
            int lit = (int)MathF.Round((totalRel >= 0f ? totalRel : fraction) * cells);
            bool empty = !r.Infinite && (totalRel >= 0f ? totalRel : fraction) <= LowAt;
            for (int c = 0; c < cells; c++) {
                var cc = c < lit
                    ? (empty ? UIKitColors.Faded(UIKitColors.Red, .95f * a * pulse)
                             : UIKitColors.Faded(UIKitColors.Cockpit, .86f * a))
                    : UIKitColors.Faded(UIKitColors.Cockpit, .13f * a);
                _canvas.Rect(barLeft + cell * (c + .5f), barTop + 16f * u,
                    Math.Max(u, cell - 2f * u), 5f * u, cc);
            }
        }
        // The reserve line below the cells: a neutral track with a lighter fill.
        if (r.ReserveRel >= 0f) {
            float frac = Ease.Clamp01(r.ReserveRel);
            _canvas.Rect(barLeft + barW / 2f, barTop + 9f * u, barW, 1.5f * u,
                UIKitColors.Faded(UIKitColors.Cockpit, .13f * a));
            if (frac > 0f) _canvas.Rect(barLeft + barW * frac / 2f, barTop + 9f * u, barW * frac, 1.5f * u,
                UIKitColors.Faded(UIKitColors.Cockpit, CardPlate * a));
        }
    }

    /// <summary>Every row that is not selected: a compact row with hotkey, value lane, name and
    /// kind caption.</summary>
    private void Compact(int i, in InventoryRow r, float right, float cy, float h, float now, float u, GameInventory inventory) {
        float w = RowWidth * u;

        int slot = (byte)r.Slot;
        bool locked = (uint)slot < (uint)SlotKinds && _locked[slot];
        // Locked rows draw at 30 percent ink against 92 percent for open ones.
        float have = locked ? .3f : .92f;

        // A short flash when the row's reserve grows, fading over .3 s.
        float age = now - _flashAt[i];
        // The flash fades linearly: 1 at the pickup, .5 at .15 s, gone at .3 s. _flashAt starts at
        // -10 so no row flashes at start.
        float flash = age < .3f ? 1f - age / .3f : 0f;
        // A locked row dims its text and edge strip.
        var ink = UIKitColors.Faded(UIKitColors.Cockpit, have);
        CompactRow.Plate(_canvas, right, cy, w, h, flash, UIKitColors.Faded(UIKitColors.Cockpit, .6f * have));

        // The key column, or not at all where no hotkey rides the row.
        float keyW = locked || r.Key.Length == 0 ? 0f : KeyCap.Width(_canvas, r.Key);
        if (keyW > 0f)
            KeyCap.Draw(_canvas, CompactRow.KeyCentre(right, keyW, u), cy, keyW, 20f * u, r.Key,
                UIKitColors.Line, ink, 0f, default);

        // The value lane at the row's left: figures and bars by slot.

        float valueLeft = CompactRow.ValueLeft(right, w, u), valueCell = 64f * u;
        float figureTop = cy - h / 2f + 5f * u;
        // valueEnd marks the lane's right edge, which decides below whether the kind caption still
        // fits.
        float valueEnd = valueLeft;   // nothing in the lane unless something is drawn
        switch (r.Slot) {
            case Player.InventorySlot.HandJets:
                // The stamina bar shows only while stamina is known and not full; a full or
                // unknown value leaves the lane empty.
                if (r.Stamina is >= 0f and < .999f) {
                    Bar(valueLeft, cy, valueCell, 2f * u, r.Stamina, ink);
                    valueEnd = valueLeft + valueCell;
                }
                break;
            case Player.InventorySlot.GlueGun:
                if (r.Infinite) {
                    valueEnd = valueLeft + _canvas.Text("∞", valueLeft, cy, 16f, ink,
                        HudAlign.Left, bold: true);
                } else if (_percentText[i].Length > 0) {
                    valueEnd = valueLeft + Math.Max(valueCell, _canvas.Text(_percentText[i], valueLeft, cy + 3f * u,
                        16f, ink, HudAlign.Left, bold: true));
                    Bar(valueLeft, figureTop, valueCell, 2f * u, r.ReserveRel, ink);
                }
                break;
            case Player.InventorySlot.Grenade:
                // Five skewed squares for the fractional holding.
                float frac = Ease.Clamp01(r.ReserveRel);
                for (int c = 0; c < 5; c++) {
                    // Each square counts as filled when its fifth of the holding is more than half
                    // full.
                    float f = GaugeMath.Segment(frac, c, 5);
                    _canvas.Skew(valueLeft + c * 11f * u + 4.5f * u, cy, 9f * u, 10f * u, 3f * u,
                        f > .5f ? ink : UIKitColors.Faded(UIKitColors.Cockpit, .13f));
                }
                valueEnd = valueLeft + 55f * u;
                if (_percentText[i].Length > 0)
                    valueEnd = valueLeft + 58f * u + _canvas.Text(_percentText[i], valueLeft + 58f * u, cy, 16f,
                        ink, HudAlign.Left, bold: true);
                break;
            case Player.InventorySlot.Flashlight:
                break;
            default:
                if (r.Infinite) {
                    valueEnd = valueLeft + _canvas.Text("∞", valueLeft, cy, 16f, ink, HudAlign.Left, bold: true);
                } else if (_pairText[i].Length > 0) {
                    valueEnd = valueLeft + _canvas.Text(_pairText[i], valueLeft, cy + 3f * u,
                        16f, ink, HudAlign.Left, bold: true);
                    // Only the two special slots add a reserve bar under their figures.
                    if (r.ReserveRel >= 0f && r.Slot is Player.InventorySlot.Special1 or Player.InventorySlot.Special2) {
                        Bar(valueLeft, figureTop, valueCell, 2f * u, r.ReserveRel, ink);
                        valueEnd = Math.Max(valueEnd, valueLeft + valueCell);
                    }
                }
                break;
        }

        // The name, with the kind caption beyond it while the lane stays clear.
        float edge = CompactRow.NameRight(right, keyW, u);
        float nameW = _canvas.Text(r.Name, edge, cy, 16f, ink, HudAlign.Right, bold: false);
        edge -= nameW + 6f * u;
        // The mark icon, 16 px, before the kind caption.
        if ((uint)slot < (uint)SlotKinds && _markIcon[slot] != null) {
            _canvas.Icon(_markIcon[slot], edge - 8f * u, cy, 16f * u, 16f * u,
                UIKitColors.Faded(Accent, (locked ? .4f : 1f) * .9f));
            edge -= 20f * u;
        }
        string kind = KindLabels ? Kind(in r, slot) : "";
        // The kind caption is dropped entirely when it would run into the value lane, with a
        // 10-unit margin, rather than overlapping it.
        if (kind.Length > 0 && !string.Equals(kind, r.Name, StringComparison.OrdinalIgnoreCase) &&
            edge - _canvas.TextWidth(kind, 14f, bold: false) >= valueEnd + 10f * u)
            _canvas.Text(kind, edge, cy, 14f, UIKitColors.Faded(UIKitColors.Cockpit, .78f * (locked ? .4f : 1f)),
                HudAlign.Right, bold: false);
    }

    /// <summary>The mark's kind caption when one is set, the stock one otherwise.</summary>
    private string Kind(in InventoryRow r, int slot) =>
        (uint)slot < (uint)SlotKinds && _markKind[slot] != null ? Show(_markKind[slot]) : r.Kind;

    private void Bar(float left, float y, float width, float height, float value, Color colour) {
        // Values outside 0 to 1 are clamped; the fill is drawn left-anchored and skipped at zero.
        value = Ease.Clamp01(value);
        _canvas.Rect(left + width / 2f, y, width, height, UIKitColors.Faded(UIKitColors.Cockpit, .13f));
        if (value > 0f) _canvas.Rect(left + width * value / 2f, y, width * value, height, colour);
    }
}
