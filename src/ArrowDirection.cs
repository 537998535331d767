namespace ForgeUI
{
    /// <summary>Which way an arrow points.</summary>
    public enum ArrowDirection
    {
        /// <summary>
        /// The numbers are explicit, so the order of the members can change without changing their
        /// values.
        /// </summary>
        Up = 0,
        Down = 1,
        Left = 2,
        Right = 3,
    }
}
