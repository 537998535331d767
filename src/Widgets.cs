using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>A time bar on a canvas pinned at the bottom of the screen: a scrubber over a known duration,
/// with the lanes it annotates above it, a clock and transport below.</summary>
public sealed class HudTimeline : HudWidget
{
    /// <summary>The fixed parts of the bar's shape, in game pixels.</summary>
    const float Button = 38f, Margin = 24f, TextPx = 20f, SmallPx = 16f, LaneRow = 20f, LanePx = 14f,
        TipRow = 32f;

    /// <summary>How often a held position is sent, in seconds.</summary>
    const float SeekEverySeconds = 0.1f;

    static readonly Color Track = new Color(0.871f, 0.886f, 0.875f, 0.22f);

    HudCanvas _canvas;
    bool _dragging;
    /// <summary>
    /// Starts at uint.MaxValue so the first throttled send is never skipped as a repeat of an
    /// earlier position.
    /// </summary>
    uint _dragMs, _lastSentMs = uint.MaxValue;
    float _lastSent;

    /// <summary>Whether the pointer is over the bar or dragging it; set each tick.</summary>
    public bool Busy { get; private set; }

    /// <summary>The multipliers the speed control offers, in order.</summary>
    public float[] Speeds { get; set; } = { 0.25f, 0.5f, 1f, 2f, 4f, 8f };

    /// <summary>The one currently selected.</summary>
    public float Speed { get; set; } = 1f;

    /// <summary>What is marked on the track, in whatever order and lane they are given.</summary>
    public List<TimelineMark> Marks { get; } = new();

    /// <summary>Ranges over the track.</summary>
    public List<TimelineSpan> Spans { get; } = new();

    /// <summary>The lane names, top down; the last one shown sits nearest the track. At most three are shown.</summary>
    public string[] Lanes { get; set; } = Array.Empty<string>();

    /// <summary>How far the skip buttons jump, in milliseconds.</summary>
    public int SkipMs { get; set; } = 5_000;

    /// <summary>The labels of the buttons that jump between marks.</summary>
    public string PreviousLabel { get; set; } = "<";

    public string NextLabel { get; set; } = ">";

    /// <summary>Where the track ends.</summary>
    public uint DurationMs { get; set; }

    /// <summary>Where it is now. While dragging, the dragged position is shown instead.</summary>
    public uint PositionMs { get; set; }

    public bool Playing { get; set; }

    /// <summary>Called with the position as the scrubber is dragged, throttled and on release.</summary>
    public Action<uint> Seek { get; set; }

    /// <summary>Called with a clicked mark's time; <see langword="null"/> sends it through <see cref="Seek"/>.</summary>
    public Action<uint> SeekMark { get; set; }

    public Action PlayPause { get; set; }

    /// <summary>Steps back (-1) or forward (+1).</summary>
    public Action<int> Step { get; set; }

    public Action<float> SpeedChosen { get; set; }

    /// <summary>Called with -<see cref="SkipMs"/> or +<see cref="SkipMs"/>.</summary>
    public Action<int> Skip { get; set; }

    /// <summary>Steps to the next (+1) or previous (-1) mark.</summary>
    public Action<int> JumpMark { get; set; }

    /// <summary>The backing behind it, or <see langword="null"/> for the default shade.</summary>
    public Color? Backing { get; set; }

    public Color Colour { get; set; } = UIKitColors.Accent;

    int LaneCount => Math.Min(Lanes?.Length ?? 0, 3);

    /// <summary>
    /// The band grows one LaneRow per lane past the first. With three lanes it is 136 + 2 * 20 =
    /// 176 pixels.
    /// </summary>
    float BandHeight => 136f + Math.Max(0, LaneCount - 1) * LaneRow;

    public float Height => (BandHeight + UIKit.SafeMargin);

    internal HudTimeline()
    {
        // Built once here so NearestMark can read mark times every tick without a new delegate
        // each time.
        _markTime = i => Marks[i].TimeMs;
    }

