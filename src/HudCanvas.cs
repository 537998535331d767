using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static ForgeUI.UIKit;

namespace ForgeUI;

/// <summary>
/// Draws one frame of a HUD element. Begin, then any number of Rect/Plate/Frame/Skew/Cell/
/// Line/Text, then End.
///
/// Pieces come from per-kind pools and are reused frame to frame. End hides every piece of
/// each pool that this frame did not use.
/// </summary>
public sealed partial class HudCanvas
{
    /// <summary>
    /// Face codes are small numbers in the low bits; Soft is a separate bit OR'ed onto any of them
    /// for the glow copy of a text, and Apply strips it again.
    /// </summary>
    private const byte GameRegular = 1;
    private const byte GameBold = 2;
    private const byte KitRegular = 3;
    private const byte KitBold = 4;
    private const byte Soft = 8;

    private readonly HudElement _hud;
    private readonly Pool<TextMeshPro> _texts;
    private readonly Pool<TextMeshPro> _textGlows;
    private readonly Pool<TextMeshPro> _textFringes;
    private readonly Pool<SpriteRenderer> _rects;
    private readonly Pool<SpriteRenderer> _lines;
    private readonly Pool<SpriteRenderer> _cells;
    private readonly Pool<SpriteRenderer> _sprites;
    private readonly Pool<SpriteRenderer> _plates;
    private readonly Pool<SpriteRenderer> _forms;
    private readonly Pool<SpriteRenderer> _glows;
    private readonly Pool<SpriteRenderer> _fringes;
    private readonly Pool<SpriteRenderer>[] _spritePools;
    private readonly Pool<TextMeshPro>[] _textPools;
    /// <summary>
    /// Scratch space for ProgressBar.Build, which fills it and returns how many entries it wrote.
    /// </summary>
    private readonly HudShape[] _shapes = new HudShape[20];
    private int _generation = -1;
    private UIKitFont? _font;

    private float _glow;
    private float _glowRadius;
    private float _fringe;
    private float _fringeShift;
    private float _tilt;
    private float _tiltWidth;
    private int _tiltFlow;

    private bool _revealing;
    private bool _overlay;
    private float _revealAge;
    private float _sweep;
    private float _lock;
    private float _x0;
    private float _x1;
    private float _y0;
    private float _y1;
    private int _revealFlow;

    private static Material? _gameSoft;
    private static Material? _kitRegularSoft;
    private static Material? _kitBoldSoft;

    private readonly Dictionary<(string Text, float Px, byte Face), float> _widths = new();
    private readonly Dictionary<(string Text, float Px, bool Bold, float Width), string> _cut = new();

    /// <summary>One cached layout at a time per string, point size and face. A panel reprints a
    /// handful of fixed strings at a handful of sizes, so what does not fit in a few hundred is
    /// not the same panel - it is a changing number or a changing name, and that is allowed to
    /// cost what it costs. Keyed per frame or per value, it would grow by a few a frame for as
    /// long as the game runs.</summary>
    public const int MaxWidths = 1024;

    /// <summary>The face text is drawn in. Unset, the element's own.</summary>
    public UIKitFont Font
    {
        get => _font ?? _hud.Font;
        set => _font = value;
    }

    /// <summary>Size-independent scale: the HUD's type and line widths are laid out for a 1080
    /// display, so every size it keeps choosing itself is scaled by how far this screen is from
    /// that.</summary>
    public float Unit => _hud.HalfHeight > 0f ? _hud.HalfHeight / 540f : 1f;

    /// <summary>
    /// Sorting orders with the defaults: glows -150, fringes -145, plates -130 (-500 when stacked),
    /// rects -100, forms -60, lines -50, sprites -20, cells -5. Text sits at the layer, with its
    /// fringe one below and its glow two below. A step of 1 puts each later piece one order above
    /// the one before; a step of 0 puts the whole pool on one order.
    /// </summary>
    public HudCanvas(HudElement hud, int rectOrder = -100, int lineOrder = -50, int cellOrder = -5,
        int spriteOrder = -20, int layer = 0, bool stackPlates = false)
    {
        _hud = hud ?? throw new ArgumentNullException(nameof(hud));
        _texts = new Pool<TextMeshPro>(layer, 0);
        _textGlows = new Pool<TextMeshPro>(layer - 2, 0);
        _textFringes = new Pool<TextMeshPro>(layer - 1, 0);
        _rects = new Pool<SpriteRenderer>(layer + rectOrder, 1);
        _lines = new Pool<SpriteRenderer>(layer + lineOrder, 0);
        _cells = new Pool<SpriteRenderer>(layer + cellOrder, 0);
        _sprites = new Pool<SpriteRenderer>(layer + spriteOrder, 1);
        // Stacked plates start 400 below the rects, so 400 plates can be drawn before one sorts
        // level with the first rect.
        _plates = stackPlates ? new Pool<SpriteRenderer>(layer + rectOrder - 400, 1) : new Pool<SpriteRenderer>(layer + rectOrder - 30, 0);
        _forms = new Pool<SpriteRenderer>(layer + lineOrder - 10, 0);
        _glows = new Pool<SpriteRenderer>(layer + rectOrder - 50, 0);
        _fringes = new Pool<SpriteRenderer>(layer + rectOrder - 45, 0);
        _spritePools =
        [
            _rects, _lines, _cells, _sprites, _plates, _forms, _glows, _fringes,
        ];
        _textPools = [_texts, _textGlows, _textFringes];
    }

    // The chromatic fringe is the same shape again, shifted either way and tinted.
    private static readonly Color FringeRed = new(1f, 0.25f, 0.25f, 1f);
    private static readonly Color FringeBlue = new(0.30f, 0.55f, 1f, 1f);
    private static readonly Color RevealLine = new(0.96f, 0.97f, 0.96f, 0.9f);
    private static readonly Color RevealBand = new(0.8f, 0.94f, 1f, 0.14f);
    private static readonly Color RevealBracket = new(0.8f, 0.94f, 1f, 0.95f);

