using System;

namespace ForgeUI;

// What a HUD snipe shape should look like, as functions of the pixel they
// would cover.
//
// A chamfer is a distance in pixels, so it cannot be a drawing at one
// resolution: the renderer measures the box in real pixels and hands over the
// functions below.
//
// The shape functions describe what covers each pixel — 0 empty, 1 full — and
// the draw thresholds them.
internal static class ShapePatterns
{
    public const int Size = 64;
    public const int Border = 16;
    public const float Line = 2f;

    public const int GlowSize = 64;
    public const int GlowBorder = 28;
    public const int GlowEdge = 14;

    // sqrt(2), spelled out
    private const float Sqrt2 = 1.41421356f;

    // Horizontal infinity sign for wide layouts. Both loops go through the centre.
    public const int InfinityWidth = 96;
    public const int InfinityHeight = 48;

    // Distance inside the frame: the nearest of the four sides and the two
    // corner cuts, negative outside.
    public static float ChamferDistance(float x, float y)
        => Math.Min(
            Math.Min(Math.Min(Math.Min(x, Size - x), Math.Min(y, Size - y)),
                (x + (Size - y) - Border) / Sqrt2),
            (Size - x + y - Border) / Sqrt2);

    // The chamfered frame, filled
    public static float ChamferFill(float x, float y) => Cover(ChamferDistance(x, y));

    // The chamfered frame's outline, Line pixels wide
    public static float ChamferLine(float x, float y)
    {
        var removed = ChamferDistance(x, y);
        // Coverage of the band between the edge and Line pixels inside it. Deep inside, 1 - 1
        // gives 0.
        return Math.Clamp(Cover(removed) - Cover(removed - Line), 0f, 1f);
    }

    // A band leaning right as it goes down
    public static float SkewFill(float x, float y)
    {
        // The lean is 0 at the top row and Border at y = Size, so the band keeps a width of Size -
        // Border.
        var lean = y / Size * Border;
        var fromLeft = x - lean;
        var fromRight = Size - Border + lean - x;
        return Cover(Math.Min(fromLeft, fromRight));
    }

    // Distance outside the snipe's rectangle: negative inside it, zero on its
    // edge. The rectangle runs from GlowEdge to Size - GlowEdge on both axes.
    private static float GlowOutside(float x, float y)
    {
        var gx = Math.Max(GlowEdge - x, x - (Size - GlowEdge));
        var gy = Math.Max(GlowEdge - y, y - (Size - GlowEdge));
        // Inside the rectangle, the value is the negative distance to the nearest edge. Outside,
        // it is the Euclidean distance to the nearest point, which gives rounded corners.
        if (gx <= 0 && gy <= 0) return Math.Max(gx, gy);
        return MathF.Sqrt(Math.Max(gx, 0) * Math.Max(gx, 0) + Math.Max(gy, 0) * Math.Max(gy, 0));
    }

    // Full inside the rectangle, fading outside it
    public static float GlowFill(float x, float y)
    {
        var d = GlowOutside(x, y);
        return d <= 0 ? 1f : Falloff(d);
    }

    // A ring fading either side of the rectangle's edge
    public static float GlowRing(float x, float y) => Falloff(Math.Abs(GlowOutside(x, y)));

    // Clipped gaussian, zero from GlowEdge pixels out
    private static float Falloff(float d)
    {
        var u = d / GlowEdge;
        if (u >= 1f) return 0f;
        // The trailing (1 - u) factor makes the curve reach exactly 0 at GlowEdge pixels instead
        // of stopping with a visible step.
        return MathF.Exp(-4 * u * u) * (1 - u);
    }

    // Lemniscate of Bernoulli (x^2 + y^2)^2 = a^2 (x^2 - y^2) round the centre
    // of the box, with the distance to it estimated as |f| / |grad f|.
    public static float Infinity(float x, float y)
    {
        const float A = 40.32f, B = 8f;
        var p = x - 48f;
        var q = y - 24f;
        var cross = p * p + q * q;
        var f = cross * cross - A * A * (p * p - q * q);
        var gx = 4f * p * cross - 2f * A * A * p;
        var gy = 4f * q * cross + 2f * A * A * q;
        var gradient = MathF.Sqrt(gx * gx + gy * gy);
        // The gradient vanishes at the crossing point in the centre, so the distance falls back to
        // the straight distance from that centre.
        var distance = gradient < 0.001f ? MathF.Sqrt(p * p + q * q) : Math.Abs(f) / gradient;
        // This keeps pixels within about B / 3 pixels of the curve, making a stroke roughly 5
        // pixels wide.
        return Cover(B / 3f - distance);
    }

    // Distance to coverage, half a pixel either side of the edge.
    private static float Cover(float distance) => Math.Clamp(distance + 0.5f, 0f, 1f);
}
