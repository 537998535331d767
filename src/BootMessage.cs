/*
 * Turns a boot time or a down time into a flat list of draw items: rects, bar cells, cut-corner
 * plates, lines and texts, whose colours are faded by alpha. Prepare must come first; it stores
 * the words, precomputes typed prefixes and scrambled decode steps, and clears the cached line and
 * room. Build resets Count and then runs either DownWord or, within the boot duration, Group and
 * Message. Each section sets _oy, so that every primitive it emits lands at that vertical offset.
 * The layout's extent around the line also decides where the line sits when a keepout region is
 * set, and how big the reported room is.
 */
using System;
using System.Globalization;

namespace ForgeUI;

/// <summary>
/// The boot sequence as items: a header, a stepped bar with its percent, typed check rows,
/// and a decoding message that locks and folds into a line; or, on its own, the down word.
/// </summary>
public sealed partial class BootMessage
{
    /// <summary>
    /// Fixed length of Items; Count says how many of them the last Build filled.
    /// </summary>
    public const int Capacity = 192;
    /// <summary>
    /// Filler characters drawn at random for positions that are not yet revealed.
    /// </summary>
    private const string Glyphs = "#%$&@*/\\<>=+0123456789ABCDEFXZ";
    /// <summary>
    /// Scrambled readings kept per decode step; Decoded cycles through them by clock.
    /// </summary>
    private const int Variants = 3;
    /// <summary>
    /// "000%" to "100%" built once, so Group indexes a ready string instead of formatting one each
    /// build.
    /// </summary>
    private static readonly string[] Percents = MakePercents();

    public readonly BootMessageItem[] Items = new BootMessageItem[Capacity];
    /// <summary>
    /// Per check, every prefix of its text, from empty to whole, indexed by letters shown.
    /// </summary>
    private string[][] _typed = Array.Empty<string[]>();
    private string[][] _messageDecode = Array.Empty<string[]>();
    private string[][] _headerDecode = Array.Empty<string[]>();
    private string[][] _downDecode = Array.Empty<string[]>();
    private string _message = "", _ok = "", _stall = "", _downWord = "";
    /// <summary>
    /// NaN means not yet computed; LineY fills it and Prepare clears it.
    /// </summary>
    private float _lineY = float.NaN;
    /// <summary>
    /// NaN until the first Build after Prepare measures the room.
    /// </summary>
    private float _roomWidth = float.NaN, _roomHeight = float.NaN;
    /// <summary>
    /// Vertical offset added to every emitted item's Y; set by Build for each section.
    /// </summary>
    private float _oy;

    public BootMessage(BootMessageBeats beats, BootMessageLook look)
    {
        Beats = beats ?? throw new ArgumentNullException(nameof(beats));
        Look = look ?? throw new ArgumentNullException(nameof(look));
        // BarStart and BarFull read the first and last keys, and BarFill pairs times with values,
        // hence at least two keys of equal count.
        if (beats.FillTimes.Length < 2 || beats.FillTimes.Length != beats.FillValues.Length)
            throw new ArgumentException(
                "the bar needs at least two fill keys, as many times as values", nameof(beats));
        // The cell width divides by the cell count.
        if (look.Cells < 1) throw new ArgumentException("the bar needs a cell", nameof(look));
    }

    public BootMessageBeats Beats { get; }
    public BootMessageLook Look { get; }

    /// <summary>Items built by the last <see cref="Build"/>.</summary>
    public int Count { get; private set; }
    public float Width { get; private set; }
    public float Height { get; private set; }

    /// <summary>Measures a text's width at a size; <see cref="TextWidth"/> when unset.</summary>
    public Func<string, float, float>? Measure { get; set; }

    /// <summary>The share of the fold in which the title fades before the line narrows.</summary>
    private const float FoldEase = 0.4f;

