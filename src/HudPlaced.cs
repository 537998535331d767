#nullable enable

using System;
using UnityEngine;

namespace ForgeUI;

/// One themed readout at a free placement. Owns the count-up tween.
///
/// Values are set now and then; between settings this tweens towards them at <see cref="Rate"/>
/// units a second, so the readout counts up instead of holding still and snapping.
public sealed class HudPlaced : HudWidget
{
    /// What the shorter lines are, against the line above.
    private const float SmallShare = 0.4f;

    /// The floor under the relative size.
    private const float MinSmallPx = 12f;

    /// The leading between lines.
    private const float LineStep = 1.18f;

    /// From the ends of the line to the numbers, at the size of a word.
    private const float GapPx = 14f;

    /// How thick the stretch of the bar is.
    private const float ThinPx = 3f;

    /// How tall a segment is.
    private const float CellPx = 5f;

    /// ...with this much space between.
    private const float CellGapPx = 6f;

    /// The stretch at rest: the track is faded, the fill is the instrument.
    private const float TrackAlpha = 0.2f;

    /// The most segments drawn.
    private const int MaxCells = 32;

    private HudPlacement _placement;
    private HudPlacedKind _kind = HudPlacedKind.Bar;
    private UIText _text;

    private Color? _colour;

    /// Below this fraction of the maximum, the whole display changes colour as one. Negative infinity
    /// by default, so nothing moves until asked.
    private float _lowBelow = float.NegativeInfinity;
    private Color? _lowColour;

    private float _setAt;
    private double _value;
    private double _maximum;
    private double _rate;

    /// At what size, in design units a design unit is <see cref="HudPlacement.ReferenceLines"/> of.
    private float _textPx = 20f;

    private HudCanvas? _canvas;
    private int _version;

    private PlacedReading _drawn;
    private int _drawnVersion = -1;
    private int _drawnScreen = -1;
    private int _drawnLanguage = -1;

    internal HudPlaced(HudPlacement placement) => _placement = placement;

    /// Where it sits. Set it again to move it.
    public HudPlacement Placement
    {
        get => _placement;
        set { _placement = value; _version++; }
    }

    /// What it shows.
    public HudPlacedKind Kind
    {
        get => _kind;
        set { _kind = value; _version++; }
    }

    /// The words run across the window.
    public UIText? Text
    {
        get => _text;
        set { _text = value; _version++; }
    }

    /// What the instrument is drawn in. <c>null</c> is the theme's text colour, with a faded copy
    /// for the track.
    public Color? Colour
    {
        get => _colour;
        set { _colour = value; _version++; }
    }

    /// What it is drawn in once the reading is below <see cref="LowBelow"/> of the maximum. The
    /// theme's alert colour with nothing given.
    public Color? LowColour
    {
        get => _lowColour;
        set { _lowColour = value; _version++; }
    }

    /// The fraction of the maximum the display turns to <see cref="LowColour"/> at. Negative
    /// infinity, the default, is never - so nothing moves until asked. Needs a maximum to say.
    public float LowBelow
    {
        get => _lowBelow;
        set { _lowBelow = value; _version++; }
    }

    /// At what size the values are, in design units a design unit is
    /// <see cref="HudPlacement.ReferenceLines"/> of.
    public float TextPx
    {
        get => _textPx;
        set { _textPx = value; _version++; }
    }

    /// Units a second to count up at. Zero shows the value as set.
    public double Rate
    {
        get => _rate;
        set
        {
            // Carry on from wherever it has got to, rather than jumping - so a change of rate is
            // a change of speed and not a change of value.
            float now = Time.time;
            // Folding the tweened value into _value and restarting _setAt at now keeps Current
            // continuous across the change of rate.
            _value = Current(now);
            _setAt = now;
            _rate = value;
            _version++;
        }
    }

