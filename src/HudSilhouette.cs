using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The player as a figure of layered sprites, each coloured by the damage charged to it
/// and flashing red when it is hit.
/// </summary>
public sealed class HudSilhouette : HudWidget
{
    private readonly Sprite[] _layers;
    private readonly float[] _damage;
    private readonly float[] _flashAt;
    private readonly DamageShares _shares;
    private HudCanvas _canvas;

    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    /// <summary>The whole figure's size, in canvas pixels.</summary>
    public float Size { get; set; } = 124f;

    /// <summary>Text shown at the figure's centre.</summary>
    public UIText CenterLabel { get; set; } = UIText.Empty;

    /// <summary>What it reads under the figure.</summary>
    public UIText Caption { get; set; } = UIText.Empty;

    /// <summary>Ticks in a ring around the figure.</summary>
    public bool TickRing { get; set; }

    /// <param name="layers">One sprite per layer of the figure.</param>
    internal HudSilhouette(IReadOnlyList<Sprite> layers)
    {
        _layers = new Sprite[layers.Count];
        for (int i = 0; i < layers.Count; i++) _layers[i] = layers[i];
        _damage = new float[_layers.Length];
        _shares = new DamageShares(_layers.Length);
        _flashAt = new float[_layers.Length];
        // -10 puts every layer far past the 0.4s flash window, so nothing flashes at start.
        for (int i = 0; i < _flashAt.Length; i++) _flashAt[i] = -10f; // nothing has been hit
    }

    /// <summary>An icon drawn at the centre of the figure.</summary>
    public Sprite Center { get; set; }

    /// <param name="layer">Index of the layer.</param>
    /// <param name="damage">0 undamaged, up to 1 dead.</param>
    public void Set(int layer, float damage)
    {
        // The uint cast rejects negative and too-large indices in one compare. Bad indices are
        // ignored.
        if ((uint)layer < (uint)_damage.Length) _damage[layer] = Ease.Clamp01(damage);
    }

    /// <summary>Blinks a layer, for being shot without dying.</summary>
    public void Flash(int layer)
    {
        // Stamped with Time.time but compared against Tick's now, so both must run on the same
        // clock.
        if ((uint)layer < (uint)_flashAt.Length) _flashAt[layer] = Time.time;
    }

    /// <summary>
    /// A hit: charges the layer the damage, flashes it, and redraws every layer's damage
    /// from the shares, less <paramref name="loss"/>.
    /// </summary>
    /// <param name="layer">Index of the layer hit.</param>
    /// <param name="amount">Damage the game applied.</param>
    /// <param name="loss">The fraction taken off each layer's share.</param>
    public void Hit(int layer, float amount, float loss)
    {
        _shares.Add(layer, amount);
        Flash(layer);
        // Every layer is recomputed from the shares, so values given through Set are overwritten
        // by the next hit.
        for (int i = 0; i < _damage.Length; i++) _damage[i] = _shares.Shown(i, loss);
    }

    /// <summary>
    /// A hit from a bearing, charged to the layer for its quadrant.
    /// </summary>
    public void Hit(float azimuth, float amount, float loss) => Hit(Bearing.Quadrant(azimuth), amount, loss);

    /// <summary>
    /// Flashes are not cleared, so one in progress runs out.
    /// </summary>
    public void Reset()
    {
        _shares.Reset();
        Array.Clear(_damage, 0, _damage.Length);
    }

    internal override void Build(HudElement hud) => _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;
        float u = _canvas.Unit;
        float pixels = Size * u;
        // The ring adds 13 units of radius: its longest ticks end at half the figure plus 4 + 9
        // units.
        float ringR = TickRing ? pixels / 2f + 13f * u : pixels / 2f;
        string caption = Show(Caption);
        float oneW = ringR * 2f;
        (int sideV, int beneathV) = HudFlow.Of(hud);
        float cx = ScreenMath.Span(sideV, oneW) + oneW / 2;
        // The placed box is 16 units taller when there is a caption beneath.
        float cy = ScreenMath.Span(beneathV, oneW + (caption.Length > 0 ? 16 * u : 0)) + oneW / 2;

        if (TickRing)
        {
            Color minor = UIKitColors.Faded(UIKitColors.Cockpit, 0.15f);
            Color major = UIKitColors.Faded(UIKitColors.Cockpit, 0.38f);
            for (int i = 0; i < 72; i++)
            {
                // Every ninth 5-degree tick is long: one every 45 degrees, eight in all.
                bool quad = i % 9 == 0;
                float rad = i * 5f * Mathf.Deg2Rad;
                float from = pixels / 2f + 4f * u;
                float to = from + (quad ? 9f : 4f) * u;
                _canvas.Line(cx + MathF.Cos(rad) * from, cy + MathF.Sin(rad) * from,
                             cx + MathF.Cos(rad) * to, cy + MathF.Sin(rad) * to,
                             u, quad ? major : minor);
            }
        }

        for (int i = 0; i < _layers.Length; i++)
        {
            Sprite s = _layers[i];
            if (s == null) continue;

            // Cockpit ink while undamaged, then amber, then red by damage band.
            Color c = GaugeMath.DamageBand(_damage[i]) switch
            {
                0 => UIKitColors.Faded(UIKitColors.Cockpit, 0.55f),
                1 => UIKitColors.Faded(UIKitColors.Amber, 0.85f),
                _ => UIKitColors.Faded(UIKitColors.Red, 0.95f),
            };
            _canvas.Icon(s, cx, cy, pixels, pixels, c);

            // 0.4s of red over the layer, fading out.
            float age = now - _flashAt[i];
            // Alpha fades linearly from 0.9. At 0.1s it is 0.9 x 0.75 = 0.675. Drawn 4% larger so
            // the red shows around the layer.
            if (age < 0.4f)
                _canvas.Icon(s, cx, cy, pixels * 1.04f, pixels * 1.04f,
                    UIKitColors.Faded(UIKitColors.Red, 0.9f * (1f - age / 0.4f)));
        }

        string label = Show(CenterLabel);
        if (Center != null)
            _canvas.Icon(Center, cx, cy + (label.Length > 0 ? 6 * u : 0),
                48 * u, 48 * u, UIKitColors.Faded(UIKitColors.Orange, 0.95f));
        if (label.Length > 0)
            _canvas.Text(label, cx, cy - 26 * u, 14, UIKitColors.Faded(UIKitColors.Cockpit, 0.82f), HudAlign.Centre, true);
        if (caption.Length > 0)
            _canvas.Text(caption, cx, cy + ringR + 10 * u, 14,
                UIKitColors.Faded(UIKitColors.Cockpit, 0.7f), HudAlign.Centre, false);
        _canvas.End();
    }
}