    public bool Begin()
    {
        if (!Sync()) return false;
        // Counters start again at zero each frame; pieces past the new count stay as they are
        // until End hides them.
        _texts.Used = _textGlows.Used = _textFringes.Used = 0;
        _rects.Used = _lines.Used = _cells.Used = _sprites.Used = _plates.Used = _forms.Used = _glows.Used = _fringes.Used = 0;
        var now = Time.time;
        var live = _hud.Effects;
        _glow = live ? HudGlow.Effective(Plugin.Glow) : 0f;
        // The 0.5 floor keeps the glow radius above zero. Glow divides by it as the slice size.
        _glowRadius = Math.Max(0.5f, HudGlow.Radius * Unit);
        _fringe = live ? HudFringe.Effective(Plugin.Fringe, now) : 0f;
        _fringeShift = HudFringe.Pixels * HudFringe.Boost(now) * Unit;
        _tilt = _hud.Tilt;
        _tiltFlow = _hud.FlowX;
        // The floor of 1 keeps TiltAt from dividing by zero on an empty slot.
        _tiltWidth = Math.Max(1f, _hud.Slot.Width);

        _revealAge = now - _hud.RevealedAt;
        _revealing = HudReveal.Running(_revealAge);
        if (_revealing)
        {
            _sweep = HudReveal.Sweep(_revealAge);
            _lock = HudReveal.Lock(_revealAge);
            _revealFlow = _hud.FlowX;
            var e = _hud.Entry;
            // The larger of the slot and the drawn size, so the sweep also covers content that
            // spills past the slot.
            HudReveal.Extent(_revealFlow, Math.Max(_hud.Slot.Width, e.DrawnWidth), out _x0, out _x1);
            HudReveal.Extent(_hud.FlowY, Math.Max(_hud.Slot.Height, e.DrawnHeight), out _y0, out _y1);
        }
        return true;
    }

    /// <summary>
    /// The vertical scale at x runs from 1 at one end of the slot to 1 + tilt at the other. With
    /// tilt 0.1, width 200 and positive flow, x = 100 gives 1.05 and x = 0 gives 1.1. Anything past
    /// either end is clamped.
    /// </summary>
    private float TiltAt(float x)
    {
        if (_tilt == 0f || _tiltFlow == 0) return 1f;
        var along = _tiltFlow > 0 ? _tiltWidth - x : x + _tiltWidth;
        return 1f + _tilt * Math.Clamp(along / _tiltWidth, 0f, 1f);
    }

    public void Sprite(Sprite sprite, float x, float y, float width, float height, Color colour, float degrees = 0f)
    {
        var scale = TiltAt(x); y *= scale; height *= scale;  // rides this slot's own wave, like the type
        Put(_sprites, sprite, Fit.Plain, x, y, width, height, degrees, 0f, colour);
        if (!Lit(colour)) return;
        if (_fringe > 0f)
        {
            Put(_fringes, sprite, Fit.Plain, x - _fringeShift, y, width, height, degrees, 0f, Tint(FringeRed, colour, _fringe));
            Put(_fringes, sprite, Fit.Plain, x + _fringeShift, y, width, height, degrees, 0f, Tint(FringeBlue, colour, _fringe));
        }
        if (_glow > 0f)
        {
            var grow = 2f * _glowRadius;
            // Sign keeps a mirrored (negative) size mirrored while its magnitude grows by the glow
            // radius on both sides.
            Put(_glows, sprite, Fit.Plain, x, y, width + grow * Math.Sign(width), height + grow * Math.Sign(height), degrees, 0f, Faded(colour, _glow * 0.5f));
        }
    }

    /// <summary>Symbols carry their own aspect, so they are fitted inside the box rather than
    /// stretched into it.</summary>
    public void Icon(Sprite sprite, float x, float y, float boxWidth, float boxHeight, Color colour)
    {
        var bounds = sprite.bounds.size;
        var (h, v) = IconFit.Fit(boxWidth, boxHeight, bounds.x, bounds.y);
        // Nothing fits in the box, so nothing is drawn.
        if (h <= 0f) return;
        var scale = TiltAt(x);
        // Plain fitting scales the sprite directly, so the fitted size is divided by the sprite's
        // own bounds to turn it into a scale.
        Put(_sprites, sprite, Fit.Plain, x, y * scale, h / bounds.x, v / bounds.y * scale, 0f, 0f, colour);
    }

    public void Rect(float x, float y, float width, float height, Color colour)
    {
        var scale = TiltAt(x); y *= scale; height *= scale;  // rides this slot's own wave, like the type
        Put(_rects, UIKitSprites.Pixel, Fit.Plain, x, y, width, height, 0f, 0f, colour);
        Effects(UIKitSprites.Pixel, Fit.Plain, x, y, width, height, 0f, 0f, colour, UIKitSprites.SoftBox);
    }

    public void Cell(float x, float y, float width, float height, Color colour)
    {
        var scale = TiltAt(x); y *= scale; height *= scale;
        Put(_cells, UIKitSprites.Slant, Fit.Plain, x, y, width / 32f, height / 16f, 0f, 0f, colour);
        if (!Lit(colour)) return;
        if (_fringe > 0f)
        {
            Put(_fringes, UIKitSprites.Slant, Fit.Plain, x - _fringeShift, y, width / 32f, height / 16f, 0f, 0f, Tint(FringeRed, colour, _fringe));
            Put(_fringes, UIKitSprites.Slant, Fit.Plain, x + _fringeShift, y, width / 32f, height / 16f, 0f, 0f, Tint(FringeBlue, colour, _fringe));
        }
        if (_glow > 0f) Glow(UIKitSprites.SoftBox, x, y, width, height, 0f, colour);
    }

