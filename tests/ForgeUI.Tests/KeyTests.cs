using CellMenu;
using TMPro;
using UnityEngine;
using Xunit;

namespace ForgeUI.Tests;

// Key actions as a mod adds them with UIKitMod.AddKeyAction: the bindings file, the modes read from
// the keys held in the engine, keys shared with the game's buttons, and the key settings page.
public class KeyTests
{
    private static string KeysFile => Path.Combine(Host.Root, "config", "EvtaNix.ForgeUI.keys.cfg");

    private static void Down(KeyCode key)
    {
        EngineHost.SetKey(key, true);
        Host.Frames();
    }

    private static void Up(KeyCode key)
    {
        EngineHost.SetKey(key, false);
        Host.Frames();
    }

    // Key actions cannot be removed: a test's are cleared as the player clears a key, so no later
    // test finds its keys taken (or the game's buttons blocked).
    private static void Unbind(params KeyAction?[] actions)
    {
        foreach (KeyAction? action in actions)
            if (action != null) KeyBinds.Set(action.Index, KeyChord.None);
        Host.Frames();
    }

    [Fact]
    public void BindingsFileGivesKeysModesAndTimesAndABadLineKeepsTheDefault()
    {
        Host.Load();
        File.WriteAllText(KeysFile, "# the player's own keys\n" +
            "Test.Keys.File/jump = ctrl+j\nTest.Keys.File/jump#mode = Hold\nTest.Keys.File/jump#hold = 0.5\n" +
            "Test.Keys.File/dodge#double = 0.5\nTest.Keys.File/dash = Ctrl+Banana\n");
        // The file is read as the plug-in starts.
        KeyBinds.Load(Path.Combine(Host.Root, "config"));
        UIKitMod mod = UIKit.Mod("Test.Keys.File");
        KeyAction jump = mod.AddKeyAction("jump", "jump.name", "", "G")!;
        KeyAction dodge = mod.AddKeyAction("dodge", "dodge.name", "", "H", KeyMode.Double)!;
        KeyAction dash = mod.AddKeyAction("dash", "dash.name", "", "N")!;

        Assert.Equal("Ctrl+J", jump.Chord.ToString());
        Assert.Equal(KeyMode.Hold, jump.Mode);
        Assert.Equal("H", dodge.Chord.ToString());
        Assert.Equal("N", dash.Chord.ToString());
        Assert.Contains(Host.Log, line => line.Contains("Test.Keys.File/dash: 'Banana' is not a keyboard key or mouse button; that line is ignored"));

        // The file's hold time: Ctrl+J down 0.3 s is no hold yet, 0.55 s is.
        EngineHost.SetKey(KeyCode.LeftControl, true);
        Down(KeyCode.J);
        Host.Frames(17);
        Assert.False(jump.Held);
        Host.Frames(15);
        Assert.True(jump.Held);
        Up(KeyCode.J);
        Assert.True(jump.Released);
        EngineHost.SetKey(KeyCode.LeftControl, false);

        // The file's double-press time: two presses 0.35 s apart are a double press.
        Down(KeyCode.H);
        Up(KeyCode.H);
        Host.Frames(19);
        Down(KeyCode.H);
        Assert.True(dodge.Pressed);
        Up(KeyCode.H);
        Unbind(jump, dodge, dash);
    }