    internal override void Build(HudElement hud)
    {
        hud.Effects = false;
        _canvas = new HudCanvas(hud, -100, -50, -5, -20);
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;
        if (!HudPointer.ScreenBounds(hud, out float left, out float low, out float right, out _))
        {
            _canvas.End();
            return;
        }

        float bandH = BandHeight;
        int lanes = LaneCount;
        float nameW = 0f;
        for (int lane = 0; lane < lanes; lane++)
            nameW = Math.Max(nameW, _canvas.TextWidth(Lanes[lane], LanePx) + LanePx);

        float bottom = low + UIKit.SafeMargin;
        float centreX = (left + right) / 2f;
        float centreY = bottom + bandH / 2f;
        float width = right - left - 2f * Margin;

        float namesLeft = left + Margin + SmallPx;
        float trackStart = namesLeft + nameW, trackW = width - TipRow - nameW;
        float buttonsY = bottom + TipRow;
        // With no lanes the bar sits 70 above the bottom. With lanes it sits below them. For two
        // lanes: 156 - 32 - 22 - 40 = bottom + 62.
        float barY = lanes == 0 ? bottom + 70f : bottom + bandH - TipRow - 22f - lanes * LaneRow;

        Busy = HudPointer.Over(hud, centreX, centreY, width, bandH) || _dragging;

        _canvas.Plate(centreX, centreY, width, bandH, 12f, Backing ?? UIKitColors.Shade);
        _canvas.Frame(centreX, centreY, width, bandH, 12f, UIKitColors.Faded(UIKitColors.Line, 0.5f));

        uint shown = _dragging ? _dragMs : PositionMs;
        float frac = TimelineMath.Fraction(shown, DurationMs);
        _canvas.Rect(trackStart + trackW / 2f, barY, trackW, 4f, Track);
        // Skipped at zero so no zero-width fill is drawn.
        if (frac > 0f) _canvas.Rect(trackStart + trackW * frac / 2f, barY, trackW * frac, 4f, Colour);

        foreach (TimelineSpan span in Spans)
        {
            float f0 = trackStart + TimelineMath.Fraction(span.FromMs, DurationMs) * trackW;
            float f1 = trackStart + TimelineMath.Fraction(span.ToMs, DurationMs) * trackW;
            // Empty or reversed spans draw nothing.
            if (f1 > f0) _canvas.Rect((f0 + f1) / 2f, barY - 6f, f1 - f0, 3f, span.Colour);
        }

        for (int lane = 0; lane < lanes; lane++)
            _canvas.Text(Lanes[lane], namesLeft, LaneY(barY, lane, lanes), LanePx,
                UIKitColors.Faded(UIKitColors.Text, 0.75f), HudAlign.Left);
        // The top of the clickable strip area is half a row above the topmost lane. Without lanes
        // it is one LanePx above the bar.
        float laneTop = lanes > 0 ? LaneY(barY, 0, lanes) + LaneRow / 2f : barY + LanePx;
        bool onStrips = HudPointer.Over(hud, trackStart + trackW / 2f,
            (barY - LanePx + laneTop) / 2f, trackW + SmallPx, laneTop - barY + LanePx);
        HudPointer.Position(hud, out float ptrX, out _);
        // No mark is hot while dragging, so passing over marks does not snap the scrub or show
        // tips.
        int hot = onStrips && !_dragging
            ? TimelineMath.NearestMark(ptrX, trackStart, trackW, DurationMs, Marks.Count, _markTime, 6f) : -1;
        for (int mi = 0; mi < Marks.Count; mi++)
        {
            TimelineMark mark = Marks[mi];
            float markX = trackStart + TimelineMath.Fraction(mark.TimeMs, DurationMs) * trackW;
            bool isHot = mi == hot;
            if (lanes == 0)
                _canvas.Rect(markX, barY + (isHot ? 11f : 8f), isHot ? 5f : 3f,
                    isHot ? LanePx : 9f, mark.Colour);
            else Shape(mark.Shape, markX, LaneY(barY, mark.Lane, lanes), isHot ? 18f : 13f, mark.Colour);
        }
        float posX = trackStart + trackW * frac;
        _canvas.Rect(posX, barY, 4f, LaneRow, UIKitColors.Bright);

        if (hot >= 0)
        {
            TimelineMark mark = Marks[hot];
            float markX = trackStart + TimelineMath.Fraction(mark.TimeMs, DurationMs) * trackW;
            string tip = mark.Label.Length > 0 ? mark.Label + "  " + TimelineMath.Clock(mark.TimeMs)
                                               : TimelineMath.Clock(mark.TimeMs);
            // The tip is capped at the track width. The clamp below then keeps it wholly over the
            // track, even for a mark near either end.
            float tipW = Math.Min(_canvas.TextWidth(tip, SmallPx) + 20f, trackW);
            float tipX = Math.Clamp(markX, trackStart + tipW / 2f, trackStart + trackW - tipW / 2f);
            float tipY = bottom + bandH - SmallPx;
            _canvas.Plate(tipX, tipY, tipW, 28f, 6f, Backing ?? UIKitColors.Shade);
            _canvas.Rect(tipX - tipW / 2f + 1.5f, tipY, 3f, 28f, mark.Colour);
            _canvas.Text(_canvas.FitText(tip, SmallPx, false, tipW - 20f), tipX, tipY,
                SmallPx, UIKitColors.Bright, HudAlign.Centre, false);
        }

        if (HudPointer.Pressed && onStrips)
        {
            // Clicking a hot mark seeks once and does not start a drag.
            if (hot >= 0)
            {
                if (SeekMark != null) SeekMark(Marks[hot].TimeMs);
                else Send(Marks[hot].TimeMs, now, force: true);
            }
            else
            {
                _dragging = true;
                _dragMs = TimelineMath.At(ptrX, trackStart, trackW, DurationMs);
                // Forced so the press position is sent even inside the throttle window.
                Send(_dragMs, now, force: true);
            }
        }
        if (_dragging)
        {
            if (HudPointer.Held)
            {
                _dragMs = TimelineMath.At(ptrX, trackStart, trackW, DurationMs);
                // Unforced while held: sent at most every SeekEverySeconds, and only when the
                // position changed.
                Send(_dragMs, now, force: false);
            }
            else
            {
                // On release the last dragged position is always sent, so the final value gets
                // through even if the throttle dropped it.
                _dragging = false;
                Send(_dragMs, now, force: true);
            }
        }

        float scroll = UnityEngine.Input.mouseScrollDelta.y;
        if (Busy && HudPointer.Shown && scroll != 0f && !_dragging)
            Send((uint)Math.Clamp(PositionMs + (long)Math.Round(scroll) * 1000L, 0L, DurationMs), now, true);

        // Transport, left to right: skip back, step back, play, step forward, skip forward, then the clock.
        float x = namesLeft + Button / 2f;
        if (Skip != null)
        {
            if (Pressable(hud, x, buttonsY)) Skip(-SkipMs);
            // Integer division: 5000 shows "-5", and 1500 shows "-1".
            _canvas.Text("-" + (SkipMs / 1000), x, buttonsY, SmallPx, UIKitColors.Text, HudAlign.Centre, true);
            x += Button + 8f;
        }
        if (Pressable(hud, x, buttonsY)) Step?.Invoke(-1);
        _canvas.Rect(x - 8f, buttonsY, 3f, LanePx, UIKitColors.Text);
        _canvas.Sprite(UIKitSprites.Arrow(ArrowDirection.Left), x + 3f, buttonsY, LanePx, LanePx, UIKitColors.Text);
        x += Button + 8f;
        if (Pressable(hud, x, buttonsY)) PlayPause?.Invoke();
        if (Playing)
        {
            _canvas.Rect(x - 5f, buttonsY, 5f, SmallPx, Colour);
            _canvas.Rect(x + 5f, buttonsY, 5f, SmallPx, Colour);
        }
        else _canvas.Sprite(UIKitSprites.Arrow(ArrowDirection.Right), x + 1f, buttonsY, 18f, 18f, Colour);
        x += Button + 8f;
        if (Pressable(hud, x, buttonsY)) Step?.Invoke(1);
        _canvas.Sprite(UIKitSprites.Arrow(ArrowDirection.Right), x - 3f, buttonsY, LanePx, LanePx, UIKitColors.Text);
        _canvas.Rect(x + 8f, buttonsY, 3f, LanePx, UIKitColors.Text);
        if (Skip != null)
        {
            x += Button + 8f;
            if (Pressable(hud, x, buttonsY)) Skip(SkipMs);
            _canvas.Text("+" + (SkipMs / 1000), x, buttonsY, SmallPx, UIKitColors.Text, HudAlign.Centre, true);
        }

        // The clock, remade only when its whole seconds or the duration change.
        uint seconds = shown / 1_000;
        // uint.MaxValue in the cached fields forces a build on the first tick, since no real
        // second count or duration is expected to equal it.
        if (seconds != _clockSeconds || DurationMs != _clockDuration)
        {
            _clockSeconds = seconds;
            _clockDuration = DurationMs;
            _clock = TimelineMath.Clock(shown) + " / " + TimelineMath.Clock(DurationMs);
        }
        float clockX = x + Button / 2f + 18f;
        _canvas.Text(_clock, clockX, buttonsY, TextPx, UIKitColors.Bright, HudAlign.Left, true);

        // The marks' buttons sit right after the clock.
        if (JumpMark != null)
        {
            // Measured for the duration against itself, the widest the clock can be for this
            // track. This keeps the mark buttons from shifting as the seconds change. The Max
            // below still covers a shown time longer than that.
            if (_clockWidthFor != DurationMs)
            {
                _clockWidthFor = DurationMs;
                _clockWidth = _canvas.TextWidth(TimelineMath.Clock(DurationMs) + " / "
                    + TimelineMath.Clock(DurationMs), TextPx, true);
            }
            float at = clockX + Math.Max(_clockWidth, _canvas.TextWidth(_clock, TextPx, true)) + Margin;
            if (TextButton(hud, ref at, buttonsY, PreviousLabel)) JumpMark(-1);
            if (TextButton(hud, ref at, buttonsY, NextLabel)) JumpMark(+1);
        }

        // The speeds, right-aligned to the end of the track.
        float[] speeds = Speeds ?? Array.Empty<float>();
        // A reference comparison: labels are rebuilt only when a different array is assigned to
        // Speeds.
        if (speeds != _speedsShown)
        {
            _speedsShown = speeds;
            // Only the first eight speeds get labels and are drawn.
            for (int i = 0; i < speeds.Length && i < _speedTexts.Length; i++)
                _speedTexts[i] = TimelineMath.Speed(speeds[i]);
        }
        float speedX = trackStart + trackW;
        // Laid out right to left from the track's end, so the first speed ends up leftmost.
        for (int i = Math.Min(speeds.Length, _speedTexts.Length) - 1; i >= 0; i--)
        {
            string label = _speedTexts[i];
            float buttonW = Math.Max(48f, _canvas.TextWidth(label, SmallPx) + 18f);
            float center = speedX - buttonW / 2f;
            // Compared with a tolerance so a float Speed that differs only by rounding still
            // counts as chosen.
            bool chosen = Math.Abs(speeds[i] - Speed) < 0.001f;
            bool hover = HudPointer.Hover(hud, center, buttonsY, buttonW, 34f) && !chosen;
            bool down = !chosen && HudPointer.PressedOn(hud, center, buttonsY, buttonW, 34f);
            if (chosen) _canvas.Plate(center, buttonsY, buttonW - 4f, 34f - 4f, 5f, Colour);
            _canvas.Pointed(center, buttonsY, buttonW - 4f, 34f - 4f, 5f, Colour, hover, down, chosen, chosen);
            _canvas.Text(label, center, buttonsY, SmallPx,
                chosen || hover ? UIKitColors.Bright : UIKitColors.Text, HudAlign.Centre, chosen);
            // The chosen speed takes no clicks, so SpeedChosen only fires for a change.
            if (!chosen && HudPointer.Click(hud, center, buttonsY, buttonW, 34f, true)) SpeedChosen?.Invoke(speeds[i]);
            speedX -= buttonW;
        }

        _canvas.End();
    }

