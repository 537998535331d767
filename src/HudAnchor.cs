namespace ForgeUI
{
    /// <summary>The point of the screen a HUD element is placed from.</summary>
    public enum HudAnchor : byte
    {
        /// <summary>
        /// The values run row by row from the top left, three to a row, so the column is value % 3
        /// and the row is value / 3.
        /// </summary>
        TopLeft = 0,
        Top = 1,
        TopRight = 2,
        Left = 3,
        Middle = 4,
        Right = 5,
        BottomLeft = 6,
        Bottom = 7,
        BottomRight = 8,
    }
}
