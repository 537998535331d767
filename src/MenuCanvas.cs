using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

namespace ForgeUI;

/// <summary>
/// One menu, drawn as pieces under a root object of its own, placed beneath the
/// thing it overlays. Sprites take the layer, material and sorting layer of a given
/// sprite renderer; texts are copies of a given TextMeshPro, so the menu's type
/// matches the surface the player already reads.
/// </summary>
internal sealed class MenuCanvas
{
    // Pieces are laid down child-by-child through a cursor and reused from pass to
    // pass, rather than created and destroyed every frame.
    private readonly List<SpriteRenderer> _sprites = new();
    /// <summary>
    /// Parallel to _sprites by index: what each piece last drew, so an unchanged piece skips every
    /// Unity setter.
    /// </summary>
    private readonly List<SpriteLast> _spriteLast = new();
    private readonly List<TextMeshPro> _texts = new();
    /// <summary>
    /// Per text piece, the child count last seen under it; Settle flags growth only when that count
    /// rises.
    /// </summary>
    private readonly List<int> _textMeshes = new();
    private readonly List<TextLast> _textLast = new();

    private readonly GameObject _root;
    private readonly Material? _material;
    private readonly int _layer;
    private readonly int _sortingLayer;
    private readonly int _order;
    private readonly TextMeshPro? _textSource;
    private readonly Vector3 _textScale;
    /// <summary>
    /// Keyed on text and size together, since the same string measures differently at another size.
    /// </summary>
    private readonly Dictionary<(string, float), float> _widths = new();
    private int _usedSprites;
    private int _usedTexts;
    private int _next;
    private bool _grown;
    /// <summary>
    /// The cache is emptied wholesale at this size rather than trimmed, so a run of many distinct
    /// labels costs re-measuring from scratch.
    /// </summary>
    private const int MaxWidths = 256;

    internal MenuCanvas(Transform parent, string name, SpriteRenderer spriteLike, TextMeshPro? textLike, int order)
    {
        _layer = spriteLike.gameObject.layer;
        _material = spriteLike.sharedMaterial;
        _sortingLayer = spriteLike.sortingLayerID;
        _order = order;

        _root = new GameObject(name) { layer = _layer };
        _root.transform.SetParent(parent, false);
        _root.transform.localPosition = Vector3.zero;
        _root.transform.localScale = Vector3.one;
        _root.transform.localRotation = Quaternion.identity;

        _textSource = textLike;
        if (textLike != null)
        {
            // Text only. Text copies keep the source's world scale, so sizes given
            // here stay in game units.
            var from = textLike.transform.lossyScale;
            var root = _root.transform.lossyScale;
            // Dividing the source's world scale by the root's makes a copy placed under the root
            // end up at the source's world scale; the 1e-5 floor keeps a zero-scaled root from
            // dividing by zero.
            _textScale = new Vector3(from.x / Math.Max(1e-5f, root.x), from.y / Math.Max(1e-5f, root.y), 1f);
        }
    }

    internal GameObject Root => _root;

    /// <summary>
    /// Turn off the drawing of every renderer beneath the object this menu overlays,
    /// other than the menu's own pieces.
    /// </summary>
    internal void VeilOriginals()
    {
        if (!Alive) return;
        var machine = _root.transform.parent;
        if (machine == null) return;
        foreach (var r in machine.GetComponentsInChildren<Renderer>(true))
        {
            // The menu's own pieces sit under the same parent and must keep drawing.
            if (r == null || r.WasCollected || r.transform.IsChildOf(_root.transform)) continue;
            // Writes only when the flag differs, so calling this every pass leaves settled
            // renderers untouched.
            if (!r.forceRenderingOff) r.forceRenderingOff = true;
        }
    }

    /// <summary>
    /// Blank and disable every text beneath the object this menu overlays, other than
    /// the menu's own, so the game's texts do not show through the menu.
    /// </summary>
    internal void SilenceOriginalTexts()
    {
        if (!Alive) return;
        var machine = _root.transform.parent;
        if (machine == null) return;
        foreach (var text in machine.GetComponentsInChildren<TextMeshPro>(true))
        {
            if (text == null || text.WasCollected || text.transform.IsChildOf(_root.transform)) continue;
            NativeUi.SetText(text, "");
            if (text.enabled) text.enabled = false;
        }
    }