    /// <summary>One button of the transport: its hover and press feedback, and whether a click has been
    /// released over it.</summary>
    bool Pressable(HudElement hud, float x, float y)
    {
        bool hover = HudPointer.Hover(hud, x, y, Button, Button);
        _canvas.Pointed(x, y, Button - 4f, Button - 4f, 5f, Colour,
            hover, HudPointer.PressedOn(hud, x, y, Button, Button), false, true);
        return HudPointer.Click(hud, x, y, Button, Button, true);
    }

    /// <summary>A short text button, advancing its left edge past itself; clicks when released over, once.</summary>
    bool TextButton(HudElement hud, ref float left, float y, string text)
    {
        float w = _canvas.TextWidth(text, SmallPx) + Margin;
        float x = left + w / 2f;
        bool hover = HudPointer.Hover(hud, x, y, w, 34f);
        _canvas.Pointed(x, y, w - 4f, 30f, 5f, Colour,
            hover, HudPointer.PressedOn(hud, x, y, w, 34f), false, true);
        _canvas.Text(text, x, y, SmallPx, hover ? UIKitColors.Bright : UIKitColors.Text, HudAlign.Centre);
        left += w + 6f;
        return HudPointer.Click(hud, x, y, w, 34f, true);
    }

    /// <summary>A lane's centre line; the last lane sits nearest the track.</summary>
    static float LaneY(float barY, int lane, int lanes) =>
        barY + LanePx + (lanes - 1 - Math.Clamp(lane, 0, lanes - 1)) * LaneRow;

