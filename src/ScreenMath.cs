namespace ForgeUI;

/// <summary>Pure geometry behind HUD screen overlays: viewport space on the input side ((0, 0)
/// bottom left, (1, 1) top right), reference-pixel space centred on the screen on the output
/// side.</summary>
public static class ScreenMath
{
    /// <summary>The offset of a marker of this size from its anchor: flow 0 centres it, a positive
    /// flow starts at the anchor, a negative flow ends at it.</summary>
    public static float Span(int flow, float size) => flow == 0 ? -size / 2f : flow > 0 ? 0f : -size;

    /// <summary>A viewport point mapped into reference-pixel space (centred, +Y up).</summary>
    public static (float X, float Y) ViewportToHud(float viewportX, float viewportY, float halfWidth, float halfHeight) =>
        ((viewportX - 0.5f) * 2f * halfWidth, (viewportY - 0.5f) * 2f * halfHeight);

    /// <summary>Where an edge marker sits for a projected point (x, y) relative to the screen
    /// centre. A point in front and inside the inset frame stays where it is (returns true, angle
    /// 90); otherwise the direction, mirrored through the centre when the point is behind the
    /// camera, is pushed out to the inset frame. A direction of (0, 0) becomes straight up, or down
    /// when behind. angle is in degrees counterclockwise from the right, so 90 points up.</summary>
    public static bool EdgeMarker(float x, float y, bool behind, float halfWidth, float halfHeight,
        float inset, out float markerX, out float markerY, out float angle)
    {
        // The frame is floored at 1 so an inset larger than the screen cannot make the division
        // below blow up.
        var halfW = Math.Max(1f, halfWidth - inset);
        var halfH = Math.Max(1f, halfHeight - inset);
        if (!behind && Math.Abs(x) <= halfW && Math.Abs(y) <= halfH)
        {
            markerX = x;
            markerY = y;
            angle = 90f;
            return true;
        }
        // A point behind the camera projects mirrored, so it is flipped back to point the right
        // way.
        var dx = behind ? -x : x;
        var dy = behind ? -y : y;
        // A near-zero direction would give an undefined scale, so it is snapped to straight up, or
        // down when behind.
        if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f) { dx = 0f; dy = behind ? -1f : 1f; }
        // Scaling by the larger of the two edge ratios lands the point on whichever edge it
        // reaches first: (400, 100) in a 200 by 200 frame scales by 0.5 to (200, 50).
        var scale = 1f / Math.Max(Math.Abs(dx) / halfW, Math.Abs(dy) / halfH);
        markerX = dx * scale;
        markerY = dy * scale;
        angle = MathF.Atan2(dy, dx) * (180f / MathF.PI);
        return false;
    }
}