    /// <summary>
    /// A collider in the given space, as an axis-aligned rect. Measured from two
    /// opposite corners of the box carried into that space, so a negative scale axis
    /// still lands in the right place. A null or destroyed collider falls back to the
    /// given rect.
    /// </summary>
    internal static Rect BoxIn(Transform space, BoxCollider2D? collider, Rect fallback)
    {
        if (collider == null || collider.WasCollected) return fallback;
        var t = collider.transform;
        var o = collider.offset;
        var s = collider.size;
        // Two opposite corners carried through both transforms; min and max below reorder them,
        // since a flipped axis swaps which corner ends up lower.
        var a = space.InverseTransformPoint(t.TransformPoint(new Vector3(o.x - s.x / 2f, o.y - s.y / 2f, 0f)));
        var b = space.InverseTransformPoint(t.TransformPoint(new Vector3(o.x + s.x / 2f, o.y + s.y / 2f, 0f)));
        return UnityEngine.Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
    }

    /// <summary>
    /// A rect drawn in from every edge, never turned inside out: a rect narrower
    /// than the cut collapses to a line.
    /// </summary>
    internal static Rect Inset(Rect box, float by) =>
        UnityEngine.Rect.MinMaxRect(box.xMin + by, box.yMin + by, Math.Max(box.xMin + by, box.xMax - by),
            Math.Max(box.yMin + by, box.yMax - by));

    internal bool Alive => _root != null && !_root.WasCollected;
    /// <summary>
    /// Reports and resets in one call, so each growth is seen once by whoever polls it.
    /// </summary>
    internal bool TakeGrown()
    {
        var had = _grown;
        _grown = false;
        return had;
    }

    /// <summary>
    /// The top sorting order among an item's sprite and mesh renderers, so a menu
    /// can be stacked above it.
    /// </summary>
    internal static int TopOrder(Component item)
    {
        // Starts at zero, so an item whose renderers all sort below zero still reports zero.
        var order = 0;
        foreach (var r in item.GetComponentsInChildren<SpriteRenderer>(true)) order = Math.Max(order, r.sortingOrder);
        foreach (var r in item.GetComponentsInChildren<MeshRenderer>(true)) order = Math.Max(order, r.sortingOrder);
        return order;
    }

    internal void Begin()
    {
        // Pieces are reclaimed from index zero each pass; the order counter restarts too, so the
        // same draw sequence reproduces the same orders and hits the caches.
        _usedSprites = _usedTexts = 0;
        _next = 0;
    }

    internal void Plate(Rect box, float cut, Color colour)
    {
        if (cut <= 0f)
        {
            // A zero or negative cut means square corners, drawn as a plain stretched pixel.
            Put(UIKitSprites.Pixel, box.center.x, box.center.y, box.width, box.height, 0f, 0f, colour);
            return;
        }
        // Sliced, so the cut corners stay the same size whatever the box is.
        Put(UIKitSprites.Chamfer, box.center.x, box.center.y, box.width, box.height,
            Math.Min(cut, Math.Min(box.width, box.height) / 2f), 0f, colour);
    }

    /// <summary>
    /// Unlike Plate, the cut is floored at one, since Put treats a cut of zero as unsliced and a
    /// line frame needs slicing.
    /// </summary>
    internal void Frame(Rect box, float cut, Color colour) =>
        Put(UIKitSprites.ChamferLine, box.center.x, box.center.y, box.width, box.height,
            Math.Max(1f, Math.Min(cut, Math.Min(box.width, box.height) / 2f)), 0f, colour);

    internal void Rect(Rect box, Color colour, float degrees = 0f) =>
        Put(UIKitSprites.Pixel, box.center.x, box.center.y, box.width, box.height, 0f, degrees, colour);

    /// <summary>A sprite stretched to fill its box, sized against its natural bounds.</summary>
    internal void Picture(Sprite sprite, Rect box, Color colour)
    {
        var natural = sprite.bounds.size;
        // A zero-sized sprite would make the scale divide by zero, so it is skipped and takes no
        // piece.
        if (natural.x <= 0f || natural.y <= 0f) return;
        Put(sprite, box.center.x, box.center.y, box.width / natural.x, box.height / natural.y, 0f, 0f, colour);
    }

