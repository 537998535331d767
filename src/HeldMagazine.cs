namespace ForgeUI;

/// <summary>
/// What the player's own bar shows of the gun in the hand, held as a plain value so a test can be handed it.
/// </summary>
public readonly record struct HeldMagazine(bool Limited, int Clip, int Size)
{
    public static HeldMagazine Unlimited => default;

    /// <summary>The clip as a fraction of its own size, for the bar; zero rather than NaN for a size of 0.</summary>
    public float Fraction =>
        !Limited ? 1f : Size <= 0 ? (Clip > 0 ? 1f : 0f) : Math.Clamp(Clip / (float)Size, 0f, 1f);

    /// <summary>
    /// What the player's own bar measures, and it measures the <b>clip</b>, not the total around it.
    /// </summary>
    public static HeldMagazine Of(in SlotFacts slot)
    {
        // Negative means the clip was not readable this frame; showing the bar drained would be a lie.
        return !slot.Infinite && slot.Clip >= 0
            ? new HeldMagazine(true, slot.Clip, slot.ClipSize)
            : Unlimited;
    }

    /// <summary>The selected slot's magazine, or <see cref="Unlimited"/> when no slot is in hand.</summary>
    public static HeldMagazine Pick(ReadOnlySpan<SlotFacts> slots)
    {
        foreach (ref readonly var slot in slots)
            if (slot.Selected) return Of(in slot);
        return Unlimited;
    }
}
