using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using ForgeCore;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ForgeUI;

/// <summary>
/// The kit's own sprites, painted in code on first use and kept.
/// </summary>
public static class UIKitSprites
{
    private static Sprite _pixel, _outline, _fade, _slant, _glowBand, _glowRing, _glowBlob;
    private static Sprite _chamfer, _chamferLine, _skew, _softBox, _softRing, _infinity, _cornerBand;

    /// <summary>Arrows and arrow glyphs, painted on first use and kept: a fixed few, never freed.</summary>
    private static readonly Dictionary<ArrowDirection, Sprite> Arrows = [];
    private static readonly Dictionary<ArrowDirection, Sprite> Glyphs = [];

    /// <summary>Pie wedges, filled a forty-eighth of a turn at a time, disc and ring apart. Each step is
    /// its own sprite, built once on first use and kept; 49 entries so steps 1 to 48 index directly.</summary>
    private static readonly Sprite[] DiscPies = new Sprite[CooldownMath.PieSteps + 1];
    private static readonly Sprite[] RingPies = new Sprite[CooldownMath.PieSteps + 1];

    /// <summary>A solid white 4x4 sprite at 4 pixels per unit.</summary>
    public static Sprite Pixel => _pixel ?? (_pixel = NativeUi.Build("ForgeUI.Pixel", 4, 4, 4,
        (_, _) => 1f));

    /// <summary>A 32-texel square, white on its one-texel border and clear inside.</summary>
    public static Sprite Outline => _outline ?? (_outline = NativeUi.Build("ForgeUI.Outline", 32, 32, 32,
        (x, y) => x < 1 || y < 1 || x > 30 || y > 30 ? 1f : 0f));

    /// <summary>A 64x4 white sprite, fully transparent on the left, opaque on the right.</summary>
    public static Sprite Fade => _fade ?? (_fade = NativeUi.Build("ForgeUI.Fade", 64, 4, 64,
        (x, _) => x / 63f));

    /// <summary>A hard 32x16 parallelogram in white, 24 texels wide on every row, leaning from its
    /// top-left over to its bottom-right. Stretch it, never slice it.</summary>
    public static Sprite Slant => _slant ?? (_slant = BuildSlant());

