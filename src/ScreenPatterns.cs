namespace ForgeUI;

/// <summary>Pattern and blob shapes for the screen effect layers: pure functions of the layer's
/// coordinates, so the shapes are asserted with no pixels and no clock.</summary>
internal static class ScreenPatterns
{
    /// <summary>The heat gradient band, as a fraction of the layer's height.</summary>
    public const float HeatDepth = 13f / 54f;

    /// <summary>Damage flash: a solid band along the first rows, then a scratched decay downwards
    /// whose sides narrow row by row; every third row is dimmed.</summary>
    public static float EdgeFlash(int x, int y, int w, int h)
    {
        var insetY = Math.Max(2f, h * 0.05f);
        var insetX = h * 0.3f;
        // The side margin grows with the row up to 30% of the height, so the band narrows as it
        // falls.
        var inX = Math.Min(y, insetX);
        if (x < inX || x > w - 1 - inX) return 0f;
        if (y < insetY) return 1f;
        // Decay runs 0 to 1 from the solid band to the bottom, and is squared so the falloff is
        // steep near the top.
        var decay = Ease.Clamp01((y - insetY) / Math.Max(1f, h - insetY));
        var fall = (1f - decay) * (1f - decay);
        var u = (float)x / w;
        var v = (float)y / h;
        var flicker = Scratches(u, v);
        // Dimming rows by index puts scan lines at every third pixel row regardless of height.
        var scan = y % 3 == 0 ? 0.7f : 1f;
        return fall * (0.35f + 0.65f * flicker) * scan;
    }

    /// <summary>Three sets of short slanted scratches, the strongest one at each point.</summary>
    public static float Scratches(float u, float v)
    {
        var best = 0f;
        for (var i = 0; i < 3; i++)
        {
            // Each set uses its own frequency and phase so the three sets do not line up.
            var along = (u * 0.8f + v * 0.6f) * (14f + i * 9f) + i * 1.7f;
            var cell = MathF.Floor(along);
            var seed = Hash(cell * 7.1f + i * 13.3f);
            var offset = Hash(cell * 3.7f + i) * 1.4f - 0.2f;
            // Only points within a hashed distance of the cell's line are drawn, giving short
            // scratches rather than full-length lines.
            var within = MathF.Abs(u * 0.6f - v * 0.8f - offset) < 0.12f + 0.1f * seed ? 1f : 0f;
            var line = 1f - Ease.Clamp01(MathF.Abs(along - cell - 0.5f) / (0.06f + 0.06f * seed));
            best = MathF.Max(best, line * within * (0.5f + 0.5f * seed));
        }
        return best;
    }

    /// <summary>A soft ring darkening towards the edges, smoothstepped.</summary>
    public static float Vignette(float u, float v)
    {
        float x = (u - 0.5f) * 2f, y = (v - 0.5f) * 2f;
        // Starting at 0.55 leaves a clear centre; at the corners, radius about 1.41, the ring is
        // at its full value.
        var d = Ease.Clamp01((MathF.Sqrt(x * x + y * y) - 0.55f) / 0.75f);
        // Smoothstep 3d² - 2d³ gives a soft start and end to the ring.
        return d * d * (3f - 2f * d);
    }

    /// <summary>0 in the middle of the screen, rising smoothly to 1 away from it.</summary>
    public static float CentreClear(float u, float v)
    {
        float x = (u - 0.5f) * 2f, y = (v - 0.5f) * 2f;
        // Fully clear inside radius 0.4, fully on from 0.7.
        var d = Ease.Clamp01((MathF.Sqrt(x * x + y * y) - 0.4f) / 0.3f);
        return d * d * (3f - 2f * d);
    }

    /// <summary>A glow fading from the layer's edge over HeatDepth, with a slight shimmer.</summary>
    public static float HeatGlow(float u, float v)
    {
        var fade = 1f - Ease.Clamp01(v / HeatDepth);
        var shimmer = 0.85f + 0.15f * MathF.Sin(u * 40f + v * 9f);
        return fade * fade * shimmer;
    }

