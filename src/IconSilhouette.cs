using System;
using System.Collections.Generic;
using ForgeCore;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeUI;

/// Readable copies of icon sprites, in two grades.
///
/// The HUD grade repaints the icon as a white silhouette. Each pixel's shade comes from its
/// brightest channel and is lifted to a floor. The icon keeps its own alpha, and the copy keeps
/// the source's full frame.
///
/// The menu grade keeps the icon's colours and trims the frame to the drawn pixels.
static class IconSilhouette
{
    // A clamped remap, not a flat constant. The darkest drawn pixel sits at this floor and the
    // brightest at full white.
    private const float HudFloor = 0.6f;

    private sealed record Look(bool White, bool Trim, string Name)
    {
        internal readonly Dictionary<nint, (Sprite Source, Sprite Copy)> Made = new();
    }

    private static readonly Look Hud  = new(White: true, Trim: false, Name: "bright");
    private static readonly Look Menu = new(White: false, Trim: true, Name: "menu");

    /// The HUD grade: a white silhouette over the source's full frame.
    internal static Sprite Of(Sprite source) => Get(source, Hud);

    /// The menu grade: the source's own colours, trimmed to the drawn pixels.
    internal static Sprite Trimmed(Sprite source) => Get(source, Menu);

    /// Each copy is made once per source sprite, kept for the rest of the run and never revoked.
    /// A copy that fails is remembered as null. It is reported once and not retried.
    private static Sprite Get(Sprite source, Look look)
    {
        // A hit counts only while the cached source is alive and still at the same pointer, so a
        // pointer reused by a new sprite gets a fresh copy instead of a stale one.
        if (look.Made.TryGetValue(source.Pointer, out var made) && made.Source != null && made.Source.Pointer == source.Pointer) return made.Copy;

        Sprite o;
        try { o = Build(source, look); }
        catch (Exception ex) { Plugin.Error("ui-icon-could-not-be-copied", $"Icon '{source.name}' could not be copied ({look.Name}) and is not drawn: {ex}"); o = null; }

        // A failed build is stored as null, so the next call returns null from the cache rather
        // than retrying and reporting again.
        look.Made[source.Pointer] = (source, o);
        return o;
    }

    /// The brightest channel of a pixel.
    private static int Light(Color32 p) => Math.Max(p.r, Math.Max(p.g, p.b));

    /// Copies the sprite's part of its texture.
    ///   - *Shape* is set by alpha. A pixel with alpha above 8 counts as drawn.
    ///   - *Size* comes from the drawn pixels when the look trims, and from the whole sprite
    ///     otherwise.
    ///   - *Colour* is white for the HUD grade, shaded by each pixel's brightest channel relative
    ///     to the brightest drawn pixel.
    private static Sprite Build(Sprite source, Look look)
    {
        var r = source.textureRect;
        var px = (int)r.x;
        var py = (int)r.y;
        // A zero-sized rectangle is raised to one pixel, because a texture cannot be created with
        // zero width or height.
        var w = Math.Max(1, (int)r.width);
        var h = Math.Max(1, (int)r.height);

        var src = source.texture;

        // GPU read-back: the source texture need not be readable. It is blitted into a temporary
        // render texture, and the sprite's rectangle is read from there.
        var gpu = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, look.White ? RenderTextureReadWrite.Linear : RenderTextureReadWrite.sRGB);
        var restore = RenderTexture.active;
        Texture2D copy;
        try
        {
            Graphics.Blit(src, gpu);
            RenderTexture.active = gpu;

            copy = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "ForgeUI " + look.Name + " " + source.name, hideFlags = HideFlags.HideAndDontSave };
            copy.ReadPixels(new Rect(px, py, w, h), 0, 0, false);
        }
        finally
        {
            // The previous active target is restored before the temporary is released. This holds
            // even when the read fails, so no released texture stays active.
            RenderTexture.active = restore;
            RenderTexture.ReleaseTemporary(gpu);
        }

        var pixels = Il2CppArrays.ToManaged(copy.GetPixels32());

        // Peak light, for normalising the shade, and the bounds of the drawn pixels.
        var peak = 1;
        // Min above max marks "nothing drawn yet", and trimming then falls back to the full frame.
        // Peak starts at 1 so the shade division never divides by zero.
        var minX = w; var maxX = -1; var minY = h; var maxY = -1;
        for (var i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            if (p.a <= 8) continue;

            peak = Math.Max(peak, Light(p));

            var x = i % w;
            // Row order follows GetPixels32, which starts at the bottom row, so these bounds match
            // Sprite.Create's bottom-left rectangle coordinates.
            var y = i / w;
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
        }

        if (look.White)
        {
            // Alpha keeps the icon's own shape. RGB is the same shade three times.
            for (var i = 0; i < pixels.Length; i++)
            {
                var p = pixels[i];
                // The shade maps linearly from the floor to white. With peak 200, a pixel whose
                // brightest channel is 0 gets 153, one at 100 gets 204, and one at 200 gets 255.
                var light = (byte)Math.Round(255f * (HudFloor + (1f - HudFloor) * Math.Clamp((float)Light(p) / peak, 0f, 1f)));
                pixels[i] = new Color32(light, light, light, p.a);
            }

            Il2CppArrays.Upload(copy, pixels);
        }

        // Making the texture unreadable frees its CPU copy. It must come after GetPixels32 and
        // Upload, which need that copy.
        copy.Apply(updateMipmaps: false, makeNoLongerReadable: true);

        // The menu grade falls back to the full frame when no pixel has alpha above 8.
        var bounds = look.Trim && maxX >= minX ? new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1) : new Rect(0, 0, w, h);

        var o = Sprite.Create(copy, bounds, new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
        o.name = copy.name;
        o.hideFlags = HideFlags.HideAndDontSave;
        return o;
    }
}
