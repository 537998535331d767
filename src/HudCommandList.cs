#nullable enable

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using ForgeCore;
using ForgeCore.Once;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Lists commands while they are usable. Each row has a name, the code as one chip
/// per step, and a budget. The list is docked on the right of the HUD.
/// </summary>
/// <remarks>
/// The element first reads the rectangles laid out since the last pass: the weapon
/// list, the vitals pill and every placed external. It then picks a right edge that
/// keeps the list clear of them.
/// </remarks>
public sealed class HudCommandList : HudWidget
{
    /// <summary>
    /// Appended to a cooldown count, so a wait of 4 reads as "4" followed by a small tinted unit;
    /// the rich-text tags rely on the text renderer parsing them.
    /// </summary>
    const string SecondsUnit = "<space=0.1em><size=62%><color=#D9F2FAB3>s</color></size>";
    const float LiveDim = 0.36f;

    const float ReadyBlock = 3f;
    const float KeyCut = 6f;

    const float Glyph = 12f; // direction glyph inside a code chip

    // Text sizes.
    const float HintPx = 14f;
    const float TitlePx = 13f;
    const float KeyGap = 7f;
    const float WideGap = 15f;

    readonly int _maxItems;
    readonly int _maxSteps;
    readonly CommandMotion _motion;

    // Upper-cased names and meta tokens, cached so a steady table recases nothing.
    readonly string[] _upper;
    readonly string[] _meta;
    /// <summary>
    /// The item each cached upper-cased name was made from; compared by reference, so an equal but
    /// different item still recases.
    /// </summary>
    readonly CommandItem?[] _upperOf;
    /// <summary>
    /// Last numbers the meta token was built from; int.MinValue marks a slot that has never been
    /// built and cannot match a real state.
    /// </summary>
    readonly int[] _metaUses, _metaSeconds;

    HudCanvas? _canvas;
    GameHudHide? _glass;
    IReadOnlyList<CommandItem> _items = Array.Empty<CommandItem>();
    CommandListMode _mode;
    IReadOnlyList<ArrowDirection> _typed = Array.Empty<ArrowDirection>();
    CommandItem? _held;

    string? _noticeText;
    float _noticeUntil;

    IReadOnlyList<CommandItem>? _measuredFor;
    /// <summary>
    /// Minus one never equals a real version, so the first Tick always measures.
    /// </summary>
    int _measuredLanguage = -1, _measuredScreen = -1, _measuredGeneration = -1;
    float _nameIdle, _nameTable; // widest name at each em
    /// <summary>
    /// Starts at one so the code column never sizes to zero steps, even when every code is empty.
    /// </summary>
    int _longest = 1;

    // The right edge the stack last drew at — the previous frame's measured layout,
    // so a screen change draws one frame stale and moves before the next. The glide
    // below absorbs the seam.
    bool _placed;
    float _right;

    // ---- collision-aware dock ---------------------------------------------
    // Rectangles the list may not overlap: settled layout from
    // the previous pass plus vitals and the weapon list.
    readonly HudBox[] _obstacles = new HudBox[MaxObstacles];
    /// <summary>
    /// The length of _obstacles; Add drops any rectangle past this count instead of
    /// writing out of range.
    /// </summary>
    const int MaxObstacles = 48;

    internal HudCommandList(UIText title, UIText heldTitle, UIText heldLabel, int maxItems, int maxSteps)
    {
        Title = title;
        HeldTitle = heldTitle;
        HeldLabel = heldLabel;
        _maxItems = maxItems;
        _maxSteps = maxSteps;
        _motion = new CommandMotion(maxItems);
        _upper = new string[maxItems];
        _meta = new string[maxItems];
        _upperOf = new CommandItem?[maxItems];
        _metaUses = new int[maxItems];
        _metaSeconds = new int[maxItems];
        for (int i = 0; i < maxItems; ++i)
        {
            // Empty strings keep the caches non-null before the first measure.
            _upper[i] = _meta[i] = "";
            _metaUses[i] = _metaSeconds[i] = int.MinValue;
        }
    }

    internal override UIKitFont DefaultFont => UIKitFont.Tech;

    /// <summary>Panel legend above the rows.</summary>
    public UIText Title { get; }

    public UIText HeldTitle { get; }
    public UIText HeldLabel { get; }


