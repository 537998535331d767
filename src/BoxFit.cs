using System;

namespace ForgeUI;

// How far a block has to shrink to fit in a room, and how far it then has to move sideways and
// up or down to stand inside it.  Nothing changes when either has no size.
internal static class BoxFit
{
    internal static (float Scale, float Shift, float Drop) Fit(HudBox block, HudBox room)
    {
        if (block.Width <= 0f || block.Height <= 0f || room.Width <= 0f || room.Height <= 0f) return (1f, 0f, 0f);
        // Only shrinks, never grows past 1.
        var wanted = Math.Min(1f, Math.Min(room.Width / block.Width, room.Height / block.Height));
        return (wanted, Into(block.Left * wanted, block.Right * wanted, room.Left, room.Right),
            Into(block.Bottom * wanted, block.Top * wanted, room.Bottom, room.Top));
    }

    private static float Into(float low, float high, float from, float to)
    {
        // Pushes the low edge in first; a block still larger than the room is then kept lined up
        // with its low edge.
        if (low < from) return from - low;
        if (high > to) return to - high;
        return 0f;
    }
}
