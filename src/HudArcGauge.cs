using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Curved segmented arc gauge for the bottom corners. One cell per unit when a cell count is
/// known, else a fixed number of steps; unfilled cells draw as a faint track. Optional inner
/// ring, outer ticks, a numeric readout at the 0 end, an icon at the full end and a caution
/// word while critical.
/// </summary>
public sealed class HudArcGauge : HudWidget
{
    const int Steps = 40; // step count when no cell count is known
    const float DegToRad = 0.017453292f;
    readonly System.Func<float> _value;
    readonly ArcSide _side;
    HudCanvas? _canvas;
    internal override UIKitFont DefaultFont => UIKitFont.Tech;
    // Cell count handed in by the caller, capped by MaxCells
    public int Cells { get; set; }
    /// <summary>Cap on the cell count.</summary>
    public int MaxCells { get; set; } = 40;
    public float Radius { get; set; } = 96f;
    public float Sweep { get; set; } = 72f;
    public float Thickness { get; set; } = 3.2f;
    /// <summary>Filled-cell base colour, toned by the thresholds</summary>
    public Color Colour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.9f);
    /// <summary>Caution word shown beside the gauge while critical.</summary>
    public UIText? CriticalLabel { get; set; }
    /// <summary>Fill fraction at and below which the filled cells warn</summary>
    public float WarnAt { get; set; } = 0.25f;
    /// <summary>Fill fraction at and below which the filled cells turn critical</summary>
    public float CriticalAt { get; set; } = 0.15f;
    public MeterPulse CriticalPulse { get; set; } = MeterPulse.FlashThenSteady;
    public bool InnerRing { get; set; }
    public int OuterTicks { get; set; }
    public System.Func<string>? EndReadout { get; set; }
    public Sprite? EndIcon { get; set; }
    /// <summary>Higher-is-worse mode (e.g. infection): the thresholds are mirrored</summary>
    public bool HigherIsWorse { get; set; }
    public float SteadyAlpha { get; set; } = 1f;
    /// <summary>How long the flare stamp lasts</summary>
    public float FlareSeconds { get; set; } = 0.8f;

    internal HudArcGauge(System.Func<float> value, ArcSide side) { _value = value; _side = side; }

    // Timed refill started by Refill(). Optional Refilling provider overrides the value while it returns >= 0.
    float _refillFrom, _refillSeconds;
    float _refillStart = -1f;
    // Eased fill shown by the cells.
    float _shown = -1f;
    public System.Func<float>? Refilling { get; set; }
    public void Refill(float seconds)
    {
        // Refill starts from the current value. Durations below 0.05 s are raised to 0.05 s so the
        // progress division never blows up.
        _refillFrom = Read(); _refillStart = Time.time; _refillSeconds = Math.Max(0.05f, seconds);
    }

    ArcFlare _flare;
    /// <summary>Forces the critical tone while it returns true.</summary>
    public System.Func<bool>? Critical { get; set; }
    /// <summary>Fire the flare stamp.</summary>
    public void Flare() { _flare.Flare(Time.time, FlareSeconds); }

    float _criticalSince = -1f;
    string _readoutRaw = "", _readoutText = "";
    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;
        var u = _canvas.Unit;
        float v;
        float refillOverride = -1f;
        bool fillIsMoving = false; // under a timed refill or a provider-driven one
        if (Refilling != null)
        {
            try { refillOverride = Refilling(); }
            catch (System.Exception e) { Plugin.Error("ui-arc-gauge-refill-failed", $"Arc gauge '{Id}' refill failed: {e}"); Refilling = null; }
        }
        // Any non-negative refill reading takes over from both the timed refill and the value.
        if (refillOverride >= 0f) { v = Ease.Clamp01(refillOverride); fillIsMoving = true; }
        else if (_refillStart >= 0f && now - _refillStart < _refillSeconds)
        {
            v = GaugeMath.Refill(_refillFrom, (now - _refillStart) / _refillSeconds); fillIsMoving = true;
        }
        else { _refillStart = -1f; v = Read(); }
        // A negative _shown marks the first frame, which snaps to the value rather than easing up
        // from zero.
        _shown = _shown < 0f ? v : Ease.Damp(_shown, v, 16f, dt);
        v = _shown; // lit cells ease instead of jumping

        // In higher-is-worse mode the thresholds are mirrored. Example: WarnAt 0.25 warns at 0.75
        // and up.
        var tone = MeterMath.Tone(v, HigherIsWorse ? 1f - WarnAt : WarnAt, HigherIsWorse ? 1f - CriticalAt : CriticalAt, HigherIsWorse);
        if (Critical != null)
        {
            try { if (Critical()) tone = MeterTone.Critical; }
            catch (System.Exception e) { Plugin.Error("ui-arc-gauge-critical-check-failed", $"Arc gauge '{Id}' critical check failed: {e}"); Critical = null; }
        }
        if (tone == MeterTone.Critical) { if (_criticalSince < 0f) _criticalSince = now; }
        else _criticalSince = -1f;
        Color fill = UIKitColors.Tone(tone, Colour);
        fill = UIKitColors.Faded(fill, GaugeMath.CriticalAlpha(CriticalPulse, _criticalSince < 0f ? -1f : now - _criticalSince, now) * _flare.Alpha(tone, fillIsMoving, now, SteadyAlpha, FlareSeconds));
        var track = UIKitColors.Faded(UIKitColors.Cockpit, 0.13f);
        float radius = Radius * u;
        float thick = Thickness * u;
        int cells = GaugeMath.ArcCells(Cells, MaxCells), steps = cells > 0 ? cells : Steps;
        // With a known cell count each cell is shortened by a small angular gap on both ends.
        float gap = cells > 0 ? Math.Min(3f, 0.25f * Sweep / steps) : 0f;
        for (int i = 0; i < steps; i++)
        {
            float fromAngle = GaugeMath.ArcAngle(_side, Sweep, (float)i / steps) + (cells > 0 ? Sign() * gap / 2f : 0f);
            float toAngle = GaugeMath.ArcAngle(_side, Sweep, (float)(i + 1) / steps) - (cells > 0 ? Sign() * gap / 2f : 0f);
            // With known cells, the count lit is the fill times the cell count, rounded. Otherwise
            // a step lights when its midpoint is within the fill.
            bool raised = cells > 0 ? i < MathF.Round(v * cells) : (i + 0.5f) / steps <= v;
            Arc(fromAngle, toAngle, radius, raised ? fill : track, thick);
        }
        if (InnerRing)
        {
            // Inner ring: faded track arc inside the main ring
            float ir = radius - thick - 5f * u;
            Color ring = UIKitColors.Faded(UIKitColors.Cockpit, 0.1f);
            for (int i = 0; i < 24; i++)
                Arc(GaugeMath.ArcAngle(_side, Sweep, i / 24f), GaugeMath.ArcAngle(_side, Sweep, (i + 1) / 24f), ir, ring, u);
        }
        int ticks = Math.Max(0, OuterTicks);
        if (ticks > 0)
        {
            // Outer ring: evenly spaced ticks across the arc sweep, facing radially outward
            Color tickCol = UIKitColors.Faded(UIKitColors.Cockpit, 0.38f);
            float tr = radius + thick / 2f + 3f * u;
            for (int i = 0; i < ticks; i++)
            {
                // A single tick sits at the middle of the sweep. With more ticks, the first and
                // last fall on the two ends.
                float angle = GaugeMath.ArcAngle(_side, Sweep, ticks == 1 ? 0.5f : (float)i / (ticks - 1)) * DegToRad;
                _canvas.Line(MathF.Cos(angle) * tr, MathF.Sin(angle) * tr, MathF.Cos(angle) * (tr + 5f * u), MathF.Sin(angle) * (tr + 5f * u), u, tickCol);
            }
        }
        var align = _side == ArcSide.Right ? HudAlign.Left : HudAlign.Right;
        // Readout at the 0 end of the arc
        if (EndReadout != null)
        {
            string raw;
            try { raw = EndReadout() ?? ""; }
            catch (System.Exception e) { Plugin.Error("ui-arc-gauge-readout-failed", $"Arc gauge '{Id}' readout failed: {e}"); EndReadout = null; raw = ""; }
            // The tabular text is rebuilt only when the provider returns a different string
            // instance.
            if (!ReferenceEquals(raw, _readoutRaw)) { _readoutRaw = raw; _readoutText = raw.Length > 0 ? NumberText.Tabular(raw) : ""; }
            if (_readoutText.Length > 0)
            {
                // Just past the 0 end, outboard along the arc's own direction with a small nudge
                float angle = (GaugeMath.ArcAngle(_side, Sweep, 0f) - Sign() * 6f) * DegToRad;
                float lr = radius + 12f * u;
                _canvas.Text(_readoutText, MathF.Cos(angle) * lr, MathF.Sin(angle) * lr, 18f, fill, align, bold: true);
            }
        }
        if (EndIcon != null)
        {
            // Resource icon just past the full end
            float angle = (GaugeMath.ArcAngle(_side, Sweep, 1f) + Sign() * 7f) * DegToRad;
            float er = radius + 10f * u;
            _canvas.Icon(EndIcon, MathF.Cos(angle) * er, MathF.Sin(angle) * er, 14f * u, 14f * u, UIKitColors.Faded(fill, 0.8f));
        }
        if (tone == MeterTone.Critical && CriticalLabel != null)
        {
            // Caution word beside the ring
            string word = Show(CriticalLabel);
            if (word.Length > 0) _canvas.Text(word, Sign() * (radius + 16f * u), 0f, 14f, fill, align, bold: true);
        }
        _canvas.End();
    }

    float Sign() => _side == ArcSide.Right ? 1f : -1f;

    // Arc piece between two angles in degrees, drawn as a straight line
    void Arc(float a0, float a1, float radius, Color colour, float thickness)
    {
        float ra = a0 * DegToRad, rb = a1 * DegToRad;
        _canvas!.Line(MathF.Cos(ra) * radius, MathF.Sin(ra) * radius, MathF.Cos(rb) * radius, MathF.Sin(rb) * radius, thickness, colour);
    }

    float Read()
    {
        try { return Ease.Clamp01(_value()); }
        catch (System.Exception e) { Plugin.Error("ui-arc-gauge-value-failed", $"Arc gauge '{Id}' value failed: {e}"); return 0f; }
    }
}
