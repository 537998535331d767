using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// Draws small HUD things every frame without re-applying what has not changed.
/// Writing a label's text re-places all of its glyphs even when the text is the same,
/// so each write is guarded by what the label last showed, and positions, scales and
/// colours by what they last were.
/// </summary>
public static class HudDraw
{
    // What each label last showed, keyed by the label's native pointer rather than
    // the managed wrapper, so every wrapper around one object shares the same entry.
    private static readonly Dictionary<IntPtr, string> Shown = [];

    // A label's measured width, which placing a label needs every frame. It never
    // changes while the text and the size stay the same.
    private static readonly Dictionary<IntPtr, (string Text, float Size, float Width)> Measured = [];

    /// <summary>Drops what is remembered about every label.</summary>
    internal static void Forget()
    {
        // Both tables are keyed by native pointer, so after the native objects go a new label
        // could reuse an address and inherit stale text or widths; clearing both drops that.
        Shown.Clear();
        Measured.Clear();
    }

    /// <summary>
    /// Shows or hides a game object, writing only when the value changes.
    /// </summary>
    public static void SetActive(Component component, bool active)
    {
        if (component.gameObject.activeSelf != active)
        {
            component.gameObject.SetActive(active);
        }
    }

    /// <summary>Sets a label's text, writing only when the text actually changes.</summary>
    public static void SetText(TextMeshPro text, string value)
    {
        var ptr = ((Il2CppObjectBase)text).Pointer;
        // A hit returns before touching the label, so text set on it by anything other than this
        // method is not rewritten until the value passed here changes.
        if (Shown.TryGetValue(ptr, out var shown) && ReferenceEquals(shown, value) || (shown is not null && string.Equals(shown, value, StringComparison.Ordinal)))
        {
            return;
        }

        // The cache entry is written only after the label takes the text, so a throwing write
        // leaves the old entry and the next call tries again.
        text.SetText(value, true);
        Shown[ptr] = value;
    }

    /// <summary>
    /// Draws a flat sprite over a w x h box whose right edge is at <paramref name="right"/>
    /// and whose middle is at <paramref name="centre"/> in the HUD's own space, written only
    /// for the value that changed. <paramref name="aspect"/> multiplies the height's scale.
    /// </summary>
    public static void Box(SpriteRenderer sprite, float right, float centre, float width, float height, Color colour, float aspect = 1f)
    {
        SetActive(sprite, true);
        var at = sprite.transform;
        var position = new Vector3(right - width / 2f, centre, 0f);
        if (at.localPosition != position) { at.localPosition = position; }
        var scale = new Vector3(width, height * aspect, 1f);
        if (at.localScale != scale) { at.localScale = scale; }
        if (sprite.color != colour) { sprite.color = colour; }
    }

    /// <summary>
    /// Draws a frame made of four lines: the top edge, the bottom edge, then the two sides.
    /// </summary>
    public static void Frame(SpriteRenderer[] lines, float right, float centre, float width, float height, Color colour)
    {
        // The top and bottom lines sit half a unit inside the frame's edges, so a 1-unit line lies
        // wholly within the height; with height 20 at centre 0 they sit at 9.5 and -9.5.
        Box(lines[0], right, centre + height / 2f - 0.5f, width, 1f, colour);
        Box(lines[1], right, centre - height / 2f + 0.5f, width, 1f, colour);
        // Box places by the right edge, so the left side's right edge is one unit in from the
        // frame's left: with right 100 and width 40 it covers 60 to 61.
        Box(lines[2], right - width + 1f, centre, 1f, height, colour);
        Box(lines[3], right, centre, 1f, height, colour);
    }

    /// <summary>
    /// Writes a label's text, size, place and colour, and returns its width. The label is
    /// left-aligned with a left pivot and placed by its measured width, either centred on
    /// <paramref name="x"/> or ending at it. <paramref name="maxWidth"/> shrinks a line
    /// that would not fit to that width.
    /// </summary>
    public static float Line(HudElement hud, TextMeshPro text, string value, float px, float x, float centre, Color colour, bool centred, float maxWidth = 0f)
    {
        SetActive(text, true);
        SetText(text, value);
        var size = hud.Px(px);
        if (Math.Abs(text.fontSize - size) > 0.001f)
        {
            text.fontSize = size;
        }

        var width = Measure(text, value, size);
        if (maxWidth > 0f && width > maxWidth)
        {
            // The width scales with the size, so the font shrinks by the same ratio: width 200
            // against maxWidth 150 takes size 12 to 9.
            size *= maxWidth / width;
            width = maxWidth;
            // Written straight away because this size was never compared with the label's, and the
            // cached width is for the unshrunk size.
            text.fontSize = size;
        }

        if (text.alignment != TextAlignmentOptions.MidlineLeft)
        {
            text.alignment = TextAlignmentOptions.MidlineLeft;
        }

        if (text.rectTransform.pivot.x != 0f)
        {
            // Only x is checked; a pivot with x 0 and any y is left as it is.
            text.rectTransform.pivot = new Vector2(0f, 0.5f);
        }

        // The width is the measured one, so this places correctly only while the alignment and
        // pivot set above hold.
        var left = centred ? x - width / 2f : x - width;
        var at = new Vector3(left, centre, 0f);
        if (text.transform.localPosition != at)
        {
            text.transform.localPosition = at;
        }

        if (text.color != colour)
        {
            text.color = colour;
        }

        return width;
    }

    /// <summary>
    /// How wide a label's text comes to in its own HUD space at this font size: TMP
    /// reports widths in its own line space, and the label's own scale maps that into
    /// HUD units.
    /// </summary>
    public static float Measure(TextMeshPro text, string value, float size)
    {
        var ptr = ((Il2CppObjectBase)text).Pointer;
        // The size must match exactly, so any change in the pixel size re-measures.
        if (Measured.TryGetValue(ptr, out var cached) && cached.Text == value && cached.Size == size)
        {
            return cached.Width;
        }

        float x;
        if (text.text == value && Math.Abs(text.fontSize - size) <= 0.001f)
        {
            // The label already shows this text at this size, so its mesh gives the width as
            // drawn; the larger of the preferred and drawn widths is used.
            text.ForceMeshUpdate(true, false);
            x = Math.Max(text.preferredWidth, text.textBounds.size.x) * text.transform.localScale.x;
        }
        else
        {
            var preferred = text.GetPreferredValues(value, float.PositiveInfinity, float.PositiveInfinity);
            // Preferred values come at the label's current font size, so the width is rescaled to
            // the asked size: 100 at font 10 asked at 12 gives 120, times the x scale. The 0.01
            // floor keeps a zero font size from dividing by zero.
            x = preferred.x * text.transform.localScale.x * (size / Math.Max(text.fontSize, 0.01f));
        }

        Measured[ptr] = (value, size, x);
        return x;
    }
}