    /// <summary>One mark of the drawn shapes.</summary>
    void Shape(TimelineShape shape, float x, float y, float size, Color colour)
    {
        switch (shape)
        {
            case TimelineShape.Triangle:
                _canvas.Sprite(UIKitSprites.Arrow(ArrowDirection.Down), x, y, size, size, colour);
                break;
            case TimelineShape.Cross:
                float c = size * 0.4f;
                _canvas.Line(x - c, y - c, x + c, y + c, 2f, colour);
                _canvas.Line(x - c, y + c, x + c, y - c, 2f, colour);
                break;
            case TimelineShape.Plus:
                _canvas.Rect(x, y, size * 0.8f, 2.5f, colour);
                _canvas.Rect(x, y, 2.5f, size * 0.8f, colour);
                break;
            case TimelineShape.Diamond:
                _canvas.Sprite(UIKitSprites.Pixel, x, y, size * 0.6f, size * 0.6f, colour, 45f);
                break;
            case TimelineShape.Square:
                _canvas.Rect(x, y, size * 0.6f, size * 0.6f, colour);
                break;
            default:
                _canvas.Rect(x, y, 3f, size, colour);
                break;
        }
    }

    readonly Func<int, uint> _markTime;

    float _clockWidth;
    uint _clockSeconds = uint.MaxValue, _clockDuration = uint.MaxValue, _clockWidthFor = uint.MaxValue;
    string _clock = "";
    readonly string[] _speedTexts = new string[8];
    float[] _speedsShown = Array.Empty<float>();