    /// Set what it is showing and carrying in the same breath; the old tween is dropped.
    /// <c>elapsed</c> is how long ago it was read, so a carried value arrives carrying.
    public void Set(double value, double max = 0, double elapsed = 0)
    {
        _value = value;
        _maximum = max;
        // Backdating the start by elapsed means a value read two seconds ago at a rate of 5 shows
        // ten units further on from the first frame.
        _setAt = Time.time - (float)elapsed;
        _version++;
    }

    /// <summary>
    /// A zero rate bypasses PlacedReading.Carried entirely, so the value shows exactly as set.
    /// </summary>
    private double Current(float now) => _rate == 0
        ? _value
        : PlacedReading.Carried(_value, _maximum, _rate, now - _setAt);

    internal override void Build(HudElement hud)
    {
        // The element is given no drawn size and no effects; everything comes from the canvas
        // built here.
        hud.SetDrawn(0, 0);
        hud.Effects = false;
        UIKitColors.Refresh();
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        // Forcing the stamp stale makes the first Tick after a build draw even with nothing
        // changed.
        _drawnVersion = -1;
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null) return;

        // Three stamps say whether anything but the reading itself has changed since the last
        // draw: the settings, the screen and the language.
        bool unchanged = _drawnVersion == _version
            && _drawnScreen == hud.ScreenVersion
            && _drawnLanguage == UITexts.Version;
        // With nothing changed and no rate there is no tween to advance, so the frame is skipped
        // before any reading is computed.
        if (unchanged && _rate == 0) return;

        double value = Current(now);
        var reading = PlacedReading.Of(value, _maximum, _lowBelow);
        // While tweening, a redraw happens only when the derived reading differs from the one
        // drawn, not on every frame the value moves.
        if (unchanged && reading.Equals(_drawn)) return;

        _drawnVersion = _version;
        _drawnScreen = hud.ScreenVersion;
        _drawnLanguage = UITexts.Version;
        _drawn = reading;

        // The stamps are taken before Begin, so a canvas that refuses this frame is not retried
        // until something changes again.
        if (!_canvas.Begin()) return;

        Draw(hud, _canvas, reading, value);

