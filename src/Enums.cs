/*
 * Declares the named option sets that ForgeUI passes between its parts, each a fixed list of
 * numbered members. Most are backed by byte and a few by int, so storage size follows the declared
 * type and not the member count. Every enum names a member at 0, which is what an unassigned field
 * of that type holds.
 */
namespace ForgeUI
{
    /// <summary>
    /// Flags lets members combine bitwise, and each modifier takes its own bit, so Ctrl with Shift
    /// is 1 | 2 = 3, while None at 0 means no modifier is held.
    /// </summary>
    [System.Flags]
    public enum KeyMods : int
    {
        None = 0,
        Ctrl = 1,
        Shift = 2,
        Alt = 4,
    }

    /// <summary>
    /// A LayoutState field that is never set holds 0 and reads as Hidden, since C# enums default to
    /// zero.
    /// </summary>
    public enum LayoutState : byte
    {
        Hidden = 0,
        Placed = 1,
        Collapsed = 2,
        Unavailable = 3,
        Free = 4,
    }

    /// <summary>
    /// Bright has no case of its own in MenuText.Hex and falls to the white default.
    /// </summary>
    public enum MenuTone : byte
    {
        Bright = 0,
        Dim = 1,
        Alert = 2,
        Warn = 3,
        Mark = 4,
    }

    public enum MeterPulse : byte
    {
        Pulse = 0,
        FlashThenSteady = 1,
        None = 2,
        FlashOnLoss = 3,
    }

    public enum MeterTone : byte
    {
        Normal = 0,
        Warn = 1,
        Critical = 2,
    }

    public enum NoticeTone : byte
    {
        Info = 0,
        Good = 1,
        Warn = 2,
        Alert = 3,
    }

    /// <summary>
    /// The game's sub-objective step, cast across by number, so members follow the game's order.
    /// </summary>
    public enum ObjectiveStatus : int
    {
        /// <summary>
        /// This is the only named member, so any other step number cast in keeps its numeric value
        /// without a name, and ToString prints the number.
        /// </summary>
        FindLocationInfo = 0,
    }

    public enum ObjectiveTier : byte
    {
        Main = 0,
        Secondary = 1,
        Overload = 2,
    }

    internal enum PageBuilder : int
    {
        KeyMapping = 0,
        Submenu = 1,
    }

    /// <summary>
    /// Members run from 0 through 18 with no gaps, making 19 groups.
    /// </summary>
    internal enum PatchGroup : byte
    {
        Clicks = 0,
        MenuBar = 1,
        MenuScreen = 2,
        Picker = 3,
        Settings = 4,
        GearNames = 5,
        GearIcons = 6,
        HudHides = 7,
        WeaponListHidden = 8,
        LocalHits = 9,
        Vitals = 10,
        Inventory = 11,
        Objectives = 12,
        Interaction = 13,
        Subtitles = 14,
        Intel = 15,
        Boosters = 16,
        Pickups = 17,
        Markers = 18,
    }

    public enum PickerClick : int
    {
        Slot = 0,
        Entry = 1,
    }

    public enum PlayerHold : byte
    {
        None = 0,
        Grabbed = 1,
        Stunned = 2,
    }

    public enum ProgressMode : byte
    {
        Fraction = 0,
        Cooldown = 1,
        Hold = 2,
    }

    internal enum ProgressShape : byte
    {
        Bar = 0,
        Ring = 1,
    }

    public enum ScanRequirement : byte
    {
        Any = 0,
        All = 1,
        Solo = 2,
    }

    public enum ScreenChannel : byte
    {
        Flash = 0,
        Vignette = 1,
        LowHealth = 2,
        Blur = 3,
        Chromatic = 4,
        Shade = 5,
    }

    public enum ScreenCorner : byte
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3,
    }

    /// <summary>
    /// Granted is 0, so a default ScreenGrant reads as granted rather than waiting.
    /// </summary>
    public enum ScreenGrant : byte
    {
        Granted = 0,
        Preempted = 1,
        Waiting = 2,
    }

    /// <summary>
    /// This enum is backed by int, unlike most enums here, and None at 0 marks no refusal.
    /// </summary>
    public enum ScreenTextRefusal : int
    {
        None = 0,
        NoLayer = 1,
        Busy = 2,
        ColorUnsupported = 3,
    }

    public enum TeammateTagPlace : byte
    {
        Row = 0,
        Overhead = 1,
    }

    public enum TimelineShape : byte
    {
        Tick = 0,
        Triangle = 1,
        Cross = 2,
        Plus = 3,
        Diamond = 4,
        Square = 5,
    }

    public enum UIKitFont : byte
    {
        Game = 0,
        Tech = 1,
    }

    public enum WaypointPlace : byte
    {
        Hidden = 0,
        OnScreen = 1,
        Edge = 2,
    }

    public enum WheelStep : byte
    {
        None = 0,
        Opened = 1,
        Chosen = 2,
        Closed = 3,
    }
}
