using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeUI;

/// <summary>A graphic a mod draws over the game's own crosshair: a ring, a centre dot, ticks round the ring
/// and a mark at a point in the world.</summary>
public sealed class CrosshairAttachment
{
    internal CrosshairAttachment(string id) => Id = id;

    public string Id { get; }

    /// <summary>Whether this attachment is drawn at all.</summary>
    public bool Visible { get; set; }

    /// <summary>The dot at the centre.</summary>
    public bool Dot { get; set; }

    /// <summary>The ring round a shot.</summary>
    public bool Ring { get; set; } = true;

    /// <summary>The radius of the ring at rest, in pixels at normal interface zoom.</summary>
    public float Radius { get; set; } = 34f;

    /// <summary>How many ticks sit round the ring, evenly spaced, the first at the top.</summary>
    public int Ticks { get; set; } = 4;

    /// <summary>How long each tick of the ring is.</summary>
    public float TickLength { get; set; } = 8f;

    /// <summary>How far the ring closes in, from 0, at rest, to 1, half its radius; the change is eased
    /// over time.</summary>
    public float Tighten { get; set; }

    /// <summary>Whether the graphic hides while aiming.</summary>
    public bool HideWhileAiming { get; set; }

    /// <summary>The colour the graphics are drawn in.</summary>
    public Color Colour { get; set; } = UIKitColors.Text;

    /// <summary>A mark at a point in the world: in the accent colour when ok, dimmed otherwise.</summary>
    public void Mark(Vector3 world, bool ok)
    {
        HasMark = true;
        MarkAt = world;
        MarkOk = ok;
    }

    /// <summary>Takes the mark away, until <see cref="Mark"/> places one again.</summary>
    public void ClearMark() => HasMark = false;

    /// <summary>Takes this attachment off the crosshair.</summary>
    public void Remove() => CrosshairAttachments.Remove(this);

    internal bool HasMark;
    internal Vector3 MarkAt;
    internal bool MarkOk;
    internal float Shown;
}

internal static class CrosshairAttachments
{
    private const int MaxTicks = 16;

    private static readonly Registry<CrosshairAttachment> Registered = new();
    private static readonly Dictionary<CrosshairAttachment, Pieces> Built = new();

    /// <summary>
    /// The game crosshair image the pieces were built from; another one means every attachment is built again.
    /// </summary>
    private static nint _builtFor;
    private static Sprite _ring;
    private static Sprite _dot;
    private static Sprite _markRing;

    internal static bool Add(CrosshairAttachment attachment)
    {
        // A non-null result is the reason the id was refused, and nothing is added.
        var blocked = Registered.Add(attachment.Id, attachment);
        if (blocked == null) return true;
        Plugin.Error("ui-crosshair-attachment-not-added",
            $"Crosshair attachment not added: {blocked}.");
        return false;
    }

    internal static void Remove(CrosshairAttachment attachment)
    {
        // Only the registered instance under this id removes it; a different object with the same
        // id leaves both entries as they are.
        if (!Registered.Remove(attachment.Id, attachment)) return;
        if (Built.Remove(attachment, out var pieces) && pieces.Root != null && !pieces.Root.WasCollected)
            UnityEngine.Object.Destroy(pieces.Root);
    }

    /// <summary>Each frame: finds the game's crosshair image, builds the attachments not yet built beside it
    /// (all of them again when the crosshair is another one) and places every one.</summary>
    internal static void LateUpdate()
    {
        try
        {
            var attachments = Registered.Ordered;
            if (attachments.Count == 0) return;
            var layer = GuiManager.CrosshairLayer;
            var template = layer == null || layer.WasCollected ? null : layer.m_circleCrosshair?.m_image;
            if (ForgeCore.NativeObjects.Gone(template)) return;

            if (_builtFor != template.Pointer)
            {
                foreach (var old in Built.Values)
                    if (old.Root != null && !old.Root.WasCollected) UnityEngine.Object.Destroy(old.Root);
                Built.Clear();
                _builtFor = template.Pointer;
            }

            // The pieces sit beside the crosshair, under its parent, with their root where the crosshair is.
            var crosshair = template.transform;
            var canvas = layer!.Root.TryCast<RectTransform>();
            var size = canvas == null ? new Vector2(Screen.width, Screen.height) : canvas.rect.size;
            // Pixels at normal interface zoom are those of a 1080-high canvas.
            var unit = size.y / 1080f;
            foreach (var attachment in attachments)
            {
                if (!Built.TryGetValue(attachment, out var pieces))
                    Built[attachment] = pieces = Build(attachment, template, crosshair.parent);
                Place(attachment, pieces, crosshair.localPosition, size, unit, Time.unscaledDeltaTime);
            }
        }
        catch (Exception error)
        {
            Plugin.Error("ui-crosshair-attachments-failed-update", "Crosshair attachments failed to update: " + error);
        }
    }

