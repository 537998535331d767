namespace ForgeUI;

/// <summary>Ammunition of the weapon in hand: what is in the clip against what is held in reserve.</summary>
/// <param name="Clip">Rounds in the clip.</param>
/// <param name="Reserve">Rounds held in reserve.</param>
/// <param name="ClipSize">Capacity of a full clip.</param>
/// <param name="ReserveMax">Capacity of the reserve.</param>
public readonly record struct LoadoutAmmo(int Clip, int Reserve, int ClipSize, int ReserveMax);