    /// <summary>
    /// A pictogram, fitted inside its box by <see cref="IconFit"/> rather than
    /// stretched to fill it, so it keeps its own aspect.
    /// </summary>
    internal void Icon(Sprite sprite, Rect box, Color colour)
    {
        var bounds = sprite.bounds.size;
        var (w, h) = IconFit.Fit(box.width, box.height, bounds.x, bounds.y);
        if (w <= 0f || h <= 0f) return;
        Put(sprite, box.center.x, box.center.y, w / bounds.x, h / bounds.y, 0f, 0f, colour);
    }

    /// <summary>
    /// A single-line label laid in game units. Returns the width it prints at:
    /// the natural width, or, when <paramref name="fit"/> makes it shrink, the
    /// smaller of the fit and the shrunk width.
    /// </summary>
    internal float Text(string text, float x, float y, float size, Color colour, HudAlign align = HudAlign.Left,
        float fit = 0f, bool rich = false)
    {
        if (string.IsNullOrEmpty(text)) return 0f;
        var label = TakeText(out var index);
        if (label == null) return 0f;
        var last = _textLast[index];
        // The order advances even on a cache hit, so later pieces keep the orders they had last
        // pass.
        var order = _order + _next++;
        // Wrap is checked so a piece last used as a paragraph is fully redone as a single line.
        if (last.Text == text && !last.Wrap && last.X == x && last.Y == y && last.Size == size
            && last.Colour == colour && last.Align == align && last.Fit == fit && last.Rich == rich
            && last.Order == order) return last.Shown;
        var scale = _textScale;

        label.richText = rich;
        label.enableWordWrapping = false;
        label.enableAutoSizing = false;
        // Font size is in the copy's own units; dividing by its scale makes size a height in the
        // menu's local units.
        label.fontSize = size / Math.Max(1e-5f, scale.y);
        NativeUi.SetText(label, text);

        var preferred = label.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x * scale.x;
        var shown = preferred;
        label.overflowMode = TextOverflowModes.Overflow;
        // Box width is the natural width plus one size of slack, at least one unit, so a label is
        // never wrapped or cut by its own rect.
        var wrap = Math.Max(preferred, 1f) + size;
        if (fit > 0f && preferred > fit)
        {
            // Shrink to fit, but to no less than 60%; past that the label is cut
            // with an ellipsis.
            var factor = Math.Max(0.6f, fit / preferred);
            label.fontSize = (size * factor) / Math.Max(1e-5f, scale.y);
            shown = Math.Min(fit, preferred * factor);
            wrap = fit;
            if (preferred * factor > fit) label.overflowMode = TextOverflowModes.Ellipsis;
        }

        var rect = label.rectTransform;
        rect.pivot = new Vector2(align == HudAlign.Centre ? 0.5f : (align == HudAlign.Left ? 0f : 1f), 0.5f);
        label.alignment = align == HudAlign.Centre ? TextAlignmentOptions.Midline
            : align == HudAlign.Left ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.MidlineRight;
        // The 1.6 height gives the line room above and below its midline at this size.
        rect.sizeDelta = new Vector2(wrap / Math.Max(1e-5f, scale.x), (size * 1.6f) / Math.Max(1e-5f, scale.y));
        label.transform.localPosition = new Vector3(x, y, 0f);
        label.color = colour;
        Settle(index, label, order);
        _textLast[index] = new TextLast
        {
            Text = text, X = x, Y = y, Size = size, Colour = colour, Align = align, Fit = fit, Rich = rich,
            Order = order, Shown = shown
        };
        return shown;
    }

