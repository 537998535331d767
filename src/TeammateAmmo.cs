namespace ForgeUI;

/// <summary>The ammo fill figure for a teammate: standard and special ammo in the pack against
/// their maximums, with a missing special class counted as zero capacity.</summary>
public static class TeammateAmmo
{
    /// <summary>The combined fill fraction 0-1 for these figures (-1 when there is no capacity or
    /// the result is NaN).</summary>
    public static float Rel(float stdInPack, float stdMax, float spcInPack, float spcMax)
    {
        var hasSpc = spcMax > 0f;
        var capacity = stdMax + (hasSpc ? spcMax : 0f);
        // The negated test also catches a NaN capacity.
        if (!(capacity > 0f)) return -1f;
        // A special count is ignored when its class has no capacity, so stray special ammo cannot
        // push the fill; e.g. 30 of 60 standard plus 10 of 40 special gives 0.4.
        var rel = (stdInPack + (hasSpc ? spcInPack : 0f)) / capacity;
        return float.IsNaN(rel) ? -1f : Math.Clamp(rel, 0f, 1f);
    }
}
