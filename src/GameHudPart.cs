/*
 * Names parts of the game's own HUD as bit flags, so one value can hold any set of parts combined
 * with bitwise OR.
 */
using System;

namespace ForgeUI
{
    /// <summary>Parts of the game's own HUD.</summary>
    [Flags]
    public enum GameHudPart
    {
        /// <summary>
        /// Zero holds no part, so test for it with equality rather than HasFlag.
        /// </summary>
        None = 0,
        Vitals = 1,
        WeaponList = 2,
        Objectives = 4,
        Crosshair = 8,
        Interaction = 16,
        NavMarkers = 32,
        Chat = 64,
        Subtitles = 128,
        Teammates = 256,
        Compass = 512,
        CrosshairFeedback = 1024,
        ScreenFlash = 2048,
        GlassShatter = 4096,
        GlassReflection = 8192,
        Stamina = 16384,
        Watermark = 32768,
        GlassCurve = 65536,
        /// <summary>
        /// Seventeen single-bit parts from 1 to 65536 OR to 131071.
        /// </summary>
        All = Vitals | WeaponList | Objectives | Crosshair | Interaction | NavMarkers | Chat | Subtitles
            | Teammates | Compass | CrosshairFeedback | ScreenFlash | GlassShatter | GlassReflection
            | Stamina | Watermark | GlassCurve,
    }
}
