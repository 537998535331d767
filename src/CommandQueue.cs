using System;
using System.Collections.Generic;

namespace ForgeUI;

// Whether a command can be used now.
//
// Uses and cooldown are independent. A shop can be drawn down to nothing and refill while you stand
// there. The strip must answer on both at once, since its cells count whole uses on a ring.
public readonly struct CommandState
{
    public CommandState(int uses, int cooldownSeconds)
    {
        Uses = uses;
        CooldownSeconds = cooldownSeconds;
    }

    // Unlimited when negative; nothing left when zero.
    public int Uses { get; }

    public int CooldownSeconds { get; }
    /// <summary>
    /// Only positive seconds count as cooling.
    /// </summary>
    public bool Cooling => CooldownSeconds > 0;
    /// <summary>
    /// Only exactly zero is empty, so a negative (unlimited) count never is.
    /// </summary>
    public bool Empty => Uses == 0;
    public bool Ready => !Cooling && !Empty;
}

public static class CommandCode
{
    // Whether the player is typing the start of `code`. An empty typing is a prefix of anything, so the
    // menu opens showing the full code; the moment a key is wrong the list empties.
    public static bool StartsWith<T>(System.Collections.Generic.IReadOnlyList<T> code, System.Collections.Generic.IReadOnlyList<T> typed)
    {
        // Typing longer than the code is never a prefix, and this also keeps code[i] in range.
        if (typed.Count > code.Count) return false;
        var same = System.Collections.Generic.EqualityComparer<T>.Default;
        for (var i = 0; i < typed.Count; i++)
            if (!same.Equals(code[i], typed[i])) return false;

        return true;
    }
}

internal static class CommandGeometry
{
    // Base pixels. One command's rows weigh more than a menu key, so the commands board runs at a larger
    // scale.
    public const float IdleRow = 30f;     // AB4 Command Entry Row Height
    public const float IdleGap = 4f;      // AB4 Command Entry Row Gap
    public const float TableRow = 38f;    // AB4 Command Row Height
    public const float TableGap = 5f;     // 01 Command Table Poster Rows Y 0.63
    public const float Header = 26f;      // 01 Command Table Header Offset Y
    public const float Hint = 28f;        // 01 Command Table Hint Offset Y
    public const float Pad = 10f;         // 01 Command Table Right Guide 0.168 - 0.13
    public const float Block = 6f;        // AB4 Command Entry Lock Thickness At Full Scale
    public const float BlockGap = 8f;     // AB4 Command Entry Lock Separation
    public const float NameTail = 16f;    // 01 Command Table Left Guide edge to leftmost action code: 0.026 + 10px inset
    public const float IdleCell = 52f;    // AB4 Command Entry Action Cell Width
    public const float TableCell = 62f;   // 01 Command Table Cell Width
    public const float CellInset = 3f;    // 01 Command Table Code Left 0.255 vs cell left edge 0.237
    public const float Cut = 8f;          // AB4 Command Entry Action Cell Cut Size
    public const float Key = 26f;         // AB4 Command Key Height
    public const float KeyStep = 30f;     // AB4 Command Key Stride
    public const float KeyPad = 8f;       // AB4 Command Key X Padding
    public const float KeyGap = 16f;      // AB4 Command Key Gap
    public const float IdleName = 16f;    // AB4 Command Entry Action Label Size
    public const float TableName = 19f;   // 01 Command Table Name Height 19px

    /// <summary>
    /// Each size runs linearly from idle to table by the table weight. Example: table 0.5 gives a
    /// 34px row. Weights outside 0..1 are not clamped.
    /// </summary>
    public static float Row(float table) { return IdleRow + (TableRow - IdleRow) * table; }
    public static float Gap(float table) { return IdleGap + (TableGap - IdleGap) * table; }
    public static float Cell(float table) { return IdleCell + (TableCell - IdleCell) * table; }
    public static float NamePx(float table) { return IdleName + (TableName - IdleName) * table; }