    void Send(uint ms, float now, bool force)
    {
        // Forced sends bypass both the repeat check and the time throttle.
        if (!force && (ms == _lastSentMs || (now - _lastSent) < SeekEverySeconds)) return;
        _lastSentMs = ms;
        _lastSent = now;
        // A throwing handler is logged so the tick still finishes and _canvas.End runs.
        try { Seek?.Invoke(ms); }
        catch (Exception e) { Plugin.Error("ui-time-bar-seek-failed", "Time bar '" + Id + "' seek failed: " + e); }
    }
}

/// <summary>A waypoint: where it is in the world and how to show it.</summary>
public struct Waypoint
{
    public Waypoint(Vector3 position, UIText label, CompassPointKind kind = CompassPointKind.Here)
    {
        Position = position;
        Label = label;
        Kind = kind;
        Follow = null;
        Icon = null;
        Colour = null;
        Lift = 0f;
        Row = false;
        Bar = null;
        EdgeArrow = null;
        Bearing = null;
    }

    /// <summary>Where it is. Used while <see cref="Follow"/> is unset.</summary>
    public Vector3 Position;

    /// <summary>Followed while alive, so a moving thing gets a moving marker; a destroyed one hides the
    /// waypoint.</summary>
    public Transform Follow;

    /// <summary>What it is called, or empty for none.</summary>
    public UIText Label;

    /// <summary>Which glyph marks it.</summary>
    public CompassPointKind Kind;

