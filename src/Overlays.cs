/*
 * Builds textures and materials for screen overlays and places pieces on the stage that
 * ScreenLayer provides. LoadPicture reads an image file, decodes it and box-averages it down by a
 * whole-number factor into a Picture. MaskedPicture multiplies that picture's alpha by a shape
 * function and uploads it as a clamped, bilinear texture, which Material puts on a Sprites/Default
 * material. Strip lays a unit quad along a segment between two stage positions. SetColour, Active
 * and Destroy skip calls that would change nothing or touch null or collected objects, and HitEdge
 * passes flashes to an EdgeFlashes.
 */
using System;
using UnityEngine;

namespace ForgeUI;

internal static class ScreenOverlays
{
    /// <summary>A grid baked from an alpha function, ready for a material.</summary>
    internal static Texture2D Texture(string name, int width, int height, Func<int, int, float> alpha)
    {
        // Each side is raised to at least 2 pixels before NativeUi.Build bakes the grid, and only
        // the result's texture is returned.
        return NativeUi.Build(name, Math.Max(2, width), Math.Max(2, height), 100f, alpha).texture;
    }

    internal static Picture LoadPicture(string path, int shrink = 1)
    {
        // A missing file is reported and gives null, as does any exception caught below, so
        // callers must check for null.
        if (!System.IO.File.Exists(path))
        {
            Plugin.Error("ui-picture-missing", "Picture " + path + " is missing.");
            return null;
        }
        try
        {
            Texture2D texture = ForgeCore.Images.Decode(System.IO.File.ReadAllBytes(path), out string why);
            // Decode signals failure with a null texture and a reason; throwing here sends that
            // case to the same catch and error report.
            if (texture == null) throw new System.IO.InvalidDataException(why);
            texture.name = "ForgeUI.Decode." + System.IO.Path.GetFileName(path);
            texture.hideFlags = HideFlags.HideAndDontSave;
            // A factor below 1 is treated as 1, which keeps the picture at full size.
            shrink = Math.Max(1, shrink);
            int srcW = texture.width, srcH = texture.height;
            // Integer division drops the remainder: a 1001x500 image with shrink 4 gives 250x125,
            // and source column 1000 is never read.
            int width = Math.Max(1, srcW / shrink), height = Math.Max(1, srcH / shrink);
            Color32[] raw = ForgeCore.Il2CppArrays.ToManaged(texture.GetPixels32());
            // The pixels are read out before the decoded texture is destroyed; only the managed
            // array is used after this.
            UnityEngine.Object.Destroy(texture);
            Color32[] pixels = new Color32[width * height];

            // An average over each block rather than a pick, so thin detail
            // survives the shrink.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int r = 0, g = 0, b = 0, a = 0, n = 0;
                    for (int dy = 0; dy < shrink; dy++)
                        for (int dx = 0; dx < shrink; dx++)
                        {
                            int sx = x * shrink + dx, sy = y * shrink + dy;
                            // Only reached when a side is smaller than shrink, where the Math.Max
                            // above keeps one output pixel whose block runs off the image.
                            if (sx >= srcW || sy >= srcH) continue;
                            Color32 c = raw[sy * srcW + sx];
                            r += c.r;
                            g += c.g;
                            b += c.b;
                            a += c.a;
                            n++;
                        }
                    // n counts only the pixels actually summed. For a 2x2 block with red 10, 20,
                    // 30 and 40, red comes out as 100 / 4 = 25.
                    n = Math.Max(1, n);
                    pixels[y * width + x] = new Color32((byte)(r / n), (byte)(g / n),
                        (byte)(b / n), (byte)(a / n));
                }
            return new Picture { Pixels = pixels, Width = width, Height = height };
        }
        catch (Exception e)
        {
            Plugin.Error("ui-picture-could-not-be-loaded", "Picture " + path + " could not be loaded: " + e);
            return null;
        }
    }

    /// <summary>A decoded and shrunk picture's pixels.</summary>
    internal sealed class Picture
    {
        /// <summary>
        /// Row-major, indexed y * Width + x, in the order GetPixels32 returned them.
        /// </summary>
        internal Color32[] Pixels = Array.Empty<Color32>();
        internal int Width, Height;
    }

    /// <summary>A transparent texture carrying the picture under a shape function.</summary>
    internal static Texture2D MaskedPicture(string name, Picture picture, Func<float, float, float> mask)
    {
        int width = picture.Width, height = picture.Height;
        Color32[] pixels = new Color32[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                Color32 c = picture.Pixels[y * width + x];
                // The mask is sampled at pixel centres in 0..1, so x = 0 of width 4 gives 0.125.
                // It is clamped and multiplies the existing alpha: alpha 200 under mask 0.5
                // becomes 100.
                c.a = (byte)(c.a * Ease.Clamp01(mask((x + 0.5f) / width, (y + 0.5f) / height)));
                pixels[y * width + x] = c;
            }
        Texture2D texture = new(width, height, TextureFormat.RGBA32, false);
        texture.name = name;
        texture.hideFlags = HideFlags.HideAndDontSave;
        ForgeCore.Il2CppArrays.Upload(texture, pixels);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        // No mipmaps, and the CPU copy is released, so the texture can't be read back afterwards.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>An unlit material on the stage showing a texture, hidden and unsaved.</summary>
    internal static Material Material(Texture texture, int queue)
    {
        // Unlike LoadPicture, a missing shader throws. The colour starts with zero alpha, so the
        // material draws nothing until a colour is set.
        Material m = ScreenLayer.Material(Shader.Find("Sprites/Default")
            ?? throw new InvalidOperationException("the game has no Sprites/Default shader"),
            new Color(1, 1, 1, 0), queue);
        m.mainTexture = texture;
        return m;
    }

    /// <summary>A strip of the stage between two stage positions.</summary>
    internal static void Strip(Transform t, float u0, float v0, float u1, float v1, float px)
    {
        // Pixel widths are divided by the screen height because the stage is one unit tall: 2.2 px
        // on a 1080-high screen is about 0.002 units. Adding the width to the length lets strip
        // ends overlap at shared corners, and z = 1 sits inside the stage camera's clip range.
        Vector3 a = ScreenLayer.At(u0, v0), b = ScreenLayer.At(u1, v1);
        Vector3 d = b - a;
        t.localPosition = (a + b) * 0.5f + new Vector3(0, 0, 1f);
        t.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg);
        t.localScale = new Vector3(d.magnitude + px / ScreenLayer.Height, px / ScreenLayer.Height, 1f);
    }

    /// <summary>Colours of the flat pieces, set only when they change.</summary>
    internal static void SetColour(Material material, Color colour, ref Color shown)
    {
        // shown is the caller's cache of the last colour written, so an unchanged colour costs no
        // material write.
        if (shown == colour) return;
        shown = colour;
        material.color = colour;
    }

    internal static void Active(GameObject go, bool on)
    {
        if (go != null && go.activeSelf != on) go.SetActive(on);
    }

    internal static void Destroy(UnityEngine.Object o)
    {
        if (o != null && !o.WasCollected) UnityEngine.Object.Destroy(o);
    }
}

/// <summary>
/// Exposes an EdgeFlashes whose lifetime starts at Plugin.HitFlashSeconds.
/// </summary>
public sealed class HitEdge
{
    internal HitEdge(string id)
    {
        Id = id;
        _flashes.Seconds = Plugin.HitFlashSeconds;
    }

    public string Id { get; }
    readonly EdgeFlashes _flashes = new();

    /// <summary>The flashes this edge keeps.</summary>
    internal EdgeFlashes Flashes => _flashes;

    /// <summary>How long each strip burns before it has died away.</summary>
    public float Seconds
    {
        get => _flashes.Seconds;
        // Values under 0.1 seconds are raised to 0.1.
        set => _flashes.Seconds = Math.Max(0.1f, value);
    }

    public bool Warm() => ScreenStack.Warm();

    /// <summary>
    /// Hits are stamped with scaled game time from Time.time.
    /// </summary>
    public void Flash(float azimuth, float strength) =>
        _flashes.Hit(azimuth, strength, UnityEngine.Time.time);

    public void Clear() => _flashes.Clear();
}