    // The key row: one stride per step, with a bordered key's 8px of padding on each side.
    public static float Codes(int steps)
    {
        // Example: 2 steps take 8 + 60 - 4 + 16 = 80px. No steps take no width.
        return steps > 0 ? KeyPad + steps * KeyStep - 4f + 2f * KeyPad : 0f;
    }

    public static float Width(float codes, float name, float table)
    {
        return codes + Pad + Block + BlockGap + name + NameTail + Cell(table);
    }
}

// One command table, eased as a whole. Each row's weight travels on its own clock, so a row that
// switches on or off eases there while that row's height margin slides over the same interval.
internal sealed class CommandMotion
{
    public const float Rate = 18f;
    /// <summary>
    /// Weights within this of their target snap to it.
    /// </summary>
    const float Settle = 0.002f;

    public bool Settled { get; private set; } = true;

    float[] _shown;
    float[] _shownTarget;
    int _count;
    bool _primed;
    float _tableTarget;
    float _noteTarget;

    public CommandMotion(int maxRows)
    {
        // At least one slot, so a table made for zero rows still has arrays.
        _shown = new float[System.Math.Max(1, maxRows)];
        _shownTarget = new float[_shown.Length];
    }

    public float Table { get; private set; }   // whole-table weight, 0 .. 1
    public float Note { get; private set; }    // hint-strip height margin, 0 .. 1

    // Toward the spending colour as the player types into a typing-gated command.
    public float Codes { get; private set; }

    // One command's weight, 0 deselected .. 1 selected.
    public float Shown(int index)
    {
        // The unsigned compare also turns away negative indices. A row past the count reads as
        // hidden.
        if ((uint)index >= (uint)_count) return 0f;
        return _shown[index];
    }

    public int Count => _count;

    // The next table on screen says nothing about where the last one left its weights, so the first Step
    // must seat them rather than ease the new table open out of the old one's selection.
    public void Reset() { _primed = false; }

    // held is the selection, -1 while nothing is selected; then every listed command eases toward shown.
    public void Step(bool table, int count, int held, float codes, bool note, float dt)
    {
        // Rows past the capacity set at construction are dropped.
        count = System.Math.Clamp(count, 0, _shown.Length);
        _tableTarget = table ? 1f : 0f;
        _noteTarget = note ? 1f : 0f;
        for (var i = 0; i < count; i++)
            _shownTarget[i] = held < 0 || i == held ? 1f : 0f;

        // Existing weights stay tweened; only a brand-new row snaps to its target.
        for (var i = _count; i < count; i++) _shown[i] = _shownTarget[i];
        _count = count;

        // The first Step after construction or Reset seats every weight on its target and reports
        // settled.
        if (!_primed)
        {
            _primed = true;
            Table = _tableTarget;
            Note = _noteTarget;
            Codes = codes;
            for (var i = 0; i < count; i++) _shown[i] = _shownTarget[i];
            Settled = true;
            return;
        }

        // Any value that has not yet reached its target clears this, leaving Settled false.
        var settled = true;
        Table = Approach(Table, _tableTarget, dt, ref settled);
        Note = Approach(Note, _noteTarget, dt, ref settled);
        // Codes snaps within 0.05, looser than the other weights.
        Codes = Approach(Codes, codes, dt, ref settled, 0.05f);
        for (var i = 0; i < count; i++) _shown[i] = Approach(_shown[i], _shownTarget[i], dt, ref settled);
        Settled = settled;
    }

    static float Approach(float value, float target, float dt, ref bool settled, float snap = Settle)
    {
        var next = Ease.Damp(value, target, Rate, dt);
        // Snapping to the exact target lets motion settle in a finite number of frames, where
        // damping alone only ever nears it.
        if (System.Math.Abs(next - target) <= snap) return target;

        settled = false;
        return next;
    }