    /// <summary>
    /// Rough width: one em for characters from U+2E80 up, 0.6 em otherwise; "OK" at 16px gives
    /// 19.2.
    /// </summary>
    public static float TextWidth(string text, float px)
    {
        float width = 0f;
        foreach (char ch in text) width += ch >= 0x2e80 ? px : px * 0.6f;
        return width;
    }

    /// <summary>The measure hook's, or <see cref="TextWidth"/>'s rough one.</summary>
    private float W(string text, float px) =>
        text.Length == 0 ? 0f : Measure?.Invoke(text, px) ?? TextWidth(text, px);

    /// <summary>Takes the words and prepares their typed and decoded steps.</summary>
    public void Prepare(BootMessageWords words)
    {
        if (words == null) throw new ArgumentNullException(nameof(words));
        _message = words.Message ?? "";
        _ok = words.Ok ?? "";
        _stall = words.Stall ?? "";
        // Checks beyond the available start times are dropped, and vice versa.
        int n = Math.Min(words.Checks.Length, Beats.CheckStarts.Length);  // no start, no row
        _checks = new string[n];
        _typed = new string[n][];
        for (int i = 0; i < n; i++)
        {
            string text = words.Checks[i] ?? "";
            _checks[i] = text;
            _typed[i] = new string[text.Length + 1];
            for (int j = 0; j <= text.Length; j++) _typed[i][j] = text[..j];
        }
        // Fixed seeds make the same text scramble the same way each time.
        _messageDecode = Decodings(_message, 17);
        _headerDecode = Decodings(words.Header ?? "", 5);
        _downWord = words.Down ?? "";
        _downDecode = Decodings(_downWord, 29);
        // The line and the room depend on the words, so both caches are cleared for recomputation.
        _lineY = _roomWidth = _roomHeight = float.NaN;
    }

    private string[] _checks = Array.Empty<string>();

    /// <summary>How far the checks have dropped once their fade is done.</summary>
    private float MaxDrop =>
        (Beats.ChecksGone - Beats.ChecksFade) * 40f;

    /// <summary>The group's and the message's extent around a line.</summary>
    public HudBox Extent(float lineY)
    {
        BootMessageLook look = Look;
        // Half the bar plus the brackets, which sit 14 beyond it, and their stroke.
        float right = look.BarWidth / 2 + 15.5f;
        float top = 30f;
        // The lowest check row, less its margin and the full drop the fade reaches.
        float bottom = _checks.Length > 0
            ? -look.CheckBase - (_checks.Length - 1) * look.CheckRow - 12f - MaxDrop
            : -14f;
        if (_message.Length > 0)
        {
            float w = W(_message, look.MessagePx);
            // Mirrors the lock burst's largest bracket (grow 1.35, plus 18) or the white underline
            // (plus 40), whichever is wider; a 300-wide message gives 222.
            float hw = Math.Max(w / 2 * 1.35f + 18f, w / 2 + 40f) + 1.5f;
            float hh = look.MessagePx * 0.75f * 1.35f + 1.5f;
            right = Math.Max(right, hw);
            top = Math.Max(top, look.MessageLift + hh);
            bottom = Math.Min(bottom, look.MessageLift - hh);
        }
        // Box coordinates are relative to the line's centre; only the vertical range is moved by
        // lineY.
        return new HudBox(-right, lineY + bottom, right, lineY + top);
    }

    /// <summary>The line everything is built around: the look's, moved up above the keepout
    /// when the raised extent overlaps it; kept until the next <see cref="Prepare"/>.</summary>
    public float LineY
    {
        get
        {
            // Cached, so the keepout test runs once per Prepare.
            if (!float.IsNaN(_lineY)) return _lineY;
            float y = Look.LineY;
            if (Look.Keepout is { } zone)
            {
                HudBox e = Extent(y);
                HudBox seen = new(e.Left, e.Bottom + Look.OriginRise,
                    e.Right, e.Top + Look.OriginRise);
                // The line rises by the amount needed to put the raised extent's bottom KeepoutGap
                // above the zone: zone top 100, seen bottom 90 and gap 12 raise it by 22.
                if (seen.Overlaps(zone)) y += zone.Top + Look.KeepoutGap - seen.Bottom;
            }
            return _lineY = y;
        }
    }