    internal GameHudHide? Glass
    {
        set { _glass = value; }
    }

    /// <summary>
    /// The key legend under the list, as hint parts: a key drawn on a key cap, or a
    /// word saying what it does on this screen. Words are re-read whenever the
    /// language changes.
    /// </summary>
    HintPart[] _hintParts = Array.Empty<HintPart>();
    string[] _hintWords = Array.Empty<string>();
    int _hintLanguage = -1;
    bool _hintDirty = true;

    public void SetHint(params HintPart[] parts)
    {
        // Copied so a caller reusing its array cannot change the legend between re-reads.
        _hintParts = parts is null ? Array.Empty<HintPart>() : (HintPart[])parts.Clone();
        _hintDirty = true;
    }

    public void Show(CommandListMode mode, IReadOnlyList<CommandItem> items,
        IReadOnlyList<ArrowDirection> typed, CommandItem? held)
    {
        _mode = mode;
        _items = items ?? throw new ArgumentNullException(nameof(items));
        _typed = typed ?? throw new ArgumentNullException(nameof(typed));
        _held = held;
        // Expired first so a notice that has run out cannot keep an empty list on screen.
        ExpireNotice(Time.time);

        // Nothing usable and no notice still running: there is nothing to say.
        if (items.Count == 0 && _noticeText is null) { Hide(); return; }
        Up();
    }

    /// <summary>
    /// A short statement where the usable rows would be, shown for the given seconds.
    /// Raises the widget if it was down.
    /// </summary>
    public void Notify(string text, float seconds)
    {
        // Empty text or a non-positive duration is ignored and leaves any running notice in place.
        if (string.IsNullOrEmpty(text) || seconds <= 0f) { return; }
        _noticeText = text;
        _noticeUntil = Time.time + seconds;
        Up();
    }

    public void Hide()
    {
        Visible = false;
        // Cleared so the next raise snaps to its dock instead of gliding from a stale edge.
        _placed = false;
        _motion.Reset();
        GameHudHide? glass = _glass;
        if (glass is { Active: true }) { glass.Active = false; }
    }

    void Up()
    {
        // Only a fresh raise resets placement and motion; repeated calls while visible keep the
        // running animation.
        if (!Visible) { Visible = true; _placed = false; _motion.Reset(); }

        GameHudHide? glass = _glass;
        // The glass is only switched on when the game HUD allows holding; hiding turns it off
        // unconditionally.
        if (glass is { Active: false } && GameHud.CanHold(out _)) { glass.Active = true; }
    }

    void ExpireNotice(float now)
    {
        if (_noticeText is not null && now >= _noticeUntil) { _noticeText = null; }
    }

    internal override void Build(HudElement hud)
    {
        // The rows are sharp frame-drawn rectangles; effects would only smear the list.
        hud.Effects = false;
        _canvas = new HudCanvas(hud, -100, -50, -5, -20, 0, false);
        // A rebuild discards the old edge and measurements, so the next Tick measures and snaps
        // again.
        _placed = false;
        _motion.Reset();
        _measuredFor = null;
    }

