/*
 * Loads Forge UI's settings and plugs its per-frame work into the frame hooks. Load binds each
 * config entry and reads its value into a static property through a check. It subscribes to
 * SettingChanged so each property is recomputed when its entry changes, and other code reads the
 * plain properties rather than the entries. It then attaches level-end and checkpoint handlers,
 * loads key binds from the config folder and registers UIKitFrame's Update and LateUpdate under
 * the plugin id.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using ForgeCore;

namespace ForgeUI;

[BepInPlugin(Id, "Forge UI", Version)]
[BepInDependency("EvtaNix.ForgeCore", ">=1.0.0")]
internal sealed class Plugin : BasePlugin
{
    internal const string Id = "EvtaNix.ForgeUI";
    internal const string Version = "1.0.0";

    /// <summary>
    /// Built when the class initialises, from the plugin id; Error sends its messages here.
    /// </summary>
    internal static readonly ModLog Logger = ForgeCore.Log.For(Id);

    /// <summary>
    /// Checked copies of the four offset entries: Load fills them and the SettingChanged handlers
    /// keep them current, so each holds 0 where the configured value is not finite.
    /// </summary>
    internal static float OffsetX { get; private set; }
    internal static float OffsetY { get; private set; }
    internal static float HudOffsetX { get; private set; }
    internal static float HudOffsetY { get; private set; }

    /// <summary>
    /// Assigned in Load; null! only quiets nullability checks, so reading these before Load runs
    /// finds null.
    /// </summary>
    internal static ConfigEntry<float> LobbyOffsetX = null!;
    internal static ConfigEntry<float> LobbyOffsetY = null!;
    internal static ConfigEntry<float> HudOffsetXEntry = null!;
    internal static ConfigEntry<float> HudOffsetYEntry = null!;
    internal static ConfigEntry<float> HudSafeMarginEntry = null!;

    /// <summary>
    /// Returns the value when finite; NaN or infinity is reported by section and key under one
    /// shared code and becomes 0. SafeMargin also goes through here, so a non-finite margin becomes
    /// 0, not its default 48.
    /// </summary>
    private static float ValidateOffset(ConfigEntry<float> entry)
    {
        if (float.IsFinite(entry.Value)) return entry.Value;
        Error("ui-must-be-finite-using-0-instead",
            $"{entry.Definition.Section} / {entry.Definition.Key} must be finite; using 0 instead.");
        return 0;
    }

    // The visuals' strengths, read and validated here so the visor code reads plain floats. Each takes
    // the configured number or, when it is not one, its default, then keeps it in its useful range.
    internal static bool VisorEnabled { get; private set; } = true;
    /// <summary>
    /// The initial values match the defaults Load binds, so reads made before Load see the same
    /// numbers.
    /// </summary>
    internal static float VisorFrame { get; private set; } = 0.13f;
    internal static float CrackMax { get; private set; } = 0.3f;
    internal static float HitFlashPeak { get; private set; } = 0.35f;
    internal static float HitFlashSeconds { get; private set; } = 0.3f;
    internal static float Glow { get; private set; } = 1f;
    internal static bool Fringe { get; private set; } = true;
    internal static float HudSafeMargin { get; private set; } = 48f;

    internal static ConfigEntry<bool> VisorEntry = null!;

    /// <summary>
    /// Swaps a non-finite value for the entry's default, then clamps to 0..max. With max 1, 3 gives
    /// 1 and -0.2 gives 0, and NaN on VisorFrame gives 0.13. The setter runs once at bind time and
    /// again on every change.
    /// </summary>
    private static void Strength(ConfigEntry<float> entry, Action<float> set, float max)
    {
        void apply() => set(Math.Clamp(float.IsFinite(entry.Value) ? entry.Value : (float)entry.DefaultValue, 0, max));
        apply();
        entry.SettingChanged += (_, _) => apply();
    }

    internal static void Error(string code, string detail) => Logger.ErrorOnce(code, detail);

    public override void Load()
    {
        using StartupTiming startup = new(Id, message => Log.LogInfo(message), "load");
        Settings.Adopt(Id, Config);

        LobbyOffsetX = Settings.Bind<float>(Id, "Lobby", "ButtonOffsetX", 0f,
            "Moves every lobby button added by mods right (positive) or left, in menu units (about pixels at 1080p). Use it when another mod draws over them.");
        LobbyOffsetY = Settings.Bind<float>(Id, "Lobby", "ButtonOffsetY", 0f,
            "Moves every lobby button added by mods up (positive) or down, in menu units (about pixels at 1080p).");
        HudOffsetXEntry = Settings.Bind<float>(Id, "Hud", "OffsetX", 0f,
            "Moves every in-level HUD element added by mods right (positive) or left, in HUD units (about pixels at 1080p).");
        HudOffsetYEntry = Settings.Bind<float>(Id, "Hud", "OffsetY", 0f,
            "Moves every in-level HUD element added by mods up (positive) or down, in HUD units (about pixels at 1080p).");
        HudSafeMarginEntry = Settings.Bind<float>(Id, "Hud", "SafeMargin", 48f,
            "How far HUD elements that sit on a screen corner or edge stay from the screen edge, in HUD units (about pixels at 1080p). Raise it on a TV that crops the picture.");
        // Checked, then floored at 0: -10 becomes 0, NaN becomes 0 through ValidateOffset, and 60
        // stays 60.
        HudSafeMargin = Math.Max(0, ValidateOffset(HudSafeMarginEntry));
        HudSafeMarginEntry.SettingChanged += (_, _) => HudSafeMargin = Math.Max(0, ValidateOffset(HudSafeMarginEntry));
        // Non-finite values are rejected (offsets default to 0).
        OffsetX = ValidateOffset(LobbyOffsetX);
        OffsetY = ValidateOffset(LobbyOffsetY);
        HudOffsetX = ValidateOffset(HudOffsetXEntry);
        HudOffsetY = ValidateOffset(HudOffsetYEntry);
        LobbyOffsetX.SettingChanged += (_, _) => OffsetX = ValidateOffset(LobbyOffsetX);
        LobbyOffsetY.SettingChanged += (_, _) => OffsetY = ValidateOffset(LobbyOffsetY);
        HudOffsetXEntry.SettingChanged += (_, _) => HudOffsetX = ValidateOffset(HudOffsetXEntry);
        HudOffsetYEntry.SettingChanged += (_, _) => HudOffsetY = ValidateOffset(HudOffsetYEntry);

        // Hooks are attached only after every offset has been read; the three LevelEnded handlers
        // are added in the order shown.
        Language.Bind();
        GameEvents.LevelEnded += GameHud.LevelEnded;
        GameEvents.LevelEnded += LocalHits.LevelEnded;
        GameEvents.LevelEnded += ScreenStack.LevelEnded;
        GameEvents.CheckpointReloaded += EnemyHealthBars.Clear;
        KeyBinds.Load(Paths.ConfigPath);

        // The visor overlay: a switch and strength sliders.
        VisorEntry = Settings.Bind<bool>(Id, "Screen", "Visor", true,
            "Draws the helmet visor overlay some mods show (its frame, shade, cracks and heat glow). Turn it off for a clear screen.");
        // A bool needs no range check, so the switch is copied now and again on each change;
        // Fringe below works the same way.
        VisorEnabled = VisorEntry.Value;
        VisorEntry.SettingChanged += (_, _) => VisorEnabled = VisorEntry.Value;
        Strength(Settings.Bind<float>(Id, "Screen", "VisorFrame", 0.13f,
            "Opacity of the visor's frame lines, 0 to 1."), v => VisorFrame = v, 1);
        Strength(Settings.Bind<float>(Id, "Screen", "CracksMax", 0.3f,
            "Highest opacity of visor cracks, 0 to 1 (they keep clear of the middle of the screen)."), v => CrackMax = v, 1);
        Strength(Settings.Bind<float>(Id, "Screen", "HitFlashPeak", 0.35f,
            "Peak opacity of the hit-direction flash on the screen edge, 0 to 1."), v => HitFlashPeak = v, 1);
        Strength(Settings.Bind<float>(Id, "Screen", "Glow", 1f,
            "Multiplies the soft glow round HUD pieces mods draw, 0 to 2; 0 turns it off."), v => Glow = v, 2);
        ConfigEntry<bool> fringe = Settings.Bind<bool>(Id, "Screen", "Fringe", true,
            "Draws a faint 1 px red and blue colour fringe on HUD pieces mods draw, like a display seen through a visor. Turn it off for clean edges.");
        Fringe = fringe.Value;
        fringe.SettingChanged += (_, _) => Fringe = fringe.Value;
        // Strength clamps to 0..2 first, then the setter lifts anything under 0.1 to 0.1. So 0
        // becomes 0.1, 5 becomes 2, and NaN becomes the default 0.3.
        Strength(Settings.Bind<float>(Id, "Screen", "HitFlashSeconds", 0.3f,
            "How long a full hit-direction flash lasts, 0.1 to 2 seconds."), v => HitFlashSeconds = Math.Max(0.1f, v), 2);

        // Registered after all settings are read and all hooks are attached.
        Frame.OnUpdate(Id, UIKitFrame.Update);
        Frame.OnLateUpdate(Id, UIKitFrame.LateUpdate);
        ConfirmDialogs.RegisterKeys();

        startup.Complete("loaded");
    }
}
