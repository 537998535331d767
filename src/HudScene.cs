namespace ForgeUI
{
    /// <summary>The layout of the screen the HUD is placed on.</summary>
    public struct HudScene
    {
        public HudBox Screen;
        public float Margin;
        public float OffsetX;
        public float OffsetY;
        /// <summary>
        /// These boxes are null when that part of the game's HUD is not there to place around.
        /// </summary>
        public HudBox? WeaponList;
        public HudBox? Vitals;
        public float BarCentre;
        public bool WeaponListFree;
        public bool VitalsFree;
    }
}