    internal override void Tick(HudElement hud, float now, float dt)
    {
        HudCanvas? canvas = _canvas; if (canvas is null) { return; }

        ExpireNotice(now);
        IReadOnlyList<CommandItem> items = _items;
        // The Tick repeats the empty check because a notice can expire between Show calls.
        if (items.Count == 0 && _noticeText is null) { Hide(); return; }
        if (!canvas.Begin()) { return; }

        float u = canvas.Unit;
        // Rows past _maxItems are neither measured nor drawn.
        int count = Math.Min(items.Count, _maxItems);
        Measure(hud, canvas, items, count, u);

        CommandListMode mode = _mode;
        // In Holding mode the held item is found by reference among the shown rows; when it is
        // missing, held stays -1 and the code column eases out.
        int held = mode == CommandListMode.Holding ? IndexOf(items, count, _held) : -1;
        float codeIn = mode == CommandListMode.Entering ? CommandGeometry.Codes(_longest)
                     : mode == CommandListMode.Holding && held >= 0
                        ? CommandGeometry.Codes(Math.Min(items[held].Code.Count, _maxSteps))
                        : 0f;
        string? notice = _noticeText;
        _motion.Step(mode != CommandListMode.Idle, count, held, codeIn, notice is not null, dt);

        // The stack grows into the screen from its right X, so the question each
        // frame is where that right edge should sit.
        float safe = hud.HalfWidth / u;
        float floor = -hud.HalfHeight / u;
        float roof = hud.HalfHeight / u;
        float margin = Plugin.HudSafeMargin / u;
        int obstacles = Obstacles(hud, u);
        float widthNeeded = CommandGeometry.Width(
            CommandGeometry.Codes(_longest), Math.Max(_nameIdle, _nameTable), 1f);
        float want = CommandDock.Right(
            _obstacles.AsSpan(0, obstacles),
            safe - margin, floor + margin, roof - margin,
            widthNeeded, CommandMotion.TallestHeight(count));

        // Glide to `want`, snapping once it is close.
        _right = _placed ? Ease.Damp(_right, want, 18f, dt) : want;
        // Snaps once the gap falls below 0.05 units, so the damping does not creep forever.
        if (Math.Abs(_right - want) < 0.05f) { _right = want; }

        // Limits of the free band, then centre the list on it.
        CommandDock.Limits(
            _obstacles.AsSpan(0, obstacles),
            _right - widthNeeded, _right,
            floor + margin, roof - margin,
            out float low, out float high, out _, out _);
        float height = _motion.Height;
        // Centres the eased height inside the free vertical band found at the chosen right edge.
        float bottom = CommandDock.Centre(height, low, high);

        // The eased outer width: the code column and the table both ease in.
        float table = _motion.Table;
        // Name width blends between the two measured ems by the table weight: idle 80 and table 95
        // at weight 0.5 give 87.5.
        float width = CommandGeometry.Width(_motion.Codes, _nameIdle + (_nameTable - _nameIdle) * table, table);
        float top = bottom + height / 2f;

        _placed = true;
        Draw(canvas, items, count, held, top, width, u, mode, notice);
        canvas.End();
    }

    void Measure(HudElement hud, HudCanvas canvas, IReadOnlyList<CommandItem> items, int count, float u)
    {
        // Remeasured only when the list reference, language, screen or generation changes; a list
        // mutated in place keeps its old widths.
        if (ReferenceEquals(items, _measuredFor) && _measuredLanguage == UITexts.Version
            && _measuredScreen == hud.ScreenVersion && _measuredGeneration == hud.Generation)
        {
            Hints();
            return;
        }

        _measuredFor = items;
        _measuredLanguage = UITexts.Version;
        _measuredScreen = hud.ScreenVersion;
        _measuredGeneration = hud.Generation;

        _nameIdle = _nameTable = 0f;
        _longest = 1;
        for (int i = 0; i < count; ++i)
        {
            string name = Upper(i, items[i]);
            _nameIdle = Math.Max(_nameIdle, canvas.TextWidth(name, 16f, true) / u);
            _nameTable = Math.Max(_nameTable, canvas.TextWidth(name, 19f, true) / u);
            _longest = Math.Max(_longest, Math.Min(items[i].Code.Count, _maxSteps));
        }

        // A remeasure also forces the hint words to re-read.
        _hintDirty = true;
        Hints();
    }

    void Hints()
    {
        if (!_hintDirty && _hintLanguage == UITexts.Version) { return; }
        _hintDirty = false;
        _hintLanguage = UITexts.Version;
        // Reallocated only when the part count changes; otherwise words are overwritten in place.
        if (_hintWords.Length != _hintParts.Length) { _hintWords = new string[_hintParts.Length]; }
        for (int i = 0; i < _hintParts.Length; ++i)
        {
            string word = Show(_hintParts[i].Text);
            // Key words keep their case because they show the bind's own symbol; plain words are
            // upper-cased.
            _hintWords[i] = _hintParts[i].IsKey ? word : word.ToUpperInvariant();
        }
    }

    static int IndexOf(IReadOnlyList<CommandItem> items, int count, CommandItem? item)
    {
        if (item is null) { return -1; }
        for (int i = 0; i < count; ++i) { if (ReferenceEquals(items[i], item)) { return i; } }
        return -1;
    }