    /// <summary>A filled panel, chamfered at its corners by <paramref name="cut"/>, drawn under
    /// the panels and without fringe or glow.</summary>
    public void Plate(float x, float y, float width, float height, float cut, Color colour)
    {
        var scale = TiltAt(x); y *= scale; height *= scale;
        // A square plate needs no slicing. The Cut path would also divide by a zero cut.
        if (cut <= 0f)
        {
            Put(_plates, UIKitSprites.Pixel, Fit.Plain, x, y, width, height, 0f, 0f, colour);
            return;
        }
        // The cut is capped at half the shorter side. With width 100, height 34 and cut 20, it
        // draws with a cut of 17.
        Put(_plates, UIKitSprites.Chamfer, Fit.Cut, x, y, width, height, 0f, Math.Min(cut, Math.Min(width, height) / 2f), colour);
    }

    /// <summary>An outline: four lines when square, a chamfered stroke when cut.</summary>
    public void Frame(float x, float y, float width, float height, float cut, Color colour)
    {
        if (cut <= 0f)
        {
            // Four Lines rather than one Rect carrying a border.
            var hw = width / 2f; var hh = height / 2f;
            Line(x - hw, y - hh, x + hw, y - hh, 1.5f, colour);
            Line(x + hw, y - hh, x + hw, y + hh, 1.5f, colour);
            Line(x + hw, y + hh, x - hw, y + hh, 1.5f, colour);
            Line(x - hw, y + hh, x - hw, y - hh, 1.5f, colour);
            return;
        }
        float scale = TiltAt(x); y *= scale; height *= scale;
        cut = Math.Min(cut, Math.Min(width, height) / 2f);  // a cut as deep as the band itself is a triangle pointing the wrong way
        Put(_forms, UIKitSprites.ChamferLine, Fit.Cut, x, y, width, height, 0f, cut, colour);
        Effects(UIKitSprites.ChamferLine, Fit.Cut, x, y, width, height, 0f, cut, colour, UIKitSprites.SoftRing);
    }

    /// <summary>A sheared parallelogram; ±lean is the slant's two directions and near zero is a
    /// plain rectangle. Lean is clamped to width/2.</summary>
    public void Skew(float x, float y, float width, float height, float lean, Color colour)
    {
        // Near zero, a skew falls back to a rect. This also keeps the Lean fit from dividing by a
        // vanishing lean.
        if (Math.Abs(lean) < 0.01f)
        {
            Rect(x, y, width, height, colour);
            return;
        }
        var scale = TiltAt(x); y *= scale; height *= scale;
        lean = Math.Clamp(lean, -width / 2f, width / 2f);
        Put(_forms, UIKitSprites.Skew, Fit.Lean, x, y, width, height, 0f, lean, colour);
        Effects(UIKitSprites.Skew, Fit.Lean, x, y, width, height, 0f, lean, colour, UIKitSprites.SoftBox);
    }

    /// <summary>A line from (x0, y0) to (x1, y1), <paramref name="thickness"/> wide.</summary>
    public void Line(float x0, float y0, float x1, float y1, float thickness, Color colour)
    {
        // Each end takes the tilt at its own x before the angle is taken, so a line across a
        // tilted slot comes out slanted.
        y0 *= TiltAt(x0);
        y1 *= TiltAt(x1);
        var dx = x1 - x0;
        var dy = y1 - y0;
        var cx = (x0 + x1) / 2f;
        var cy = (y0 + y1) / 2f;
        // The extra half thickness makes each end overshoot by a quarter of the thickness, so
        // joined lines close their corners. A 100 long line 2 thick draws 101 long.
        var length = MathF.Sqrt(dx * dx + dy * dy) + thickness * 0.5f;
        var degrees = MathF.Atan2(dy, dx) * Mathf.Rad2Deg;
        Put(_lines, UIKitSprites.Pixel, Fit.Plain, cx, cy, length, thickness, degrees, 0f, colour);
        Effects(UIKitSprites.Pixel, Fit.Plain, cx, cy, length, thickness, degrees, 0f, colour, UIKitSprites.SoftBox);
    }

    /// <summary>
    /// Painted along this slot's own wave, like the panel under it. Returns the drawn width.
    /// </summary>
    public float Text(string text, float x, float y, float px, Color colour, HudAlign align = HudAlign.Left, bool bold = false)
    {
        var scale = TiltAt(x);
        y *= scale;
        var face = Face(bold);
        var width = PutText(_texts, text, x, y, px, colour, align, face, -1f);
        // Fringe and glow copies reuse the width just measured. They line up with the main text
        // and are never measured again.
        if (width <= 0f || !Lit(colour)) return width;
        if (_fringe > 0f)
        {
            PutText(_textFringes, text, x - _fringeShift, y, px, Tint(FringeRed, colour, _fringe), align, face, width);
            PutText(_textFringes, text, x + _fringeShift, y, px, Tint(FringeBlue, colour, _fringe), align, face, width);
        }
        if (_glow > 0f) PutText(_textGlows, text, x, y, px, Faded(colour, _glow * 0.6f), align, (byte)(face | Soft), width);
        return width;
    }

