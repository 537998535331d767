using BepInEx.Configuration;
using Xunit;

namespace ForgeUI.Tests;

// The start's own job: Plugin.Load binds its settings in EvtaNix.ForgeUI.cfg, mends bad values and
// follows changes made while the game runs.
public class SettingsTests
{
    [Fact]
    public void BadValuesLoadMendedAndChangesReachTheCode()
    {
        Host.Load();
        // Host.Load's .cfg holds OffsetX = NaN, VisorFrame = 1.7 and Glow = -0.5.
        Assert.Equal(0f, Plugin.HudOffsetX);
        Assert.Equal(1f, Plugin.VisorFrame);
        Assert.Equal(0f, Plugin.Glow);
        Assert.Single(Host.Log, line => line.Contains("Hud / OffsetX must be finite"));
        // Entries the file lacked were written with their defaults.
        string file = File.ReadAllText(Path.Combine(Host.Root, "config", "EvtaNix.ForgeUI.cfg"));
        Assert.Contains("SafeMargin = 48", file);

        // A change while running reaches what the code reads; a second bad value logs nothing new.
        Plugin.HudOffsetYEntry.Value = 12f;
        Assert.Equal(12f, Plugin.HudOffsetY);
        Plugin.HudOffsetXEntry.Value = float.PositiveInfinity;
        Assert.Equal(0f, Plugin.HudOffsetX);
        Assert.Single(Host.Log, line => line.Contains("Hud / OffsetX must be finite"));
        ConfigEntry<float> glow = ForgeCore.Settings.Bind(Plugin.Id, "Screen", "Glow", 1f, "");
        glow.Value = 3f;
        Assert.Equal(2f, Plugin.Glow);

        Plugin.HudOffsetYEntry.Value = 0f;
        Plugin.HudOffsetXEntry.Value = 0f;
        glow.Value = 1f;
    }
}
