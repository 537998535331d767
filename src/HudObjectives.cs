#nullable enable

using System;
using UnityEngine;

namespace ForgeUI;

/// The objective copy flush to the screen's edge, with measured gaps and letter sizes.
///
/// Finished objectives are not reprinted in smaller type. Their line strikes through and fades while the
/// next one rises from below.
public sealed class HudObjectives : HudWidget
{
    private const float StrikeSeconds = 0.6f;
    private const float SlideSeconds = 0.2f;

    /// From a tag to its own line, at the size of a word.
    private const float TagGap = 8f;

    /// Horizontal padding for the backing.
    private const float BoxPad = 10f;

    private const float BoxPadY = 8f;

    /// The tag's mark column, inside the backing.
    private const float IconColumn = 20f;

    /// The working objective's bar, and how far a line slides as it comes and goes.
    private const float BarCap = 12f;

    private HudCanvas? _canvas;
    private bool _primed;

    /// The current alignment, decided each tick from <see cref="Align"/> or the placement.
    private HudAlign _align;

    /// The wrapped lines of the last run.
    private readonly System.Collections.Generic.List<string> _wrap = [];

    private readonly System.Collections.Generic.List<string> _text = [];

    /// What each kind of line is, one byte each - 0 the header, 1 to 3 a layer's tag by its tier,
    /// 4 the main text, anything above the secondary lines.
    private readonly System.Collections.Generic.List<byte> _kind = [];

    /// Kept beside each line: the header words written after a tag.
    private readonly System.Collections.Generic.List<string> _suffix = [];

    private readonly System.Collections.Generic.List<string> _shown = [];

    /// The coloured spans of the run being wrapped, and the colour they are marked up in.
    private readonly System.Collections.Generic.List<(int Start, int End)> _spans = [];

    private string _highlight = "";

    private int _version = -1;
    private float _px = -1f;
    private float _unit = -1f;
    private float _width = -1f;

    /// When each line went in, so a fresh line slides in. Parallel to <see cref="_text"/>.
    private readonly System.Collections.Generic.List<float> _since = [];

    /// <summary>
    /// A line's height is its type size plus six design units of leading, whatever the kind.
    /// </summary>
    private float Line(byte kind)
    {
        float px = kind switch
        {
            0 => HeaderPx,
            >= 1 and <= 3 => TagPx,
            4 => TextPx,
            _ => SubPx
        };
        return px + 6f;
    }

    /// What just finished and is now fading out struck through: its text, its kind and when it went.
    private readonly System.Collections.Generic.List<string> _gone = [];

    private readonly System.Collections.Generic.List<byte> _goneKind = [];
    private readonly System.Collections.Generic.List<float> _goneAt = [];
    private readonly System.Collections.Generic.Dictionary<string, float> _seen = new(StringComparer.Ordinal);