    private static Sprite BuildSlant()
    {
        const int w = 32, h = 16;
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.name = "ForgeUI.Slant";
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.hideFlags = HideFlags.HideAndDontSave;
        // Each row is 32 - 8 = 24 texels wide; the start slides from 8 at the bottom row to 0 at
        // the top.
        var shift = (int)Math.Round(w * 0.25f);
        var pixels = new Color32[w * h];
        for (var y = 0; y < h; y++)
        {
            // Row 0 starts at 8 and row 15 at 0, so the top row sits left, giving the top-left to
            // bottom-right lean.
            var from = (int)Math.Round(w * 0.25f * (1f - y / (h - 1f)));
            for (var x = 0; x < w; x++)
                pixels[y * w + x] = x >= from && x < from + w - shift
                    ? new Color32(255, 255, 255, 255) : new Color32(255, 255, 255, 0);
        }
        Il2CppArrays.Upload(tex, pixels);
        // The pixels are no longer readable after this, so the texture can't be repainted.
        tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        var sprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 1f);
        sprite.name = "ForgeUI.Slant";
        sprite.hideFlags = HideFlags.HideAndDontSave;
        return sprite;
    }

    /// <summary>A 4x64 vertical ramp, shaped by <see cref="ScreenPatterns.GlowBand"/>.</summary>
    public static Sprite GlowBand => _glowBand ?? (_glowBand = NativeUi.Build("ForgeUI.GlowBand", 4, 64, 4,
        (_, y) => ScreenPatterns.GlowBand(y / 63f)));

    /// <summary>A 128-texel radial glow, shaped by <see cref="ScreenPatterns.GlowRing"/>.</summary>
    public static Sprite GlowRing => _glowRing ?? (_glowRing = NativeUi.Build("ForgeUI.GlowRing", 128, 128, 128,
        (x, y) => ScreenPatterns.GlowRing(x / 127f, y / 127f)));

    /// <summary>A 64-texel soft blob, shaped by <see cref="ScreenPatterns.GlowBlob"/>.</summary>
    public static Sprite GlowBlob => _glowBlob ?? (_glowBlob = NativeUi.Build("ForgeUI.GlowBlob", 64, 64, 64,
        (x, y) => ScreenPatterns.GlowBlob(x / 63f, y / 63f)));

    /// <summary>The infinity sign, white on clear, 96x48, sampled at texel centres.</summary>
    public static Sprite Infinity => _infinity ?? (_infinity = NativeUi.Build("ForgeUI.Infinity", 96, 48, 48,
        (x, y) => ShapePatterns.Infinity(x + 0.5f, y + 0.5f)));

    /// <summary>A 32-texel square holding a soft-edged diagonal band that runs from its lower-left to
    /// its upper-right corner, on the upper side of that diagonal.</summary>
    public static Sprite CornerBand => _cornerBand ?? (_cornerBand = NativeUi.Build("ForgeUI.CornerBand", 32, 32, 32,
        (x, y) =>
        {
            // Distance along the diagonal, in texels; the band spans 16/√2 to 32/√2 with a
            // half-texel soft edge each side.
            var t = (x + 0.5f + (32 - (y + 0.5f))) / 1.41421356f;
            return Math.Clamp(t - 16 / 1.41421356f + 0.5f, 0f, 1f) *
                   Math.Clamp(32 / 1.41421356f - t + 0.5f, 0f, 1f);
        }));

    /// <summary>A 64x16 chamfered bar, 9-sliced with 16-texel borders.</summary>
    internal static Sprite Chamfer => _chamfer ?? (_chamfer = NativeUi.BuildSliced("ForgeUI.Chamfer", 64, 16,
        new Vector4(16, 16, 16, 16), ShapePatterns.ChamferFill));

    /// <summary>The same bar as a contour only.</summary>
    internal static Sprite ChamferLine => _chamferLine ?? (_chamferLine = NativeUi.BuildSliced("ForgeUI.ChamferLine", 64, 16,
        new Vector4(16, 16, 16, 16), ShapePatterns.ChamferLine));

    /// <summary>The slanted panel, sliced on its two side borders only (16,0,16,0).</summary>
    internal static Sprite Skew => _skew ?? (_skew = NativeUi.BuildSliced("ForgeUI.Skew", 64, 16,
        new Vector4(16, 0, 16, 0), ShapePatterns.SkewFill));

    /// <summary>A soft rectangle, 9-sliced with 28-texel borders.</summary>
    internal static Sprite SoftBox => _softBox ?? (_softBox = NativeUi.BuildSliced("ForgeUI.SoftBox", 64, 14,
        new Vector4(28, 28, 28, 28), ShapePatterns.GlowFill));

    /// <summary>A soft ring, 9-sliced with 28-texel borders.</summary>
    internal static Sprite SoftRing => _softRing ?? (_softRing = NativeUi.BuildSliced("ForgeUI.SoftRing", 64, 14,
        new Vector4(28, 28, 28, 28), ShapePatterns.GlowRing));

    /// <summary>A 48x48 disc, or ring, filled clockwise from the top in forty-eighths of a turn (1..48),
    /// sampled 3x3 per texel. Each step is built once and kept.</summary>
    public static Sprite Pie(int step, bool ring = false)
    {
        // Any step outside 1..48 is clamped, so 0 gives the smallest wedge and 100 a full disc.
        step = Math.Clamp(step, 1, CooldownMath.PieSteps);
        ref Sprite slot = ref (ring ? RingPies : DiscPies)[step];
        return slot ?? (slot = BuildPie(step, ring));
    }

    /// <summary>Paint up to `count` more wedge sprites, the disc ones or the ring ones, so they need not
    /// be built one per frame later. Returns whether all of them are built; any not built yet still
    /// build on first use.</summary>
    public static bool WarmPies(int count, bool ring = false)
    {
        var slots = ring ? RingPies : DiscPies;
        for (var step = 1; step <= CooldownMath.PieSteps; ++step)
        {
            if (slots[step] != null) continue;
            // Stops once count is used up; a count of zero or less builds nothing and reports
            // false if any are missing.
            if (count-- <= 0) return false;
            slots[step] = BuildPie(step, ring);
        }
        return true;
    }

    private static Sprite BuildPie(int step, bool ring)
    {
        // Step 12 fills 12/48 of a turn, a quarter, i.e. π/2 radians.
        var filled = step / (float)CooldownMath.PieSteps * Mathf.PI * 2f;
        return NativeUi.Build("ForgeUI." + (ring ? "Ring" : "Disc") + step, 48, 48, 48,
            (x, y) =>
            {
                var samples = 0;
                for (var sy = 0; sy < 3; ++sy)
                    for (var sx = 0; sx < 3; ++sx)
                    {
                        var dx = (x + (sx + 0.5f) / 3f) / 48f - 0.5f;
                        var dy = (y + (sy + 0.5f) / 3f) / 48f - 0.5f;
                        var radius = MathF.Sqrt(dx * dx + dy * dy);
                        if (radius > 0.5f) continue;
                        // The ring keeps radii 0.36 to 0.5 of the sprite's width, about 17 to 24
                        // texels from the centre.
                        if (ring && radius < 0.36f) continue;
                        // Angle measured clockwise from the top of the disc (+y is up).
                        var angle = MathF.Atan2(dx, dy);
                        if (angle < 0f) angle += Mathf.PI * 2f;
                        if (angle <= filled) ++samples;
                    }
                // Nine subsamples give ten coverage levels, 0 to 1 in ninths, for a smoothed edge.
                return samples / 9f;
            });
    }

    /// <summary>A white triangle pointing the given way, 48x48, laid out on a 12-unit grid.</summary>
    public static Sprite Arrow(ArrowDirection direction)
    {
        if (Arrows.TryGetValue(direction, out Sprite sprite)) return sprite;
        Vector2[] points = direction switch
        {
            ArrowDirection.Up => [new(6, 11), new(11, 2), new(1, 2)],
            ArrowDirection.Down => [new(1, 10), new(11, 10), new(6, 1)],
            ArrowDirection.Left => [new(1, 6), new(10, 11), new(10, 1)],
            _ => [new(2, 11), new(11, 6), new(2, 1)],
        };
        sprite = NativeUi.Build("ForgeUI.Arrow" + direction, 48, 48, 48,
            (x, y) => NativeUi.Triangle(new((x + 0.5f) / 4, (y + 0.5f) / 4), points) * 4 + 0.5f);
        Arrows[direction] = sprite;
        return sprite;
    }

    /// <summary>A 64-texel arrow glyph, shaft and head, pointing the given way and sampled 4x4 per
    /// texel.</summary>
    public static Sprite ArrowGlyph(ArrowDirection direction)
    {
        if (Glyphs.TryGetValue(direction, out Sprite sprite)) return sprite;
        sprite = NativeUi.Build("ForgeUI.ArrowGlyph" + direction, 64, 64, 64,
            (x, y) =>
            {
                var covered = 0;
                for (var sy = 0; sy < 4; ++sy)
                    for (var sx = 0; sx < 4; ++sx)
                    {
                        // Maps texels onto the 12-unit grid: 64 texels become 12 units.
                        var kx = (x + (sx + 0.5f) / 4f) * 12f / 64f;
                        var ky = (y + (sy + 0.5f) / 4f) * 12f / 64f;
                        (float u, float v) = direction switch
                        {
                            ArrowDirection.Up => (kx, ky),
                            ArrowDirection.Down => (kx, 12 - ky),
                            ArrowDirection.Left => (ky, 12 - kx),
                            _ => (ky, kx),
                        };
                        var shaft = u is >= 4.4f and <= 7.6f && v is >= 0.8f and <= 6.5f;
                        // The head widens by 5.2 units each side from the tip at 11.2 down to its
                        // base at 5.6, overlapping the shaft top at 6.5.
                        var head = v is >= 5.6f and <= 11.2f && Math.Abs(u - 6) <= (11.2f - v) / 5.6f * 5.2f;
                        if (shaft || head) ++covered;
                    }
                return covered / 16f;
            });
        Glyphs[direction] = sprite;
        return sprite;
    }
}