    /// <summary>Steps 0..text.Length: revealed up to that step, the rest in
    /// <see cref="Variants"/> random readings; whitespace stays.</summary>
    private static string[][] Decodings(string text, int seed)
    {
        var rng = new Random(seed);
        // Step s shows the first s characters, so there are Length + 1 steps.
        var steps = new string[text.Length + 1][];
        // One buffer is reused, since each reading is copied into a new string.
        char[] buffer = new char[text.Length];
        for (int step = 0; step <= text.Length; step++)
        {
            steps[step] = new string[Variants];
            for (int variant = 0; variant < Variants; variant++)
            {
                for (int i = 0; i < text.Length; i++)
                    buffer[i] = i < step || char.IsWhiteSpace(text[i])
                        ? text[i]
                        : Glyphs[rng.Next(Glyphs.Length)];
                steps[step][variant] = new string(buffer);
            }
        }
        return steps;
    }

    private static string[] MakePercents()
    {
        var table = new string[101];
        for (int i = 0; i <= 100; i++)
            table[i] = i.ToString("000", CultureInfo.InvariantCulture) + "%";
        return table;
    }

    private static float Smooth(float t)
    {
        // Smoothstep on a clamped t: 0.25 gives 0.15625, and 0.5 gives 0.5.
        t = Math.Clamp(t, 0f, 1f);
        return t * t * (3f - 2f * t);
    }

    /// <summary>The step for progress <paramref name="k"/>, in the reading the clock has
    /// reached at <paramref name="rate"/> per second.</summary>
    private static string Decoded(string[][] steps, float k, float clock, float rate)
    {
        if (steps.Length == 0) return "";
        int index = steps.Length - 1;
        // Progress picks a step by truncation; for a five-letter text, k = 0.5 gives step 2.
        int step = Math.Clamp((int)(index * Math.Clamp(k, 0f, 1f)), 0, index);
        // The reading changes rate times per second; clock 0.1 at rate 40 gives 4, so variant 1. A
        // negative clock is floored at 0, keeping the index non-negative.
        return steps[step][(int)(Math.Max(0f, clock) * rate) % Variants];
    }

    /// <summary>Builds the items for a boot time, or for a down time when that is not
    /// negative.</summary>
    public void Build(float boot, float down)
    {
        Count = 0;
        _oy = 0f;
        // A down time wins over the boot, and _oy stays 0, so the word centres on the origin.
        if (down >= 0f) { DownWord(down); }
        else if (boot >= 0f && boot < Beats.Duration)
        {
            float line = LineY;
            // The group is laid out around the line, and the message MessageLift above it.
            _oy = line;
            Group(boot);
            _oy = line + Look.MessageLift;
            Message(boot);
        }
        if (Count <= 0) { Width = Height = 0f; return; }
        // The down word takes the look's fixed size.
        if (down >= 0f) { Width = Look.Width; Height = Look.Height; return; }
        // The room is measured once per Prepare.
        if (float.IsNaN(_roomWidth))
        {
            HudBox room = Extent(LineY);
            // Twice the farthest reach from the origin on each axis, at least the look's size:
            // left -225 and right 225 give max(500, 450) = 500.
            _roomWidth = Math.Max(Look.Width, 2 * Math.Max(-room.Left, room.Right));
            _roomHeight = Math.Max(Look.Height, 2 * Math.Max(-room.Bottom, room.Top));
        }
        Width = _roomWidth;
        Height = _roomHeight;
    }