    /// <summary>
    /// A reading as its figure and, smaller and in its own colour, its unit, printed
    /// as one left-aligned label.
    /// </summary>
    internal float Quantity(string value, string unit, float x, float y, float size,
        Color valueColour, Color unitColour, float fit = 0f)
    {
        // Both parts pass through RichText.Plain so markup in the value or unit cannot break the
        // wrapper.
        var markup = unit.Length == 0 ? value
            : RichText.Plain(value) + "<size=45%><space=0.25em><color=#" + MenuLook.Hex(unitColour)
              + ">" + RichText.Plain(unit) + "</color></size>";
        // Rich text is turned on only when the unit markup was added, so a bare value prints its
        // characters literally.
        return Text(markup, x, y, size, valueColour, HudAlign.Left, fit, rich: unit.Length > 0);
    }
    /// <summary>
    /// How wide a label renders at a size, in the same local units the menu places
    /// things in, without spending a printed piece on it.
    ///
    /// It measures on the first text piece of the pool, setting its font size only
    /// for the measurement and putting it back after. When the pool is empty it
    /// seeds it with one piece that is not counted as printed. Results are cached.
    /// </summary>
    internal float TextWidth(string text, float size)
    {
        if (string.IsNullOrEmpty(text) || _textSource == null) return 0f;
        if (_widths.TryGetValue((text, size), out var known)) return known;
        var label = _texts.Count > 0 ? _texts[0] : null;
        if (label == null)
        {
            label = TakeText(out _);
            if (label == null) return 0f;
            // TakeText counted the seeded piece as used; undoing that lets the next printed label
            // take piece zero, and the cleared record forces that label to be fully laid out.
            _usedTexts--;   // a measurement is not a printed piece
            _textLast[0] = default;
        }
        var saved = label.fontSize;
        var savedAuto = label.enableAutoSizing;
        label.enableAutoSizing = false;
        label.fontSize = size / Math.Max(1e-5f, _textScale.y);
        var width = label.GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x
                    * _textScale.x;
        label.fontSize = saved;
        label.enableAutoSizing = savedAuto;
        if (_widths.Count >= MaxWidths) _widths.Clear();
        return _widths[(text, size)] = width;
    }
    /// <summary>A text block that wraps and shrinks to its box.</summary>
    internal void Paragraph(string text, Rect box, float size, Color colour, bool rich = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        var label = TakeText(out var index);
        if (label == null) return;
        var last = _textLast[index];
        var order = _order + _next++;
        if (last.Text == text && last.Wrap && last.X == box.xMin && last.Y == box.yMax && last.Width == box.width
            && last.Height == box.height && last.Size == size && last.Colour == colour && last.Rich == rich
            && last.Order == order) return;
        var scale = _textScale;

        label.richText = rich;
        label.enableWordWrapping = true;
        label.overflowMode = TextOverflowModes.Ellipsis;
        label.fontSizeMax = size / Math.Max(1e-5f, scale.y);
        // Auto-sizing may drop to 60% of the given size, the same floor single-line labels use.
        label.fontSizeMin = label.fontSizeMax * 0.6f;
        label.enableAutoSizing = true;

        var rect = label.rectTransform;
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(box.width / Math.Max(1e-5f, scale.x), box.height / Math.Max(1e-5f, scale.y));
        label.alignment = TextAlignmentOptions.TopLeft;
        NativeUi.SetText(label, text);
        label.transform.localPosition = new Vector3(box.xMin, box.yMax, 0f);
        label.color = colour;
        Settle(index, label, order);
        _textLast[index] = new TextLast
        {
            Text = text, X = box.xMin, Y = box.yMax, Width = box.width, Height = box.height,
            Size = size, Colour = colour, Rich = rich, Order = order, Wrap = true
        };
    }

    /// <summary>
    /// Hide the pieces this pass did not claim. They stay in the pool for the next
    /// pass.
    /// </summary>
    internal void End()
    {
        // Pieces past the used count are hidden, not destroyed, so the pool only ever grows.
        for (var i = _usedSprites; i < _sprites.Count; i++) Hide(_sprites[i]);
        for (var i = _usedTexts; i < _texts.Count; i++) Hide(_texts[i]);
    }

    internal void Clear()
    {
        Begin();
        End();
    }

    internal void Destroy()
    {
        if (!Alive) return;
        // Deactivated first because Destroy takes effect only at frame end, which would leave the
        // menu showing for the rest of this frame.
        _root.SetActive(false);
        UnityEngine.Object.Destroy(_root);
    }

    private static void Hide(Component piece)
    {
        if (piece != null && !piece.WasCollected && piece.gameObject.activeSelf) piece.gameObject.SetActive(false);
    }

