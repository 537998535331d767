/*
 * Angle helpers in degrees for placing markers around a view. Relative gives a target's bearing
 * from a forward direction in the XZ plane, measured from +Z toward +X. The other methods wrap
 * angles into (-180, 180], compute a horizontal half field of view, and map a bearing to a
 * screen-edge point, an arc point or one of four sectors. No state is shared, and most results
 * pass through Wrap.
 */
using System;

namespace ForgeUI;

public static class Bearing
{
    public static float Relative(float forwardX, float forwardZ, float toX, float toZ)
    {
        // A near-zero vector has no direction, so NaN is returned.
        if (forwardX * forwardX + forwardZ * forwardZ < 1e-12f
            || toX * toX + toZ * toZ < 1e-12f)
            return float.NaN;

        float camera = MathF.Atan2(forwardX, forwardZ);
        // Example: forward (0, 1) and target (1, 0) give angles 0 and 90, so the result is 90.
        return Wrap(
            (MathF.Atan2(toX, toZ) - camera) * 180f / MathF.PI);
    }

    public static float Wrap(float degrees)
    {
        if (!float.IsFinite(degrees)) return degrees;
        // C#'s % keeps the dividend's sign, leaving (-360, 360); the next steps fold that in, so
        // 540 gives 180 and -180 becomes 180.
        degrees %= 360f;
        if (degrees > 180f) degrees -= 360f;
        else if (degrees <= -180f) degrees += 360f;
        return degrees;
    }

    /// <summary>
    /// atan(tan(v/2) * aspect) on clamped inputs: a vertical 90 at aspect 2 gives about 63.4.
    /// </summary>
    public static float HalfHorizontalFov(float verticalFov, float aspect) =>
        MathF.Atan(MathF.Tan(
            Math.Clamp(verticalFov, 1f, 179f) * 0.5f * MathF.PI / 180f) *
            Math.Max(0.1f, aspect)) * 180f / MathF.PI;

    public static bool InView(float azimuth, float halfFov) =>
        Between(azimuth, 0f) <= halfFov;

    public static float Between(float a, float b) =>
        MathF.Abs(Wrap(a - b));

    public static (float x, float y, float angle) EdgePoint(
        float azimuth, float aspect)
    {
        aspect = Math.Max(0.1f, aspect);
        float theta = azimuth * MathF.PI / 180f;
        float sin = MathF.Sin(theta);
        float cos = MathF.Cos(theta);
        float halfWidth = aspect / 2f;
        // Ray distances to the side edges and to the top/bottom of a box one unit tall and aspect
        // wide; the nearer one is hit. Azimuth 0 at aspect 2 gives (0.5, 1, 270).
        float upX = MathF.Abs(sin) < 1e-6f
            ? float.MaxValue : halfWidth / MathF.Abs(sin);
        float upY = MathF.Abs(cos) < 1e-6f
            ? float.MaxValue : 0.5f / MathF.Abs(cos);

        float x;
        float y;
        float angle;
        if (upX < upY)
        {
            x = MathF.Sign(sin) * halfWidth;
            y = cos * upX;
            angle = sin > 0f ? 180f : 0f;
        }
        else
        {
            x = sin * upY;
            y = MathF.Sign(cos) * 0.5f;
            angle = cos > 0f ? 270f : 90f;
        }
        return (x / aspect + 0.5f, y + 0.5f, angle);
    }

    public static (float x, float y, bool inSpan) ArcPoint(
        float azimuth, float radius, float span)
    {
        span = Math.Clamp(span, 0f, 360f);
        float half = span / 2f;
        float a = Wrap(azimuth);
        bool inSpan = span >= 360f || MathF.Abs(a) <= half;
        // Outside the span the point is pinned to the nearer end: span 90 and azimuth 60 give 45
        // with inSpan false.
        if (!inSpan) a = MathF.Sign(a) * half;
        float theta = a * MathF.PI / 180f;
        return (MathF.Sin(theta) * radius,
                MathF.Cos(theta) * radius,
                inSpan);
    }

    public static int Quadrant(float azimuth)
    {
        float a = Wrap(azimuth);
        if (float.IsNaN(a)) return 0;
        float abs = MathF.Abs(a);
        // 0 within 45 of ahead, 1 from 135 on, then 2 for negative angles and 3 for positive.
        if (abs <= 45f) return 0;
        if (abs >= 135f) return 1;
        return a < 0f ? 2 : 3;
    }
}
