namespace ForgeUI
{
    /// <summary>What a point on the compass marks.</summary>
    public enum CompassPointKind : byte
    {
        /// <summary>
        /// The values run without gaps from 0 to 18.
        /// </summary>
        Here = 0,
        Enemy = 1,
        Ammo = 2,
        Health = 3,
        Tool = 4,
        Supply = 5,
        Item = 6,
        Container = 7,
        Terminal = 8,
        Door = 9,
        Generator = 10,
        Caution = 11,
        Sign = 12,
        /// <summary>
        /// This name is used as it stands in the game's terms.
        /// </summary>
        Hsu = 13,
        Locator = 14,
        TerminalPing = 15,
        Teammate = 16,
        Waypoint = 17,
        Objective = 18,
    }
}