    /// <summary>Drawn in place of the glyph; with <see cref="Row"/>, before the label.</summary>
    public Sprite Icon;

    /// <summary>Overrides the widget-wide colour for this waypoint.</summary>
    public Color? Colour;

    /// <summary>Height above the point it is at, for a marker that sits on its subject.</summary>
    public float Lift;

    /// <summary>Icon before name on one line rather than the icon hanging over a name underneath.</summary>
    public bool Row;

    /// <summary>The fill of a bar drawn under the marker, from 0 to 1; <see langword="null"/> for none.</summary>
    public float? Bar;

    /// <summary>Over this widget's <see cref="HudWaypoints.EdgeArrow"/>; <see langword="null"/> keeps it.</summary>
    public bool? EdgeArrow;

    /// <summary>Shown on this widget's <see cref="HudWaypoints.Bearing"/> strip; <see langword="null"/>
    /// keeps it.</summary>
    public bool? Bearing;
}

/// <summary>World markers: each a marker at its point, or while off screen an arrow on the screen edge
/// pointing toward it. Distance reads in whole metres.</summary>
public sealed class HudWaypoints : HudWidget
{
    const float MarkSize = 11f, LabelPx = 15f, DistancePx = 14f, ArrowSize = 22f;

    public int Capacity => _book.Capacity;

    public int Count => _book.Count;

    readonly WaypointBook _book;
    readonly Waypoint[] _points;

    static readonly List<HudWaypoints> All = new();
    HudCanvas _canvas;
    int _tickFrame = -10;

    public bool ShowDistance { get; set; } = true;

    /// <summary>Whether a waypoint off screen shows as an arrow on the screen edge.</summary>
    public bool EdgeArrow { get; set; } = true;

    /// <summary>Whether the waypoints' bearings are added to the compass; a waypoint's own
    /// <see cref="Waypoint.Bearing"/> overrides it.</summary>
    public bool Bearing { get; set; }

    public bool Above { get; set; }

    public Color Colour { get; set; } = UIKitColors.Accent;

    /// <summary>The fill colour of a waypoint's bar.</summary>
    public Color BarColour { get; set; } = UIKitColors.Bright;

    public float FadeStart { get; set; }

    public float FadeEnd { get; set; }

    internal HudWaypoints(int capacity)
    {
        _book = new WaypointBook(capacity);
        _points = new Waypoint[_book.Capacity];
        All.Add(this);
    }

    /// <summary>Adds a waypoint and returns its id.</summary>
    public WaypointId Add(in Waypoint point)
    {
        // The slot the book hands out indexes _points directly, so both arrays share one capacity.
        WaypointId id = _book.Add(out WaypointId _);
        _points[id.Slot] = point;
        return id;
    }

    /// <summary>Replaces a waypoint's data in place; <see langword="false"/> if it is gone.</summary>
    public bool Set(WaypointId id, in Waypoint point)
    {
        int slot = _book.SlotOf(id);
        if (slot < 0) return false;
        _points[slot] = point;
        return true;
    }

    /// <summary>Moves one. Changes nothing on <see cref="Waypoint.Follow"/> while that is alive.</summary>
    public bool Move(WaypointId id, Vector3 position)
    {
        int slot = _book.SlotOf(id);
        if (slot < 0) return false;
        _points[slot].Position = position;
        return true;
    }

    public bool Contains(WaypointId id) => _book.Contains(id);

    public bool Remove(WaypointId id)
    {
        int slot = _book.SlotOf(id);
        if (slot < 0) return false;
        // Cleared before the book entry is released, so a freed slot keeps no Follow or Icon
        // reference.
        _points[slot] = default;
        return _book.Remove(id);
    }

    public void Clear()
    {
        _book.Clear();
        Array.Clear(_points, 0, _points.Length);
    }

    internal override void Build(HudElement hud)
    {
        hud.Effects = false;
        _canvas = new HudCanvas(hud, -100, -50, -5, -20);
    }

    /// <summary>The waypoint's position this frame, following a live transform.</summary>
    static bool Locate(in Waypoint point, out Vector3 at)
    {
        at = point.Position;
        Transform follow = point.Follow;
        if (follow != null)
        {
            // A destroyed follow target hides the waypoint rather than falling back to Position.
            if (NativeObjects.Gone(follow)) return false;
            at = EngineCalls.Position(follow);
        }
        // Lift is added after following, so it also raises a moving marker.
        at.y += point.Lift;
        return true;
    }

