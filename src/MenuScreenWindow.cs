using System;
using System.Collections.Generic;
using UnityEngine;
using CellMenu;
using TMPro;
using Il2CppInterop.Runtime;

namespace ForgeUI;

public sealed class MenuScreenWindow
{
    private const float OutlineWidth = 2f;
    private const float HorizontalInset = 14f;
    private const float RowMargin = 20f;
    private const float CellGap = 12f;
    private const float StripActionShare = 16f;
    private const float StripCloseShare = 5f;
    private const float ButtonGap = 30f;
    private const float MainScale = 1.25f;

    private readonly MenuScreen _screen;
    private readonly CM_ScrollWindow _window;
    private readonly float _width;
    private readonly float _x;
    private readonly float _under;
    private CM_SettingsItem _lastRow;
    private float[] _widths;
    private int _flexible;

    private static readonly Color SelectedFill = new Color(0.95f, 0.72f, 0.28f, 0.32f);
    private static readonly Color SelectedLine = new Color(1f, 0.82f, 0.42f, 1f);

    /// <summary>A remembered choice is OUTLINED: a tinted fill over the whole box
    /// and four lines around it, each <see cref="OutlineWidth"/> thick.</summary>
    private static void Select(CM_SettingsItem row)
    {
        var box = row.m_background;
        if (box == null) return;
        if (box.sprite == null) return;

        bool simple = box.drawMode == SpriteDrawMode.Simple;
        var scale = box.transform.localScale;
        Vector2 ext = simple ? (Vector2)box.sprite.bounds.size : box.size;
        var size = new Vector2(ext.x * Mathf.Abs(scale.x), ext.y * Mathf.Abs(scale.y));
        // A box with no measurable area gets no highlight.
        if (size.x <= 0f || size.y <= 0f) return;

        // The outline's thickness as a share of either side of the box.
        var wv = OutlineWidth / size.x;
        var hv = OutlineWidth / size.y;
        Piece(box, SelectedFill, size, 0f, 0f, 1f, 1f);
        Piece(box, SelectedLine, size, 0, 0.5f - hv / 2, 1, hv);
        Piece(box, SelectedLine, size, 0, hv / 2 - 0.5f, 1, hv);
        Piece(box, SelectedLine, size, wv * 2 - 0.5f, 0, wv * 4, 1);
        Piece(box, SelectedLine, size, 0.5f - wv / 2, 0, wv, 1);
    }

