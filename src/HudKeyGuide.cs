using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// One reference as a set of columns that read down: each group a heading over its
/// keys and their words. Columns are added only when the content will not fit the
/// screen, so a short reference stays in one column and a long one wraps onto more.
/// </summary>
public sealed class HudKeyGuide
{
    const float Px = 17f, TitlePx = 17f, CapPx = 16f, Row = 40f, Line = 26f, Title = 46f;
    const float CapHeight = 32f, CapPad = 20f, CapGap = 6f, GroupGap = 22f, ColumnGap = 56f, KeyGap = 20f, TextMax = 520f;

    IReadOnlyList<KeyGuideGroup> _groups = Array.Empty<KeyGuideGroup>();
    readonly List<LaidGroup> _laid = new();
    readonly List<(float keys, float text)> _columns = new();
    bool _dirty = true;
    float _laidWidth = -1f;
    float _laidHeight = -1f;

    public float Width { get; private set; }
    public float Height { get; private set; }

    public void Set(IReadOnlyList<KeyGuideGroup> groups)
    {
        _groups = groups;
        _dirty = true;
    }

    public void Layout(HudCanvas c, float maxWidth, float maxHeight)
    {
        // Layout is cached: it reruns only after Set or when the space offered changes, so calling
        // it every frame costs nothing when nothing moved.
        if (!_dirty && maxWidth == _laidWidth && maxHeight == _laidHeight) return;
        _dirty = false;
        _laidWidth = maxWidth;
        _laidHeight = maxHeight;
        _laid.Clear();

        float keyColumn = 0f, textColumn = 0f;
        foreach (var group in _groups)
        {
            var laid = new LaidGroup { Title = group.Title, Height = Title };
            foreach (var row in group.Rows)
            {
                var lines = new List<string>();
                // Words wrap at 520px, so a long description adds lines to its row rather than
                // widening the text column without bound.
                c.Wrap(row.Text, Px, false, TextMax, lines);
                laid.Rows.Add(row);
                laid.Lines.Add(lines);
                laid.Height += RowHeight(lines.Count);
                // Key and text widths are kept per group and then folded into the widest across
                // all groups, so every column is sized as if it held the widest group.
                laid.Keys = Math.Max(laid.Keys, CapsWidth(c, row.Keys));
                foreach (var line in lines) laid.Text = Math.Max(laid.Text, c.TextWidth(line, Px, false));
            }
            _laid.Add(laid);
            keyColumn = Math.Max(keyColumn, laid.Keys);
            textColumn = Math.Max(textColumn, laid.Text);
        }

        // One column's footprint including the gap after it. For example, keys 120 + gap 20 + text
        // 300 + gap 56 = 496.
        float cell = keyColumn + KeyGap + textColumn + ColumnGap;
        // The trailing gap is added back to maxWidth because the last column has none. With
        // maxWidth 1000 and a cell of 496 this gives (1000 + 56) / 496 = 2 columns. At least one
        // column is always allowed even if none fits, and the cell is floored at 1 so an empty
        // guide cannot divide by zero.
        int perColumn = Math.Max(1, (int)((maxWidth + ColumnGap) / Math.Max(1f, cell)));
        var heights = new float[_laid.Count];
        for (int i = 0; i < heights.Length; i++) heights[i] = _laid[i].Height;
        var columns = KeyGuideLayout.Columns(heights, GroupGap, maxHeight, perColumn, out float tallest);

        _columns.Clear();
        for (int i = 0; i < _laid.Count; i++)
        {
            _laid[i].Column = columns[i];
            while (_columns.Count <= columns[i]) _columns.Add((0f, 0f));
            var (k, t) = _columns[columns[i]];
            // Each column then keeps its own widest keys and text, so the final width is tighter
            // than the uniform cell used to decide how many columns fit.
            _columns[columns[i]] = (Math.Max(k, _laid[i].Keys), Math.Max(t, _laid[i].Text));
        }

        float width = 0f;
        foreach (var (k, t) in _columns) width += k + KeyGap + t;
        // Gaps sit only between columns. With no groups this stays 0 rather than going negative.
        Width = width + Math.Max(0, _columns.Count - 1) * ColumnGap;
        Height = tallest;
    }

    /// <summary>
    /// Draws the laid-out guide downward from <paramref name="left"/> and
    /// <paramref name="top"/>, using the given colours. Words are indented past the
    /// widest key in their column, so each description reads against its own keys
    /// rather than ragging after them.
    /// </summary>
    public void Draw(HudCanvas c, float left, float top, Color titleColour, Color text, Color capText, Color capFill, Color capLine)
    {
        float x = left;
        for (int col = 0; col < _columns.Count; col++)
        {
            float y = top;
            var (keys, words) = _columns[col];
            foreach (var group in _laid)
            {
                if (group.Column != col) continue;
                // The heading is centred in the 46px title band, nudged 2px down, with a faint
                // rule under it spanning the column.
                c.Text(group.Title, x, y - Title / 2f + 2f, TitlePx, titleColour, HudAlign.Left, true);
                c.Rect(x + (keys + KeyGap + words) / 2f, y - Title + 6f, keys + KeyGap + words, 1.5f, titleColour * new Color(1f, 1f, 1f, .45f));
                y -= Title;
                for (int i = 0; i < group.Rows.Count; i++)
                {
                    var lines = group.Lines[i];
                    float height = RowHeight(lines.Count);
                    float baseline = y - Row / 2f;
                    float cx = x;
                    foreach (var key in group.Rows[i].Keys) cx += Cap(c, key, cx, baseline, capText, capFill, capLine) + CapGap;
                    for (int l = 0; l < lines.Count; l++) c.Text(lines[l], x + keys + KeyGap, baseline - l * Line, Px, text, HudAlign.Left, false);
                    y -= height;
                }
                y -= GroupGap;
            }
            x += keys + KeyGap + words + ColumnGap;
        }
    }

    /// <summary>Height of a row: one 40px line, plus a 26px line for each further wrapped line of its words.</summary>
    static float RowHeight(int lines) => Row + Math.Max(0, lines - 1) * Line;

    static float CapsWidth(HudCanvas c, string[] keys)
    {
        float width = 0f;
        // Each cap is its bold text width plus 20px padding, with a 6px gap after it. The final
        // gap is removed, and an empty key list gives 0.
        foreach (var key in keys) width += c.TextWidth(key, CapPx, true) + CapPad + CapGap;
        return Math.Max(0f, width - CapGap);
    }

    static float Cap(HudCanvas c, string key, float left, float y, Color ink, Color fill, Color line)
    {
        float w = c.TextWidth(key, CapPx, true) + CapPad;
        c.Plate(left + w / 2f, y, w, CapHeight, 8f, fill);
        c.Frame(left + w / 2f, y, w, CapHeight, 8f, line);
        c.Text(key, left + w / 2f, y, CapPx, ink, HudAlign.Centre, true);
        return w;
    }

    sealed class LaidGroup
    {
        public string Title = "";
        public readonly List<KeyGuideRow> Rows = new();
        public readonly List<List<string>> Lines = new();
        public float Height, Keys, Text;
        public int Column;
    }
}