    /// <summary>How wide the string would draw, without drawing it. Memoised per (string, point
    /// size, face): those are the only three things the answer depends on. Null or empty is
    /// zero.</summary>
    public float TextWidth(string text, float px, bool bold = false)
    {
        if (!Sync() || string.IsNullOrEmpty(text)) return 0f;
        var size = _hud.Px(px);
        var face = Face(bold);
        var key = (text, size, face);
        if (_widths.TryGetValue(key, out var known)) return known;
        // The next text piece is borrowed for measuring without advancing Used.
        var label = Take(_texts);
        if (Math.Abs(label.fontSize - size) > 0.001f) label.fontSize = size;
        Apply(label, face);
        // Measuring changed that label's text and face. Clearing its record makes the next PutText
        // into the slot rewrite it instead of trusting the old record.
        _texts.Last[_texts.Used] = default;
        // The cache is emptied all at once when full rather than evicted entry by entry.
        if (_widths.Count >= MaxWidths) _widths.Clear();
        return _widths[key] = Width(label, text);
    }

    /// <summary>The string as it can be printed inside <paramref name="width"/> at this scale and face:
    /// as much of it as fits, ending in an ellipsis.</summary>
    public string FitText(string text, float px, bool bold, float width)
    {
        // Every probe below goes through TextWidth, so each candidate length is memoised as well.
        if (string.IsNullOrEmpty(text) || TextWidth(text, px, bold) <= width) return text;
        var key = (text, px, bold, width);
        if (_cut.TryGetValue(key, out var known)) return known;
        var head = text.Length - 1;
        while (head > 0 && TextWidth(text[..head] + "…", px, bold) > width) head--;
        if (_cut.Count >= MaxWidths) _cut.Clear();
        // The result is empty when even the ellipsis alone is wider than the width. If only the
        // ellipsis fits, it is returned on its own.
        return _cut[key] = head == 0 && TextWidth("…", px, bold) > width
            ? "" : text[..head] + "…";
    }

    /// <summary>The string broken into lines no longer than <paramref name="width"/> at this scale
    /// and face, added to <paramref name="into"/>.</summary>
    public void Wrap(string text, float px, bool bold, float width, List<string> into)
    {
        // int.MaxValue places no limit on the number of lines.
        TextWrap.Lines(text, s => TextWidth(s, px, bold), width, int.MaxValue, into);
    }

    /// <summary>A progress gauge drawn as a bar.</summary>
    public void Progress(ProgressGauge gauge, float left, float y, float width, float height, Color colour, float now)
    {
        if (!gauge.Visible) return;
        var n = ProgressBar.Build(_shapes, left, y, width, height, gauge.Fill, new HudColour(colour.r, colour.g, colour.b, colour.a), gauge.DoneAge, now);
        Shapes(_shapes.AsSpan(..n));
    }

    /// <summary>A progress gauge drawn as a pie ring, flashing and fading out once done.</summary>
    public void Ring(ProgressGauge gauge, float x, float y, float diameter, Color colour, Color track, bool disc = false)
    {
        if (!gauge.Visible) return;
        if (track.a > 0) Sprite(UIKitSprites.Pie(48, !disc), x, y, diameter, diameter, track);
        if (gauge.Running)
        {
            var step = gauge.PieStep;
            // A step of zero draws nothing over the track.
            if (step > 0) Sprite(UIKitSprites.Pie(step, !disc), x, y, diameter, diameter, colour);
            return;
        }
        var age = gauge.DoneAge;
        // A negative age draws nothing.
        if (age < 0f) return;
        // For the first 0.15 s the ring starts 85% of the way to white and fades back to its
        // colour. It then fades out over 0.25 s and is gone at 0.4 s. At age 0.275 it shows at
        // half alpha.
        var burst = age <= 0.15f ? 1f - age / 0.15f : 0f;
        var settled = age <= 0.15f
            ? 1f
            : 1f - Ease.Clamp01((age - 0.15f) / 0.25f);
        var lit = Color.Lerp(colour, Color.white, burst * 0.85f);
        Sprite(UIKitSprites.Pie(48, !disc), x, y, diameter, diameter, Faded(lit, settled));
    }

    /// <summary>Draws the shapes in order, later over earlier.</summary>
    public void Shapes(ReadOnlySpan<HudShape> shapes)
    {
        foreach (var s in shapes)
        {
            var c = new Color(s.R, s.G, s.B, s.A);
            switch (s.Kind)
            {
                case HudShapeKind.Rect: Rect(s.X, s.Y, s.W, s.H, c); break;
                case HudShapeKind.Cell: Cell(s.X, s.Y, s.W, s.H, c); break;
                // Any kind other than Rect or Cell is a line: W and H hold its second endpoint and
                // T its thickness.
                default: Line(s.X, s.Y, s.W, s.H, s.T, c); break;
            }
        }
    }

    public void End()
    {
        // The overlay is drawn before trimming, so its pieces count as used this frame.
        if (_revealing) RevealOverlay();
        Trim(_rects);
        Trim(_lines);
        Trim(_cells);
        Trim(_sprites);
        Trim(_plates);
        Trim(_forms);
        Trim(_glows);
        Trim(_fringes);
        Trim(_texts);
        Trim(_textGlows);
        Trim(_textFringes);
    }

    /// <summary>
    /// Grows every pool a quarter over what it holds, plus four, then ends the frame with
    /// nothing painted, so later frames do not have to build pieces.
    /// </summary>
    public void Reserve()
    {
        if (!Sync()) return;
        foreach (var pool in Sprites())
        {
            pool.Used = 0;
            Pad(pool);
        }
        foreach (var pool in Texts())
        {
            pool.Used = 0;
            // The same growth as Pad. A pool of 20 grows to 29, and an empty one to 4.
            var target = pool.Pieces.Count + pool.Pieces.Count / 4 + 4;
            while (pool.Pieces.Count < target) AddText(pool);
        }
        // With every count at zero, End hides all the pieces just built.
        _revealing = false;
        End();
    }

    /// <summary>
    /// Meshes every text label once, now.
    /// </summary>
    public void PrepareText()
    {
        if (!Sync()) return;
        foreach (var pool in Texts())
            foreach (var piece in pool.Pieces)
                piece.ForceMeshUpdate(true, true);
    }