    /// <summary>How far what a marker at this one is drawn with reaches above its point, so
    /// <see cref="Above"/> can lift it clear.</summary>
    static float Reach(in Waypoint point, bool distance)
    {
        bool bar = point.Bar != null;
        if (point.Row && point.Icon != null)
            return 13.200001f + (bar ? 12f : 0f) + (distance ? DistancePx : 0f);
        // With distance text, the reach covers the label gap, an optional bar row and the distance
        // line above the marker.
        if (distance) return 25.3f + (bar ? 10f : 0f) + 7f;
        if (bar) return 27.3f;
        return point.Icon != null ? 13.200001f : MarkSize;
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;
        _tickFrame = Time.frameCount;

        if (_book.Count == 0 || !WorldView.Read(out ClipTransform camera, out Vector3 lookPos) || hud.HalfWidth <= 0f)
        {
            _canvas.End();
            return;
        }
        // Edge arrows are kept the safe margin plus one arrow size inside the screen.
        float halfW = hud.HalfWidth, halfH = hud.HalfHeight, margin = Plugin.HudSafeMargin + ArrowSize;
        for (int slot = 0; slot < _points.Length; slot++)
        {
            if (!_book.Used(slot)) continue;
            ref Waypoint point = ref _points[slot];
            if (!Locate(in point, out Vector3 at)) continue;

            float dx = at.x - lookPos.x, dy = at.y - lookPos.y, dz = at.z - lookPos.z;
            float distance = System.MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            float ax = at.x, ay = at.y, az = at.z;
            WaypointPlace place = WaypointMath.Place(in camera, ax, ay, az, halfW, halfH, margin, distance,
                    FadeStart, FadeEnd, point.EdgeArrow ?? EdgeArrow,
                    out float x, out float y, out float angleDeg, out float alpha);
            if (place == WaypointPlace.Hidden) continue;
            Color colour = UIKitColors.Faded(point.Colour ?? Colour, alpha);
            string dist = ShowDistance ? NumberText.Meters((int)System.MathF.Round(distance)) : "";

            if (place == WaypointPlace.Edge)
            {
                // The glyph points up, so 90 degrees is taken off to turn it to the bearing angle.
                _canvas.Sprite(UIKitSprites.ArrowGlyph(ArrowDirection.Up), x, y, ArrowSize, ArrowSize, colour,
                    angleDeg - 90f);
                if (dist.Length > 0)
                {
                    // The negative offset puts the distance text behind the arrow, on the side
                    // away from where it points.
                    float textOffset = -24.2f;
                    float theta = angleDeg * Mathf.Deg2Rad;
                    _canvas.Text(dist, x + System.MathF.Cos(theta) * textOffset, y + System.MathF.Sin(theta) * textOffset, DistancePx,
                        UIKitColors.Faded(UIKitColors.Text, alpha), HudAlign.Centre);
                }
                continue;
            }

            // Above lifts the marker clear of its point.
            if (Above) y += Reach(in point, dist.Length > 0);

            bool row = point.Row && point.Icon != null;
            string name = row ? Show(point.Label) : "";
            if (name.Length > 0)
            {
                // The icon and name are centred together as one row: icon, a 6 pixel gap, then the
                // text.
                float height = 26.400002f, rowL = x - (height + 6f + _canvas.TextWidth(name, LabelPx)) / 2f;
                _canvas.Icon(point.Icon, rowL + height / 2f, y, height, height, colour);
                _canvas.Text(name, rowL + height + 6f, y, LabelPx, UIKitColors.Faded(UIKitColors.Bright, alpha), HudAlign.Left);
            }
            else if (point.Icon != null) _canvas.Icon(point.Icon, x, y, 26.400002f, 26.400002f, colour);
            else if (point.Kind == CompassPointKind.Waypoint)
            {
                _canvas.Sprite(UIKitSprites.Pixel, x, y, MarkSize, MarkSize, colour, 45f);
                _canvas.Sprite(UIKitSprites.Outline, x, y, ArrowSize, ArrowSize, UIKitColors.Faded(colour, 0.6f), 45f);
            }
            else
            {
                _canvas.Plate(x, y, 24.2f, 24.2f, 3f, UIKitColors.Faded(UIKitColors.Plate, 0.55f * alpha));
                ReadOnlySpan<float> glyph = CompassPoints.Glyph(point.Kind);
                for (int seg = 0; seg + 3 < glyph.Length; seg += 4)
                    _canvas.Line(x + glyph[seg] * MarkSize * 0.8f, y + glyph[seg + 1] * MarkSize * 0.8f,
                                 x + glyph[seg + 2] * MarkSize * 0.8f, y + glyph[seg + 3] * MarkSize * 0.8f,
                                 1.6f, colour);
            }
            // A row marker's name is that row's, so it is not drawn a second time below it.
            string label = name.Length > 0 ? "" : Show(point.Label);
            if (label.Length > 0)
                _canvas.Text(label, x, y + 25.3f, LabelPx,
                    UIKitColors.Faded(UIKitColors.Bright, alpha), HudAlign.Centre);
            float barY = y - (name.Length > 0 ? 15.4f : 25.3f);
            if (point.Bar is { } fill)
            {
                float f = Ease.Clamp01(fill);
                _canvas.Rect(x, barY, 44f, 4f, UIKitColors.Faded(UIKitColors.Shade, alpha));
                if (f > 0f)
                    _canvas.Rect(x - ArrowSize + 44f * f / 2f, barY, 44f * f, 4f,
                        UIKitColors.Faded(BarColour, alpha));
                // A bar pushes the distance text one row further up.
                barY -= 10f;
            }
            if (dist.Length > 0) _canvas.Text(dist, x, barY, DistancePx, UIKitColors.Faded(UIKitColors.Text, alpha), HudAlign.Centre);
        }
        _canvas.End();
    }

