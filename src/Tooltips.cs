using System;
using CellMenu;
using ForgeCore;
using UnityEngine;

namespace ForgeUI;

/// <summary>A tooltip box, for a Raw surface that is drawn, not built: measure the text, lay the box
/// out with <see cref="TooltipLayout.Place"/>, draw box then text, and the two cannot disagree.</summary>
internal static class MenuTooltip
{
    private static readonly Color Box = new(0.030f, 0.040f, 0.047f, 0.94f);

    internal static void Draw(MenuCanvas canvas, Rect anchor, string text, float size, Rect bounds)
    {
        if (string.IsNullOrEmpty(text)) return;
        var padX = size * 0.6f;
        // The width cap never goes below four text sizes, even when the bounds are narrower.
        var maxWidth = Math.Max(size * 4f, bounds.width - 2f * padX);
        var width = Math.Min(canvas.TextWidth(text, size), maxWidth) + 2f * padX;
        var height = size * 1.7f;
        (float cx, float cy) = TooltipLayout.Place(
            anchor.center.x, anchor.center.y, anchor.height / 2f, width, height, size * 0.4f,
            bounds.center.x, bounds.center.y, bounds.width / 2f, bounds.height / 2f, out _);
        var box = new Rect(cx - width / 2f, cy - height / 2f, width, height);
        var r = height * 0.22f;
        canvas.Plate(box, r, Box);
        canvas.Frame(box, r, MenuLook.LineDim);
        canvas.Text(text, cx, cy, size, MenuLook.Text, HudAlign.Centre, maxWidth, false);
    }
}

/// <summary>One menu bar button's tooltip: its canvas, the box it is laid out against, and the text
/// it currently shows.</summary>
internal sealed class MenuBarTooltip
{
    private readonly MenuCanvas _canvas;
    private readonly Rect _box;
    private string _shown;

    private MenuBarTooltip(MenuCanvas canvas, Rect box)
    {
        _canvas = canvas;
        _box = box;
    }

    internal static MenuBarTooltip On(CM_MenuBarItem item)
    {
        var sprite = item.GetComponentInChildren<SpriteRenderer>(true);
        var label = item.GetComponentInChildren<TMPro.TextMeshPro>(true);
        if (sprite == null || label == null)
        {
            Plugin.Error("ui-menu-bar-button-has-no-sprite", "Menu bar button '" + item.gameObject.name +
                                                             "' has no sprite or text to draw a tooltip with; it shows none.");
            return null;
        }
        var box = MenuCanvas.BoxIn(item.transform, item.GetComponent<BoxCollider2D>(),
            new Rect(0, -20f, 160f, 40f));
        return new MenuBarTooltip(new MenuCanvas(item.transform, "ForgeUI.MenuBarTooltip",
            sprite, label, MenuCanvas.TopOrder(item) + 5), box);
    }

    /// <summary>Draw the focused button's tooltip; draw nothing when there is none for it.</summary>
    internal void Show(string text, bool hover)
    {
        var wanted = hover && !string.IsNullOrEmpty(text) ? text : null;
        // Redraws only when the text changes, and never on a destroyed canvas.
        if (wanted == _shown || !_canvas.Alive) return;
        _shown = wanted;
        _canvas.Begin();
        if (wanted != null)
        {
            var size = _box.height * 0.42f;
            // The tooltip may land within four box widths either side and up to six box heights
            // below, plus the box's own height.
            var bounds = new Rect(_box.center.x - _box.width * 4f, _box.yMin - _box.height * 6f,
                                   _box.width * 8f, _box.height * 6f + _box.height);
            MenuTooltip.Draw(_canvas, _box, wanted, size, bounds);
        }
        _canvas.End();
    }

    internal void Destroy() => _canvas.Destroy();
}