    /// <summary>
    /// Hides every piece currently in use.
    /// </summary>
    public void Clear()
    {
        foreach (var p in Sprites()) p.Used = 0;
        foreach (var p in Texts()) p.Used = 0;
        _revealing = false;
        End();
    }

    /// <summary>
    /// A column of cells filled from the bottom, each segment its own share of the value: the
    /// segment being worked off fades with what is left of it. <paramref name="warnBelow"/> decides
    /// when the lit segments take <paramref name="warn"/> and when the tray is framed.
    /// </summary>
    public void CellGauge(float x, float y, float width, float height, int cells, float value,
        float warnBelow, Color colour, Color warn)
    {
        // A negative value hides the gauge entirely.
        if (value < 0f) return;
        cells = Math.Clamp(cells, 1, 32);
        value = Math.Min(1f, value);
        // Cells with gaps of a fifth of a cell fill the height exactly. Height 100 in 5 cells
        // gives cells 17.24 tall on a pitch of 20.69.
        var cell = height / (cells + (cells - 1) * 0.2f);
        var pitch = cell * 1.2f;
        var state = GaugeMath.CellState(value, warnBelow);
        var lit = state == 1 ? warn : colour;
        var bottom = y - height / 2f + cell / 2f;
        for (var index = 0; index < cells; index++)
        {
            var share = GaugeMath.Segment(value, index, cells);
            // Fully lit in the live colour, fading within its share, or left dim.
            var at = share >= 1f ? lit
                : share > 0f ? Faded(lit, 0.25f + 0.75f * share)
                : Faded(UIKitColors.Cockpit, 0.13f);
            Rect(x, bottom + index * pitch, width, cell, at);
        }
        if (state == 2)
        {
            var pad = cell * 0.4f;
            Frame(x, y, width + 2f * pad, height + 2f * pad, 0f, Faded(UIKitColors.Red, 0.95f));
        }
    }

    /// <summary>
    /// Lays a chip at <paramref name="left"/>: a chamfered plate holding the label, with an
    /// optional tilted icon before it. Returns its width so a row of chips can accumulate.
    /// </summary>
    public float Chip(string text, float left, float y, Color fill, Color ink, Sprite? icon = null)
    {
        var pad = icon != null ? 34f : 15f;
        // Text at 60 wide gives a chip 90 wide without an icon and 109 with one.
        var width = TextWidth(text, 16f, true) + pad + 15f;
        Plate(left + width / 2f, y, width, 34f, 8f, fill);
        if (icon != null) Sprite(icon, left + 18f, y, 12f, 15f, ink, 25f);
        Text(text, left + pad, y, 16f, ink, HudAlign.Left, true);
        return width;
    }

    /// <summary>
    /// A choice button laid at the right of a panel: plate, border, label, and a click test.
    /// <paramref name="right"/> walks leftward so buttons stack; returns true on the click.
    /// </summary>
    public bool Button(ref float right, float y, string text, bool on, Color accent, bool enabled = true)
    {
        var width = ButtonWidth(text);
        var x = right - width / 2f;
        // A 10 unit gap is left before the next button to the left.
        right -= width + 10f;
        if (!enabled)
        {
            Frame(x, y, width, 34f, 8f, Faded(UIKitColors.Line, 0.25f));
            Text(text, x, y, 16f, UIKitColors.Dim, HudAlign.Centre, true);
            HudPointer.Click(_hud, x, y, width, 34f, enabled: false);
            return false;
        }
        var over = HudPointer.Hover(_hud, x, y, width, 34f);
        var down = HudPointer.PressedOn(_hud, x, y, width, 34f);
        Plate(x, y, width, 34f, 8f, on ? accent : UIKitColors.Shade);
        Pointed(x, y, width, 34f, 8f, accent, over, down, on);
        Text(text, x, y, 16f, on || over ? UIKitColors.Bright : UIKitColors.Text, HudAlign.Centre, true);
        return HudPointer.Click(_hud, x, y, width, 34f);
    }

    /// <summary>
    /// A chip's outline and its fill under the pointer: shrunk and stronger while pressed,
    /// lighter while hovered.
    /// </summary>
    public void Pointed(float x, float y, float width, float height, float cut,
        Color accent, bool over, bool down, bool selected, bool rest = true)
    {
        // Shrinking by 2 takes 1 off each side, inside the frame drawn after it.
        if (down && over) Plate(x, y, width - 2f, height - 2f, cut, Faded(accent, 0.45f));
        else if (over) Plate(x, y, width, height, cut, Faded(accent, selected ? 0.25f : 0.18f));
        var edge = selected ? over ? UIKitColors.Text : UIKitColors.Bright
            : over || down ? accent : Faded(UIKitColors.Line, 0.5f);
        if (rest || over || down || selected) Frame(x, y, width, height, cut, edge);
    }

    /// <summary>
    /// A button's width for its label: measured, plus padding.
    /// </summary>
    public float ButtonWidth(string text) => TextWidth(text, 16f, true) + 36f;

