namespace ForgeUI
{
    /// <summary>Which side an arc is drawn on.</summary>
    public enum ArcSide : byte
    {
        /// <summary>
        /// The values are stored as bytes, so the numbers must stay as they are.
        /// </summary>
        Left = 0,
        Right = 1,
    }
}