    /// <summary>Builds the pieces of one attachment under the crosshair, each a copy of the game's crosshair
    /// image with its own sprite.</summary>
    private static Pieces Build(CrosshairAttachment a, Image template, Transform parent)
    {
        // The sprites are built once and shared by every attachment.
        _ring ??= NativeUi.Build("ForgeUI.CrosshairRing", 128, 128, 100f,
            (x, y) => RingAlpha(x, y, 128, 0.94f, 0.03f));
        // The dot texture is MaxTicks pixels square, and a full-width band (width 1 at radius 0.5)
        // fills it as a solid disc.
        _dot ??= NativeUi.Build("ForgeUI.CrosshairDot", MaxTicks, MaxTicks, 100f,
            (x, y) => RingAlpha(x, y, MaxTicks, 0.5f, 1f));
        _markRing ??= NativeUi.Build("ForgeUI.CrosshairMark", 64, 64, 100f, MarkAlpha);

        var root = new GameObject("ForgeUI.Crosshair." + a.Id) { layer = template.gameObject.layer };
        root.AddComponent<RectTransform>();
        root.transform.SetParent(parent, false);
        // Root gets a RectTransform so its pieces are laid out as UI under the crosshair.
        GameHud.Own(root);

        var pieces = new Pieces { Root = root };
        pieces.Ring = Copy(template, root.transform, _ring, "Ring");
        pieces.Dot = Copy(template, root.transform, _dot, "Dot");
        pieces.Mark = Copy(template, root.transform, _markRing, "Mark");
        for (var index = 0; index < MaxTicks; index++)
            pieces.Ticks[index] = Copy(template, root.transform, UIKitSprites.Pixel, "Tick" + index);
        return pieces;
    }

    /// <summary>Copies the template image without its children or other scripts, sets its sprite and leaves
    /// it hidden.</summary>
    private static Image Copy(Image template, Transform parent, Sprite sprite, string name)
    {
        var gameObject = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        gameObject.name = name;
        // Removed back to front so the child indexes stay valid while deleting.
        for (var index = gameObject.transform.childCount - 1; index >= 0; index--)
            UnityEngine.Object.DestroyImmediate(gameObject.transform.GetChild(index).gameObject);
        foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>())
            if (behaviour.TryCast<Graphic>() == null) UnityEngine.Object.DestroyImmediate(behaviour);