    private void Put(Sprite? sprite, float x, float y, float w, float h, float cut, float degrees, Color colour)
    {
        if (!Alive) return;
        // Claimed before the growth check, so the index equals the count exactly when a new piece
        // is needed.
        int index = _usedSprites++;
        if (index == _sprites.Count)
        {
            var go = new GameObject("Piece") { layer = _layer };
            go.transform.SetParent(_root.transform, false);
            var renderer = go.AddComponent<SpriteRenderer>();
            if (_material != null) renderer.sharedMaterial = _material;
            renderer.sortingLayerID = _sortingLayer;
            _sprites.Add(renderer);
            _spriteLast.Add(default);
            _grown = true;
        }
        var piece = _sprites[index];
        if (!piece.gameObject.activeSelf) piece.gameObject.SetActive(true);
        var order = _order + _next++;
        var sliced = cut > 0f;
        var last = _spriteLast[index];
        if (last.Sprite == sprite && last.X == x && last.Y == y && last.W == w && last.H == h
            && last.Cut == cut && last.Degrees == degrees && last.Colour == colour
            && last.Order == order && last.Sliced == sliced) return;
        if (piece.sprite != sprite) piece.sprite = sprite;

        var t = piece.transform;
        t.localPosition = new Vector3(x, y, 0f);
        t.localRotation = degrees == 0f ? Quaternion.identity : Quaternion.Euler(0f, 0f, degrees);
        if (sliced)
        {
            // Sliced and scaled by the cut, so the corner keeps its size whatever
            // the box is.
            piece.drawMode = SpriteDrawMode.Sliced;
            // Scale carries the corner size and piece.size the box in corner units: a 40 by 20 box
            // cut 4 becomes size 10 by 5 at scale 4.
            t.localScale = new Vector3(cut, cut, 1f);
            piece.size = new Vector2(w / cut, h / cut);
        }
        else
        {
            piece.drawMode = SpriteDrawMode.Simple;
            t.localScale = new Vector3(w, h, 1f);
        }
        piece.color = colour;
        piece.sortingOrder = order;
        _spriteLast[index] = new SpriteLast
        {
            Sprite = sprite, X = x, Y = y, W = w, H = h, Cut = cut, Degrees = degrees,
            Colour = colour, Order = order, Sliced = sliced
        };
    }

    private TextMeshPro? TakeText(out int index)
    {
        index = _usedTexts;
        // Index -1 tells callers nothing was claimed; the used count is left unchanged.
        if (_textSource == null || _textSource.WasCollected || !Alive) { index = -1; return null; }
        _usedTexts++;
        if (index == _texts.Count)
        {
            var go = UnityEngine.Object.Instantiate(_textSource.gameObject, _root.transform);
            go.name = "Text";
            NativeUi.StripLocalization(go);
            // A copy of a text the game has switched off would inherit the disabled
            // renderer and never draw.
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
                if (renderer.forceRenderingOff) renderer.forceRenderingOff = false;
            // The copy is taken from a TextMeshPro's own object, so missing the component means
            // the source changed under it.
            var label = go.GetComponent<TextMeshPro>() ?? throw new InvalidOperationException("the menu text copy has no TextMeshPro");
            // Drop the extra layers the source text carries.
            Hud.StripExtraLayers(go, label);
            label.enableAutoSizing = false;
            label.enabled = true;
            go.transform.localRotation = Quaternion.identity;
            // The scale from the constructor keeps copies at the source's world scale.
            go.transform.localScale = _textScale;
            // Make sure the renderer that draws the text's mesh is on.
            var meshRenderer = go.GetComponent<MeshRenderer>();
            if (meshRenderer != null) meshRenderer.enabled = true;
            _texts.Add(label);
            _textMeshes.Add(0);
            _textLast.Add(default);
            _grown = true;
        }
        var reused = _texts[index];
        if (!reused.gameObject.activeSelf) reused.gameObject.SetActive(true);
        return reused;
    }

    /// <summary>
    /// Rebuild a text piece's mesh and put it in this menu's sorting layer and at its
    /// order. When the piece has gained child objects since last seen, the menu is
    /// flagged as grown.
    /// </summary>
    private void Settle(int index, TextMeshPro label, int order)
    {
        // Built now so sizes and child meshes are current before the child count is compared.
        label.ForceMeshUpdate(true, false);
        label.sortingLayerID = _sortingLayer;
        label.sortingOrder = order;
        var mesh = label.transform.childCount;
        if (mesh <= _textMeshes[index]) return;
        _textMeshes[index] = mesh;
        _grown = true;
    }

    private struct SpriteLast
    {
        internal Sprite? Sprite;
        internal float X, Y, W, H, Cut, Degrees;
        internal Color Colour;
        internal int Order;
        internal bool Sliced;
    }

    private struct TextLast
    {
        internal string Text;
        internal float X, Y, Size, Width, Height, Shown, Fit;
        internal Color Colour;
        internal int Order;
        internal HudAlign Align;
        internal bool Wrap, Rich;
    }
}
