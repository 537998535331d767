using System;
using CellMenu;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// How a lobby button copy is drawn: a menu plate with its title, note and tooltip, on a
/// canvas of its own over the copied button.
/// </summary>
internal sealed class LobbyButtonSkin
{
    /// <summary>The plate's colour.</summary>
    private static readonly UnityEngine.Color Plate = new(0.03f, 0.04f, 0.047f, 0.86f);

    /// <summary>
    /// Lighter and more opaque than Plate, drawn while the pointer is over the button.
    /// </summary>
    private static readonly UnityEngine.Color PlateHover = new(0.09f, 0.115f, 0.13f, 0.92f);

    private readonly MenuCanvas _canvas;

    /// <summary>The button's rectangle on its canvas.</summary>
    private readonly Rect _box;

    private LobbyButtonSkin(MenuCanvas canvas, Rect box)
    {
        _canvas = canvas;
        _box = box;
    }

    /// <summary>The decoration for a copy of the game's own lobby button, or null if it has no drawing to borrow.</summary>
    internal static LobbyButtonSkin On(CM_LobbyScrollItem item)
    {
        var renderers = item.GetComponentsInChildren<SpriteRenderer>(true);
        var texts = item.GetComponentsInChildren<TMPro.TextMeshPro>(true);
        // Either missing means nothing to build the canvas from; the copy then keeps the
        // original's look.
        if (renderers.Length == 0 || texts.Length == 0)
        {
            Plugin.Error("ui-lobby-button-copy-has-no-sprite", "A lobby button copy has no sprite or text to draw with; it shows as the APPAREL button.");
            return null;
        }
        // Drawn above the game's own graphics.
        var above = MenuCanvas.TopOrder(item) + 1;
        // The copied labels are blanked; the skin draws the texts itself.
        foreach (var label in texts)
            NativeUi.SetText(label, "");
        // The button's box from its collider, or a default size.
        var box = MenuCanvas.BoxIn(item.transform,
            item.m_collider ?? item.GetComponent<BoxCollider2D>(),
            new Rect(-225f, -27.5f, 450f, 55f));
        var canvas = new MenuCanvas(item.transform, "ForgeUI.ButtonLook",
            renderers[0], texts[0], above);
        canvas.VeilOriginals();
        return new LobbyButtonSkin(canvas, box);
    }

    /// <summary>A button's face: a menu plate with its title in the middle and its note at the right.</summary>
    internal void Draw(string title, string note, bool hover, string tip)
    {
        var box = _box;
        var height = box.height;
        // A plate with a frame and a corner band, sized by the button's height.
        var corner = Math.Min(14f, height * 0.26f);
        var canvas = _canvas;
        canvas.Begin();
        canvas.Plate(box, corner, hover ? PlateHover : Plate);
        canvas.Frame(box, corner, hover ? MenuLook.Line : MenuLook.Faded(MenuLook.Line, 0.92f));
        canvas.Picture(UIKitSprites.CornerBand,
            new Rect(box.xMin, box.yMax - 2f * corner, 2f * corner, 2f * corner), MenuLook.Line);
        var rightReach = 0f;
        if (!string.IsNullOrEmpty(note))
            rightReach = canvas.Text(note, box.xMax - height * 0.4f, box.center.y,
                height * 0.34f, MenuLook.Dim, HudAlign.Right, box.width * 0.3f) + height * 0.3f;
        var centre = box.center;
        // The title is centred, so the space it can take is reduced symmetrically by the wider of
        // the note's reach and the corner band.
        var available = box.width - 2f * Math.Max(rightReach + height * 0.4f, 2f * corner);
        canvas.Text(title, centre.x, centre.y, height * 0.5f, MenuLook.Line, HudAlign.Centre, available);
        // The tooltip, while hovered, may reach well beyond the button.
        if (tip != null)
            MenuTooltip.Draw(canvas, box, tip, height * 0.36f,
                new Rect(box.xMin - box.width, box.yMin - 4f * height, 3f * box.width, 9f * height));
        canvas.End();
    }
}