    private void Group(float b)
    {
        BootMessageBeats t = Beats;
        BootMessageLook l = Look;
        float left = -l.BarWidth / 2, right = l.BarWidth / 2;
        // The bar and its header last until the flash after full ends.
        bool onBarSide = b < t.BarGone;
        // Checks show from the first start until they are gone.
        bool onChecksSide = _checks.Length > 0 && b >= t.CheckStarts[0] && b < t.ChecksGone;
        // Eases from 1 to 0 between ChecksFade and ChecksGone.
        float fade = b > t.ChecksFade
            ? 1f - Smooth((b - t.ChecksFade) / Math.Max(0.0001f, t.ChecksGone - t.ChecksFade))
            : 1f;
        // 40 units per second of fade, matching MaxDrop when the checks are gone.
        float drop = b > t.ChecksFade ? (b - t.ChecksFade) * 40f : 0f;
        int shown = 0;
        for (int i = 0; i < _checks.Length; i++)
            if (b >= t.CheckStarts[i]) shown++;
        // The backing spans the header to the bar while the bar shows, otherwise from the first
        // check row down; it fades only with the checks.
        if (b >= t.HeaderStart && (onBarSide || onChecksSide))
        {
            float plateTop = onBarSide ? l.HeaderY + 12f : -l.CheckBase + 13f - drop;
            float plateBottom = onChecksSide && shown > 0
                ? -l.CheckBase - (shown - 1) * l.CheckRow - drop - 12f
                : -14f;
            Plate(0f, (plateTop + plateBottom) / 2, l.BarWidth + 24f, plateTop - plateBottom,
                10f, l.Backing, onChecksSide ? fade : 1f);
        }

        if (onBarSide)
        {
            // The ignition line grows from the centre to the full bar width by IgniteEnd.
            Rect(0f, 0f, l.BarWidth * Smooth(b / Math.Max(0.0001f, t.IgniteEnd)), 2f,
                l.Accent, 0.6f);
            if (b >= t.BracketsStart)
            {
                // Brackets stand 14 outside the bar ends, from 26 down to -12, with top and bottom
                // stubs growing 22 inward.
                float grown = Smooth((b - t.BracketsStart)
                    / Math.Max(0.0001f, t.BracketsEnd - t.BracketsStart));
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    float corner = sign < 0 ? left - 14f : right + 14f;
                    float stub = -sign * 22f * grown;
                    Line(corner, 26f, corner, -12f, 2.5f, l.Accent, 0.86f);
                    Line(corner, 26f, corner + stub, 26f, 2.5f, l.Accent, 0.86f);
                    Line(corner, -12f, corner + stub, -12f, 2.5f, l.Accent, 0.86f);
                }
            }

            float fill = t.BarFill(b);
            if (b >= t.HeaderStart)
            {
                float lettered = Smooth((b - t.HeaderStart)
                    / Math.Max(0.0001f, t.HeaderEnd - t.HeaderStart));
                // The header unscrambles 40 times a second, with the percentage anchored at the
                // bar's right end.
                Text(Decoded(_headerDecode, lettered, b, 40f), left, l.HeaderY, l.HeaderPx, 0,
                    l.Accent, 0.95f);
                Text(Percents[Math.Clamp((int)MathF.Round(fill * 100f), 0, 100)], right,
                    l.HeaderY, l.HeaderPx, 2, l.Bright, 0.95f);
                // The stall word shows on every other twelfth of a second.
                if (b > t.StallStart && b < t.StallEnd && (int)(b * 12f) % 2 == 0)
                    Text(_stall, 0f, l.HeaderY, l.HeaderPx - 2f, 1, l.Stall, 0.9f, bold: true);
            }

            if (b >= t.BarStart)
            {
                int cells = l.Cells;
                // Bar width less the gaps, shared by the cells: 420 wide, 24 cells and gap 3 give
                // 14.625.
                float width = (l.BarWidth - l.CellGap * (cells - 1)) / cells;
                float full = fill * cells;
                // Drops from 1 at BarFull to 0 a BarFlash later.
                float flashing = b >= t.BarFull ? 1f - (b - t.BarFull) / Math.Max(0.0001f, t.BarFlash) : 0f;
                for (int i = 0; i < cells; i++)
                {
                    float cx = left + i * (width + l.CellGap) + width / 2;
                    // With full = 10.4, cells 0 to 9 are whole, and cell 9, the leading edge, is
                    // bright until the bar is full (every whole cell is bright while flashing).
                    // Cell 10 is bright at 0.4 of its alpha, and the rest are dim.
                    if (i + 1 <= full)
                        Cell(cx, 0f, width, l.CellHeight,
                            flashing > 0f || i + 1 > full - 1 && b < t.BarFull ? l.Bright : l.Accent, 0.92f);
                    else if (i < full) Cell(cx, 0f, width, l.CellHeight, l.Bright, 0.92f * (full - i));
                    else Cell(cx, 0f, width, l.CellHeight, l.Accent, 0.15f);
                }
            }
        }

