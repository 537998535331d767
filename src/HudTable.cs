using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeUI;

/// <summary>One cell of one row - the text and the colour it shows in.</summary>
public readonly record struct TableCell(string Text, Color Colour, bool Bold = false);

/// <summary>
/// A grid: a head of columns, and the rows under it. Columns size to what they hold, shared out
/// among themselves when they will not all fit, and the rows that do not fit scroll. Plain Text
/// cells draw on a Canvas (the only surface a HUD has), so the distinctions a table needs -
/// colour, weight - are what this type carries.
/// </summary>
public sealed class HudTable
{
    /// <summary>
    /// A row with null Cells is a section header; Section and SectionColour are read only then.
    /// </summary>
    private readonly record struct Row(TableCell[] Cells, string Section, Color SectionColour);

    private string[] _heads = [];
    private Color[] _headColours = [];
    private Color?[] _underlines = [];
    private HudAlign[] _aligns = [];
    private float[] _widths = [];
    private float[] _wants = [];
    private readonly List<Row> _rows = [];
    private bool _dirty = true;
    /// <summary>
    /// Starting at -1 means the first Layout never matches the cached limits and always measures.
    /// </summary>
    private float _laidWidth = -1f, _laidHeight = -1f, _laidMin = -1f;

    /// The width of the table once laid out - what its caption should be centred over.
    public float Width { get; private set; }
    /// What the table drew this frame, so the cards above it can rise exactly that far.
    public float Height { get; private set; }
    /// How tall the whole table would be if every row it has were shown - the height to ask for.
    public float FullHeight => HeadHeight + _rows.Count * RowHeight;
    /// How many of its rows it showed this frame.
    public int Shown { get; private set; }
    /// How many rows it holds, shown or not - what the scroll is offered from.
    public int Count => _rows.Count;
    /// The first row shown, for one that scrolls - clamped when it is drawn. A card following what
    /// happens keeps it at 0; a directory that scrolls moves it.
    public int First { get; set; }
    /// Scroll by this many rows - positive shows the lower ones - clamped when it is drawn.
    public void Scroll(int rows) => First += rows;
    /// Remove every body row, keeping the columns and their heads.
    public void Clear()
    {
        _rows.Clear();
        _dirty = true;
    }
    /// The point size of a body cell.
    public float Px { get; set; } = 17f;
    /// The point size of the head and of a section line, both drawn bold.
    public float HeadPx { get; set; } = 16f;
    /// How tall a body row is in design units - headroom above descenders below digits, so the
    /// numbers read as a column rather than a block.
    public float RowHeight { get; set; } = 32f;
    /// How tall the head is - more than a row, so headers sit like a menu's first entry.
    public float HeadHeight { get; set; } = 38f;
    /// The gap between columns and at the inner edges.
    public float ColumnGap { get; set; } = 28f;
    /// The padding inside the outer edges.
    public float Pad { get; set; } = 16f;
    /// The shade on alternate body rows - barely there, so the eye carries along one, no more.
    public Color Stripe { get; set; } = new(1, 1, 1, 0.020f);
    /// The hairline under the head.
    public Color Rule { get; set; } = new(1, 1, 1, 0.30f);

    /// Set the columns: their heads, and how each is tinted. Column 0 is aligned by
    /// <paramref name="first"/>, the rest by <paramref name="rest"/> - names lead, the figures
    /// after are each measured against their own header. Call again to change the columns.
    public void SetColumns(string[] heads, Color headColour, HudAlign first = HudAlign.Left, HudAlign rest = HudAlign.Right)
    {
        _heads = heads;
        _headColours = new Color[heads.Length];
        _underlines = new Color?[heads.Length];
        _aligns = new HudAlign[heads.Length];
        _widths = new float[heads.Length];
        _wants = new float[heads.Length];
        for (int i = 0; i < heads.Length; i++)
        {
            _headColours[i] = headColour;
            _aligns[i] = i == 0 ? first : rest;
        }
        _dirty = true;
    }
    /// <summary>Give one column's head its own colour, and, where given, its own underline colour.</summary>
    public void SetHead(int column, Color colour, Color? underline = null)
    {
        _headColours[column] = colour;
        _underlines[column] = underline;
    }
    public void SetAlign(int column, HudAlign align) => _aligns[column] = align;

    /// Add a row of one cell per column.
    public void AddRow(params TableCell[] cells)
    {
        _rows.Add(new Row(cells, "", default));
        _dirty = true;
    }

    /// <summary>Add a section header: a full-width row of text, for grouping one row apart from another.</summary>
    public void AddSection(string title, Color colour)
    {
        _rows.Add(new Row(null, title, colour));
        _dirty = true;
    }