    [Fact]
    public void EachModeFiresAsItsGesture()
    {
        Host.Load();
        UIKitMod mod = UIKit.Mod("Test.Keys.Modes");
        KeyAction press = mod.AddKeyAction("press", "press", "", "K")!;
        KeyAction release = mod.AddKeyAction("release", "release", "", "L", KeyMode.Release)!;
        KeyAction tap = mod.AddKeyAction("tap", "tap", "", "T", KeyMode.Tap)!;
        KeyAction hold = mod.AddKeyAction("hold", "hold", "", "Y", KeyMode.Hold)!;
        KeyAction twice = mod.AddKeyAction("twice", "twice", "", "U", KeyMode.Double)!;
        KeyAction chord = mod.AddKeyAction("chord", "chord", "", "Ctrl+I")!;
        Host.Frames();

        // Press: on the frame the key goes down, held while it stays down, released as it comes up.
        Down(KeyCode.K);
        Assert.True(press.Pressed);
        Assert.True(press.Held);
        Host.Frames();
        Assert.False(press.Pressed);
        Assert.True(press.Held);
        Up(KeyCode.K);
        Assert.True(press.Released);
        Assert.False(press.Held);

        // Release: nothing while down, fires as the key comes up.
        Down(KeyCode.L);
        Assert.False(release.Pressed);
        Up(KeyCode.L);
        Assert.True(release.Pressed);

        // Tap: a short press fires as it ends; one held past the long-press time never does.
        Down(KeyCode.T);
        Host.Frames(5);
        Assert.False(tap.Pressed);
        Up(KeyCode.T);
        Assert.True(tap.Pressed);
        Down(KeyCode.T);
        Host.Frames(20);
        Up(KeyCode.T);
        Assert.False(tap.Pressed);

        // Hold: a short press does nothing; held past the long-press time it is on until let go.
        Down(KeyCode.Y);
        Up(KeyCode.Y);
        Assert.False(hold.Pressed);
        Down(KeyCode.Y);
        Host.Frames(20);
        Assert.True(hold.Held);
        Up(KeyCode.Y);
        Assert.True(hold.Released);

        // Double: a second press within the window fires; one after it starts over.
        Down(KeyCode.U);
        Up(KeyCode.U);
        Down(KeyCode.U);
        Assert.True(twice.Pressed);
        Up(KeyCode.U);
        Down(KeyCode.U);
        Up(KeyCode.U);
        Host.Frames(30);
        Down(KeyCode.U);
        Assert.False(twice.Pressed);
        Up(KeyCode.U);

        // A chord wants its modifier.
        Down(KeyCode.I);
        Assert.False(chord.Pressed);
        Up(KeyCode.I);
        EngineHost.SetKey(KeyCode.LeftControl, true);
        Down(KeyCode.I);
        Assert.True(chord.Pressed);
        Up(KeyCode.I);
        EngineHost.SetKey(KeyCode.LeftControl, false);
        Host.Frames(40);
        Unbind(press, release, tap, hold, twice, chord);
    }

    [Fact]
    public void SharedKeysGoToTheGameWhenTheActionDoesNotTakeThem()
    {
        Host.Level();
        UIKitMod mod = UIKit.Mod("Test.Keys.HandBack");
        KeyAction reload = mod.AddKeyAction("reload", "reload", "", "R", KeyMode.Tap)!;
        KeyAction light = mod.AddKeyAction("light", "light", "", "F", KeyMode.Double)!;
        mod.TakeGameInput("Test.Keys.Terminal");
        KeyAction type = mod.AddKeyAction("type", "type", "", "E", KeyMode.Tap, "Test.Keys.Terminal")!;
        Host.Frames(2);

        // A tap on R is the action's; the game never sees its reload button.
        Down(KeyCode.R);
        Assert.False(InputMapper.GetButton(InputAction.ReloadWeapon));
        Up(KeyCode.R);
        Assert.True(reload.Pressed);
        Assert.False(InputMapper.GetButton(InputAction.ReloadWeapon));

        // Held past the long-press time, the press goes to the game, and its release after it.
        Down(KeyCode.R);
        Host.Frames(20);
        Assert.True(InputMapper.GetButton(InputAction.ReloadWeapon));
        Up(KeyCode.R);
        Assert.False(reload.Pressed);
        Assert.False(InputMapper.GetButton(InputAction.ReloadWeapon));

        // The first press of a double goes straight through to the flashlight; the second is the action's.
        Down(KeyCode.F);
        Assert.True(InputMapper.GetButton(InputAction.ToggleFlashlight));
        Up(KeyCode.F);
        Assert.False(InputMapper.GetButton(InputAction.ToggleFlashlight));
        Down(KeyCode.F);
        Assert.True(light.Pressed);
        Assert.False(InputMapper.GetButton(InputAction.ToggleFlashlight));
        Up(KeyCode.F);

        // An action of a screen that takes the game's input leaves the game its key.
        Down(KeyCode.E);
        Assert.True(InputMapper.GetButton(InputAction.InteractPrimary));
        Up(KeyCode.E);
        Assert.True(type.Pressed);
        Host.Frames(30);
        // With no key shared any more, the game reads R itself again.
        Unbind(reload, light, type);
        Down(KeyCode.R);
        Assert.True(InputMapper.GetButton(InputAction.ReloadWeapon));
        Up(KeyCode.R);
    }

