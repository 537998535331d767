namespace ForgeUI
{
    /// <summary>
    /// What the game's HUD is released for.
    /// </summary>
    public enum GameHudRelease
    {
        /// <summary>The level ended.</summary>
        LevelEnded = 0,

        /// <summary>The player left the level.</summary>
        LeftLevel = 1,

        /// <summary>The player died.</summary>
        PlayerDied = 2,

        /// <summary>The player was disconnected.</summary>
        Disconnected = 3,
    }
}
