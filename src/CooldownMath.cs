using System;

namespace ForgeUI;

public static class CooldownMath
{
    // Steps around the ring, 7.5 degrees each.
    public const int PieSteps = 48;

    // Time left as a 0..1 weight, so a cooldown clock owes nothing to how long the cooldown it is drawing
    // was. Clamped, since the elapsed figure it is taken against drifts slightly against the game clock
    // the remaining figure follows.
    public static float Remaining01(float remaining, float total)
    {
        // The negated test also sends a NaN or zero total to nothing left.
        if (!(total > 0f)) return 0f;
        return Ease.Clamp01(remaining / total);
    }

    // The step to draw, 0 with nothing left up to PieSteps full. Any time left rounds up, so the ring never
    // reads as empty before the cooldown is over.
    public static int PieStep(float remaining01)
    {
        // The small subtraction keeps float error on an exact multiple from stepping up. Example:
        // 0.5 gives step 24.
        return remaining01 <= 0f ? 0 : Math.Clamp((int)Math.Ceiling(remaining01 * PieSteps - 0.0001f), 1, PieSteps);
    }
}
