using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// An ability slot: coloured border, icon or numeral at its centre, a radial cooldown sweep in
/// the middle, a label beneath, and the binding in a small keycap along its base. When the ability
/// is live it fills with colour and its readouts take the ability's own colour, so an active
/// state reads at cockpit distance. Generic: colour, command, cooldown.
/// </summary>
public sealed class HudSkillSlot : HudWidget
{
    private readonly Func<float> _remaining;
    private HudCanvas _canvas;
    private readonly ProgressGauge _cooldown = new ProgressGauge();
    private readonly ProgressGauge _hold = new ProgressGauge();
    private readonly ProgressGauge _progress = new ProgressGauge();

    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    // The slot's label, written under the slot.
    public UIText Label { get; set; } = UIText.Empty;
    /// <summary>What the slot says about itself, shown at its centre when it has no icon and is
    /// not cooling down.</summary>
    public UIText Text { get; set; } = UIText.Empty;
    public float Size { get; set; } = 76f;
    public float Cut { get; set; } = 12f;
    /// Flash the border when cooldown reaches zero, then fall back to the normal frame.
    public bool ReadyFlash { get; set; } = true;
    /// The colour the slot takes while its state is live - its own colour, so the slot might be
    /// warm or cool but is one slot, not two colours laid over each other.
    public Color ActiveColour { get; set; } = UIKitColors.Orange;
    /// How full an active slot is made, of the colour behind the border.
    public float ActiveFill { get; set; } = 0.10f;
    /// <summary>What the slot says about its own state - a temperature, right now. It sits right
    /// of the slot, on the bright reading line, not at the bottom where the binding lives.</summary>
    public UIText Note { get; set; } = UIText.Empty;

    // When the slot last took a press it could not honour, for a short rejection tone.
    private float _deniedAt = -10f;
    // Warmed once, so the first cooldown does not build its pie tables mid-draw; and one
    // denying already queued, so it is shown rather than lost.
    private bool _warm;
    private bool _denyPending;
    private bool _holds;

    internal HudSkillSlot(Func<float> remaining, float cooldown, UIText key)
    {
        _remaining = remaining;
        Cooldown = cooldown;
        Key = key;
    }

    /// The cooldown length - what the slot counts down through and fills against.
    public float Cooldown { get; set; }
    /// The key - what brings the thing up, and what the slot is read by.
    public UIText Key { get; set; }
    /// The icon drawn at the slot's centre.
    public Sprite Icon { get; set; }
    /// <summary>
    /// What the ability falls back on when it is spent - a count, with <c>-1</c> meaning
    /// unlimited, like a magazine or a charge count. Omit it for an ability
    /// that has no magazine.
    /// </summary>
    public System.Func<int> Count { get; set; }
    /// <summary>
    /// Whether the ability is live now, so the slot asks for attention at a glance rather than
    /// only on reading the timer - here, a heat that has not yet cooled.
    /// </summary>
    public bool Active { get; set; }
    /// <summary>
    /// A value the ability itself reports, from 0 to 1, shown as a gauge along the slot's base.
    /// Left out, no gauge is drawn.
    /// </summary>
    public System.Func<float> Progress { get; set; }
    /// <summary>How long the key is held before the slot fires - 0 means it simply fires.</summary>
    public float HoldSeconds
    {
        get => _holds ? _hold.HoldSeconds : 0f;
        // Turning the hold off resets the gauge, so a hold half made does not carry over if a hold
        // time is set again later; any value of zero or below counts as off.
        set { _holds = value > 0f; if (_holds) _hold.HoldSeconds = value; else _hold.Reset(); }
    }

    /// <summary>
    /// Whether the key's long hold has run out, so the command fires. It works out whether the
    /// key is still down from the state passed each tick rather than from events.
    /// </summary>
    public bool Hold(bool down, float dt)
    {
        // Without a hold time this is always false, so a caller can ask every tick whether or not
        // the slot holds.
        return _holds && _hold.Hold(down, dt, UnityEngine.Time.time);
    }

