namespace ForgeUI
{
    /// <summary>How an interaction's progress is shown.</summary>
    public enum InteractionProgress : byte
    {
        /// <summary>
        /// Bar is 0 and is the default.
        /// </summary>
        Bar = 0,
        Underline = 1,
    }
}