    /// <summary>Three soft-edged bands of distance from the corner at u 1, v 0: layer 0 nearest,
    /// layer 1 in the middle, layer 2 farthest.</summary>
    public static float CrackLayer(float u, float v, int layer)
    {
        // Dividing by √2 puts the far corner at u 0, v 1 at t of 1.
        var t = MathF.Sqrt((1f - u) * (1f - u) + v * v) / MathF.Sqrt(2f);
        // The outer limits, -1 and 2, sit beyond the 0..1 range of t so the nearest and farthest
        // bands have no outer edge.
        var from = layer == 1 ? 0.38f : layer == 0 ? -1f : 0.68f;
        var to = layer == 1 ? 0.68f : layer == 0 ? 0.38f : 2f;
        var delta = 0.04f;
        // Each edge feathers over 0.04 centred on the boundary, so adjacent layers meet at half
        // strength, e.g. both at 0.5 at t 0.38.
        return Ease.Clamp01((t - from) / delta + 0.5f) * Ease.Clamp01((to - t) / delta + 0.5f);
    }

    /// <summary>Rows of bad reception: every third row is a band of hashed strength, dimmed in
    /// blocks, and the centre of the screen is kept clear.</summary>
    public static float Interference(float u, float v, int row)
    {
        var block = row / 3;
        var band = row % 3 == 0 ? 0.35f + 0.65f * Hash(block) : 0f;
        // Dividing the block by 7 makes the dimming hold for 7 bands at a time; about 20% of
        // groups stay at full brightness.
        var on = Hash(block / 7 + 500) > 0.8f ? 1f : 0.5f;
        return band * on * CentreClear(u, v);
    }

    /// <summary>A sweep's bright head and fading tail (v is trail-relative).</summary>
    public static float SweepTrail(float v)
    {
        v = Ease.Clamp01(v);
        // The first 2% is the solid head; after it the tail starts at 0.3 and falls quadratically
        // to 0.
        return v < 0.02f ? 1f : 0.3f * (1f - v) * (1f - v);
    }

    /// <summary>Bars at the top and bottom of a layer whose y runs 0..1, fading towards the
    /// middle.</summary>
    public static float GlowBand(float v)
    {
        // Full strength at each edge, fading toward the middle; the inner third, within 1/6 of
        // the centre, has none.
        var d = Ease.Clamp01((1f - Math.Abs(v - 0.5f) * 2f) / 0.67f);
        return (1f - d) * (1f - d);
    }

    /// <summary>A feathered ring around the centre.</summary>
    public static float GlowRing(float u, float v)
    {
        float x = (u - 0.5f) * 2f, y = (v - 0.5f) * 2f;
        // Full at radius 0.78, fading to 0 by 0.22 either side.
        var d = Ease.Clamp01(MathF.Abs(MathF.Sqrt(x * x + y * y) - 0.78f) / 0.22f);
        return (1f - d) * (1f - d);
    }

    /// <summary>A rounded square blob fading from the centre.</summary>
    public static float GlowBlob(float u, float v)
    {
        float a = MathF.Abs(u - 0.5f) * 2f, b = MathF.Abs(v - 0.5f) * 2f;
        // A blend of square and round distance gives the rounded square; the corner reaches about
        // 1.17 and clamps to 1.
        var d = Ease.Clamp01(MathF.Max(a, b) * 0.6f + MathF.Sqrt(a * a + b * b) * 0.4f);
        return (1f - d) * (1f - d);
    }

    private static float Hash(float n)
    {
        // A cheap sine-based hash; its fractional part lies in 0 up to 1.
        var f = MathF.Sin(n * 12.9898f + 78.233f) * 43758.5453f;
        return f - MathF.Floor(f);
    }
}