    /// <summary>
    /// The reveal laid on top of the frame: the sweep front and corner brackets tracing out
    /// around the slot.
    /// </summary>
    private void RevealOverlay()
    {
        // Set while the overlay draws, so its own pieces skip the sweep's hiding and flashing.
        _overlay = true;
        var scale = Unit;
        if (_sweep > 0f && _sweep < 1f)
        {
            var front = HudReveal.Front(_revealFlow, _x0, _x1, _sweep, out var lead);
            var mid = (_y0 + _y1) / 2f;
            var tall = _y1 - _y0 + 12f * scale;
            Rect(front, mid, 28f * scale, _y1 - _y0, RevealBand);
            Rect(front, mid, 2.5f * scale, tall, RevealLine);
            // A NaN lead means there is no second front to draw.
            if (!float.IsNaN(lead))
            {
                Rect(lead, mid, 28f * scale, _y1 - _y0, RevealBand);
                Rect(lead, mid, 2.5f * scale, tall, RevealLine);
            }
        }
        // With no lock running, the brackets draw at full alpha.
        var hold = _lock > 0f ? _lock : 1f;
        var burst = HudReveal.Burst(_revealAge) * 10f * scale;
        var left = _x0 - burst;
        var right = _x1 + burst;
        var bottom = _y0 - burst;
        var top = _y1 + burst;
        // The 2 unit floor keeps the brackets visible before the trace has grown them.
        var arm = Math.Min(right - left, top - bottom) * 0.35f * HudReveal.Trace(_revealAge) + 2f * scale;
        var bright = new Color(RevealBracket.r, RevealBracket.g, RevealBracket.b, RevealBracket.a * hold);
        var thick = 2f * scale;
        Bracket(left, bottom, 1f, 1f, arm, thick, bright);
        Bracket(right, bottom, -1f, 1f, arm, thick, bright);
        Bracket(left, top, 1f, -1f, arm, thick, bright);
        Bracket(right, top, -1f, -1f, arm, thick, bright);
        _overlay = false;
    }

    /// <summary>
    /// sx and sy are ±1 and point both arms inward from the corner.
    /// </summary>
    private void Bracket(float x, float y, float sx, float sy, float arm, float thick, Color colour)
    {
        Line(x, y, x + sx * arm, y, thick, colour);
        Line(x, y, x, y + sy * arm, thick, colour);
    }

    /// <summary>
    /// Whether the reveal's sweep has not yet reached this extent, in which case the caller
    /// skips it. Pieces drawn by the overlay itself are never hidden.
    /// </summary>
    private bool Hidden(float left, float right) =>
        _revealing && !_overlay && HudReveal.Passed(_revealFlow, _x0, _x1, _sweep, left, right) <= 0f;

    /// <summary>
    /// A lit colour lightened toward white while the reveal locks in.
    /// </summary>
    private Color Flashed(Color c)
    {
        // Dark or near-transparent colours are left as they are, as are overlay pieces.
        if (!_revealing || _overlay || _lock <= 0f || !Lit(c)) return c;
        // At full lock each channel goes 85% of the way to white: 0.2 becomes 0.88.
        var t = _lock * 0.85f;
        return new Color(c.r + (1f - c.r) * t, c.g + (1f - c.g) * t, c.b + (1f - c.b) * t, c.a);
    }

    private void Effects(Sprite sprite, Fit fit, float x, float y, float w, float h, float degrees, float cut,
        Color colour, Sprite glow)
    {
        if (!Lit(colour)) return;
        if (_fringe > 0f)
        {
            Put(_fringes, sprite, fit, x - _fringeShift, y, w, h, degrees, cut, Tint(FringeRed, colour, _fringe));
            Put(_fringes, sprite, fit, x + _fringeShift, y, w, h, degrees, cut, Tint(FringeBlue, colour, _fringe));
        }
        if (_glow > 0f) Glow(glow, x, y, w, h, degrees, colour);
    }

    private void Glow(Sprite soft, float x, float y, float w, float h, float degrees, Color colour)
    {
        // Drawn over its own shape inflated by the glow radius on every side.
        var halo = _glowRadius;
        // The halo is also the slice size, so the soft edge of the glow sprite spans exactly the
        // radius.
        Put(_glows, soft, Fit.Cut, x, y, Math.Abs(w) + 2f * halo, Math.Abs(h) + 2f * halo, degrees, halo, Faded(colour, _glow * 0.5f));
    }

    /// <summary>
    /// Lit colours are the only ones that get fringe, glow or flash. (0.3, 0.3, 0.3) is too dark,
    /// and alpha at or under 0.02 counts as invisible.
    /// </summary>
    private static bool Lit(Color c) => c.a > 0.02f && Math.Max(c.r, Math.Max(c.g, c.b)) > 0.35f;

    private static Color Faded(Color c, float share) => new(c.r, c.g, c.b, c.a * share);

    private static Color Tint(Color tint, Color c, float share) =>
        new(tint.r * c.r, tint.g * c.g, tint.b * c.b, c.a * share);

    private sealed class Pool<T>(int order, int step) where T : Component
    {
        internal int Used;
        internal readonly int Order = order;
        internal readonly int Step = step;
        internal readonly List<T> Pieces = [];
        internal readonly List<Last> Last = [];
        internal readonly PieceActivity Activity = new();
    }

    private enum Fit : byte
    {
        Plain = 0,
        Cut = 1,
        Lean = 2,
    }

