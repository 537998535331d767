/*
 * shows the game's current subtitle as a speaker line over up to four wrapped text lines, centred
 * below screen centre on an optional backing plate and accent bar. The wrap is redone only when
 * the subtitle version or MaxWidth changes. A new version restarts a short rise and fade-in. Going
 * invisible starts a fade-out that keeps the cached lines on screen until opacity reaches zero.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

// reads the game's shared subtitle state. fades in on a new subtitle and out when the subtitle goes blank.
public sealed class HudSubtitles : HudWidget
{
    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    public Color SpeakerColour { get; set; } = UIKitColors.Orange;
    public Color TextColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.95f);
    public Color Backing { get; set; } = UIKitColors.Faded(UIKitColors.Plate, 0.42f);
    public Color AccentBar { get; set; } = Color.clear;
    public float TextPx { get; set; } = 20.0f;
    public float SpeakerPx { get; set; } = 15.0f;
    public float Offset { get; set; } = 390.0f;
    public float MaxWidth { get; set; } = 900.0f;
    public float Chamfer { get; set; }

    const float InSeconds = 0.15f, OutSeconds = 0.30f;
    readonly List<string> _lines = new();
    HudCanvas? _canvas;
    int _version = -1;
    float _width = -1.0f, _shownAt = -10.0f, _endedAt = -10.0f;
    bool _wasVisible;
    string _speaker = "";

    internal HudSubtitles() { }

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20);
        _version = -1;
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas is null || !_canvas.Begin()) return;
        float u = _canvas.Unit;
        GameSubtitles subtitles = UIKit.Subtitles;
        if (subtitles.Version != _version || _width != MaxWidth)
        {
            // only a new subtitle restarts the rise, so changing MaxWidth rewraps without
            // replaying it.
            if (subtitles.Version != _version) _shownAt = now;
            _version = subtitles.Version; _width = MaxWidth;
            _speaker = RichText.Plain(RichText.StripTags(subtitles.Speaker));
            TextWrap.Lines(RichText.StripTags(subtitles.Text), TextPx, MaxWidth, 4, _lines);
            for (int i = 0; i < _lines.Count; i++) _lines[i] = RichText.Plain(_lines[i]);
        }
        bool visible = subtitles.Visible;
        // _endedAt marks the frame where visibility dropped. Opacity then falls linearly to 0 over
        // OutSeconds; for example, 0.15 s later it is 0.5.
        if (_wasVisible && !visible) _endedAt = now;
        _wasVisible = visible;
        float opacity = visible ? 1.0f : 1.0f - Ease.Clamp01((now - _endedAt) / OutSeconds);
        if (opacity > 0.0f && _lines.Count > 0)
        {
            // rise starts at 1 for a new subtitle and eases to 0 over InSeconds. It drops the
            // block by up to 8 units and scales alpha down.
            float rise = 1.0f - Ease.OutCubic(Ease.Clamp01((now - _shownAt) / InSeconds));
            float line = (TextPx + 6.0f) * u, speaker = _speaker.Length > 0 ? (SpeakerPx + 6.0f) * u : 0.0f;
            // for example, at unit 1 with TextPx 20, SpeakerPx 15, two lines and a speaker: 2 × 26
            // + 21 = 73 units, and the plate adds 14 for 87.
            float height = _lines.Count * line + speaker;
            float cy = -Offset * u - rise * 8.0f * u, alpha = opacity * (1.0f - rise);
            float widest = 0.0f;
            foreach (string row in _lines) widest = Math.Max(widest, _canvas.TextWidth(row, TextPx, false));
            float width = widest + 36.0f * u;
            if (Backing.a > 0.0f) _canvas.Plate(0.0f, cy, width, height + 14.0f * u, Chamfer * u, UIKitColors.Faded(Backing, alpha));
            if (AccentBar.a > 0.0f) _canvas.Rect(-width / 2.0f + u, cy, 2.0f * u, height + 6.0f * u, UIKitColors.Faded(AccentBar, alpha));
            // y starts at the block's top edge. Each row steps down half its band before drawing
            // and half after, so the text is centred in its band.
            float y = cy + height / 2.0f;
            if (_speaker.Length > 0)
            {
                y -= speaker / 2.0f;
                _canvas.Text(_speaker, 0.0f, y, SpeakerPx, UIKitColors.Faded(SpeakerColour, alpha), HudAlign.Centre, true);
                y -= speaker / 2.0f;
            }
            for (int i = 0; i < _lines.Count; i++)
            {
                y -= line / 2.0f;
                _canvas.Text(_lines[i], 0.0f, y, TextPx, UIKitColors.Faded(TextColour, alpha), HudAlign.Centre, false);
                y -= line / 2.0f;
            }
        }
        _canvas.End();
    }
}