    /// Work out the columns and how many rows fit - called again when it is shown, so there is one
    /// measurement between the two rather than two that have to agree.
    public void Layout(HudCanvas c, float maxWidth, float maxHeight, float minWidth = 0f)
    {
        // Layout is skipped when nothing changed and the limits are exactly those last used, so
        // calling it every frame costs little.
        if (!_dirty && maxWidth == _laidWidth && maxHeight == _laidHeight && minWidth == _laidMin)
            return;
        _dirty = false;
        _laidWidth = maxWidth;
        _laidHeight = maxHeight;
        _laidMin = minWidth;
        int n = _heads.Length;
        float sectionWidth = 0f;
        for (int i = 0; i < n; i++)
            _wants[i] = HeadHeight > 0 ? c.TextWidth(_heads[i], HeadPx, true) : 0f;
        foreach (var row in _rows)
        {
            if (row.Cells == null)
                sectionWidth = Math.Max(sectionWidth, c.TextWidth(row.Section, HeadPx, true));
            else
                for (int i = 0; i < n && i < row.Cells.Length; i++)
                    _wants[i] = Math.Max(_wants[i], c.TextWidth(row.Cells[i].Text, Px, row.Cells[i].Bold));
        }
        // The columns take what they asked for while they fit, and share the rest out among
        // themselves when they do not.
        float padding = 2f * Pad + Math.Max(0, n - 1) * ColumnGap;
        ColumnFit.Widths(_wants, maxWidth - padding, _widths);
        float nat = padding;
        foreach (float x in _widths)
            nat += x;
        // A caption or a section line must fit on one line, so only the first column grows when
        // it will not.
        if (n > 0 && nat < minWidth)
        {
            _widths[0] += minWidth - nat;
            nat = minWidth;
        }
        // A section line spans the whole table less its pads, so the table grows until the widest
        // section title fits.
        if (n > 0 && nat < sectionWidth + 2f * Pad)
        {
            _widths[0] += sectionWidth + 2f * Pad - nat;
            nat = sectionWidth + 2f * Pad;
        }
        Width = nat;
        // Rows that fit are whole rows only: 200 units high with the defaults gives (200 - 38) /
        // 32 = 5, clamped between 0 and the row count.
        Shown = Math.Clamp((int)((maxHeight - HeadHeight) / RowHeight), 0, _rows.Count);
        Height = HeadHeight + Shown * RowHeight;
    }

    /// Draw it with its left edge at <paramref name="left"/>, its head along <paramref name="top"/>,
    /// the rows that fit showing below it.
    public void Draw(HudCanvas c, float left, float top)
    {
        // First is clamped only here, so Scroll and setting First can go out of range between
        // draws; Layout must have run first so Shown is current.
        First = Math.Clamp(First, 0, Math.Max(0, _rows.Count - Shown));
        float y = top - HeadHeight / 2;
        float x = left + Pad;
        for (int i = 0; i < _heads.Length && HeadHeight > 0f; i++)
        {
            float cx = Across(x, _widths[i], _aligns[i]);
            // Head text is shortened to its column width so it never spills into the next column.
            string txt = c.FitText(_heads[i], HeadPx, true, _widths[i]);
            c.Text(txt, cx, y, HeadPx, _headColours[i], _aligns[i], true);
            if (_underlines[i] is Color ul) // a coloured rule under the head, like a column line
                c.Rect(x + _widths[i] / 2, top - HeadHeight + 3f, _widths[i], 3f, ul);
            x += _widths[i] + ColumnGap;
        }
        if (HeadHeight > 0f)
            c.Rect(left + Width / 2, top - HeadHeight, Width - 2 * Pad, 1.5f, Rule);

        y = top - HeadHeight - RowHeight / 2;
        int stripe = 0;
        for (int r = First; r < First + Shown && r < _rows.Count; r++)
        {
            Row row = _rows[r];
            if (row.Cells == null)
            {
                c.Text(c.FitText(row.Section, HeadPx, true, Width - 2 * Pad), left + Pad, y - 2f, HeadPx, row.SectionColour, HudAlign.Left, true);
                // A hairline beneath the header, faded from its own colour.
                c.Rect(left + Width / 2, y - RowHeight / 2 + 2f, Width - 2 * Pad, 1f,
                       row.SectionColour * new Color(1, 1, 1, 0.35f));
                // Striping restarts after each section, so every group's first body row carries
                // the stripe.
                stripe = 0;
                y -= RowHeight;
                continue;
            }
            // Even-numbered body rows are shaded, and a fully transparent stripe skips the draw.
            if (stripe++ % 2 == 0 && Stripe.a > 0f)
                c.Rect(left + Width / 2, y, Width - 2 * Pad + 8f, RowHeight - 2f, Stripe);
            x = left + Pad;
            for (int i = 0; i < _heads.Length; i++)
            {
                // Missing cells and empty or null text leave a blank, but the column's width and
                // gap are still stepped over.
                if (i < row.Cells.Length && row.Cells[i].Text is { Length: > 0 })
                {
                    var cell = row.Cells[i];
                    c.Text(c.FitText(cell.Text, Px, cell.Bold, _widths[i]), Across(x, _widths[i], _aligns[i]), y, Px, cell.Colour, _aligns[i], cell.Bold);
                }
                x += _widths[i] + ColumnGap;
            }
            y -= RowHeight;
        }
        // A thin thumb on the right edge when there is more than fits - so the eye knows to look.
        ScrollThumb(c, left + Width - 5f, top - HeadHeight, Shown * RowHeight, First, Shown, _rows.Count, Rule);
    }

    /// <summary>
    /// A thin thumb on the edge of a scrolling list: its height is the share of the rows that fit,
    /// its place is how far down they have scrolled. Nothing when everything fits.
    /// </summary>
    public static void ScrollThumb(HudCanvas c, float x, float top, float height, int first, int shown, int count, Color colour)
    {
        if (count <= shown || count <= 0 || height <= 0f) return;
        // The thumb is never shorter than 16 units, so it stays visible over long lists.
        float thumbHeight = Math.Max(16f, height * shown / count);
        float travel = height - thumbHeight;
        // Travel is shared over the scroll positions: 20 rows with 5 shown gives 15 positions, and
        // at First 15 the thumb reaches the bottom; Math.Max keeps the divisor at least 1.
        float thumbTop = top - thumbHeight / 2 - travel * first / Math.Max(1, count - shown);
        c.Rect(x, thumbTop, 4f, thumbHeight, colour);
    }

    /// <summary>
    /// Anything not Centre or Left, including Right, anchors at the column's right edge.
    /// </summary>
    private static float Across(float x, float width, HudAlign align) => align switch
    {
        HudAlign.Centre => x + width / 2,
        HudAlign.Left => x,
        _ => x + width,
    };
}
