namespace ForgeUI
{
    /// <summary>How HUD text lines up.</summary>
    public enum HudAlign : byte
    {
        /// <summary>
        /// Left is 0 and is the default.
        /// </summary>
        Left = 0,
        Centre = 1,
        Right = 2,
    }
}