        if (!onChecksSide) return;
        for (int s = 0; s < shown; s++)
        {
            float at = t.CheckStarts[s];
            float cy = -l.CheckBase - s * l.CheckRow - drop;
            string label = _checks[s];
            string[] letters = _typed[s];
            // Letters appear linearly over CheckType.
            int visible = (int)(label.Length * Math.Min(1f, (b - at) / Math.Max(0.0001f, t.CheckType)));
            string typedText = letters[Math.Clamp(visible, 0, label.Length)];
            Text(typedText, left, cy, l.CheckPx, 0, l.Accent, 0.9f * fade);
            if (visible < label.Length)
                Rect(left + W(typedText, l.CheckPx) + 6f, cy, 8f, l.CheckPx * 0.85f, l.Bright, 0.85f * fade);
            if (b >= at + t.CheckOk)
            {
                // Leader line from the label's end to just short of the right-aligned OK.
                float okW = W(_ok, l.CheckPx);
                Line(left + W(label, l.CheckPx) + 10f, cy, right - okW - 14f, cy,
                    1f, l.Accent, 0.28f * fade);
                // Falls from 1 to 0 over CheckStamp; while above 0, OK is white and boxed, then it
                // takes Status or, unset, Accent.
                float zoom = 1f - Math.Clamp((b - at - t.CheckOk) / Math.Max(0.0001f, t.CheckStamp), 0f, 1f);
                Text(_ok, right, cy, l.CheckPx, 2, zoom > 0f ? l.White : l.Status ?? l.Accent, fade,
                    bold: true);
                if (zoom > 0f)
                {
                    float l0 = right - okW - 7f, r0 = right + 5f;
                    float t2 = cy - 11f, b2 = cy + 11f;
                    Line(l0, t2, r0, t2, 2f, l.White, zoom);
                    Line(r0, t2, r0, b2, 2f, l.White, zoom);
                    Line(r0, b2, l0, b2, 2f, l.White, zoom);
                    Line(l0, b2, l0, t2, 2f, l.White, zoom);
                }
            }
        }
    }

    private void Message(float b)
    {
        BootMessageBeats t = Beats;
        BootMessageLook l = Look;
        // Before MessageStart, or with no message, nothing is drawn.
        if (b < t.MessageStart || _message.Length == 0) return;
        float px = l.MessagePx;
        float width = W(_message, px);
        if (b < t.MessageLock)
        {
            // Red/cyan split that closes as the decode resolves.
            float resolving = Smooth((b - t.MessageStart)
                / Math.Max(0.0001f, t.MessageLock - t.MessageStart));
            string lettered = Decoded(_messageDecode, resolving, b, 60f);
            // The ghosts start 10 apart on either side and meet as the decode resolves.
            float split = 10f * (1f - resolving);
            Text(lettered, -split, 0f, px, 1, l.SplitLeft, 0.55f, bold: true);
            Text(lettered, split, 0f, px, 1, l.SplitRight, 0.55f, bold: true);
            Text(lettered, 0f, 0f, px, 1, l.Accent, 0.95f, bold: true);
            return;
        }
        if (b < t.FoldStart)
        {
            // Lock-on: a decaying shake, a flash from white, a growing burst bracket that
            // fades, and a white line under it at first.
            float since = b - t.MessageLock;
            // Amplitude 3 shrinking to 0 over LockShake, flipping sign every 1/90 s.
            float shake = 3f * Math.Max(0f, 1f - since / Math.Max(0.0001f, t.LockShake))
                * (((int)(since * 90f)) % 2 == 1 ? 1f : -1f);
            // Starts white and reaches the accent after LockFlash.
            float flash = Math.Max(0f, 1f - since / Math.Max(0.0001f, t.LockFlash));
            Text(_message, shake, 0f, px * 1.06f, 1, l.Accent, 0.2f, bold: true);
            Text(_message, shake, 0f, px, 1, l.Accent.Mix(l.White, flash), 1f, bold: true);
            if (since < t.LockBurst)
            {
                // The box grows by up to 35% while it fades; its sizes match those Extent
                // reserves.
                float grow = 1f + 0.35f * Smooth(since / t.LockBurst);
                float hw = width / 2 * grow + 18f, hh = px * 0.75f * grow;
                float alpha = 1f - since / t.LockBurst;
                Line(-hw, -hh, hw, -hh, 2.5f, l.Bright, alpha);
                Line(hw, -hh, hw, hh, 2.5f, l.Bright, alpha);
                Line(hw, hh, -hw, hh, 2.5f, l.Bright, alpha);
                Line(-hw, hh, -hw, -hh, 2.5f, l.Bright, alpha);
                // The white underline lasts only the first 0.06 s.
                if (since < 0.06f)
                    Line(-width / 2 - 40f, -px * 0.62f, width / 2 + 40f, -px * 0.62f,
                        3f, l.White, 1f);
            }
            for (int sign = -1; sign <= 1; sign += 2)
            {
                // Fixed brackets stand 26 outside the message's ends.
                float corner = sign * (width / 2 + 26f);
                float hh = px * 0.55f;
                Line(corner, -hh, corner, hh, 2.5f, l.Accent, 0.8f);
                Line(corner, hh, corner - sign * 14f, hh, 2.5f, l.Accent, 0.8f);
                Line(corner, -hh, corner - sign * 14f, -hh, 2.5f, l.Accent, 0.8f);
            }
            return;
        }
        // Progress 0 to 1 across FoldStart to Duration.
        float fold = (b - t.FoldStart) / Math.Max(0.0001f, t.Duration - t.FoldStart);
        if (fold < FoldEase)
        {
            // The title fades while the line under it thickens.
            float hold = 1f - Smooth(fold / FoldEase);
            Text(_message, 0f, 0f, px, 1, l.Accent, hold, bold: true);
            Rect(0f, 0f, width, 2f + 6f * (1f - hold), l.Bright, 1f);
        }
        else
        {
            // The line shrinks to its 6-unit core, ending at 0.9 of the fold; a 300-wide message
            // at fold 0.65 has half = 75 and so is 156 wide.
            float half = width / 2 * (1f - Smooth((fold - FoldEase) / 0.5f));
            Rect(0f, 0f, 2f * half + 6f, 4f, l.Bright, 1f);
        }
    }

    private void Rect(float cx, float cy, float w, float h, HudColour c, float alpha)
    {
        // Invisible or zero-width rects are skipped, so they take no slot.
        if (alpha <= 0f || w <= 0f) return;
        ref var item = ref Next();
        item.Kind = BootMessageItemKind.Rect;
        item.X = cx;
        item.Y = cy + _oy;
        item.W = w;
        item.H = h;
        item.Colour = c.Faded(alpha);
    }

    private void Cell(float cx, float cy, float w, float h, HudColour c, float alpha)
    {
        // Unlike Rect, a cell is skipped only for alpha.
        if (alpha <= 0f) return;
        ref var item = ref Next();
        item.Kind = BootMessageItemKind.Cell;
        item.X = cx;
        item.Y = cy + _oy;
        item.W = w;
        item.H = h;
        item.Colour = c.Faded(alpha);
    }

    /// <summary>A plate, its corner cut carried in T.</summary>
    private void Plate(float cx, float cy, float w, float h, float cut, HudColour c, float alpha)
    {
        if (alpha <= 0f || h <= 0f) return;
        ref var item = ref Next();
        item.Kind = BootMessageItemKind.Plate;
        item.X = cx;
        item.Y = cy + _oy;
        item.W = w;
        item.H = h;
        item.T = cut;
        item.Colour = c.Faded(alpha);
    }

    private void Line(float x0, float y0, float x1, float y1, float t, HudColour c, float alpha)
    {
        if (alpha <= 0f) return;
        ref var item = ref Next();
        item.Kind = BootMessageItemKind.Line;
        item.X = x0;
        item.Y = y0 + _oy;
        // Both ends get _oy, so H holds the second end's Y.
        item.W = x1;  // endpoints ride X and W, Y and H
        item.H = y1 + _oy;
        item.T = t;
        item.Colour = c.Faded(alpha);
    }

    private void Text(string text, float x, float y, float px, byte align, HudColour c,
        float alpha, bool bold = false)
    {
        // Empty text and zero alpha add no item.
        if (text.Length == 0 || alpha <= 0f) return;
        ref var item = ref Next();
        item.Kind = BootMessageItemKind.Text;
        item.X = x;
        item.Y = y + _oy;
        item.Px = px;
        item.Align = align;
        item.Colour = c.Faded(alpha);
        item.Text = text;
        item.Bold = bold;
    }

    private void DownWord(float d)
    {
        BootMessageBeats t = Beats;
        BootMessageLook l = Look;
        // The down word is drawn only within DownStart to DownEnd.
        if (_downWord.Length == 0 || d < t.DownStart || d >= t.DownEnd) return;
        float px = l.DownPx, width = W(_downWord, px);
        float decoded = Smooth((d - t.DownStart) / Math.Max(0.0001f, t.DownDecoded - t.DownStart));
        string text = Decoded(_downDecode, decoded, d, 50f);
        // Once decoded, dimmed one tick in seven.
        float beat = d - t.DownDecoded;
        // Once decoded, 22 ticks a second; each tick whose index modulo 7 is 3 drops to 0.35.
        float flicker = beat > 0f && (int)(beat * 22f) % 7 == 3 ? 0.35f : 1f;
        float plateHalf = width / 2 + 30f, plateHalfH = px * 0.72f;
        // The plate is 30 wider than the word on each side, plus 16, and flickers with it.
        Plate(0f, 0f, 2f * plateHalf + 16f, 2f * plateHalfH, 10f, l.Backing, flicker);
        // Split closing from 9px to 2px as it decodes: two tinted ghosts, then the word on top.
        float split = 7f * (1f - decoded) + 2f;
        Text(text, -split, 0f, px, 1, l.Down.Mix(l.White, 0.25f), 0.45f * flicker, bold: true);
        Text(text, split, 0f, px, 1, l.Down.Mix(l.Backing, 0.5f), 0.6f * flicker, bold: true);
        Text(text, 0f, 0f, px, 1, l.Down, flicker, bold: true);
        for (int sign = -1; sign <= 1; sign += 2)
        {
            // Brackets sit at the plate's half width and turn 18 inward.
            float corner = sign * plateHalf;
            Line(corner, -plateHalfH, corner, plateHalfH, 3f, l.Down, 0.9f * flicker);
            Line(corner, plateHalfH, corner - sign * 18, plateHalfH, 3f, l.Down, 0.9f * flicker);
            Line(corner, -plateHalfH, corner - sign * 18, -plateHalfH, 3f, l.Down, 0.9f * flicker);
        }
    }
}