    [Fact]
    public void KeySettingsPageListsCapturesCyclesAndSaves()
    {
        Host.MainMenu();
        UIKitMod mod = UIKit.Mod("Test.Keys.Page");
        KeyAction map = mod.AddKeyAction("map", "map.name", "", "M", KeyMode.Tap, allowed: KeyModes.Tap | KeyModes.Hold)!;
        KeyAction mark = mod.AddKeyAction("mark", "mark.name", "", "M")!;
        MainMenuGuiLayer layer = MainMenuGuiLayer.Current!;
        layer.ChangePage(eCM_MenuPage.Settings, true);
        var settings = (CM_PageSettings)layer.GetPage(eCM_MenuPage.Settings)!;
        // The game lays its keyboard page out again, as it does when it builds the page.
        settings.CreateKeyMappingSubMenu(eSettingsSubMenuId.AA_KeyMapping);
        settings.ShowSubMenu(eSettingsSubMenuId.AA_KeyMapping);
        Host.Frames(2);
        CM_SettingsItem[] rows = settings.GetSubMenuWindow(eSettingsSubMenuId.AA_KeyMapping)!.GetComponentsInChildren<CM_SettingsItem>(true);
        CM_SettingsItem Row(string name) => rows.Single(row => row.name == name);
        string Value(CM_SettingsItem row) => row.GetComponentsInChildren<TextMeshPro>(true).Single(text => text.name == "Value").text;

        // One row for the key, one for each setting its modes have, and the clash with "mark" spelt out.
        CM_SettingsItem key = Row("ForgeUI.Key.Test.Keys.Page/map");
        CM_SettingsItem mode = Row("ForgeUI.KeyMode.Test.Keys.Page/map");
        Row("ForgeUI.KeyHold.Test.Keys.Page/map");
        Assert.DoesNotContain(rows, row => row.name == "ForgeUI.KeyWindow.Test.Keys.Page/map");
        Assert.Contains("mark.name", key.m_title!.text);
        Assert.Equal("M", Value(key));

        // A press on the key row captures the next key, shows it, and saves it; the clash is gone.
        GameWorld.Press(key);
        Host.Frames();
        Down(KeyCode.O);
        Up(KeyCode.O);
        Assert.Equal("O", map.Chord.ToString());
        Assert.Equal("O", Value(key));
        Assert.DoesNotContain("mark.name", key.m_title!.text);
        Assert.Contains("Test.Keys.Page/map = O", File.ReadAllText(KeysFile));

        // Escape ends a capture and keeps the key.
        GameWorld.Press(key);
        Host.Frames();
        Down(KeyCode.Escape);
        Up(KeyCode.Escape);
        Assert.Equal("O", map.Chord.ToString());

        // A press on the mode row steps to the next allowed mode, saved too.
        GameWorld.Press(mode);
        Host.Frames();
        Assert.Equal(KeyMode.Hold, map.Mode);
        Assert.Contains("Test.Keys.Page/map#mode = Hold", File.ReadAllText(KeysFile));
        Unbind(map, mark);
    }
}
