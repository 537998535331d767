using System;
using UnityEngine;
using TMPro;

namespace ForgeUI;

/// <summary>
/// A line of hints along the bottom edge: keys as framed keycaps, and what they do as
/// words beside them.
/// </summary>
public sealed class HudHintLine : HudWidget
{
    private const float Height = 22f;

    /// <summary>The parts to show, laid out again only when they change.</summary>
    private HintPart[] _parts = Array.Empty<HintPart>();

    private HintRow _row;
    private int _screenVersion;
    private bool _dirty = true;
    private int _language = -1;

    internal HudHintLine() { }

    public void Set(params HintPart[] parts)
    {
        // A copy, so later changes to the caller's array do not reach the line without another
        // Set.
        _parts = parts == null ? Array.Empty<HintPart>() : (HintPart[])parts.Clone();
        _dirty = true;
    }

    internal override void Build(HudElement hud)
    {
        _row = new HintRow(hud);
        _dirty = true;
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_row == null) return;

        // Laid out again only when the parts, the screen or the language change.
        if (!_dirty && hud.ScreenVersion == _screenVersion && _language == UITexts.Version) return;
        // Stamps are taken before layout, so an empty row is not laid out again each frame.
        _dirty = false; _language = UITexts.Version; _screenVersion = hud.ScreenVersion;

        _row.Set(_parts);
        if (!_row.HasParts) { _row.Hide(); return; }

        // Placed once from the right edge to measure the row, then moved by its width
        // when the line is centred or aligned the other way.
        (int x, int y) = HudFlow.Of(hud);
        // Half of Height centres the row vertically in its strip.
        float centreY = ScreenMath.Span(y, Height) + Height / 2f;
        float row = _row.Place(0f, centreY);
        // Right-aligned (x < 0) stays put. Left-aligned shifts by the full width, centred by half.
        float margin = x < 0 ? 0f : x > 0 ? row : row / 2f;
        if (margin != 0f) _row.Place(margin, centreY);
    }

}