        _canvas.End();
    }

    private void Draw(HudElement hud, HudCanvas canvas, in PlacedReading reading, double value)
    {
        var box = _placement.Box(hud.HalfWidth, hud.HalfHeight);
        float unit = HudPlacement.Unit(hud.HalfHeight);
        float px = _textPx * unit;

        // Low switches the whole display, fill, track and words alike, to the alert colour,
        // because the track is derived from the same colour.
        Color themed = reading.Low ? _lowColour ?? UIKitColors.Alert : _colour ?? UIKitColors.Text;
        Color faded = UIKitColors.Faded(themed, TrackAlpha);

        // The words to show, and the value as a clock for the templates that ask for one.
        string text = hud.Show(_text);
        string clock = HudClock.Text(value);

        switch (_kind)
        {
            case HudPlacedKind.Bar:
            {
                Split(text, out string head, out string tail);
                float left = box.Left;
                float right = box.Right;
                float centre = (box.Bottom + box.Top) / 2f;

                // Each text's drawn width plus the gap is taken off its end of the line, so the
                // bar fills only what the words leave.
                if (head.Length > 0) left += canvas.Text(Filled(head, reading, clock),
                    left, centre, px, themed, HudAlign.Left) + GapPx * unit;
                if (tail.Length > 0) right -= canvas.Text(Filled(tail, reading, clock),
                    right, centre, px, themed, HudAlign.Right) + GapPx * unit;

                // When the words take the whole width there is no bar; the words stay drawn.
                if (right <= left) break;

                // Fill is a fraction of the room left after the words, not of the whole box.
                float fill = (right - left) * reading.Fill;
                canvas.Rect((left + right) / 2f, centre, right - left, ThinPx * unit, faded);
                // The fill is drawn from the left edge and centred on its own half width, over the
                // full-width faded track.
                if (fill > 0f) canvas.Rect(left + fill / 2f, centre, fill, ThinPx * unit, themed);
                break;
            }

            case HudPlacedKind.Segments:
            {
                float height = CellPx * unit;
                float gap = CellGapPx * unit;

                // One cell per unit of the maximum, kept within bounds.
                int cells = (int)Math.Clamp(reading.Maximum, 1L, MaxCells);
                // Cell width is what is left after the gaps, shared out: for a box 200 wide, gap 6
                // and 4 cells, (200 - 18) / 4 = 45.5.
                float cell = (box.Width - gap * (cells - 1)) / cells;

                for (int i = 0; i < cells; i++)
                {
                    canvas.Rect(box.Left + (i + 0.5f) * cell + i * gap, box.Bottom + height / 2f,
                        cell, height, i < reading.Value ? themed : faded);
                }

                // The words are centred in the space above the row of cells and its gap.
                Lines(canvas, Filled(text, reading, clock), box, box.Bottom + height + gap, box.Top,
                    px, themed);
                break;
            }

            case HudPlacedKind.Time:
            {
                // The words before the first placeholder are a tag above; the rest is the number.
                int attached = HudPlacedText.FirstPlaceholder(text);
                // With no placeholder the whole text is the tag and the number is the bare clock.
                string tag = attached < 0 ? text.Trim() : text[..attached].Trim();
                string number = attached < 0
                    ? clock
                    : Filled(text[attached..], reading, clock);

                // The tag sits above at the smaller size, in the same colour.
                float small = MathF.Max(MinSmallPx * unit, px * SmallShare);
                float lines = px * LineStep + (tag.Length > 0 ? small * LineStep : 0f);
                // Adding the total height of the lines to bottom plus top before halving puts the
                // first line's centre above the middle so the block as a whole sits centred.
                float centre = (box.Bottom + box.Top + lines) / 2f;

                if (tag.Length > 0)
                {
                    Line(canvas, tag, box, centre - small * LineStep / 2f, small, themed);
                    centre -= small * LineStep;
                }

                Line(canvas, number, box, centre - px * LineStep / 2f, px, themed);
                break;
            }

            default:
            {
                Lines(canvas, Filled(text, reading, clock), box, box.Bottom, box.Top, px, themed);
                break;
            }
        }
    }

    /// The text with its placeholders filled in from the reading and the clock.
    private static string Filled(string text, in PlacedReading reading, string clock)
        => HudPlacedText.Fill(text, reading.Value, reading.Maximum, reading.Percent, clock);

    private static void Split(string text, out string head, out string tail)
    {
        int at = HudPlacedText.FirstPlaceholder(text);
        // With no placeholder the whole text goes to the left end and nothing to the right.
        head = (at < 0 ? text : text[..at]).Trim();
        tail = at < 0 ? "" : text[at..].Trim();
    }

    /// Split at line breaks and centred between bottom and top.
    private void Lines(HudCanvas canvas, string text, HudBox box, float bottom, float top, float px,
        Color colour)
    {
        if (text.Length == 0) return;

        string[] lines = text.Split('\n');
        float step = px * LineStep;
        // The first line's centre is raised by half the total of the steps, so the block is
        // centred; three lines of step 20 start 20 above the middle.
        float centre = (bottom + top + (lines.Length - 1) * step) / 2f;

        foreach (string line in lines)
        {
            Line(canvas, line, box, centre, px, colour);
            centre -= step;
        }
    }

    private void Line(HudCanvas canvas, string line, HudBox box, float y, float px, Color colour)
    {
        float width = canvas.TextWidth(line, px);
        // Too-wide text is scaled down to fit the box rather than wrapped; a box of zero width
        // leaves the size alone.
        if (width > box.Width && box.Width > 0f) px *= box.Width / width;

        float anchor = _placement.AnchorX;
        float x = box.Left + anchor * box.Width;
        // Anchor 0 or below aligns left, 1 or above right, anything between is centred on the
        // anchored point.
        canvas.Text(line, x, y, px, colour, anchor <= 0 ? HudAlign.Left
            : anchor >= 1 ? HudAlign.Right : HudAlign.Centre);
    }
}