        var image = gameObject.GetComponent<Image>();
        image.sprite = sprite;
        image.enabled = true;
        image.material = null;
        image.type = Image.Type.Simple;
        image.raycastTarget = false;
        image.rectTransform.anchoredPosition = Vector2.zero;
        image.rectTransform.localRotation = Quaternion.identity;
        image.rectTransform.localScale = Vector3.one;
        // Pieces start hidden; Place shows only those it uses.
        gameObject.SetActive(false);
        return image;
    }

    /// <summary>One frame of an attachment's pieces: shown or hidden, eased towards its tightening, coloured,
    /// sized and placed round the centre, and the mark projected from the world.</summary>
    private static void Place(CrosshairAttachment a, Pieces p, Vector3 centre, Vector2 size, float unit, float dt)
    {
        var shown = a.Visible && !HudFocus.Away;
        // SetActive is called only when the state changes, to avoid work every frame.
        if (p.Root.activeSelf != shown) p.Root.SetActive(shown);
        if (!shown) return;

        if (p.Root.transform.localPosition != centre) p.Root.transform.localPosition = centre;
        // Shown eases towards Tighten clamped to 0..1, so out-of-range values cannot shrink the
        // ring below half or grow it.
        a.Shown = Ease.Damp(a.Shown, Ease.Clamp01(a.Tighten), 6.6666665f, dt);

        // Tightening 1 halves the ring: radius 34 at unit 1 gives 17.
        var radius = a.Radius * (1f - 0.5f * a.Shown) * unit;

        if (p.Colour != a.Colour)
        {
            p.Colour = a.Colour;
            p.Ring.color = p.Dot.color = a.Colour;
            foreach (var tick in p.Ticks) tick.color = a.Colour;
        }

        var aimed = CrosshairRules.Drawn(true, a.HideWhileAiming, UIKit.Inventory.Aiming);

        Show(p.Ring, aimed && a.Ring);
        if (aimed && a.Ring) Size(p.Ring, Vector2.zero, radius * 2f, radius * 2f, 0f);
        Show(p.Dot, aimed && a.Dot);
        if (aimed && a.Dot) Size(p.Dot, Vector2.zero, 4f * unit, 4f * unit, 0f);
        // Ticks are clamped to 0..16; at 4 they sit at 90, 0, -90 and -180 degrees, the first at
        // the top.
        var ticks = aimed ? Math.Clamp(a.Ticks, 0, MaxTicks) : 0;
        for (var index = 0; index < MaxTicks; index++)
        {
            var on = index < ticks;
            Show(p.Ticks[index], on);
            if (!on) continue;
            // No division by zero here: this only runs when index < ticks, so ticks is at least 1.
            var degrees = 90f - index * 360f / ticks;
            var radians = degrees * Mathf.Deg2Rad;
            // Each tick sits outside the ring.
            var offset = radius + a.TickLength * unit / 2f + 2f * unit;
            Size(p.Ticks[index], new Vector2(Mathf.Cos(radians) * offset, Mathf.Sin(radians) * offset),
                a.TickLength * unit, 2f * unit, degrees);
        }

        var live = CrosshairRules.Graphics(true, a.HideWhileAiming, UIKit.Inventory.Aiming, false, false, 0,
            a.HasMark) > 0;
        var marked = live && Project(a.MarkAt, size, out var at);
        Show(p.Mark, marked);
        if (!marked) return;
        // The projection is run again because at is not assigned when the short-circuit above
        // skips the first call.
        Project(a.MarkAt, size, out at);
        var colour = a.MarkOk ? UIKitColors.Accent : UIKitColors.Dim;
        if (p.Mark.color != colour) p.Mark.color = colour;
        // The mark is placed relative to the root, which already sits at the centre.
        Size(p.Mark, at - new Vector2(centre.x, centre.y), 22f * unit, 22f * unit, 0f);
    }

    /// <summary>Where a world point falls on a centred canvas of the given size: false while it is behind the
    /// camera.</summary>
    private static bool Project(Vector3 world, Vector2 size, out Vector2 at)
    {
        at = default;
        var camera = HudScreen.WorldCamera();
        if (camera == null) return false;
        var viewport = camera.WorldToViewportPoint(world);
        // Points at or behind the camera plane would project mirrored, so they get no mark.
        if (viewport.z <= 0f) return false;
        at = new Vector2((viewport.x - 0.5f) * size.x, (viewport.y - 0.5f) * size.y);
        return true;
    }

    private static void Show(Image image, bool on)
    {
        if (image.gameObject.activeSelf != on) image.gameObject.SetActive(on);
    }

    private static void Size(Image image, Vector2 at, float width, float height, float degrees)
    {
        var rect = image.rectTransform;
        var size = new Vector2(width, height);
        if (rect.sizeDelta != size) rect.sizeDelta = size;
        if (rect.anchoredPosition != at) rect.anchoredPosition = at;
        var quaternion = Quaternion.Euler(0f, 0f, degrees);
        if (rect.localRotation != quaternion) rect.localRotation = quaternion;
    }

    /// <summary>The ring's alpha, antialiased, sampled at the pixel's centre.</summary>
    private static float RingAlpha(int x, int y, int n, float radius, float width)
    {
        // Pixel centres mapped to -1..1 across the texture.
        var px = (x + 0.5f) / n * 2f - 1f;
        var py = (y + 0.5f) / n * 2f - 1f;
        var dist = MathF.Sqrt(px * px + py * py);
        var aa = 2f / n;
        // Alpha is 1 inside a band of the given width whose outer edge is at radius, fading over
        // about 2 pixels.
        return Ease.Clamp01((width / 2f - MathF.Abs(dist - (radius - width / 2f))) / aa + 0.5f);
    }

    /// <summary>The mark's alpha: an antialiased diamond outline, cut off beyond 0.72 of the half-width from
    /// the centre.</summary>
    private static float MarkAlpha(int x, int y)
    {
        var cx = MathF.Abs((x + 0.5f) / 32f - 1f);
        var cy = MathF.Abs((y + 0.5f) / 32f - 1f);
        var band = cx + cy;
        // A diamond line where |x|+|y| is 0.85, 0.12 wide, blended over one pixel of the 64 px
        // texture.
        var alpha = Ease.Clamp01((0.06f - MathF.Abs(band - 0.85f)) / 0.03125f + 0.5f);
        return MathF.Max(cx, cy) > 0.72f ? 0f : alpha;
    }

    private sealed class Pieces
    {
        public GameObject Root;
        public Image Ring;
        public Image Dot;
        public Image Mark;

        public readonly Image[] Ticks = new Image[MaxTicks];

        /// <summary>
        /// Negative alpha matches no real colour, so the first Place always sets the colours.
        /// </summary>
        public Color Colour = new(0f, 0f, 0f, -1f);
    }
}