    /// <summary>Copies the whole background, so it keeps the sprite, the
    /// sorting and the slice settings without knowing any of them.</summary>
    private static void Piece(SpriteRenderer box, Color colour, Vector2 size,
                              float dx, float dy, float width, float height)
    {
        var copy = UnityEngine.Object.Instantiate(box.gameObject, box.transform.parent);
        copy.name = "ForgeUI.Selected";
        // Colliders on the copies are disabled so the overlay never takes clicks meant for the
        // row.
        foreach (var hit in copy.GetComponentsInChildren<Collider2D>(true)) hit.enabled = false;

        var renderer = copy.GetComponent<SpriteRenderer>();
        renderer.color = colour;
        // Drawn just above the backdrop it copies.
        renderer.sortingOrder = box.sortingOrder + 1;

        // Only the box changes; the copy sits beside it, not inside the item.
        var local = box.transform.localScale;
        if (renderer.drawMode == SpriteDrawMode.Simple)
        {
            copy.transform.localScale =
                new Vector3(local.x * width, local.y * height, local.z);
        }
        else
        {
            renderer.size = new Vector2(box.size.x * width, box.size.y * height);
        }

        // The centre of the box comes from where the sprite's pivot sits inside
        // its own footprint — NOT assumed to be the middle.
        var sprite = box.sprite;
        var pivot = new Vector2(sprite.pivot.x / sprite.rect.width,
                                sprite.pivot.y / sprite.rect.height);
        // This is the offset from the pivot to the box's centre. A centred pivot gives zero.
        var centre = new Vector2((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y);

        var inset = new Vector2(centre.x * (1 - width) + dx * size.x,
                                centre.y * (1 - height) + dy * size.y);
        copy.transform.localPosition =
            box.transform.localPosition + box.transform.localRotation * (Vector3)inset;
    }

    private readonly Il2CppSystem.Collections.Generic.List<iScrollWindowContent> _rows
        = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();

    private float[] _stops = System.Array.Empty<float>();
    private int[] _right = System.Array.Empty<int>();
    private float[] _weights = { 1f };
    private float[] _cursor;

    internal MenuScreenWindow(MenuScreen screen, CM_ScrollWindow window,
                              float width, float x, float under)
    {
        _screen = screen;
        _window = window;
        _width  = width;
        _x      = x;
        _under  = under;
        _cursor = new[] { under };
    }

    public void AddRow(UIText text, Action onClick = null, bool selected = false)
        => ((CM_Item)Row(onClick, selected)).SetText(_screen.Text(text));

    /// <summary>
    /// Setting stops clears any widths set earlier, and ColumnWidths does the reverse, so only one
    /// layout is active at a time.
    /// </summary>
    public void Columns(float[] stops, params int[] rightAligned)
    { _stops = stops ?? System.Array.Empty<float>(); _widths = null; _right = rightAligned ?? System.Array.Empty<int>(); }

    /// <summary>Columns given in widths, with the <paramref name="flexible"/> one
    /// taking whatever the row has left over.</summary>
    public void ColumnWidths(float[] widths, int flexible, params int[] rightAligned)
    { _widths = widths ?? System.Array.Empty<float>(); _flexible = flexible; _stops = System.Array.Empty<float>(); _right = rightAligned ?? System.Array.Empty<int>(); }

    private IReadOnlyList<float> StopsFor(CM_SettingsItem row)
    {
        if (_widths is null) return _stops;
        var span = Span(row);
        float fixedTotal = 0f;
        for (int i = 0; i < _widths.Length; i++)
            if (i != _flexible) fixedTotal += _widths[i];
        var flexW = System.Math.Max(0f, span.width - fixedTotal);
        // n widths give n-1 stops. The last column always runs to the end of the span.
        var stops = new float[System.Math.Max(0, _widths.Length - 1)];
        float acc = 0f;
        for (int i = 0; i < stops.Length; i++)
        {
            // The flexible column takes whatever the fixed columns leave over. With widths {100,
            // 0, 50}, flexible 1 and a span of 500, that leftover is 350, giving stops 20% and
            // 90%. If the flexible index is the last column, no stop is produced for it.
            acc += (i == _flexible && i < _widths.Length - 1) ? flexW : _widths[i];
            // Stops are capped at 100 so fixed widths wider than the span cannot push a boundary
            // off the row.
            stops[i] = System.Math.Min(100f, acc / span.width * 100f);
        }
        return stops;
    }

    /// <summary>A header row of dim cells that does nothing when clicked.</summary>
    public void AddHeader(params UIText[] cells) => AddHeader(null, -1, cells);

    /// <summary>A header whose cell <paramref name="current"/> is drawn bright;
    /// <paramref name="onClick"/> receives the column the cursor landed in.</summary>
    public void AddHeader(Action<int> onClick, int current, params UIText[] cells)
    {
        var coloured = new string[cells.Length];
        for (int i = 0; i < cells.Length; i++)
            coloured[i] = MenuText.Tint(_screen.Text(cells[i]), i == current ? MenuTone.Bright : MenuTone.Dim);
        // The column is worked out at TAP time rather than captured here, because
        // the row's stops are only known once Row() has made it.
        CM_SettingsItem made = null;
        IReadOnlyList<float> stops = _stops;
        made = Row(onClick == null ? null : () =>
        {
            // The lambda reads `made` and `stops` when it runs, not when it is built, so it sees
            // the row and the stops assigned below. A tap can only arrive after this method has
            // returned.
            if (made != null && Column(made, stops, out var column)) onClick(column);
        });
        // Stops are recomputed for the finished row because column widths depend on that row's
        // measured span. The click handler and the cells then share the same stops.
        stops = StopsFor(made);
        Cells(made, coloured, stops, _right, false);
    }

    /// <summary>Puts a tooltip on the row just added.  The game pops <paramref name="text"/>
    /// up when the cursor rests on the row, under <paramref name="title"/>.</summary>
    public void Tooltip(UIText title, UIText text)
    {
        var row = _lastRow;
        // Nothing happens until a row has been added.
        if (row == null) return;
        var info = ((CM_Item)row).m_tooltipInfo;
        if (info == null) return;
        info.UseTooptip   = true;
        info.TooltipHeader = _screen.Text(title);
        info.TooltipText   = _screen.Text(text);
        ((CM_Item)row).m_tooltipInfo = info;
        // Row switches the collider off for rows without a click; a row carrying
        // a tooltip still needs it for the hover.
        if (row.m_collider != null) row.m_collider.enabled = true;
    }

    private bool Column(CM_SettingsItem row, IReadOnlyList<float> stops, out int column)
    {
        // The cell is worked out here from where on the row the mouse actually was.
        column = 0;
        Camera camera = null;
        foreach (var candidate in Camera.allCameras)
        {
            // This uses the first camera whose culling mask includes the row's layer. With no such
            // camera, the tap is ignored.
            if ((candidate.cullingMask & (1 << row.gameObject.layer)) == 0) continue;
            camera = candidate; break;
        }
        if (camera == null) return false;
        var mouse = UnityEngine.Input.mousePosition;
        // The row's screen depth keeps ScreenToWorldPoint on the row's plane, so the x read back
        // is in row units.
        float depth = camera.WorldToScreenPoint(row.transform.position).z;
        var local = row.transform.InverseTransformPoint(camera.ScreenToWorldPoint(
            new Vector3(mouse.x, mouse.y, depth))).x;
        // The span comes from the same place Cells places the text.
        var (x0, width) = Span(row);
        float cell = (local - x0) / width * 100f;
        while (column < stops.Count && cell >= stops[column]) column++;
        return true;
    }

    /// <summary>Whole-word columns already worked out by the caller.</summary>
    public void AddRow(IReadOnlyList<string> cells, Action onClick = null, bool selected = false)
    { var row = Row(onClick, selected); Cells(row, cells, StopsFor(row), _right, selected); }

    public void AddField(UIText label, string value, float at = 38f)
    {
        // A label that does not fit takes the room it needs from the field
        // beside it.
        var cells = Cells(Row(null), new[] { MenuText.Tint(_screen.Text(label), MenuTone.Dim), value }, new[] { at }, System.Array.Empty<int>());
        if (cells.Count < 2) return;
        var head = cells[0]; var field = cells[1];
        // This is how far the label's preferred width overruns its cell. A label that fits leaves
        // both cells alone.
        var overrun = head.GetPreferredValues(head.text).x - head.rectTransform.sizeDelta.x;
        if (overrun <= 0f) return;
        // One "m" width is added as spacing between the grown label and the field.
        overrun += head.GetPreferredValues("m").x;
        Grow(head, overrun); Grow(field, -overrun);
    }

    /// <summary>Changes a cell's width by <paramref name="by"/> and moves it
    /// sideways by half of that.</summary>
    private static void Grow(TextMeshPro cell, float by)
    {
        var rt = cell.rectTransform;
        // A zero x scale is treated as 1 so the division-free math cannot collapse the cell.
        var scale = cell.transform.localScale.x != 0f ? cell.transform.localScale.x : 1f;
        rt.sizeDelta = new Vector2(System.Math.Max(0f, rt.sizeDelta.x + by), rt.sizeDelta.y);
        var p = cell.transform.localPosition;
        cell.transform.localPosition =
            new Vector3(p.x + System.Math.Abs(by) * scale / 2f, p.y, p.z);
    }

    /// <summary>Word-wrapped text over as many rows as it needs.
    /// <paramref name="tint"/> colours each line.</summary>
    public void AddParagraph(UIText text, System.Func<string, string> tint = null)
    {
        var source = _screen.Text(text);
        tint ??= s => s;
        var row = Row(null);
        var made = Cells(row, new[] { tint(source) }, System.Array.Empty<float>(), System.Array.Empty<int>());
        var cell = made.Count > 0 ? made[0] : null;
        if (cell == null) return;
        var room = cell.rectTransform.sizeDelta.x;
        // Text that fits on one line stays in the single row already made.
        if (cell.GetPreferredValues(tint(source)).x <= room)
            return;
        var lines = new List<string>();
        TextWrap.Lines(source, s => cell.GetPreferredValues(tint(s)).x, room, int.MaxValue, lines);
        // The first wrapped line reuses the cell made above, and each further line gets a new row.
        cell.text = tint(lines[0]);
        for (int i = 1; i < lines.Count; i++)
            Cells(Row(null), new[] { tint(lines[i]) }, System.Array.Empty<float>(), System.Array.Empty<int>());
    }

    /// <summary>Where every cell starts and how wide the row's text may run,
    /// measured off the row's own background and the window's clip box.</summary>
    private (float x0, float width) Span(CM_SettingsItem row)
    {
        // This is the fallback span when the background cannot be measured or the measured span
        // comes out empty.
        var fallback = (HorizontalInset, _width - RowMargin - 2 * HorizontalInset);
        var background = row.m_background;
        if (background == null || background.sprite == null) return fallback;

        var scale = background.transform.localScale;
        Vector2 extent = background.drawMode == SpriteDrawMode.Simple
            ? (Vector2)background.sprite.bounds.size : background.size;
        var size = new Vector2(extent.x * Mathf.Abs(scale.x), extent.y * Mathf.Abs(scale.y));
        if (size.x <= 0) return fallback;

        var pivot = new Vector2(background.sprite.pivot.x / background.sprite.rect.width,
                                background.sprite.pivot.y / background.sprite.rect.height);
        var local = background.transform.localPosition +
            background.transform.localRotation * new Vector3(
                (0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0);

        // The two ends measured as two points rather than their midpoint.
        var parent = background.transform.parent;
        float leftEnd = row.transform.InverseTransformPoint(parent.TransformPoint(local
            - background.transform.localRotation * new Vector3(size.x / 2, 0, 0))).x;
        float rightEnd = row.transform.InverseTransformPoint(parent.TransformPoint(local
            + background.transform.localRotation * new Vector3(size.x / 2, 0, 0))).x;
        float left = Math.Min(leftEnd, rightEnd), right = Math.Max(leftEnd, rightEnd);

        // A scroll window clips its rows, so the text stays inside what it shows.
        var shown = Shown(row);
        if (shown != null)
        {
            left = Math.Max(left, shown.Value.x0);
            right = Math.Min(right, shown.Value.x1);
        }

        float x0 = left + HorizontalInset;
        float width = right - x0 - HorizontalInset;
        return width > 0f ? (x0, width) : fallback;
    }

    /// <summary>What the enclosing scroll window lets this row show, in the
    /// row's own units, or null when the window has no clip box.</summary>
    private (float x0, float x1)? Shown(CM_SettingsItem row)
    {
        var clip = _window.m_clipRect;
        if (clip == null) return null;
        var box = clip.rect;
        if (box.width <= 0) return null;
        // The clip box's left and right edges are taken at its vertical centre. Min/Max below
        // keeps them ordered even under a flipped transform.
        float a = row.transform.InverseTransformPoint(clip.TransformPoint(new Vector3(box.xMin, box.center.y, 0))).x;
        float b = row.transform.InverseTransformPoint(clip.TransformPoint(new Vector3(box.xMax, box.center.y, 0))).x;
        return (Math.Min(a, b), Math.Max(a, b));
    }

    internal float Width => _width;

    private CM_SettingsItem Row(Action onClick, bool selected = false)
    {
        var made = BareRow(_window.transform);
        if (selected) Select(made);

        // A row without a click has its collider switched off. Tooltip switches it back on for
        // hover.
        if (onClick == null) { if (made.m_collider != null) made.m_collider.enabled = false; }
        else _screen.Routes.Add(Input.Route(made, MenuScreen.Guard(onClick), null));
        // The IL2CPP list holds wrappers built from the native pointer of each row.
        _rows.Add(new iScrollWindowContent(made.Pointer));
        // Tooltip acts on this remembered row, so it must follow the row it belongs to.
        _lastRow = made;
        return made;
    }

    /// <summary>Lays <paramref name="cells"/> out over the row's title, one copy
    /// of the title per cell, between the given stops (in percent of the span).
    /// An empty cell lends its room to the one before it.</summary>
    private List<TextMeshPro> Cells(CM_SettingsItem row, IReadOnlyList<string> cells,
                                    IReadOnlyList<float> stops, IReadOnlyList<int> right, bool strong = false)
    {
        var made = new List<TextMeshPro>();
        var title = row.m_title;
        ((CM_Item)row).SetText("");
        if (title == null) return made;

        var (x0, width) = Span(row);
        for (int first = 0; first < cells.Count; first++)
        {
            if (string.IsNullOrEmpty(cells[first])) continue;
            int last = first;
            while (last + 1 < cells.Count && string.IsNullOrEmpty(cells[last + 1])) last++;

            // A run of empty cells after a filled one joins that cell's room. With cells {"a", "",
            // "c"} and stops {30, 60}, "a" spans 0–60% and "c" spans 60–100%. Cells beyond the
            // stops collapse to 100 and are skipped by the check below.
            float from = first == 0 ? 0f : first - 1 < stops.Count ? stops[first - 1] : 100f;
            float to = last < stops.Count ? stops[last] : 100f;
            if (to <= from) continue;

            var cell = UnityEngine.Object.Instantiate(title.gameObject, title.transform.parent).GetComponent<TextMeshPro>();
            if (cell == null) continue;
            cell.gameObject.name = "ForgeUI.Cell";
            // The world position is kept while reparenting, so the copy stays where the title was
            // before the x is set in row units.
            cell.transform.SetParent(row.transform, true);

            var scale = cell.transform.localScale.x != 0f ? cell.transform.localScale.x : 1f;
            // Every cell except the last gives up CellGap on its right. With a span of 400, a cell
            // from 0 to 25% gets 100 - 12 = 88.
            float room = (to - from) / 100f * width - (last < cells.Count - 1 ? CellGap : 0f);
            var rt = cell.rectTransform;
            rt.pivot = new Vector2(0.5f, rt.pivot.y);
            // The room is in row units, but sizeDelta is in the cell's own units, so it is divided
            // by the copy's scale.
            rt.sizeDelta = new Vector2(room / scale, rt.sizeDelta.y);
            var p = cell.transform.localPosition;
            // The pivot was set to x = 0.5, so the position is the middle of the cell's room, not
            // its left edge.
            cell.transform.localPosition = new Vector3(x0 + from / 100f * width + room / 2f, p.y, p.z);

            cell.enableWordWrapping = false;
            cell.overflowMode = TextOverflowModes.Ellipsis;
            cell.alignment = Contains(right, first) ? TextAlignmentOptions.MidlineRight : TextAlignmentOptions.MidlineLeft;
            if (strong) cell.fontStyle |= FontStyles.Bold;
            cell.text = cells[first];
            made.Add(cell);
        }
        return made;
    }

    private static bool Contains(IReadOnlyList<int> list, int value)
    {
        for (int i = 0; i < list.Count; i++)
            if (list[i] == value) return true;
        return false;
    }

    internal GameObject Strip(string text, string action, Action onAction)
    {
        // The strip is not parented to the window, so it is not part of the scrolled rows and is
        // placed by hand at the window's x and bottom.
        var made = BareRow(null);
        made.transform.localPosition = new Vector3(_x, _under, 0f);
        bool acts = !string.IsNullOrEmpty(action);
        float x = 100f - StripCloseShare;
        // With StripCloseShare 5 and StripActionShare 16, the action spans 79–95% and the close
        // "X" spans 95–100%.
        var stops  = acts ? new[] { x - StripActionShare, x } : new[] { x };
        var cells = acts ? new[] { text, MenuText.Tint(action, MenuTone.Mark), MenuText.Tint("X", MenuTone.Bright) }
                         : new[] { text, MenuText.Tint("X", MenuTone.Bright) };
        Cells(made, cells, stops, System.Array.Empty<int>());
        _screen.Routes.Add(Input.Route(made, MenuScreen.Guard(() =>
        {
            if (!Column(made, stops, out var column)) return;
            // The last cell is always the close mark. Column 1 is the action only when one exists,
            // since without an action column 1 is the last cell.
            if (column == cells.Length - 1) MenuScreens.CloseToast();
            else if (column == 1) onAction?.Invoke();
        }), null));
        return made.gameObject;
    }

    /// <summary>The settings copy blanked down to what every screen shares: an
    /// empty box with no input controls and no tooltip.</summary>
    private CM_SettingsItem BareRow(Transform parent)
    {
        var made = _screen.Copy(_screen.RowTemplate.gameObject, "ForgeUI.ScreenRow", parent).GetComponent<CM_SettingsItem>()
            ?? throw new InvalidOperationException("the settings row copy has no CM_SettingsItem");
        if (made.m_inputAlign != null)
            for (int i = made.m_inputAlign.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(made.m_inputAlign.GetChild(i).gameObject);
        // Input children are destroyed and the tooltip removed so each row starts as an empty box.
        MenuScreen.NoTooltip(made);
        // The size and the background are set to the same width so the clickable area and the
        // drawn box match.
        made.SetSize(new Vector2(_width - RowMargin, 50));
        Widen(made.m_background, _width - RowMargin);
        return made;
    }

    /// <summary>Widens a row's box to <paramref name="want"/>, never narrowing
    /// it, and keeps its left edge where it was.</summary>
    private static void Widen(SpriteRenderer box, float want)
    {
        if (box == null || box.sprite == null) return;
        var scale = box.transform.localScale;
        bool simple = box.drawMode == SpriteDrawMode.Simple;
        float current = (simple ? box.sprite.bounds.size.x : box.size.x) * Mathf.Abs(scale.x);
        // A box that is already wide enough, or has no measurable width, is left untouched.
        if (current <= 0f || want <= current) return;
        // The pivot sits inside the sprite's footprint, not necessarily at its
        // middle, so the box is moved back by the pivot's share of the growth.
        if (simple) box.transform.localScale = new Vector3(scale.x * want / current, scale.y, scale.z);
        else box.size = new Vector2(box.size.x * want / current, box.size.y);
        var found = box.sprite;
        float pivot = found.pivot.x / found.rect.width;
        // The move is the pivot's offset from the middle times the growth. A pivot at 0.5 gives no
        // move.
        box.transform.localPosition += box.transform.localRotation *
            new Vector3((0.5f - pivot) * (current - want), 0, 0);
    }

    public void Buttons(params float[] weights)
    {
        // An empty weight list falls back to a single column. Each column's cursor starts at the
        // window's bottom edge.
        _weights = weights.Length > 0 ? weights : new float[] { 1f };
        _cursor  = new float[_weights.Length];
        Array.Fill(_cursor, _under);
    }

    /// <summary>Places a button at the top of whatever its column stood last,
    /// scaled to fit the column.  What the button takes up is measured AFTER
    /// it is scaled.</summary>
    private Rect Place(CM_Item item, int column, bool main)
    {
        // An out-of-range column is clamped to the nearest existing one.
        column = Math.Clamp(column, 0, _weights.Length - 1);
        float total = 0f;
        foreach (var w in _weights) total += w;
        // Gaps come out first, then the rest is split by weight. A width of 600 with weights {1,
        // 1} and a gap of 30 gives a unit of 285, so each column is 285 wide.
        float unit = (_width - ButtonGap * (_weights.Length - 1)) / total;
        float left = _x;
        for (int i = 0; i < column; i++) left += _weights[i] * unit + ButtonGap;

        var column_width  = _weights[column] * unit;
        var holder        = _screen.Holder;

        item.transform.localPosition = Vector3.zero;
        var natural = MenuCanvas.BoxIn(holder, item.GetComponentInChildren<BoxCollider2D>(),
                                       new Rect(0, -25, 300, 50));
        // Main buttons grow to at most MainScale, and no button is scaled past the column's width.
        var factor = Math.Min(main ? MainScale : 1f,
                              natural.width > 0 ? column_width / natural.width : 1f);
        item.transform.localScale *= factor;
        var actual = MenuCanvas.BoxIn(holder, item.GetComponentInChildren<BoxCollider2D>(),
                                      new Rect(0, -25 * factor, 300 * factor, 50 * factor));

        float top = _cursor[column];
        // The button is offset by its measured box so the box's left edge lands on the column and
        // its top lands on the cursor.
        item.transform.localPosition = new Vector3(left - actual.xMin, top - actual.yMax, 0);
        // The column's next button starts one gap below this one.
        _cursor[column] = top - actual.height - ButtonGap;
        return Rect.MinMaxRect(left, top - actual.height, left + actual.width, top);
    }

    public void AddButton(UIText text, Action onClick, bool main = false,
                          int column = 0, bool enabled = true)
    {
        // A disabled main button uses the plain template, not the red one.
        var template = main && enabled && _screen.RedTemplate != null ? _screen.RedTemplate : _screen.SectionTemplate;
        var made = _screen.Button(template,
            enabled ? _screen.Text(text) : MenuText.Tint(_screen.Text(text), MenuTone.Dim), onClick);
        Place(made, column, main);
        // Disabled buttons keep their dimmed look but lose their collider, so they cannot be
        // clicked.
        if (!enabled && made.m_collider != null) made.m_collider.enabled = false;
        MenuScreen.Bright(made, main && enabled);
    }

    /// <summary>A double-take button: the first activation turns the same
    /// button into a red confirm/cancel pair in place, and only confirming
    /// runs <paramref name="onConfirm"/>.</summary>
    public void AddConfirmButton(string id, UIText text, UIText confirm, UIText cancel,
                                 Action onConfirm, bool main = false, int column = 0)
    {
        // While this id is being asked, confirm and cancel are stacked in the same column instead
        // of the original button.
        if (MenuScreens.Asking(id))
        {
            var yes = _screen.Button(_screen.RedTemplate ?? _screen.SectionTemplate, _screen.Text(confirm), onConfirm);
            Place(yes, column, main);
            MenuScreen.Bright(yes, true);
            // Cancel carries an empty action of its own.
            Place(_screen.Button(_screen.SectionTemplate, _screen.Text(cancel), () => { }), column, false);
        }
        else AddButton(text, () => MenuScreens.Ask(id), main, column);
    }

    internal void Finish()
    {
        // Text meshes are rebuilt first, including inactive ones, so every cell is drawn with its
        // final size and overflow before the window takes its content.
        foreach (var text in _window.GetComponentsInChildren<TextMeshPro>(true))
            text.ForceMeshUpdate(true);
        // Rows are handed over in the order they were added, which is the order the window lists
        // them.
        _window.SetContentItems(_rows, 5f);
        _window.SetVisible(true);
    }
}
