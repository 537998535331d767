namespace ForgeUI
{
    /// <summary>What a hit on an enemy was.</summary>
    public enum HitKind : byte
    {
        /// <summary>
        /// Hit is 0, so a default value is a plain hit.
        /// </summary>
        Hit = 0,
        Critical = 1,
        Kill = 2,
    }
}