    /// <summary>
    /// Rewrite the record with the rectangles the stack may not overlap: the weapon
    /// list, the vitals pill, and the settled layout of every other placed element.
    /// Stale rectangles only shift the stack by a glide at screen change.
    /// </summary>
    int Obstacles(HudElement hud, float u)
    {
        int n = 0;
        float rootX = hud.Entry.RootX;
        float rootY = hud.Entry.RootY;

        HudScene scene = Hud.Scene;
        // Panels flagged free do not count as obstacles.
        if (scene.WeaponList is { } weapons && !scene.WeaponListFree) { Add(ref n, weapons, rootX, rootY, u); }
        if (scene.Vitals is { } vitals && !scene.VitalsFree) { Add(ref n, vitals, rootX, rootY, u); }

        IReadOnlyList<HudElement> elements = Hud.Elements;
        // Stops at MaxObstacles, so elements late in the list may go unconsidered.
        for (int i = 0; i < elements.Count && n < MaxObstacles; ++i)
        {
            HudElement other = elements[i];
            // The element's own box is skipped, or it would always collide with itself.
            if (!ReferenceEquals(other, hud) && other.Entry.State == LayoutState.Placed)
            {
                Add(ref n, other.Entry.Box, rootX, rootY, u);
            }
        }

        return n;
    }

    void Add(ref int n, HudBox box, float rootX, float rootY, float u)
    {
        if (n >= MaxObstacles) { return; }
        // Shell-local rectangles to this element's centre-origin UI units — the frame the
        // dock is measured in.
        _obstacles[n] = new HudBox(
            (box.Left - rootX) / u, (box.Bottom - rootY) / u,
            (box.Right - rootX) / u, (box.Top - rootY) / u);
        ++n;
    }

    void Draw(HudCanvas c, IReadOnlyList<CommandItem> items, int count, int held,
              float top, float width, float u, CommandListMode mode, string? notice)
    {
        float table = _motion.Table;
        float right = _right;
        float left = right - width;
        float row = CommandGeometry.Row(table);
        float gap = CommandGeometry.Gap(table);
        float namePx = CommandGeometry.NamePx(table);
        float cell = CommandGeometry.Cell(table);
        float codes = _motion.Codes;

        float y = top;
        if (table > 0.01f)
        {
            string title = Show(mode == CommandListMode.Holding ? HeldTitle : Title);
            float titleY = top - 9f;
            float titleW = title.Length > 0
                ? c.Text(title, right * u, titleY * u, TitlePx,
                         Faded(UIKitColors.Cockpit, 0.72f * table), HudAlign.Right, bold: true) / u
                : 0f;
            // The legend rule fades with the table weight.
            Color tableRule = Faded(UIKitColors.Cockpit, 0.22f * table);
            // The rule fills the space left of the title, less a gap of HintPx; it is skipped when
            // the title leaves no room.
            float ruleW = width - titleW - HintPx;
            if (ruleW > 0f) { c.Rect((left + ruleW / 2f) * u, titleY * u, ruleW * u, u, tableRule); }
            y -= 26f * table;
        }

        for (int i = 0; i < count; ++i)
        {
            float shown = _motion.Shown(i);
            if (shown <= 0.001f) { continue; }

            float h = row * shown;
            float cy = y - h / 2f;
            Row(c, items[i], i, i == held, cy, h, shown, left, right, width, codes, namePx, cell, table, mode, u);
            // Each row's height and spacing scale by its shown weight, so entering and leaving
            // rows push the stack smoothly.
            y -= (row + gap) * shown;
        }

        // The strip serves both the notice and the hint line and is held open by whichever weight
        // is larger.
        float strip = 28f * Math.Max(table, _motion.Note);
        if (strip <= 0.5f) { return; }

        float clock = y + gap - strip / 2f - 2f;
        if (notice is not null)
        {
            c.Text(notice, right * u, clock * u, HintPx,
                   Faded(UIKitColors.Orange, Math.Max(table, _motion.Note)), HudAlign.Right, bold: true);
            return;
        }

        if (table <= 0.01f) { return; }
        HintLine(c, right, clock, table, u);
    }

