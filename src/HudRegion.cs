namespace ForgeUI
{
    /// <summary>The region of the HUD an element belongs to.</summary>
    public enum HudRegion : byte
    {
        /// <summary>
        /// The values are not in screen order: TopRight and TopLeft were given numbers 9 and 10
        /// after World.
        /// </summary>
        WeaponList = 0,
        Vitals = 1,
        CenterBanner = 2,
        TopCenter = 3,
        Notices = 4,
        RightColumn = 5,
        BottomLeft = 6,
        BottomRight = 7,
        World = 8,
        TopRight = 9,
        TopLeft = 10,
    }
}
