using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>The key cap on its own (no panel), with an optional icon and a one-line label beside it.</summary>
public sealed class HudKeyHint : HudWidget
{
    const float KeyPx = 15f, LabelPx = 16f, Height = 22f, Gap = 8f, CapPad = 7f, Reread = 1f;

    readonly Func<string> _key;
    HudCanvas? _canvas;
    bool _holds;
    float _nextRead;
    FamiliarFade? _fade;
    bool _usedPending, _attentionPending;
    readonly ProgressGauge _hold = new();

    /// <summary>What the key is called, re-read a second at a time; a key can be rebound and nothing says so when it is.</summary>
    string _keyName = "";

    /// <summary>When the hint last ticked, so a gap in ticking counts as the hint having been hidden.</summary>
    float _lastTick = float.MinValue;

    internal HudKeyHint(Func<string> key, UIText label) { _key = key; Label = label; }

    /// <summary>Icon drawn ahead of the cap.</summary>
    public Sprite Icon { get; set; }

    /// <summary>The hint's one-line caption.</summary>
    public UIText Label { get; set; }

    /// <summary>
    /// Seconds the bound key must be held before this counts as used; <c>0</c>, the
    /// default, for no hold. A hold shows on the cap as it fills.
    /// </summary>
    public float HoldSeconds
    {
        get => _holds ? _hold.HoldSeconds : 0f;
        set { _holds = value > 0f; if (_holds) _hold.HoldSeconds = value; else _hold.Reset(); }
    }

    /// <summary>How far the bound key has been held towards <see cref="HoldSeconds"/>, 0 to 1.</summary>
    public float Progress => _holds ? _hold.Held : 0f;

    /// <summary>
    /// Feed the bound key's state each frame. <see langword="true"/> when the hold
    /// completes; always <see langword="false"/> when no hold is set.
    /// </summary>
    public bool Hold(bool down, float dt) => _holds && _hold.Hold(down, dt, Time.time);

    /// <summary>Fade the hint once it has become familiar, using a <see cref="FamiliarFade"/>.</summary>
    public void FadeWhenFamiliar(float idleSeconds = 30f, float fadedAlpha = 0.3f) => _fade = new FamiliarFade(idleSeconds, fadedAlpha);

    /// <summary>The hint names something the player just did; judged on the next frame.</summary>
    public void Used() => _usedPending = true;

    /// <summary>The hint wants the eye back; judged on the next frame.</summary>
    public void Attention() => _attentionPending = true;

    internal override void Build(HudElement hud)
    {
        // The canvas exists only after Build. Until then, and whenever Begin refuses, Tick draws
        // nothing.
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        _nextRead = 0f;
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas is not { } c || !c.Begin()) return;
        string label = Show(Label);
        // The key's name is polled once a second rather than every frame, because a rebind raises
        // no event. Build resets the timer so the first tick reads it at once.
        if (now >= _nextRead)
        {
            _nextRead = now + Reread;
            string key = _key();
            if (key != _keyName) _keyName = key;
        }

