using System;

namespace ForgeUI;

// What counts as the same box a frame earlier.
//
// A box is placed from a target's screen-space bounds, and those are not one
// measurement: measuring the same box twice can give it a slightly different
// rectangle, and every side would rewrite its outline each frame.
internal static class HudBoxes
{
    // An edge has to move beyond quantising noise before a box moves to it.
    public const float Tolerance = 6f;

    // `kept` is where the sides are now, `measured` where this measurement put
    // them. The kept box stays as long as no side moved beyond the tolerance,
    // so a wandering reading does not flow out of it
    public static HudBox? Settle(HudBox? kept, HudBox? measured)
    {
        // If either box is missing, the measurement wins, including a null measurement that clears
        // the box.
        if (kept is not { } here || measured is not { } there) return measured;
        // All four sides jump together when any one side passes the tolerance. A 7 pixel move on
        // one side adopts the whole measured box.
        return Math.Abs(here.Left - there.Left) > Tolerance
            || Math.Abs(here.Right - there.Right) > Tolerance
            || Math.Abs(here.Bottom - there.Bottom) > Tolerance
            || Math.Abs(here.Top - there.Top) > Tolerance
            ? there : here;
    }

    // Snap a size up to the step grid, leaving nothing when it is nothing.
    public static float Step(float size, float step = 8f)
        => size <= 0f ? 0f : MathF.Ceiling(size / step) * step;
}