    /// <summary>Adds the bearing of every waypoint of a widget ticked this frame or the last to the
    /// compass reading; <see langword="false"/> once the reading takes no more.</summary>
    internal static bool AddToCompass(CompassReading reading)
    {
        int frame = Time.frameCount;
        for (int w = 0; w < All.Count; w++)
        {
            HudWaypoints widget = All[w];
            // Widgets not ticked this frame or the last are left off the compass, so hidden
            // widgets add no bearings.
            if (frame - widget._tickFrame > 1) continue;
            for (int i = 0; i < widget._points.Length; i++)
            {
                if (!widget._book.Used(i)) continue;
                ref Waypoint point = ref widget._points[i];
                if (!((point.Bearing ?? widget.Bearing) && Locate(in point, out Vector3 at))) continue;
                Color colour = point.Colour ?? widget.Colour;
                // Stops all widgets at once when the reading is full, not just this one.
                if (!reading.Add(at.x, at.y, at.z, point.Kind, -1, false, colour.r, colour.g, colour.b, true))
                    return false;
            }
        }
        return true;
    }
}

/// <summary>One choice on the wheel.</summary>
public sealed class WheelItem
{
    public WheelItem(string id, UIText name, Sprite icon = null)
    {
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Name = name ?? UIText.Empty;
        Icon = icon;
    }

    public string Id { get; }
    public UIText Name { get; set; }
    public Sprite Icon { get; set; }
    public bool Highlight { get; set; }

    /// <summary>Whether it can be chosen.</summary>
    public bool Usable { get; set; } = true;
}

/// <summary>One ring of a wheel: a title and its slots, at most eight.</summary>
public sealed class WheelPage
{
    public WheelPage(UIText title, params WheelItem[] items)
    {
        Title = title ?? UIText.Empty;
        // A null array is refused, as is one with more than eight items. An empty page is allowed.
        if (items == null || items.Length > 8)
            throw new ArgumentException("A wheel page has 0 to " + 8 + " items.", nameof(items));
        Items = items;
    }

    public UIText Title { get; set; }
    public IReadOnlyList<WheelItem> Items { get; }

    /// <summary>The shapes this page is drawn with, and the key they were made for.</summary>
    internal Sprite[] Shapes;
    internal int ShapesKey;
}
