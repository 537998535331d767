namespace ForgeUI;

/// <summary>
/// What one of the player's slots offers, held as a plain value so a test can be handed it.
/// </summary>
public readonly record struct SlotFacts(bool Selected, int Clip, int ClipSize, bool Infinite);
