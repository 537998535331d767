namespace ForgeUI
{
    /// <summary>What a <see cref="HudPlaced"/> renders.</summary>
    public enum HudPlacedKind : byte
    {
        /// <summary>Text.</summary>
        Text = 0,

        /// <summary>A bar.</summary>
        Bar = 1,

        /// <summary>A bar split into one segment per unit.</summary>
        Segments = 2,

        /// <summary>A clock.</summary>
        Time = 3,
    }
}
