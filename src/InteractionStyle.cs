namespace ForgeUI
{
    /// <summary>How an interaction prompt looks.</summary>
    public enum InteractionStyle : byte
    {
        /// <summary>
        /// Usable is 0 and is the default style.
        /// </summary>
        Usable = 0,
        Message = 1,
        Scan = 2,
        Warning = 3,
        ScanAlarm = 4,
    }
}