    /// <summary>
    /// The key was pressed but the ability is not available: the slot's border flashes red
    /// briefly on its next draw.
    /// </summary>
    public void Deny() => _denyPending = true;

    internal override void Build(HudElement hud)
        => _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);

    internal override void Tick(HudElement hud, float now, float dt)
    {
        // Nothing is drawn before Build has made the canvas, or on a tick the canvas declines to
        // begin.
        if (_canvas == null || !_canvas.Begin()) return;
        float unit = _canvas.Unit;
        string key = Show(Key), label = Show(Label), text = Show(Text), note = Show(Note);
        // The flag stays false until warming reports done, so it is tried again on each later
        // draw.
        if (!_warm) _warm = UIKitSprites.WarmPies(4, false);
        // A negative remaining time is treated as zero, so a callback running past its end reads
        // as ready, not cooling.
        float remaining = Math.Max(0f, _remaining());
        // With no Count the slot counts as holding one, so it is never spent and its readiness
        // rests on the cooldown alone.
        int count = Count != null ? Count() : 1; // a magazine the ability spends; -1 is unlimited
        bool cooling = remaining > 0f;
        bool spent = count == 0;
        // Ready is neither cooling nor spent.
        bool ready = !cooling && !spent;
        // A denial is stamped with the draw's own clock rather than when Deny was called, so the
        // red tone always runs its full 0.3 seconds from the first frame it can show.
        if (_denyPending) { _denyPending = false; _deniedAt = now; }

        _cooldown.Cooldown(remaining, Cooldown, now);

        // The slot is never smaller than 16 design units, and a negative cut counts as none,
        // before both are scaled by the canvas unit.
        float size = Math.Max(16f, Size) * unit;
        float cut = Math.Max(0f, Cut) * unit;
        // The label sits under the slot and joins the height, so it is not cut off.
        float labelH = label.Length > 0 ? 22f * unit : 0f;
        // With a label the block is 22 units taller than the square; with none, height equals
        // size.
        float height = size + labelH;

        var (fx, fy) = HudFlow.Of(hud);
        float cx = ScreenMath.Span(fx, size) + size / 2;
        // The centre sits above the label band, so a 76-unit slot with a label spans 98 units and
        // its centre is 22 + 38 = 60 up from the block's edge.
        float cy = ScreenMath.Span(fy, height) + labelH + size / 2;

        Color plate = UIKitColors.Cockpit;
        // A live ability wears its own colour through the border, the fill, and the readout.
        Color accent = Active ? ActiveColour : plate;
        _canvas.Plate(cx, cy, size, size, cut, Active ? UIKitColors.Faded(ActiveColour, ActiveFill) : UIKitColors.Faded(UIKitColors.Plate, 0.35f));

        Color border = Active
            ? UIKitColors.Faded(ActiveColour, 0.95f)
            : ready ? UIKitColors.Faded(plate, 0.45f) : UIKitColors.Faded(plate, 0.25f);
        float denied = now - _deniedAt;
        // The red fades from full strength to half over 0.3 seconds: at 0.15 seconds its alpha is
        // 1 - 0.5 * 0.5 = 0.75, and after that the normal border returns.
        if (denied < 0.3f)
            border = UIKitColors.Faded(UIKitColors.Red, 1f - denied / 0.3f * 0.5f); // a brief rejection tone
        _canvas.Frame(cx, cy, size, size, cut, border);

        // The icon, or the slot's text when it has none - dimmed while cooling or spent.
        Color sym = cooling || spent
            ? UIKitColors.Faded(accent, 0.38f)
            : UIKitColors.Faded(accent, 0.9f);
        // With a key the icon rises by a tenth of the slot, 7.6 units for a 76-unit slot, to make
        // room for the keycap.
        float iconY = key.Length > 0 ? size * 0.10f : 0f; // lifted a little with the key beneath
        if (Icon != null)
            _canvas.Icon(Icon, cx, cy + iconY, size * 0.5f, size * 0.5f, sym);
        else if (text.Length > 0 && !cooling)
            _canvas.Text(text, cx, cy, 16, sym, HudAlign.Centre, true); // no icon: the contents label the slot

        // Cooldown - a sweep at centre, the seconds over it.
        if (cooling)
        {
            _canvas.Ring(_cooldown, cx, cy, size * 0.82f, UIKitColors.Faded(plate, 0.7f), Color.clear, false);
            _canvas.Text(_cooldown.Text, cx, cy, 30, UIKitColors.Faded(plate, 0.95f), HudAlign.Centre, true);
        }
        // A hold still being made on a ready slot fills a ring around it, so the long hold reads
        // as the key being kept down rather than nothing at all.
        if (_holds && _hold.Running)
            _canvas.Ring(_hold, cx, cy, size * 0.82f, UIKitColors.Faded(plate, 0.35f), Color.clear, true);
        // Ready - flash the border briefly, then fall back
        float doneAge = _cooldown.DoneAge;
        // The flash lasts 0.15 seconds, fading linearly from full white; a negative DoneAge keeps
        // it off.
        if (ReadyFlash && doneAge >= 0f && doneAge < 0.15f)
            _canvas.Frame(cx, cy, size, size, cut, UIKitColors.Faded(Color.white, 1f - doneAge / 0.15f));

        // The label, under the slot.
        if (label.Length > 0)
            _canvas.Text(label, cx, cy - size / 2 - 13f * unit, 13,
                UIKitColors.Faded(plate, Active ? 0.95f : 0.72f), HudAlign.Centre, false);
        // Zero charges is drawn in red, which is also what makes the slot spent and not ready.
        if (Count != null)
            _canvas.Text(count < 0 ? "∞" : NumberText.Count(count), cx + size / 2 - 6f * unit, cy - size / 2 + 10f * unit, 14,
                spent ? UIKitColors.Red : UIKitColors.Faded(plate, 0.9f), HudAlign.Right, true);
        // A value the ability reports fills a gauge along the slot's base.
        float bottom = cy - size / 2;
        if (Progress != null)
        {
            float got;
            // A failing callback is reported once and then dropped, and that frame passes -1 to
            // the gauge in its place.
            try { got = Progress(); }
            catch (Exception ex)
            {
                // Stop asking rather than ask every frame: an ability that cannot answer should
                // say so once, not write a line each tick.
                got = -1f;
                Plugin.Error("ui-skill-slot-progress-failed", "Skill slot '" + Id + "' progress failed: " + ex);
                Progress = null;
            }
            _progress.Fraction(got, now);
            // The gauge shows only while the progress gauge reports running; the fill bar is drawn
            // only for a fill above zero.
            if (_progress.Running)
            {
                // A thin rule along the slot's base, filled to the reported value.
                float fill = _progress.Fill;
                float gy = bottom - 4f * unit;
                _canvas.Rect(cx, gy, size, 2f * unit, UIKitColors.Faded(plate, 0.13f));
                if (fill > 0f)
                    _canvas.Rect(cx - size / 2 + size * fill / 2, gy, size * fill, 2f * unit, ActiveColour);
            }
        }
        // What the slot says about its own state - a temperature, right now - right of the slot
        // on the bright reading line.
        if (note.Length > 0)
            _canvas.Text(note, cx + size / 2 + 8f * unit, cy, 14,
                Active ? ActiveColour : UIKitColors.Faded(plate, 0.72f), HudAlign.Left);
        // The binding in a keycap along the base, bright when the slot is ready.
        bool assigned = key.Length > 0;
        if (assigned)
        {
            // The keycap's centre sits 6 units past the base plus half its 22-unit height, 17
            // units in all.
            float capY = bottom + 6f * unit + 22f * unit / 2;
            KeyCap.Draw(_canvas, cx, capY, KeyCap.Width(_canvas, key), 22f * unit, key,
                ready ? UIKitColors.Faded(UIKitColors.Accent, 0.9f) : UIKitColors.Faded(UIKitColors.Line, 0.6f),
                ready ? UIKitColors.Bright : UIKitColors.Faded(UIKitColors.Text, 0.45f));
        }

        _canvas.End();
    }
}
