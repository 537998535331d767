namespace ForgeUI;

/// <summary>
/// Where a waypoint sits on the HUD, host-free so a test can run it.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ClipTransform.ToViewport"/> refuses a point behind the camera; for such a
/// point <see cref="ClipTransform.ToViewportBehind"/> is asked instead, so a marker kept
/// at the edge of the HUD still follows a waypoint that has moved behind the player.
/// </para>
/// <para>
/// Distance fades a waypoint, and once it has faded out it is not placed on the HUD at all.
/// </para>
/// </remarks>
internal static class WaypointMath
{
    /// <summary>The viewport position of the point, and whether it sits behind the camera.</summary>
    /// <returns>false when neither projection gives a position.</returns>
    public static bool Viewport(
        in ClipTransform clip,
        float x, float y, float z,
        out float viewportX, out float viewportY, out bool behind)
    {
        behind = false;
        if (clip.ToViewport(x, y, z, out viewportX, out viewportY)) return true;
        if (!clip.ToViewportBehind(x, y, z, out viewportX, out viewportY)) return false;
        behind = true;
        return true;
    }

    /// <summary>
    /// Where a waypoint is drawn this frame, and at what strength.
    /// </summary>
    /// <param name="distance">Metres from the camera to the point; negative when unknown, which counts as in range with nothing to fade.</param>
    /// <param name="fadeStart">Metres of full strength.</param>
    /// <param name="fadeEnd">
    /// The metres out at which it is gone, and <b>the line past which it is not placed at all</b>.
    /// </param>
    public static WaypointPlace Place(
        in ClipTransform clip,
        float x, float y, float z,
        float halfWidth, float halfHeight,
        float inset, float distance, float fadeStart, float fadeEnd, bool edgeArrow,
        out float hudX, out float hudY, out float angle, out float alpha)
    {
        hudX = hudY = angle = 0f;
        alpha = 0f;
        if (halfWidth <= 0f || halfHeight <= 0f) return WaypointPlace.Hidden;
        if (!Viewport(in clip, x, y, z, out var vx, out var vy, out var behind)) return WaypointPlace.Hidden;

        // An unknown distance, or no fade range, draws at full strength.
        alpha = distance >= 0f && fadeEnd > 0f ? GaugeMath.DistanceFade(distance, fadeStart, fadeEnd) : 1f;
        // Nearly faded markers are dropped, so they are not placed for a strength that would not
        // show.
        if (alpha <= 0.003f) return WaypointPlace.Hidden;

        var (px, py) = ScreenMath.ViewportToHud(vx, vy, halfWidth, halfHeight);
        if (ScreenMath.EdgeMarker(px, py, behind, halfWidth, halfHeight, inset, out hudX, out hudY, out angle))
            return WaypointPlace.OnScreen;
        // A marker off screen is still returned for an arrow only when the caller asked for one;
        // hudX, hudY and angle are the edge placement.
        return edgeArrow ? WaypointPlace.Edge : WaypointPlace.Hidden;
    }
}