    /// The colour the header words are drawn in.
    public Color HeaderColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.7f);

    /// The main objective's tag colour.
    public Color MainTagColour { get; set; } = UIKitColors.Orange;

    /// The secondary objective's tag colour.
    public Color SecondaryTagColour { get; set; } = UIKitColors.Amber;

    /// The overload tag's colour.
    public Color OverloadTagColour { get; set; } = UIKitColors.Red;

    /// What the objective text is drawn in.
    public Color TextColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.95f);

    /// What the secondary lines are drawn in.
    public Color SubColour { get; set; } = UIKitColors.Faded(UIKitColors.Cockpit, 0.72f);

    /// What the text's own highlighted spans are marked up in.
    public Color HighlightColour { get; set; } = UIKitColors.Orange;

    /// Behind all the lines, for text with nothing to stand against.
    public Color Backing { get; set; } = Color.clear;

    /// A coloured bar just inside the backing, topped with the working layer's tag colour.
    public Color AccentBar { get; set; } = Color.clear;

    /// For the header.
    public float HeaderPx { get; set; } = 14f;

    /// For the layer's tag.
    public float TagPx { get; set; } = 14f;

    /// For the main text.
    public float TextPx { get; set; } = 16f;

    /// For the layer's own subtitle.
    public float SubPx { get; set; } = 14f;

    /// Whether the header is written above the objective text.
    public bool ShowHeader { get; set; } = true;

    /// Whether new lines slide in and finished lines slide out.
    public bool Transition { get; set; } = true;

    /// Whether a finished line is struck through on its way out. Off means a line that has gone
    /// away simply is not shown.
    public bool DoneStrike { get; set; } = true;

    /// Whether the countdown is drawn under the last line.
    public bool ShowTimer { get; set; } = true;

    /// Whether the notice lines are written under the timer.
    public bool ShowIntel { get; set; } = true;

    /// The notice lines' own colour.
    public Color IntelColour { get; set; } = UIKitColors.Orange;

    /// The notice, wrapped to two lines at most.
    private readonly System.Collections.Generic.List<string> _intelLines = [];

    private int _intelVersion = -1;
    private float _intelUntil = float.NegativeInfinity;
    private float _intelUnit = -1f;

    internal HudObjectives()
    {
    }

    /// The header's mark, drawn beside the header line.
    public Sprite? HeaderIcon { get; set; }

    /// The tag's line-start mark.
    public Sprite? TagIcon { get; set; }

    /// <summary>
    /// How far the corners of the backing are cut. 0 for square corners.
    /// </summary>
    public float Chamfer { get; set; }

    /// <summary>
    /// Whether a thin rule is drawn under the first line.
    /// </summary>
    public bool Ruler { get; set; }

    /// <summary>
    /// The icon drawn once per map viewer.
    /// </summary>
    public Sprite? MapIcon { get; set; }

    /// <summary>
    /// The alignment to use; <c>null</c> follows the side of the screen the widget sits on.
    /// </summary>
    public HudAlign? Align { get; set; }

    /// <summary>
    /// The wrap width, in design units of the <see cref="HudElement"/> being drawn into.
    /// </summary>
    public float Width { get; set; } = 400f;

    /// <summary>
    /// The most lines one layer's main text wraps to before the last one ends with an ellipsis.
    /// </summary>
    public int MainLines { get; set; } = 2;

    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    internal override void Build(HudElement hud)
    {
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        _version = -1;
        _intelVersion = UIKit.Intel.Version;
        _intelLines.Clear();
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        if (_canvas == null || !_canvas.Begin()) return;

        float unit = _canvas.Unit;
        var objectives = UIKit.Objectives;
        // Layout reruns when the objective data, the text size, the wrap width or the canvas unit
        // changes, since all of them change the wrapping.
        if (objectives.Version != _version || _px != TextPx || _width != Width || _unit != unit)
        {
            _unit = unit;
            Layout(objectives, now, unit);
        }

        float width = Width * unit;
        bool timer = ShowTimer && objectives.TimerActive
                      && (objectives.TimerText.Length > 0 || objectives.TimerTitle.Length > 0);
        bool shows = objectives.MapViewers > 0;

        // The notice, wrapped the same way and two lines at most; a new one restarts its clock.
        var intel = UIKit.Intel;
        if (intel.Version != _intelVersion || _intelUnit != unit)
        {
            // Only a new notice restarts its clock; a change of unit just rewraps it. Its duration
            // is at least one second.
            if (intel.Version != _intelVersion)
                _intelUntil = now + Math.Max(1f, intel.Duration);
            _intelVersion = intel.Version;
            _intelUnit = unit;
            var canvas = _canvas;
            TextWrap.Lines(RichText.Plain(RichText.StripTags(intel.Text)).Trim(), s => canvas.TextWidth(s, SubPx) / unit,
                Width, 2, _intelLines);
        }
        bool intelling = ShowIntel && now < _intelUntil && _intelLines.Count > 0;

        // The height the feed takes: the fading lines, every line, the rule, the timer, the map
        // counter and the notice.
        float height = 0f;
        // Struck lines still fading count towards the height so the backing covers them until they
        // go.
        for (int i = 0; i < _goneAt.Count; i++)
            if (now - _goneAt[i] < StrikeSeconds) height += Line(_goneKind[i]);
        for (int i = 0; i < _text.Count; i++) height += Line(_kind[i]);
        height += (timer ? Line(5) : 0f) + (shows ? Line(5) : 0f) + (Ruler ? 6f : 0f)
                + (intelling ? _intelLines.Count * Line(5) : 0f);

        var (x, y) = HudFlow.Of(hud);
        // With no alignment set, a widget left of centre aligns right, right of centre aligns
        // left, at the centre it centres.
        _align = Align ?? (x < 0
            ? HudAlign.Right
            : x > 0 ? HudAlign.Left : HudAlign.Centre);

        // The band's rectangle, computed before anything is drawn. Height is the content's within
        // the band's padding; width is the feed's own wrap width.
        bool boxing = Backing.a > 0 || AccentBar.a > 0;
        float pad = boxing ? BoxPad * unit : 0f;
        // Vertical padding is dropped when there is no content, so an empty feed draws no band.
        float padY = boxing && height > 0 ? BoxPadY * unit : 0f;
        // The tag's mark gets its own column inside the band, except when aligned right.
        float inset = pad + (boxing && TagIcon != null && _align != HudAlign.Right
            ? IconColumn * unit : 0f);
        float tall = height * unit + 2 * padY;
        float boxLeft = ScreenMath.Span(x, width + inset + pad);
        // ScreenMath.Span gives the bottom; adding the height gives the top the lines are laid
        // down from.
        float top = ScreenMath.Span(y, tall) + tall;
        float contentLeft = _align == HudAlign.Right ? boxLeft + pad
            : boxLeft + inset;
        // Right is the x each line is written from: the far edge for right alignment, the middle
        // for centred, the near edge otherwise.
        float right = _align == HudAlign.Right ? contentLeft + width
            : _align == HudAlign.Centre ? contentLeft + width / 2f
            : contentLeft;
        float cursor = top - padY;

        if (height > 0) Box(boxLeft, top, width + inset + pad, tall, unit);

        for (int i = 0; i < _text.Count; i++)
        {
            byte kind = _kind[i];
            float lineHeight = Line(kind) * unit;
            cursor -= lineHeight / 2f;

            // A new line slides in from the side while it fades up.
            float age = now - _since[i];
            // Only lines younger than SlideSeconds move; the offset shrinks to nothing as OutCubic
            // settles to 1.
            float settle = Transition && age < SlideSeconds ? Ease.OutCubic(age / SlideSeconds) : 1f;
            float offset = (1f - settle) * BarCap * unit;
            Draw(_text[i], _suffix[i], kind, right + offset, cursor, settle, unit);

            if (i == 0 && Ruler)
            {
                cursor -= lineHeight / 2f + 3f * unit;
                _canvas!.Rect(contentLeft + width / 2f, cursor, width, unit,
                    UIKitColors.Faded(UIKitColors.Cockpit, 0.15f));
                cursor -= 3f * unit;
            }
            else cursor -= lineHeight / 2f;
        }

        // What has gone away: its line written struck through, fading and sliding off.
        for (int i = 0; i < _gone.Count; i++)
        {
            float age = now - _goneAt[i];
            if (age >= StrikeSeconds) continue;
            float lineHeight = Line(_goneKind[i]) * unit;
            cursor -= lineHeight / 2f;
            // Struck lines start at 45% opacity and fade to nothing over StrikeSeconds, sliding
            // the bar length outward as they go.
            float alpha = 0.45f * (1f - age / StrikeSeconds);
            float gone = _goneKind[i] == 4 ? TextPx : SubPx;
            float written = _canvas!.Text(_gone[i], right - (Transition ? age / StrikeSeconds * BarCap * unit : 0f), cursor, gone,
                UIKitColors.Faded(TextColour, alpha), _align);
            float mid = _align == HudAlign.Right ? right - written / 2f
                : _align == HudAlign.Centre ? right : right + written / 2f;
            // The strike grows across the written width over the first quarter second while the
            // words fade.
            _canvas!.Rect(mid, cursor, written * Ease.OutCubic(Math.Min(1f, age / 0.25f)), unit,
                UIKitColors.Faded(TextColour, alpha));
            cursor -= lineHeight / 2f;
        }

        if (timer)
        {
            float lineHeight = Line(5) * unit;
            cursor -= lineHeight / 2f;

            // The time, and its title beside it.
            string title = objectives.TimerTitle;
            string text = objectives.TimerText;
            float time = text.Length > 0
                ? _canvas!.Text(text, right, cursor, SubPx, UIKitColors.Faded(UIKitColors.Amber, 0.95f), _align, true) : 0f;
            if (title.Length > 0)
            {
                // The title sits beside the time, a backing pad away, on the side away from the
                // alignment edge.
                float titleRight = _align == HudAlign.Right ? right - time - BoxPad * unit
                    : right + time + BoxPad * unit;
                _canvas!.Text(title, titleRight, cursor, HeaderPx, HeaderColour,
                    _align == HudAlign.Right ? HudAlign.Right : HudAlign.Left);
            }
            cursor -= lineHeight / 2f;
        }

        if (shows)
        {
            float lineHeight = Line(5) * unit;
            cursor -= lineHeight / 2f;

            float mapLeft = right;
            float lean = _align == HudAlign.Right ? -1f : 1f;
            if (MapIcon != null)
                for (int i = 0; i < objectives.MapViewers; i++)
                {
                    _canvas!.Icon(MapIcon, mapLeft + lean * 8f * unit, cursor, 14f * unit, 14f * unit,
                        UIKitColors.Faded(UIKitColors.Cockpit, 0.7f));
                    mapLeft += lean * 18f * unit;
                }
            if (objectives.MapPrompt.Length > 0)
                _canvas!.Text(objectives.MapPrompt, mapLeft + lean * 4f * unit, cursor, HeaderPx,
                    HeaderColour, _align == HudAlign.Right ? HudAlign.Right : HudAlign.Left);

            cursor -= lineHeight / 2f;
        }

        // The notice, under the rest, fading out over its last half second.
        if (intelling)
        {
            float lineHeight = Line(5) * unit;
            // Alpha is the remaining time over half a second, clamped, so the notice is full until
            // its last half second.
            Color colour = UIKitColors.Faded(IntelColour, Math.Clamp((_intelUntil - now) / 0.5f, 0f, 1f));
            for (int i = 0; i < _intelLines.Count; i++)
            {
                cursor -= lineHeight / 2f;
                _canvas!.Text(_intelLines[i], right, cursor, SubPx, colour, _align);
                cursor -= lineHeight / 2f;
            }
        }

        _canvas.End();
    }

    /// <summary>
    /// The backing and the accent bar, sharing <see cref="Chamfer"/>. The top of the bar takes the
    /// first line's tag colour when that line is a tag.
    /// </summary>
    private void Box(float left, float top, float width, float height, float u)
    {
        var canvas = _canvas!;
        float chamfer = Chamfer * u;
        if (Backing.a > 0) canvas.Plate(left + width / 2f, top - height / 2f, width, height, chamfer, Backing);
        if (AccentBar.a <= 0) return;

        bool leftEdge = _align == HudAlign.Right;
        // The bar sits on the edge opposite the alignment, so against the right edge when the text
        // is aligned right.
        float x = leftEdge ? left + width - u : left + u;
        float topEdge = top - (leftEdge ? 2f * u : chamfer + 2f * u);
        float bottomEdge = top - height + (leftEdge ? chamfer + 2f * u : 3f * u);
        // A band too short to fit the bar between its chamfer and padding draws no bar.
        if (topEdge <= bottomEdge) return;

        canvas.Rect(x, (topEdge + bottomEdge) / 2f, 2f * u, topEdge - bottomEdge, AccentBar);

        // Only a first line that is a tag, kinds 1 to 3, caps the bar with its colour.
        byte kind = _kind.Count > 0 && _kind[0] is >= 1 and <= 3 ? _kind[0] : (byte)0;
        if (kind == 0) return;

        // The coloured cap is BarCap tall, or the whole bar when that is shorter.
        float bar = Math.Min(BarCap * u, topEdge - bottomEdge);
        canvas.Rect(x, topEdge - bar / 2f, 2f * u, bar, kind switch { 2 => SecondaryTagColour, 1 => MainTagColour, _ => OverloadTagColour });
    }

    private void Draw(string text, string suffix, byte kind, float x, float y, float alpha, float u)
    {
        var canvas = _canvas!;
        var (colour, px, bold) = kind switch
        {
            0 => (HeaderColour, HeaderPx, false),
            1 => (MainTagColour, TagPx, true),
            2 => (SecondaryTagColour, TagPx, true),
            3 => (OverloadTagColour, TagPx, true),
            4 => (TextColour, TextPx, false),
            _ => (SubColour, SubPx, false)
        };
        colour = UIKitColors.Faded(colour, alpha);

        // The header's own mark, or the line-start mark a tag has, drawn beside the words.
        Sprite? icon = kind == 0 ? HeaderIcon : kind is >= 1 and <= 3 ? TagIcon : null;
        float gap = text.Length > 0 && suffix.Length > 0 ? 8f * u : 0f;
        float tagRight = x;
        if (suffix.Length > 0 && _align == HudAlign.Right)
            tagRight = x - canvas.Text(suffix, x, y, HeaderPx, UIKitColors.Faded(HeaderColour, alpha), HudAlign.Right) - gap;

        // A centred tag with a suffix is written left from the centre, so the pair reads in order.
        var write = _align == HudAlign.Centre && suffix.Length > 0 ? HudAlign.Left : _align;
        float written = text.Length > 0 ? canvas.Text(text, tagRight, y, px, colour, write, bold) : 0f;

        if (suffix.Length > 0 && _align != HudAlign.Right)
            canvas.Text(suffix, tagRight + written + gap, y, HeaderPx, UIKitColors.Faded(HeaderColour, alpha), HudAlign.Left);

        if (icon == null) return;
        float mark = _align == HudAlign.Right ? tagRight - written - 15f * u
            : write == HudAlign.Centre ? x - written / 2f - 15f * u : x - 15f * u;
        canvas.Icon(icon, mark, y, 14f * u, 14f * u, colour);
    }

    /// Lay the objectives out: each layer's tag, its main text and subtitle, the header and the
    /// progression line - rebuilt when the data or the wrap width changes.
    private void Layout(GameObjectives objectives, float now, float unit)
    {
        _version = objectives.Version;
        _px = TextPx;
        _width = Width;
        _highlight = ColorUtility.ToHtmlStringRGB(HighlightColour);

        // Remember what was shown, so lines that went away can be struck through.
        var old = new System.Collections.Generic.List<(string Text, byte Kind)>(_text.Count);
        for (int i = 0; i < _text.Count; i++) old.Add((_text[i], _kind[i]));
        _text.Clear();
        _kind.Clear();
        _suffix.Clear();
        _since.Clear();
        _shown.Clear();

        string header = ShowHeader ? objectives.Header.Trim() : "";
        // A header that is only markup counts as empty.
        if (RichText.StripTags(header).Trim().Length == 0)
            header = "";

        int layers = objectives.Count;
        for (int index = 0; index < layers; index++)
        {
            var layer = objectives.Layer(index);
            if (!layer.Visible)
                continue;

            string tag = RichText.StripTags(layer.Tag).Trim();
            string suffix = header;
            // The header rides beside the first visible layer's tag only; later layers get none.
            header = "";
            if (tag.Length > 0 || suffix.Length > 0)
                AddTag(tag, (byte)(1 + (byte)layer.Tier), suffix, unit);

            // A layer with no main text promotes its subtitle, and then the subtitle is not fed
            // twice.
            string main = layer.Main.Length > 0 ? layer.Main : layer.Sub;
            Feed(main, 4, TextPx, Math.Max(1, MainLines), unit);
            if (main != layer.Sub) Feed(layer.Sub, 5, SubPx, 1, unit);
        }

        // With no visible layer to carry it, the header gets its own line.
        if (header.Length > 0) Feed(header, 0, HeaderPx, 1, unit);

        // The first progression line with anything new to say. One line at most.
        for (int i = 0; i < objectives.ProgressionCount; i++)
        {
            var progression = objectives.Progression(i);
            string head = Fresh(progression.Header) ? progression.Header : "";
            string text = Fresh(progression.Text) ? progression.Text : "";
            string gone = head.Length > 0 && text.Length > 0 ? head + " · " + text : head + text;
            if (gone.Length == 0) continue;
            Feed(gone, 5, SubPx, 1, unit);
            break;
        }

        for (int i = 0; i < _text.Count; i++)
        {
            bool seen = _seen.TryGetValue(_text[i], out float at);
            // Before the first layout every line is backdated ten seconds so nothing slides in on
            // start; after it, unseen text starts now and known text keeps its time.
            _since.Add(seen || !_primed ? (seen ? at : -10f) : now);
        }
        _seen.Clear();
        // _seen is rebuilt from this layout only, so text that leaves and returns slides in again.
        for (int i = 0; i < _text.Count; i++) _seen[_text[i]] = _since[i];

        if (_primed && DoneStrike)
        {
            foreach (var (gone, kind) in old)
            {
                // Only main text and secondary lines, kinds 4 and up, are struck through when they
                // go; tags and the header just vanish.
                if (kind >= 4 && !_seen.ContainsKey(gone))
                {
                    _gone.Add(gone);
                    _goneKind.Add(kind);
                    _goneAt.Add(now);
                }
            }
        }
        // Walking backwards keeps the three parallel lists' indices valid while expired entries
        // are removed.
        for (int i = _goneAt.Count - 1; i >= 0; i--)
        {
            if (now - _goneAt[i] >= StrikeSeconds)
            {
                _gone.RemoveAt(i);
                _goneKind.RemoveAt(i);
                _goneAt.RemoveAt(i);
            }
        }
        _primed = true;
    }

    private void AddTag(string tag, byte kind, string suffix, float unit)
    {
        // The header words go beside the tag, wrapped to one line in the room the tag leaves.
        if (suffix.Length > 0)
        {
            // The room for the suffix is the wrap width less the bold tag's width and an 8 unit
            // gap, never below zero.
            float suffixWidth = Width - (tag.Length > 0 ? _canvas!.TextWidth(tag, TagPx, true) / unit + 8f : 0);
            Wrap(suffix, HeaderPx, Math.Max(0f, suffixWidth), 1, unit);
            suffix = _wrap.Count > 0 ? RichText.Plain(_wrap[0]) : "";
        }

        _text.Add(RichText.Plain(tag));
        _kind.Add(kind);
        _suffix.Add(suffix);
    }

    private void Feed(string text, byte kind, float px, int lines, float unit)
    {
        string kept = Wrap(text, px, Width, lines, unit);
        // Text already shown, or containing or contained in text shown, is skipped whole, so one
        // line is never repeated under another name.
        if (kept.Length == 0 || !Fresh(kept)) return;
        _shown.Add(Key(kept));
        for (int i = 0; i < _marked.Count; i++)
        {
            // The header is fed plain; other kinds keep their highlight markup.
            _text.Add(kind == 0 ? RichText.Plain(_wrap[i]) : _marked[i]);
            _kind.Add(kind);
            _suffix.Add("");
        }
    }

    /// <summary>The wrapped lines with their colouring marked up, built alongside <see cref="_wrap"/>.</summary>
    private readonly System.Collections.Generic.List<string> _marked = [];

    /// <summary>
    /// Wraps a raw run into <see cref="_wrap"/> and marks each line's highlighted spans into
    /// <see cref="_marked"/>. Returns the trimmed run, or empty when there is nothing to show.
    /// </summary>
    private string Wrap(string raw, float px, float width, int maxLines, float unit)
    {
        _marked.Clear();
        string key = RichText.Highlights(raw, _spans);
        int lead = 0;
        while (lead < key.Length && char.IsWhiteSpace(key[lead])) lead++;
        string styled = key.Trim();
        if (styled.Length == 0) return "";

        var canvas = _canvas!;
        TextWrap.Lines(styled, s => canvas.TextWidth(s, px) / unit, width, maxLines, _wrap);

        // Each wrapped line is a substring of the styled string, in order; a line the wrap cut with
        // an ellipsis is looked up without it. Positions are offset by what was trimmed off the
        // front, since the spans are against the untrimmed run.
        int from = 0;
        foreach (string line in _wrap)
        {
            // An ellipsis is stripped only when the line as cut cannot be found, so text ending in
            // one of its own still matches.
            string whole = line.EndsWith('…') && styled.IndexOf(line, from, StringComparison.Ordinal) < 0
                ? line[..^1]
                : line;
            int found = styled.IndexOf(whole, from, StringComparison.Ordinal);
            _marked.Add(RichText.Mark(line, lead + (found < 0 ? from : found), _spans, _highlight));
            // Searching from the end of the last match keeps repeated words mapped to the right
            // occurrence; a line not found keeps the previous position.
            from = (found < 0 ? from : found) + whole.Length;
        }
        return styled;
    }

    private bool Fresh(string text)
    {
        string key = Key(RichText.StripTags(text));
        if (key.Length == 0) return false;
        foreach (string shown in _shown)
            if (shown.Contains(key, StringComparison.Ordinal) || key.Contains(shown, StringComparison.Ordinal))
                return false;
        return true;
    }

    private static string Key(string text)
    {
        string key = text.Trim();
        // Leading bracketed tags and bullet marks are peeled off in any order, so lines that
        // differ only by them compare equal.
        while (key.Length > 0)
        {
            if (key[0] == '[')
            {
                int bracket = key.IndexOf(']');
                // An unclosed bracket, or one closed at once, ends the peeling.
                if (bracket > 0)
                {
                    key = key[(bracket + 1)..].TrimStart();
                    continue;
                }
            }
            if (key[0] is not ('>' or '-' or '•'))
                break;
            key = key[1..].TrimStart();
        }

        return key.ToLowerInvariant();
    }
}
