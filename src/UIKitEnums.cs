using System;

namespace ForgeUI
{
    /// <summary>
    /// The ways a keybinding can fire.
    /// </summary>
    [Flags]
    public enum KeyModes
    {
        /// <summary>
        /// Each mode is its own bit, so modes combine. All is 31.
        /// </summary>
        None = 0,
        Press = 1,
        Release = 2,
        Tap = 4,
        Hold = 8,
        Double = 16,
        All = Press | Release | Tap | Hold | Double,
    }

    /// <summary>One of the <see cref="KeyModes"/> on its own.</summary>
    public enum KeyMode
    {
        /// <summary>
        /// These are bit positions, not flag values: Tap (2) is the bit 1 &lt;&lt; 2, which is 4 in
        /// KeyModes.
        /// </summary>
        Press = 0,
        Release = 1,
        Tap = 2,
        Hold = 3,
        Double = 4,
    }
}