    void Row(HudCanvas c, CommandItem item, int index, bool armed, float cy, float h, float shown,
             float left, float right, float width, float codes, float namePx, float cell,
             float t, CommandListMode mode, float u)
    {
        CommandState state = item.State;
        bool usable = state.Ready;
        IReadOnlyList<ArrowDirection> typed = _typed;
        bool typable = mode != CommandListMode.Entering ||
                       CommandCode.StartsWith(item.Code, typed);
        bool now = usable && typable;

        // Unmatched rows dim while ENTERING, and only there. The alpha folds into the
        // plate/frame alphas below.
        float dim = mode == CommandListMode.Entering && !now ? 1f - 0.64f * t : 1f;
        float alpha = dim * shown;

        // One quiet plate and frame per row; usable rows get the brighter frame.
        float midX = (left + right) / 2f;
        c.Plate(midX * u, cy * u, width * u, h * u, 8f * u, Faded(PlateDark, 0.62f * shown));
        c.Frame(midX * u, cy * u, width * u, h * u, 8f * u,
                Faded(UIKitColors.Cockpit, (usable ? 0.42f : 0.18f) * alpha));

        // Everything inside the row reveals together once it has moved the last of
        // the way in; until then the frame and plate alone are the whole of it.
        float show = Ease.Clamp01((shown - 0.55f) / 0.45f) * dim;
        if (show <= 0.01f) { return; }

        IReadOnlyList<ArrowDirection> code = item.Code;
        int n = Math.Min(code.Count, _maxSteps);

        // Code column: one chip per direction; typed steps go amber and the next step
        // lights up. Its width grows with the longest code in the table, eased.
        if (codes > 0.5f)
        {
            // Chips scale by how much of this code's own width the eased column already covers.
            float grow = Ease.Clamp01(codes / Math.Max(1f, CommandGeometry.Codes(n))) * show * t;
            for (int s = 0; s < n; ++s)
            {
                float cx = left + 8f + s * 30f + TitlePx;
                // The column is sized to the longest code, so a narrower eased column cuts off
                // trailing chips.
                if (cx + TitlePx > left + codes) { break; } // laid out to the longest code, not this one

                // An armed row lights every chip; otherwise only the typed prefix of a matching
                // row does.
                bool done = armed || (mode == CommandListMode.Entering && now && s < typed.Count);
                bool next = mode == CommandListMode.Entering && now && s == typed.Count;

                // Armed codes go amber, and while ENTERING the typed prefix does.
                float chip = 26f * u;
                c.Plate(cx * u, cy * u, chip, chip, 6f * u,
                        done? Faded(UIKitColors.Orange, 0.95f * grow): Faded(PlateDark, 0.7f * grow));
                c.Frame(cx * u, cy * u, chip, chip, 6f * u,
                        done? Faded(UIKitColors.Orange, grow): Faded(UIKitColors.Cockpit, (next ? 1f : 0.32f) * grow));
                if (next)
                {
                    c.Frame(cx * u, cy * u, chip - 2f * u, chip - 2f * u, 5f * u,
                            Faded(UIKitColors.Cockpit, grow));
                }
                c.Sprite(UIKitSprites.ArrowGlyph(code[s]), cx * u, cy * u, Glyph * u, Glyph * u,
                       done? Faded(UIKitColors.OnAccent, grow): Faded(UIKitColors.Cockpit, (next ? 1f : 0.7f) * grow), 0f);
            }
        }

        // Name and availability, both riding the column's right edge; the colour stands
        // for usable/armed, so there is no second marker to maintain.
        float x = left + codes + 10f;
        c.Rect((x + 3f) * u, cy * u, 6f * u, 6f * u, Faded(item.Accent, show));
        c.Text(Upper(index, item), (x + 6f + 8f) * u, cy * u, namePx,
               Faded(UIKitColors.Cockpit, (usable || armed ? 0.96f : 0.55f) * show),
               HudAlign.Left, bold: true);

        // The meta cell runs the full height of the row. Armed or usable rows get an
        // amber frame and bar; otherwise the plain channel. While cooling the cell
        // shows the wait in whole seconds.
        float cr = right - 3f - cell / 2f;
        float cellH = Math.Max(0f, h - 6f);
        c.Plate(cr * u, cy * u, cell * u, cellH * u, 6f * u, Faded(UIKitColors.Plate, 0.9f * show));

        if (armed || usable)
        {
            c.Frame(cr * u, cy * u, cell * u, cellH * u, 6f * u, Faded(UIKitColors.Orange, 0.9f * show));
            c.Rect((cr - cell / 2f + 1.5f) * u, cy * u, 3f * u, Math.Max(0f, cellH - 4f) * u,
                   Faded(UIKitColors.Orange, show));
            float mx = (cr + 1.5f) * u;
            if (armed)
            {
                // An armed row shows the held label where the count would sit.
                c.Text(Show(HeldLabel), mx, cy * u, namePx - 4f,
                       Faded(UIKitColors.Orange, show), HudAlign.Centre, bold: true);
            }
            else
            {
                // Unlimited uses draw a little larger.
                c.Text(Meta(index, state), mx, cy * u, namePx + (state.Uses < 0 ? 3f : 0f),
                       Faded(UIKitColors.Bright, show), HudAlign.Centre, bold: true);
            }
            return;
        }

        c.Frame(cr * u, cy * u, cell * u, cellH * u, 6f * u, Faded(UIKitColors.Cockpit, 0.3f * show));
        c.Text(Meta(index, state), cr * u, cy * u, namePx,
               state.Empty ? Faded(UIKitColors.Red, 0.9f * show) : Faded(UIKitColors.Cockpit, show),
               HudAlign.Centre, bold: true);

        // A hairline along the row's lower edge carries the wait while the count
        // sits in the cell, filling up as CooldownProgress banks.
        if (state.Cooling)
        {
            float lx = left + 8f + 2f;
            float lw = width - 16f - 4f;
            float ly = cy - h / 2f + 2.5f;
            // Progress is clamped, so values outside zero to one draw as empty or full.
            float p = Ease.Clamp01(item.CooldownProgress);

            c.Rect((lx + lw / 2f) * u, ly * u, lw * u, 2f * u, Faded(UIKitColors.Cockpit, 0.12f * show));
            if (p > 0f)
            {
                c.Rect((lx + lw * p / 2f) * u, ly * u, lw * p * u, 2f * u, Faded(item.Accent, 0.9f * show));
            }
        }
    }