        // The cap is never narrower than it is tall, so a single-letter key is a square 22px cap.
        // Longer names get 14px of padding around their text.
        float u = c.Unit;
        float cap = Math.Max(Height, TextWidth.Estimate(_keyName, KeyPx) + 2f * CapPad) * u;
        float labelWidth = label.Length > 0 ? TextWidth.Estimate(label, LabelPx) * u : 0f;
        // The icon takes a square of the hint's height plus an 8px gap ahead of the cap.
        float iconWidth = Icon != null ? (Height + 8f) * u : 0f;
        float width = iconWidth + cap + (labelWidth > 0f ? Gap * u + labelWidth : 0f);
        var (ox, oy) = HudFlow.Of(hud);
        // The whole row, meaning icon, cap, gap and label, is placed as one span from the flow
        // origin. The cap and label then follow the icon from its right edge.
        float left = ScreenMath.Span(ox, width);
        float right = left + iconWidth;
        float cy = ScreenMath.Span(oy, Height * u) + Height * u / 2f;
        float keyX = right + cap / 2f;
        float held = Progress;
        bool holding = held > 0f;
        float alpha = 1f;
        if (_fade != null)
        {
            // A gap in ticking means the hint was hidden meanwhile.
            if (now - _lastTick > .25f) _fade.Hidden();
            // Used and Attention are only latched when called, and handed to the fade here with
            // this frame's time. Without a fade they are kept but have no effect.
            if (_usedPending) { _usedPending = false; _fade.Used(now); }
            if (_attentionPending) { _attentionPending = false; _fade.Attention(now); }
            // A hold in progress is passed to the fade, so the hint can stay visible while the key
            // is pressed.
            alpha = _fade.Update(now, dt, holding);
        }
        // This is recorded even without a fade, so a fade added later does not count the very
        // first tick as coming back from hidden.
        _lastTick = now;
        if (Icon != null) _canvas.Icon(Icon, left + Height / 2f * u, cy, Height * u, Height * u, UIKitColors.Faded(UIKitColors.Text, alpha));
        KeyCap.Draw(_canvas, keyX, cy, cap, Height * u, _keyName,
            UIKitColors.Faded(holding ? UIKitColors.Accent : UIKitColors.Line, alpha), UIKitColors.Faded(holding && held > .5f ? UIKitColors.OnAccent : UIKitColors.Bright, alpha),
            held, UIKitColors.Faded(UIKitColors.Accent, .85f * alpha));
        if (labelWidth > 0f) _canvas.Text(label, right + cap + Gap * u, cy, LabelPx, UIKitColors.Faded(UIKitColors.Text, alpha), HudAlign.Left, false);
        _canvas.End();
    }
}

/// <summary>The key cap the hints share: a sharp-cornered hairline box, the key's name, and a meter of a hold rising across.</summary>
/// <remarks>
/// <c>cx</c>/<c>cy</c> is the centre; <paramref name="fill"/> is 0 to 1.
/// </remarks>
internal static class KeyCap
{
    /// <summary>The cap's digit size.</summary>
    internal const float Px = 15f;

    /// <summary>The cap's height.</summary>
    internal const float Height = 22f;

    /// <summary>The cap's horizontal padding.</summary>
    internal const float Pad = 7f;

    /// <summary>Width of a cap for <paramref name="key"/>: its text plus padding, never narrower than the cap is tall.</summary>
    internal static float Width(HudCanvas canvas, string key) => Math.Max(Height * canvas.Unit, canvas.TextWidth(key, Px, false) + 2f * Pad * canvas.Unit);

    /// <summary>Draws a cap at <paramref name="cx"/>, <paramref name="cy"/>: hairline box, centred <paramref name="key"/>, and — when <paramref name="fill"/> is above zero — a meter of <paramref name="fillColour"/> rising behind it.</summary>
    internal static void Draw(HudCanvas canvas, float cx, float cy, float width, float height, string key, Color line, Color text, float fill = 0f, Color fillColour = default)
    {
        float u = canvas.Unit;
        float left = cx - 0.5f * width;
        // The meter fills from the left inside the 1-unit border. For example, with a width of 40,
        // a unit of 1 and a fill of 0.5, it is 19 wide and centred at left + 10.5.
        if (fill > 0f) canvas.Rect(left + (width - 2 * u) * fill / 2 + u, cy, (width - 2 * u) * fill, height - 2 * u, fillColour);
        // The four 1-unit bars are each placed half a unit inside the edge, so the box stays
        // within the cap's width and height.
        canvas.Rect(cx, cy + 0.5f * height - 0.5f * u, width, u, line);
        canvas.Rect(cx, cy - 0.5f * height + 0.5f * u, width, u, line);
        canvas.Rect(left + 0.5f * u, cy, u, height, line);
        canvas.Rect(left + width - 0.5f * u, cy, u, height, line);
        if (key.Length > 0) canvas.Text(key, cx, cy, Px, text, HudAlign.Centre, false);
    }
}