    private void Put(Pool<SpriteRenderer> pool, Sprite sprite, Fit fit, float x, float y,
        float w, float h, float degrees, float cut, Color colour)
    {
        if (_revealing)
        {
            // Abs because widths can be negative. Rotation is ignored, so the extent tested is the
            // unrotated width.
            var half = Math.Abs(w) / 2f;
            if (Hidden(x - half, x + half)) return;
            // The plate has always stood shut - it is what covers a panel that has not yet
            // been laid.
            if (!ReferenceEquals(pool, _plates)) colour = Flashed(colour);
        }
        var sr = Take(pool, sprite);
        var index = pool.Used++;
        var woke = Revive(sr, pool, index);
        var last = pool.Last[index];
        // A default record has null Text, so a piece that was just added, woken or trimmed never
        // matches and is always rewritten. Put marks its own records with an empty string.
        if (!woke && last.Text != null && ReferenceEquals(last.Sprite, sprite) && last.A == x && last.B == y
            && last.C == w && last.D == h && last.E == degrees && last.F == cut
            && last.R == colour.r && last.G == colour.g && last.Bl == colour.b && last.Al == colour.a) return;
        pool.Last[index] = new Last
        {
            A = x, B = y, C = w, D = h, E = degrees, F = cut,
            R = colour.r, G = colour.g, Bl = colour.b, Al = colour.a, Text = "", Sprite = sprite,
        };
        // The sprite is set only when it changed or the piece has just woken. Records from Pad and
        // Trim hold no sprite, so the first use always sets it.
        var moved = !ReferenceEquals(last.Sprite, sprite) || woke;
        if (moved) sr.sprite = sprite;
        var t = sr.transform;
        t.localPosition = new Vector3(x, y, 0f);
        t.localRotation = degrees != 0f ? Quaternion.Euler(0f, 0f, degrees) : Quaternion.identity;
        switch (fit)
        {
            case Fit.Cut:
                if (sr.drawMode != SpriteDrawMode.Sliced) sr.drawMode = SpriteDrawMode.Sliced;
                // Shrinking the corner as well as the rect is what chamfers both ends, so an
                // end-to-end run of bands reads as an unbroken edge rather than notched boxes.
                t.localScale = new Vector3(cut, cut, 1f);
                // The drawn size is scale times size: w = 100, h = 34 and cut = 8 give a scale of
                // 8 and a size of 12.5 × 4.25. The cut must be above zero.
                sr.size = new Vector2(w / cut, h / cut);
                break;
            case Fit.Lean:
                // Sheared by scaling the sliced sprite on x by the lean.
                if (sr.drawMode != SpriteDrawMode.Sliced) sr.drawMode = SpriteDrawMode.Sliced;
                t.localScale = new Vector3(cut, 1f, 1f);
                // A negative lean mirrors the piece on x. Width 60 with lean -10 gives a scale of
                // -10 and a size of 6, so the piece is still 60 wide.
                sr.size = new Vector2(w / Math.Abs(cut), h);
                break;
            default:
                if (sr.drawMode != SpriteDrawMode.Simple) sr.drawMode = SpriteDrawMode.Simple;
                // Plain pieces take the size as their scale. This suits the one-unit Pixel sprite;
                // other sprites pass scale factors.
                t.localScale = new Vector3(w, h, 1f);
                break;
        }
        sr.color = colour;
    }

    private struct Last
    {
        // Rotation as well as rect and colour.
        internal float A, B, C, D, E, F, R, G, Bl, Al;
        internal string? Text;
        internal Sprite? Sprite;
        internal byte Align, Face;
        internal int Typed;
    }

    private float PutText(Pool<TextMeshPro> pool, string text, float x, float y, float px,
        Color colour, HudAlign align, byte face, float knownWidth)
    {
        var label = Take(pool);
        var index = pool.Used++;
        var go = label.gameObject;
        var woke = pool.Activity.Wake(index);
        if (woke) go.SetActive(true);
        // A woken label is treated as unwritten. Its null Text forces SetText and a fresh measure.
        var last = woke ? default : pool.Last[index];
        var same = last.Text != null && (ReferenceEquals(last.Text, text) || string.Equals(last.Text, text, StringComparison.Ordinal));
        // The fast path is never taken while revealing, or while a record still carries a partial
        // reveal.
        if (!_revealing && !woke && same && last.Typed == 0 && last.A == x && last.B == y && last.C == px
            && last.R == colour.r && last.G == colour.g && last.Bl == colour.b && last.Al == colour.a
            && last.Align == (byte)align && last.Face == face)
            return last.D;
        if (!same) label.SetText(text);
        var size = _hud.Px(px);
        if (Math.Abs(label.fontSize - size) > 0.001f) label.fontSize = size;
        // A default record holds face 0, which matches no face, so a fresh slot always gets its
        // font applied.
        if (last.Face != face) Apply(label, face);
        if (label.alignment != TextAlignmentOptions.CaplineLeft) label.alignment = TextAlignmentOptions.CaplineLeft;
        // The pivot is the text's left edge; the x already carries the whole offset.
        if (label.rectTransform.pivot.x != 0f) label.rectTransform.pivot = new Vector2(0f, 0.5f);
        // A width is known when passed in, or remembered from an identical earlier line;
        // elsewhere it is measured.
        var width = knownWidth >= 0f ? knownWidth : same && last.C == px && last.Face == face
            ? last.D : Width(label, text);
        var origin = align switch
        {
            HudAlign.Centre => x - width / 2f,
            HudAlign.Left => x,
            _ => x - width,
        };
        // With the text fully shown, typed stays 0 and the fast path stays open.
        var typed = 0;
        var visible = int.MaxValue;
        if (_revealing && !_overlay)
        {
            // Only the share of characters the sweep has passed is shown.
            var share = HudReveal.Passed(_revealFlow, _x0, _x1, _sweep, origin, origin + width);
            if (share < 1f)
            {
                visible = (int)MathF.Ceiling(text.Length * share);
                // The +1 keeps the mark above zero even when nothing shows yet. "STATUS" at share
                // 0.4 shows 3 characters and records 4; at share 0 it records 1.
                typed = visible + 1;
            }
            colour = Flashed(colour);
        }
        if (label.maxVisibleCharacters != visible) label.maxVisibleCharacters = visible;
        pool.Last[index] = new Last
        {
            A = x, B = y, C = px, D = width,
            R = colour.r, G = colour.g, Bl = colour.b, Al = colour.a, Align = (byte)align, Face = face,
            Text = text, Typed = typed,
        };
        label.transform.localPosition = new Vector3(origin,
            y - Lift(label.font) * size, 0f);
        label.color = colour;
        return width;
    }

