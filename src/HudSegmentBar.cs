using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Segmented bar (HP, stamina, cooldowns). Every filled segment carries the SAME colour, toned
/// Normal/Warn/Critical as the fill crosses WarnAt and CriticalAt. The displayed fraction eases
/// toward the true value at EaseRate per second; newly lit segments pop white for a moment.
///
/// Optional UNDER row below the main row, split evenly across its own `UnderSegments` segments;
/// its colour heats toward red as the fill drops, and an infection tint is pulled from the far
/// end. Stays hidden while the Under provider is null.
/// Optional OVERLAY row above the main row, segmented at its own `OverlaySegments` count, with
/// its own readout and icon left of the bar. `Trail` turns on a delayed wake behind both bands.
/// </summary>
public sealed class HudSegmentBar : HudWidget
{
    // Upper bound on the segment count of every row.
    const int MaxSegments = 64;
    internal override UIKitFont DefaultFont => UIKitFont.Tech;
    // Layout, colour and threshold knobs.
    public float Width { get; set; } = 420f;
    public float Height { get; set; } = 12f;
    // Overlay row height, drawn above the main row.
    public float OverlayHeight { get; set; } = 3f;
    public float UnderHeight { get; set; } = 2f;
    // Skew of each segment, and visible gaps between segments.
    public float Skew { get; set; } = 6f;
    public float SegmentGap { get; set; } = 5f;
    // Base colour of every filled segment, toned by the fill thresholds.
    public Color Colour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.86f);
    public Color OverlayColour { get; set; } = UIKitColors.Faded(UIKitColors.Cyan, 0.85f);
    public Color UnderColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.8f);
    /// <summary>Fraction below and at which the rendered segments warn</summary>
    public float WarnAt { get; set; } = 0.4f;
    /// <summary>Fraction below and at which the rendered segments turn critical</summary>
    public float CriticalAt { get; set; } = 0.2f;
    /// <summary>Critical treatment of the filled segments.</summary>
    public MeterPulse CriticalPulse { get; set; } = MeterPulse.FlashThenSteady;
    /// <summary>Delayed trail behind the main and overlay fills</summary>
    public bool Trail { get; set; } = true;
    // Ease speed of the displayed fraction, per second
    public float EaseRate { get; set; } = 14f;
    // Fail threshold handed to the fill motion; -1 turns it off (the default).
    public float FailAt { get; set; } = -1f;
    /// <summary>Readout text pixel size</summary>
    public float ReadoutPx { get; set; } = 26f;

    readonly HudSegmentBar.Measured _readoutWidth = new();
    readonly HudSegmentBar.Measured _overlayWidth = new();

    readonly System.Func<float> _value;
    readonly float[] _filledAt = new float[MaxSegments];
    readonly SegmentBarMotion _motion = new();
    readonly SegmentBarMotion _overlayMotion = new();
    MeterTrail _trail, _overlayTrail;
    bool _trailSet, _overlayTrailSet;
    readonly LayerHits _overlayHits = new();
    HudCanvas? _canvas;
    int _lit = -1;
    float _criticalSince = -1f;

    /// <summary>Number of segments in the main row</summary>
    public int Segments { get; set; }

    /// <summary>Overlay readout text pixel size</summary>
    public float OverlayReadoutPx { get; set; } = 20f;
    /// <summary>Overlay fill provider, 0..1; null = row hidden</summary>
    public System.Func<float>? Overlay { get; set; }

    /// <summary>Overlay band segmentation, at most <see cref="MaxSegments"/>; 0 follows the bar</summary>
    public int OverlaySegments { get; set; } = 0;

    /// <summary>True when the overlay should be rendered this frame</summary>
    public System.Func<bool>? OverlayShown { get; set; }

    /// <summary>Denominator for the overlay's own readout; 0 turns it off</summary>
    public float OverlayReadoutMax { get; set; }

    public Sprite? OverlayIcon { get; set; }

    /// <summary>Progress shown in the overlay row while its value is missing; negative = none</summary>
    public System.Func<float>? OverlayProgress { get; set; }
    /// <summary>Segment count for the under band (default 1)</summary>
    public int UnderSegments { get; set; } = 1;
    /// <summary>Under fill provider, 0..1; null = row hidden</summary>
    public System.Func<float>? Under { get; set; }
    /// <summary>Infection amount provider, 0..1, tinted from the far end of the under band</summary>
    public System.Func<float>? Infection { get; set; }
    /// <summary>Tint colour for infection amount pulled from the far end of the under band</summary>
    public Color InfectionColour { get; set; } = new(0.35f, 0.85f, 0.45f, 0.9f);
    // The under band fades from UnderColour to RED as its fill drops from UnderWarnAt to
    // UnderCriticalAt; at or below UnderCriticalAt it is fully red.
    public float UnderWarnAt { get; set; } = 0.5f;
    public float UnderCriticalAt { get; set; } = 0.25f;

    /// <summary>Readout provider. Null with ReadoutMax set = the fill motion's own readout.</summary>
    public System.Func<string>? Readout { get; set; }
    /// <summary>Denominator for the automatic readout; 0 = no automatic readout</summary>
    public float ReadoutMax { get; set; }

    internal HudSegmentBar(System.Func<float> value, int segments)
    { _value = value; Segments = segments; }

    /// <summary>Roll both fills up again.</summary>
    public void RollUp() { _motion.RollUp(); _overlayMotion.RollUp(); }

    /// <summary>Clear motion, trail and pop state so the next frame starts fresh.</summary>
    public void Restart()
    { _motion.Restart(); _overlayMotion.Restart(); _overlayHits.Restart(); _trailSet = _overlayTrailSet = false; _lit = -1; }
    /// <summary>Bow of the bar, in unscaled pixels; 0 = straight.</summary>
    public float Curve { get; set; }
    /// <summary>Backing plate opacity behind the bar; 0 = none.</summary>
    public float Plate { get; set; }
    // Metre ruler: fine ticks above the bar, taller ones on segment boundaries.
    public bool Ruler { get; set; }

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        _trailSet = false;
        _lit = -1;
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;
        var u = _canvas.Unit;
        int n = Math.Clamp(Segments, 1, MaxSegments);

        // Ease toward target.
        float target = Read(_value, "value");
        // On the first frame the trail is seeded at the target, so it never sweeps in from zero;
        // Restart and Build clear _trailSet to re-seed it.
        if (!_trailSet) { _trail.Reset(target); _trailSet = true; }
        _trail.Update(target, dt);
        // A negative CriticalAt turns off the critical tone, so the bar only ever reads Normal or
        // Warn and the critical pulse never starts.
        MeterTone readTone = CriticalAt < 0f
            ? (target <= WarnAt ? MeterTone.Warn : MeterTone.Normal)
            : MeterMath.Tone(target, WarnAt, CriticalAt, false);
        // The fill motion is told to flash on loss only while the bar is critical and the pulse
        // mode asks for it.
        _motion.Update(target, dt, now, EaseRate, n, readTone == MeterTone.Critical && CriticalPulse == MeterPulse.FlashOnLoss, FailAt, ReadoutMax);
        float shown = _motion.Shown;

        // Engage pop: newly lit segments pop white once for 80ms.
        int lit = (int)MathF.Ceiling(shown * n - 0.001f);
        // No pops on the first frame after a restart (_lit is -1), so a bar that starts full does
        // not flash every segment. Only segments that went from unlit to lit get stamped.
        if (_lit >= 0) for (int s = _lit; s < lit && s < n; s++) _filledAt[s] = now;
        _lit = lit;

        // Optional overlay row: own provider + own ease, drawn above the bar.
        float overlayValue = Overlay != null ? Read(Overlay, "overlay") : -1f;
        // The progress reading is signed: a non-finite or failed read gives -1, which means none.
        float overlayHeldAt = OverlayProgress != null ? Read(OverlayProgress, "overlay progress", signed: true) : -1f;
        float underValue = Under != null ? Read(Under, "under") : -1f;
        float infectionShown = Infection != null ? Read(Infection, "infection") : 0f;
        bool overlayLive = Overlay != null && (OverlayShown == null || ReadBool(OverlayShown));
        // An OverlaySegments of 0 or less follows the main row's count; both are held to
        // 1..MaxSegments.
        int overlayN = Math.Clamp(OverlaySegments > 0 ? OverlaySegments : n, 1, MaxSegments);
        if (Overlay != null)
        {
            // While the overlay is hidden the trail keeps snapping to the value, so it does not
            // sweep in a stale wake when the row shows again.
            if (!_overlayTrailSet || !overlayLive) { _overlayTrail.Reset(overlayValue); _overlayTrailSet = true; }
            _overlayTrail.Update(overlayValue, dt);
            _overlayHits.Update(overlayValue, overlayLive, now);
            _overlayMotion.Update(overlayValue, dt, now, EaseRate, overlayN, false, -1f, OverlayReadoutMax);
        }
        float overlayShown = Overlay != null ? _overlayMotion.Shown : 0f;

        if (readTone == MeterTone.Critical)
        { if (_criticalSince < 0f) _criticalSince = now; }
        else _criticalSince = -1f;

        Color toneCol = UIKitColors.Tone(readTone, Colour);
        // The critical clock only runs while the tone is critical, so each new critical spell
        // starts its pulse from zero.
        toneCol = UIKitColors.Faded(toneCol, GaugeMath.CriticalAlpha(CriticalPulse, _criticalSince < 0f ? -1f : now - _criticalSince, now));
        // An alarm of 1 moves each channel 70% of the way to white and leaves alpha alone.
        if (_motion.Alarm > 0f)
            toneCol = new Color(Mathf.Lerp(toneCol.r, 1f, _motion.Alarm * 0.7f), Mathf.Lerp(toneCol.g, 1f, _motion.Alarm * 0.7f), Mathf.Lerp(toneCol.b, 1f, _motion.Alarm * 0.7f), toneCol.a);

        string text = Readout != null ? Text(Readout, "readout")
            : ReadoutMax > 0f ? _motion.Readout : "";
        string overlayText = overlayLive && OverlayReadoutMax > 0f ? _overlayMotion.Readout : "";
        // Reserve covers the widest reading: main readout OR overlay text plus its icon.
        float iconPx = 16f * u;
        float overlayWidth = overlayText.Length > 0
            ? _overlayWidth.Of(_canvas, overlayText, OverlayReadoutPx, u)
                + (OverlayIcon != null ? iconPx + 4f * u : 0f) : 0f;
        // Both readouts share one reserve on each side, so the bar keeps its place as the overlay
        // text comes and goes. The 22 units are the padding between bar and text.
        float readoutWidth = 22f * u + Math.Max(_readoutWidth.Of(_canvas, text, ReadoutPx, u), overlayWidth);
        float w = Width * u;
        float curve = Curve * u;
        float lean = Skew * u;
        float gap = SegmentGap * u;
        float hRaised = (Overlay != null ? OverlayHeight + 2f : 0f) + Height
            + (Under != null ? 4f + UnderHeight : 0f) + (Ruler ? 7f : 0f);
        float rowHeight = Math.Max(hRaised, ReadoutPx) * u;
        var (sx, sy) = HudFlow.Of(hud);
        // The reserve goes on both sides so the bar stays centred in the span. barLeft is its left
        // edge and barRight its right edge.
        float barLeft = ScreenMath.Span(sx, readoutWidth + w + readoutWidth) + readoutWidth;
        float barRight = barLeft + w;
        float centreY = ScreenMath.Span(sy, rowHeight + curve) + rowHeight / 2f + curve;
        // Stacking cursor for the rows; readouts centre on the main row.
        float barY = centreY + hRaised * u / 2f;
        // The readouts line up with the centre of the main row, below the overlay row and its
        // 2-unit spacing.
        float mainY = barY - ((Overlay != null ? OverlayHeight + 2f : 0f) + Height / 2f) * u;

        // Backing plate behind the bars and readouts.
        if (Plate > 0f)
            _canvas.Plate((barLeft + barRight) / 2f, centreY, w + 2f * readoutWidth + 24f * u, rowHeight + 14f * u, 10f * u,
                UIKitColors.Faded(UIKitColors.Plate, Ease.Clamp01(Plate)));

        if (Overlay != null)
        {
            float oh = OverlayHeight * u, oy = barY - oh / 2f;
            // The overlay starts one lean in and is one lean narrower. When its count equals the
            // main row's, the gap grows by a lean so its segment edges line up with the main
            // row's.
            float ox = barLeft + lean, ow = w - lean, rb = overlayN == n ? gap + lean : gap;
            if (overlayLive)
            {
                // overlayValue is -1 when there is no provider and 0 when the read failed or is
                // empty, so both cases show the dim red row.
                if (overlayValue <= 0f) // no value: the whole row dim red, progress drawn over it
                {
                    Band(ox, oy, oh, overlayN, 0f, rb, curve, 0f, 1f, UIKitColors.Faded(UIKitColors.Red, 0.4f), HudSegmentBar.BandLook.Flat, ow);
                    if (overlayHeldAt > 0f)
                        Band(ox, oy, oh, overlayN, 0f, rb, curve, 0f, Ease.Clamp01(overlayHeldAt), UIKitColors.Faded(OverlayColour, 0.5f), HudSegmentBar.BandLook.Flat, ow);
                }
                else
                {
                    Band(ox, oy, oh, overlayN, 0f, rb, curve, 0f, overlayShown, OverlayColour, HudSegmentBar.BandLook.Flat, ow);
                    if (Trail && _overlayTrail.Trail > overlayShown + 0.002f)
                        Band(ox, oy, oh, overlayN, 0f, rb, curve, overlayShown, Math.Min(_overlayTrail.Trail, 1f),
                            UIKitColors.Faded(Color.white, 0.55f), HudSegmentBar.BandLook.Flat, ow);
                    // A faint track is drawn from the fill or the trail, whichever reaches
                    // further, up to full, so it never covers the trail.
                    Band(ox, oy, oh, overlayN, 0f, rb, curve, Math.Max(overlayShown, _overlayTrail.Trail), 1f,
                        UIKitColors.Faded(OverlayColour, 0.14f), HudSegmentBar.BandLook.Flat, ow);
                }
                // Hit flash over the whole overlay row.
                float hitFlash = _overlayHits.Flash(now);
                if (hitFlash > 0f)
                    Band(ox, oy, oh + 2f * u, overlayN, 0f, rb, curve, 0f, 1f,
                        UIKitColors.Faded(Color.white, hitFlash), HudSegmentBar.BandLook.Flat, ow);

                if (overlayText.Length > 0)
                {
                    var oc = Color.Lerp(UIKitColors.Faded(overlayValue <= 0f ? UIKitColors.Red : OverlayColour, 0.95f), Color.white, hitFlash);
                    float orightEdge = barLeft - 22f * u;
                    float oUsed = _canvas.Text(overlayText, orightEdge, mainY - curve, OverlayReadoutPx, oc, HudAlign.Right, bold: true);
                    if (OverlayIcon != null)
                        _canvas.Icon(OverlayIcon, orightEdge - oUsed - 4f * u - iconPx / 2f, mainY - curve, iconPx, iconPx, oc);
                }
            }

            // Step past the overlay and its 2-unit spacing so the main row goes below it. This
            // matches the term in hRaised.
            barY -= oh + 2f * u;
        }

        // Main row: every filled segment the SAME tone colour over a hollow track.
        float mh = Height * u, my = barY - mh / 2f;
        Color track = UIKitColors.Tone(readTone, Colour);
        // Hollow track for the empty remainder.
        Band(barLeft, my, mh, n, lean, gap, curve, shown, 1f, track, HudSegmentBar.BandLook.Hollow);
        // Trail behind the main fill.
        if (Trail && _trail.Trail > shown + 0.002f)
            Band(barLeft, my, mh, n, lean, gap, curve, shown, Math.Min(_trail.Trail, 1f),
                UIKitColors.Faded(readTone == MeterTone.Critical ? UIKitColors.Red : UIKitColors.Orange, 0.8f), HudSegmentBar.BandLook.Flat);
        // Fill: each segment is its own top-lit skewed quad.
        Band(barLeft, my, mh, n, lean, gap, curve, 0f, shown, toneCol, HudSegmentBar.BandLook.Lit);
        // Engage pop over newly lit segments.
        float seg = (w - gap * (n - 1)) / n;
        for (int s = 0; s < n; s++)
        {
            // Each pop lasts 80 ms from the moment its segment lit. Slots that were never stamped
            // hold 0, which is long past, so they are skipped.
            if (now - _filledAt[s] >= 0.08f) continue;
            float px = barLeft + s * (seg + gap) + seg / 2f;
            float py = my - GaugeMath.Droop((s + 0.5f) / n, curve);
            _canvas.Skew(px, py, seg, mh, Math.Min(lean, seg / 2f),
                UIKitColors.Faded(Color.white, 0.7f));
        }

        // Metre ruler: 40 fine ticks across the width, taller ones on segment boundaries.
        barY -= mh;
        int segments = n;
        if (Ruler)
        {
            float ry = barY - 2f * u;
            Color minor = UIKitColors.Faded(UIKitColors.Cockpit, 0.15f), major = UIKitColors.Faded(UIKitColors.Cockpit, 0.38f);
            for (int t = 0; t <= 40; t++)
            {
                float frac = t / 40f, tx = barLeft + w * frac;
                float tdrop = GaugeMath.Droop(frac, curve);
                // A tick is big when t/40 falls on a segment boundary, that is when t × segments
                // is a multiple of 40. Example: 8 segments give big ticks every 5 ticks.
                bool big = t * segments % 40 == 0;
                float th = (big ? 4f : 2f) * u;
                _canvas.Line(tx, ry - tdrop, tx, ry - tdrop - th, u, big ? major : minor);
            }
            barY -= 7f * u;
        }

        // Under row below the main row. Its colour fades from UnderColour toward red as the
        // fill drops; the infection amount tints the far end of the band.
        if (Under != null)
        {
            barY -= 4f * u;
            float uh = UnderHeight * u, underY = barY - uh / 2f;
            const float S = 0.001f;
            // Keeping the warn level at least S above the critical level stops the division below
            // from hitting zero or going negative. Example: warn 0.5, critical 0.25 and fill 0.375
            // give heat 0.5.
            float fillWarnAt = Math.Max(UnderWarnAt, UnderCriticalAt + S);
            float heat = 1f - Ease.Clamp01((underValue - UnderCriticalAt) / (fillWarnAt - UnderCriticalAt));
            Color unDim = Color.Lerp(UnderColour, UIKitColors.Faded(UIKitColors.Red, UnderColour.a), heat);
            // Gap between under segments: matches the bar's when the counts agree, none for a single segment.
            int underCount = Math.Clamp(UnderSegments, 1, MaxSegments);
            // When the under row's count matches the main row's, the extra lean lines up its
            // boundaries with the main row's, as the overlay does.
            float un = underCount == n ? gap + lean : underCount > 1 ? gap : 0f;
            float underSpan = w - lean;
            Band(barLeft, underY, uh, underCount, 0f, un, curve, 0f, underValue, unDim, HudSegmentBar.BandLook.Flat, underSpan);
            // Remainder of the under row as a faint track.
            Band(barLeft, underY, uh, underCount, 0f, un, curve, underValue, 1f, UIKitColors.Faded(UIKitColors.Cockpit, 0.13f), HudSegmentBar.BandLook.Flat, underSpan);
            // The infection tint runs from the far end inward and is drawn over both the fill and
            // the track.
            if (infectionShown > 0f)
                Band(barLeft, underY, uh, underCount, 0f, un, curve, 1f - infectionShown, 1f, InfectionColour, HudSegmentBar.BandLook.Flat, underSpan);
        }

        // Corner brackets hug the whole bar stack.
        Brackets(barLeft, barRight, centreY, hRaised * u + 6f * u, curve, u, UIKitColors.Faded(UIKitColors.Cockpit, 0.45f));

        // Readout right of the bar.
        if (text.Length > 0)
            _canvas.Text(text, barRight + 22f * u, mainY - curve, ReadoutPx,
                UIKitColors.Faded(toneCol, 1f / Math.Max(0.01f, toneCol.a) * 0.95f), HudAlign.Left, bold: true);
        _canvas.End();
    }

    // span = width the segments share; 0 = the bar's own width
    void Band(float left, float centre, float h, int count, float lean, float gap, float curve, float from, float to, Color colour, HudSegmentBar.BandLook look, float span = 0f)
    {
        // An empty or inverted range, or a fully clear colour, draws nothing.
        if (to <= from || colour.a <= 0f) return;
        var u = _canvas!.Unit;
        float seg = ((span > 0f ? span : Width * u) - gap * (count - 1)) / count;
        for (int s = 0; s < count; s++)
        {
            // Part of this segment covered by [from, to], as 0..1 of the segment.
            float start = Math.Max(from * count - s, 0f), end = Math.Min(to * count - s, 1f);
            if (end <= start) continue;
            float y = centre - GaugeMath.Droop((s + 0.5f) / count, curve);
            if (look == HudSegmentBar.BandLook.Hollow)
            {
                // Faint fill over the covered part plus an outline of the whole segment.
                float mid = left + s * (seg + gap) + seg / 2f;
                float slant = Math.Min(lean, seg / 2f);
                // The fill is centred on the covered part of the segment. Its slant is capped at
                // half its width so a thin sliver keeps its shape.
                _canvas.Skew(mid + seg * (start + end - 1f) / 2f, y, seg * (end - start), h,
                    Math.Min(slant, seg * (end - start) / 2f), UIKitColors.Faded(colour, 0.1f));
                Color edge = UIKitColors.Faded(colour, 0.5f);
                float l = mid - seg / 2f, r = mid + seg / 2f;
                float top = y + h / 2f, bottom = y - h / 2f, half = slant / 2f;
                _canvas.Line(l - half, bottom, r - half, bottom, u, edge);
                _canvas.Line(l + half, top, r + half, top, u, edge);
                _canvas.Line(l - half, bottom, l + half, top, u, edge);
                _canvas.Line(r - half, bottom, r + half, top, u, edge);
            }
            else
            {
                float x = left + s * (seg + gap) + seg * start;
                float width = seg * (end - start);
                float slant = Math.Min(lean, width / 2f);
                if (look == HudSegmentBar.BandLook.Flat)
                    _canvas.Skew(x + width / 2f, y, width, h, slant, colour);
                else
                {
                    // Lit: lighter upper half, darker lower half, thin highlight along the top edge.
                    Color upper = Color.Lerp(colour, Color.white, 0.3f);
                    upper.a = colour.a;
                    Color lower = new(colour.r * 0.7f, colour.g * 0.7f, colour.b * 0.7f, colour.a);
                    _canvas.Skew(x + width / 2f + slant / 4f, y + h / 4f, width, h / 2f, slant / 2f, upper);
                    _canvas.Skew(x + width / 2f - slant / 4f, y - h / 4f, width, h / 2f, slant / 2f, lower);
                    // The top highlight is drawn only when the piece is wider than its slant plus
                    // 2 units.
                    if (width > slant + 2f * u)
                        _canvas.Rect(x + width / 2f + slant / 2f, y + h / 2f - 0.5f * u, width - slant, u,
                            UIKitColors.Faded(Color.white, 0.45f * colour.a));
                }
            }
        }
    }

    internal enum BandLook : byte { Flat, Lit, Hollow }

    void Brackets(float left, float right, float centre, float span, float curve, float u, Color colour)
    {
        float cy = centre - curve;
        float d = span / 2f, arm = 14f * u, dep = 6f * u;
        _canvas!.Line(left - arm + dep, cy + d, left - arm, cy, 1.4f * u, colour);
        _canvas.Line(left - arm, cy, left - arm + dep, cy - d, 1.4f * u, colour);
        _canvas.Line(right + arm - dep, cy + d, right + arm, cy, 1.4f * u, colour);
        _canvas.Line(right + arm, cy, right + arm - dep, cy - d, 1.4f * u, colour);
    }

    float Read(System.Func<float> f, string what, bool signed = false)
    {
        try
        {
            float v = f();
            // Unsigned reads are clamped to 0..1. Signed reads keep their sign so that -1 can mean
            // none.
            return signed ? (float.IsFinite(v) ? v : -1f) : Ease.Clamp01(v);
        }
        catch (System.Exception e) { Plugin.Error("ui-segment-bar-failed", $"Segment bar '{Id}' {what} failed: {e}"); return signed ? -1f : 0f; }
    }

    bool ReadBool(System.Func<bool> f)
    {
        try { return f(); }
        catch (System.Exception e) { Plugin.Error("ui-segment-bar-dim-check-failed", $"Segment bar '{Id}' dim check failed: {e}"); return false; }
    }

    string Text(System.Func<string> f, string what)
    {
        try { return f() ?? ""; }
        catch (System.Exception e) { Plugin.Error("ui-segment-bar-failed", $"Segment bar '{Id}' {what} failed: {e}"); return ""; }
    }

    sealed class Measured
    {
        string? _text;
        float _px, _width;
        // Cached: an unchanged readout skips re-measuring every frame
        internal float Of(HudCanvas canvas, string text, float px, float u)
        {
            if (text.Length == 0) return 0f;
            // The cache is keyed on the same string instance and the scaled size. An equal string
            // held in a new instance is measured again.
            if (ReferenceEquals(_text, text) && _px == px * u) return _width;
            _text = text; _px = px * u;
            // The stored key is px × u, while the width is measured at px.
            return _width = canvas.TextWidth(text, px, bold: true);
        }
    }
}