    // Header and hint margins plus each row's height weighted by how far it shows.
    public float Height => HeightOf(Table, Note, _shown);
    /// <summary>
    /// The height once every weight has reached its target.
    /// </summary>
    public float TargetHeight => HeightOf(_tableTarget, _noteTarget, _shownTarget);

    private float HeightOf(float table, float note, float[] shown)
    {
        var filled = 0f;
        // Each row counts its trailing gap, and the last row's gap is taken off below.
        var margin = CommandGeometry.Row(table) + CommandGeometry.Gap(table);
        for (var i = 0; i < _count; i++) filled += margin * shown[i];
        if (filled > 0f) filled -= CommandGeometry.Gap(table);

        // The header margin follows the table weight. The hint margin follows the table or the
        // note, whichever is larger, so a note alone still reserves it.
        return 26f * table + 28f * System.Math.Max(table, note) + filled;
    }

    // The height of a full table with every row shown, an upper bound for any state.
    public static float TallestHeight(int count)
    {
        // 54 is both margins, 43 a full row plus its gap, and the last gap is dropped. Example: 3
        // rows give 54 + 129 - 5 = 178.
        return 54f + System.Math.Max(0, count) * 43f - (count > 0 ? 5f : 0f);
    }
}

// Where the commands board fits. It sits where the "Enter Key" prompt does and opens anywhere needed to
// stay off HUD that is already on screen.
internal static class CommandDock
{
    public const float Gap = 12f;

    // How far the dock may move while clear, and which obstacle stopped each side.
    public static void Limits(System.ReadOnlySpan<HudBox> obstacles, float left, float right, float bottom, float top, out float floor, out float ceiling, out int floorBy, out int ceilingBy)
    {
        floor = bottom;
        ceiling = top;
        floorBy = ceilingBy = -1;
        for (var i = 0; i < obstacles.Length; i++)
        {
            var box = obstacles[i];
            // Boxes with no area, or clear of the dock's horizontal span, constrain nothing.
            if (box.Width <= 0f || box.Height <= 0f || box.Right <= left || box.Left >= right) continue;

            // A box centred below the middle raises the floor; any other lowers the ceiling.
            if (box.Bottom + box.Top <= 0f)
            {
                if (box.Top + Gap > floor) { floor = box.Top + Gap; floorBy = i; }
            }
            else if (box.Bottom - Gap < ceiling) { ceiling = box.Bottom - Gap; ceilingBy = i; }
        }
    }

    // How far right the dock may sit while keeping a height of the column it asks for.
    public static float Right(System.ReadOnlySpan<HudBox> obstacles, float right, float bottom, float top, float width, float height)
    {
        // Capped at eight moves, so the search always ends.
        for (var pass = 0; pass < 8; pass++)
        {
            Limits(obstacles, right - width, right, bottom, top, out var floor, out var ceiling, out _, out _);
            if (ceiling - floor >= height) return right;

            // The nearest edge blocking the column this sits at, rather than stepping towards the prompt
            // so that an element overlapping both walls can no again end the search with neither tried.
            var settle = right;
            foreach (var box in obstacles)
                if (box.Width > 0f && box.Height > 0f && box.Left < right && box.Right > right - width
                    && box.Bottom < height / 2f + Gap && box.Top > -height / 2f - Gap)
                    settle = System.Math.Min(settle, box.Left - Gap);

            // Nothing in the way lies further left, so moving cannot help.
            if (settle >= right) return right;
            right = settle;
        }

        return right;
    }

    public static float Centre(float height, float floor, float ceiling)
    {
        var center = 0f;
        // Starts at the prompt's centre, is pushed up clear of the floor, then down under the
        // ceiling. Where the opening is shorter than the height, the floor wins. Example: height
        // 100, floor -20, ceiling 200 gives 30.
        if (center - height / 2f < floor) center = floor + height / 2f;
        if (center + height / 2f > ceiling) center = System.Math.Max(floor + height / 2f, ceiling - height / 2f);
        return center;
    }
}