    // Per font asset: the metric is a constant of the asset.
    private static readonly Dictionary<TMP_FontAsset, float> Lifts = [];

    private static float Lift(TMP_FontAsset? font)
    {
        if (font == null) return 0f;
        if (Lifts.TryGetValue(font, out var known)) return known;
        var f = font.faceInfo;
        // A zero point size gives no lift rather than dividing by zero.
        return Lifts[font] = f.pointSize > 0f
            ? (f.capLine * 0.5f - 0.5f * (f.ascentLine + f.descentLine)) / f.pointSize
            : 0f;
    }

    private byte Face(bool bold)
    {
        // The kit face is used only when the kit fonts exist; otherwise both weights fall back to
        // the game face.
        if (Font == UIKitFont.Tech && Hud.KitFaces != null) return bold ? KitBold : KitRegular;
        return bold ? GameBold : GameRegular;
    }

    private static void Apply(TextMeshPro label, byte face)
    {
        var soft = (face & Soft) != 0;
        var font = face & ~Soft;
        var kit = font >= KitRegular ? Hud.KitFaces : null;
        var target = kit != null ? font == KitBold ? kit.Bold : kit.Regular : Hud.GameFace;
        if (target != null)
        {
            // A kit face takes its own material; the game face takes the game's, where there is one.
            var material = kit != null ? target!.material : Hud.GameMaterial ?? target!.material;
            // Index 0 is for the game face, 1 for kit regular and 2 for kit bold.
            if (soft) material = SoftMaterial(material, kit == null ? 0 : font == KitBold ? 2 : 1);
            label.font = target;
            label.fontSharedMaterial = material;
        }
        // Kit bold is its own font asset, so only the game face is made bold by style.
        var style = font is GameBold ? FontStyles.Bold : FontStyles.Normal;
        if (label.fontStyle != style) label.fontStyle = style;
    }

    /// <summary>
    /// The larger of the label's preferred width and its forced mesh bounds, in the label's
    /// own scale.
    /// </summary>
    private static float Width(TextMeshPro label, string text)
    {
        if (string.IsNullOrEmpty(text)) return 0f;
        label.text = text;
        label.ForceMeshUpdate(true, false);
        // The larger of the two guards against either measure coming up short. Multiplying by the
        // label's x scale gives the width in the canvas's units.
        return Math.Max(label.preferredWidth, label.textBounds.size.x) * label.transform.localScale.x;
    }

    private Pool<SpriteRenderer>[] Sprites() => _spritePools;

    private Pool<TextMeshPro>[] Texts() => _textPools;

    private bool Sync()
    {
        if (_hud.Root == null) return false;
        // A new generation forgets every piece and every cached width. Anything held from before
        // is not reused.
        if (_generation == _hud.Generation) return true;
        _generation = _hud.Generation;
        _widths.Clear();
        foreach (var p in Sprites()) { p.Pieces.Clear(); p.Last.Clear(); p.Activity.Clear(); p.Used = 0; }
        foreach (var p in Texts()) { p.Pieces.Clear(); p.Last.Clear(); p.Activity.Clear(); p.Used = 0; }
        return true;
    }

    private SpriteRenderer Take(Pool<SpriteRenderer> pool, Sprite sprite)
    {
        if (pool.Used == pool.Pieces.Count)
            Add(pool, _hud.AddSprite(sprite, pool.Order + pool.Step * pool.Pieces.Count));
        return pool.Pieces[pool.Used];
    }

    private TextMeshPro Take(Pool<TextMeshPro> pool)
    {
        if (pool.Used == pool.Pieces.Count) AddText(pool);
        return pool.Pieces[pool.Used];
    }

    /// <summary>
    /// A text label at its pool's sorting order.
    /// </summary>
    private void AddText(Pool<TextMeshPro> pool)
    {
        var label = _hud.AddText(null);
        if (pool.Order != 0)
        {
            var mesh = label.GetComponent<MeshRenderer>();
            // Text pools shift the label's renderer order by their own offset rather than
            // replacing it.
            if (mesh != null) mesh.sortingOrder += pool.Order;
        }
        Add(pool, label);
    }

    /// <summary>
    /// Grows the pool a quarter over what it holds, plus four.
    /// </summary>
    private void Pad(Pool<SpriteRenderer> pool)
    {
        var target = pool.Pieces.Count + pool.Pieces.Count / 4 + 4;
        while (pool.Pieces.Count < target) Add(pool, _hud.AddSprite(UIKitSprites.Pixel, pool.Order + pool.Step * pool.Pieces.Count));
    }

    private static void Add<T>(Pool<T> pool, T piece) where T : Component
    {
        pool.Pieces.Add(piece);
        pool.Last.Add(default);
        // The piece's starting active state is recorded so the first Wake or Sleep knows whether
        // to toggle it.
        pool.Activity.Added(piece.gameObject.activeSelf);
    }

    private static bool Revive(SpriteRenderer sprite, Pool<SpriteRenderer> pool, int index)
    {
        if (!pool.Activity.Wake(index)) return false;
        sprite.gameObject.SetActive(true);
        // A woken piece is rewritten in full, including its sprite.
        pool.Last[index] = default;
        return true;
    }

    private static void Trim<T>(Pool<T> pool) where T : Component
    {
        var lit = pool.Activity.Lit;
        // Only slots from this frame's count up to the previously lit count are visited. Slots
        // that were already asleep are not touched.
        for (var i = pool.Used; i < lit; i++)
        {
            if (pool.Activity.Sleep(i))
                pool.Pieces[i].gameObject.SetActive(false);
            // The record is cleared even when the piece was not put to sleep, so the next frame
            // that uses the slot rewrites it.
            pool.Last[i] = default;
        }
        pool.Activity.Settled(pool.Used);
    }
}