    void HintLine(HudCanvas c, float right, float y, float alpha, float u)
    {
        float x = right;
        // Drawn right to left from the list's right edge, so the last part sits flush right.
        for (int i = _hintParts.Length - 1; i >= 0; --i)
        {
            string word = _hintWords[i];
            if (word.Length == 0) { continue; }
            if (_hintParts[i].IsKey)
            {
                // A key cap in the bind's own symbol.
                float kw = KeyCap.Width(c, word) / u;
                KeyCap.Draw(c, (x - kw / 2f) * u, y * u, kw * u, (HintPx + 6f) * u, word,
                            Faded(UIKitColors.Cockpit, 0.75f * alpha),
                            Faded(UIKitColors.Bright, alpha));
                // A wide part leaves the larger gap before the next part to its left.
                x -= kw + (_hintParts[i].Wide ? WideGap : KeyGap);
            }
            else
            {
                float w = c.Text(word, x * u, y * u, HintPx, Faded(UIKitColors.Cockpit, 0.72f * alpha),
                                 HudAlign.Right, bold: true) / u;
                x -= w + KeyGap;
            }
        }
    }

    static Color Faded(Color c, float share)
    {
        return new Color(c.r, c.g, c.b, c.a * Ease.Clamp01(share));
    }

    // Folded on change rather than per draw.
    string Upper(int index, CommandItem item)
    {
        if (!ReferenceEquals(_upperOf[index], item))
        {
            _upperOf[index] = item;
            _upper[index] = item.Name.ToUpperInvariant();
            // A new item in the slot invalidates the meta token even if its numbers match.
            _metaUses[index] = _metaSeconds[index] = int.MinValue; // a new row, whatever the numbers were
        }

        return _upper[index];
    }

    string Meta(int index, CommandState state)
    {
        int seconds = state.Cooling ? state.CooldownSeconds : 0;
        // While cooling, uses is pinned to int.MinValue + 1, which no ready state reports and
        // which differs from the unset marker, so toggling to cooling always rebuilds.
        int uses = state.Cooling ? int.MinValue + 1 : state.Uses;
        // Rebuilds the string only when seconds or uses change, so a steady table allocates
        // nothing.
        if (_metaSeconds[index] == seconds && _metaUses[index] == uses) { return _meta[index]; }

        _metaSeconds[index] = seconds;
        _metaUses[index] = uses;
        _meta[index] = state.Cooling ? seconds.ToString() + SecondsUnit
            : uses < 0 ? "∞" : uses.ToString();
        return _meta[index];
    }

    static readonly Color PlateDark = new Color(0.039f, 0.051f, 0.063f, 1f);
}
