/*
 * Checks how UIKit turns files, the game's sprites and asset-bundle bytes into icons and shaders,
 * and how it hands gear icon models to the game's renderer. Each test first calls Host.Load or
 * Host.Lobby, writes its inputs under Host.Root and reads results back from the returned objects
 * and Host.Log. A result or a failure is kept: a second call gives back the same sprite or shader,
 * and a repeated failure is logged only once.
 */
using System.Text;
using Gear;
using UnityEngine;
using Xunit;

namespace ForgeUI.Tests;

// Icons and shaders a mod loads through UIKit (LoadIcon, icon packs, the game's sprites, LoadShader)
// and the gear icons the game renders from a mod's model (UIKit.GearIcon).
public class IconTests
{
    /// <summary>
    /// CreateDirectory does nothing when the folder already exists, so two calls with the same
    /// name, as in the first test, give the same folder.
    /// </summary>
    private static string Folder(string name)
    {
        string folder = Path.Combine(Host.Root, name);
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void LoadIconMakesASpriteAndAMissingFileGivesNullOnce()
    {
        Host.Load();
        // Host.Png writes a test image and returns its path; the 8 comes back below as the texture
        // width.
        string path = Host.Png(Folder("icons-load"), "dot.png", 8);
        Sprite dot = UIKit.LoadIcon(path);
        Assert.Equal(8, dot.texture.width);
        // A second load of the same path returns the very same sprite, not a new one.
        Assert.Same(dot, UIKit.LoadIcon(path));

        string missing = Path.Combine(Folder("icons-load"), "gone.png");
        Assert.Null(UIKit.LoadIcon(missing));
        // The second miss does not log again: Assert.Single below counts exactly one failure line
        // for this path.
        Assert.Null(UIKit.LoadIcon(missing));
        Assert.Single(Host.Log, line => line.Contains("Icon " + missing + " could not be loaded"));
    }

    [Fact]
    public void IconPacksRegisterFilesAndFoldersAndBelongToOneMod()
    {
        Host.Load();
        string folder = Folder("icons-pack");
        IconPack pack = UIKit.Mod("Test.Icons.Packs").Icons("testmedic")!;
        Assert.True(pack.Register("heart", Host.Png(folder, "heart.png", 8)));
        Assert.Equal(8, pack.Icon("heart").texture.width);
        // An icon registered in a pack can also be found in the whole book under the name
        // pack/icon.
        Assert.Same(pack.Icon("heart"), UIKit.Icon("testmedic/heart"));

        // The pack is its first mod's; a name no one registered draws nothing and is said once.
        Assert.Null(UIKit.Mod("Test.Icons.Other").Icons("testmedic"));
        Assert.Contains(Host.Log, line => line.Contains("Icon pack 'testmedic' belongs to Test.Icons.Packs; Test.Icons.Other cannot use it."));
        Assert.Null(UIKit.Icon("testmedic/lungs"));
        Assert.Null(UIKit.Icon("testmedic/lungs"));
        Assert.Single(Host.Log, line => line.Contains("No icon 'testmedic/lungs' is registered"));
        // A pack name with a space throws instead of returning null.
        Assert.Throws<ArgumentException>(() => UIKit.Mod("Test.Icons.Packs").Icons("two words"));

        // A folder on a tall screen takes the double-size files where there are any.
        string icons = Folder("icons-folder");
        Host.Png(icons, "bolt.png", 8);
        Host.Png(icons, "bolt@2x.png", 16);
        Host.Png(icons, "drop.png", 8);
        EngineHost.SetScreen(3840, 2160);
        // The tall screen holds only while RegisterFolder runs. The bolt is still 16 wide after
        // the screen is put back, so the @2x file was chosen at registration, not at lookup.
        pack.RegisterFolder(icons);
        EngineHost.SetScreen(1920, 1080);
        Assert.Equal(16, pack.Icon("bolt").texture.width);
        Assert.Equal(8, pack.Icon("drop").texture.width);

        // On a plain screen the plain file; a requested name the folder lacks is said.
        pack.RegisterFolder(icons, "bolt", "wing");
        // Registering again replaces the earlier bolt, so the 8-wide plain file now wins.
        Assert.Equal(8, pack.Icon("bolt").texture.width);
        Assert.Contains(Host.Log, line => line.Contains("(pack testmedic): not registered wing."));
    }

    [Fact]
    public void GameSpritesAreFoundByNameAndLookedForAgainAfterAMiss()
    {
        Host.Load();
        Assert.Null(UIKit.GameSprite("Test_Icons_Glyph"));
        Sprite glyph = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 100f);
        glyph.name = "Test_Icons_Glyph";
        // The miss is remembered for a while, then the game's sprites are searched again.
        Assert.Null(UIKit.GameSprite("Test_Icons_Glyph"));
        // One frame of 2.5 seconds carries the clock past the remembered miss; the arguments are
        // the frame count, then the seconds per frame.
        Host.Frames(1, 2.5f);
        Assert.Same(glyph, UIKit.GameSprite("Test_Icons_Glyph"));
        // A bare name in the icon book is the game's sprite.
        Assert.Same(glyph, UIKit.Icon("Test_Icons_Glyph"));
        // Destroyed so that later lookups of this name miss again.
        UnityEngine.Object.Destroy(glyph);
    }

    [Fact]
    public void ShadersLoadFromAModsBundleOnceAndABadBundleGivesNullOnce()
    {
        Host.Load();
        int reads = 0;
        byte[] bundle = Encoding.UTF8.GetBytes(AssetBundle.PlaceholderHeader + "\nShader | Assets/TestGlow.shader | Hidden/Test/Glow\n");
        // The counter shows how often UIKit asks for the bundle bytes.
        Func<byte[]> read = () => { reads++; return bundle; };
        Shader glow = UIKit.LoadShader("Test.Icons.Glow", read, "Assets/TestGlow.shader");
        Assert.Equal("Hidden/Test/Glow", glow.name);
        Assert.Same(glow, UIKit.LoadShader("Test.Icons.Glow", read, "Assets/TestGlow.shader"));
        // The second LoadShader for the same id comes from the cache without calling read.
        Assert.Equal(1, reads);

        Func<byte[]> broken = () => { reads++; return [1, 2, 3]; };
        Assert.Null(UIKit.LoadShader("Test.Icons.Broken", broken, "Assets/TestGlow.shader"));
        Assert.Null(UIKit.LoadShader("Test.Icons.Broken", broken, "Assets/TestGlow.shader"));
        // The two broken loads add only one read, so a failure is also remembered per id.
        Assert.Equal(2, reads);
        Assert.Single(Host.Log, line => line.Contains("Shader 'Test.Icons.Broken' could not be loaded"));

        byte[] other = Encoding.UTF8.GetBytes(AssetBundle.PlaceholderHeader + "\nShader | Assets/TestOther.shader\n");
        // The bundle lists only another shader, so asking for a path it lacks gives null and a log
        // line naming that path.
        Assert.Null(UIKit.LoadShader("Test.Icons.Elsewhere", () => other, "Assets/Missing.shader"));
        Assert.Contains(Host.Log, line => line.Contains("the bundle has no shader Assets/Missing.shader"));
    }

    [Fact]
    public void GearIconsAreShotFromAModsModelAndOtherGearFromTheGames()
    {
        Host.Lobby();
        // The model callback returns a new object only for the rifle. For the others it returns
        // null, with a failure text for the broken gear and an empty text for the shotgun.
        UIKit.GearIcon((GearIDRange gear, out string failure) =>
        {
            failure = gear.PlayfabItemName == "Test_Icons_Broken" ? "it has no parts" : "";
            return gear.PlayfabItemName == "Test_Icons_Rifle" ? new GameObject("Test_Icons_RifleModel") : null!;
        });
        var rifle = GearIconRendering.Render(new GearIDRange { PlayfabItemName = "Test_Icons_Rifle" },
            new IconRenderSettings(), new IconRenderSettings { resolutionX = 256, resolutionY = 128 });
        var shotgun = GearIconRendering.Render(new GearIDRange { PlayfabItemName = "Test_Icons_Shotgun" }, new IconRenderSettings());
        var broken = GearIconRendering.Render(new GearIDRange { PlayfabItemName = "Test_Icons_Broken", PublicGearName = "Broken gun" }, new IconRenderSettings());
        // The results are read only after twelve frames have run.
        Host.Frames(12);

        Assert.Equal("GearIcon_Test_Icons_RifleModel", rifle.results![0].iconTexture!.name);
        Assert.Equal(256, rifle.results[1].iconTexture!.width);
        Assert.Same(rifle.gearToRender, rifle.results[1].gearID);
        // With no model and no failure text, the game's own model is shot; its name is GearModel_
        // plus the item name.
        Assert.Equal("GearIcon_GearModel_Test_Icons_Shotgun", shotgun.results![0].iconTexture!.name);
        Assert.Equal("GearIcon_GearModel_Test_Icons_Broken", broken.results![0].iconTexture!.name);
        // The log line names the gear by its public name and carries the callback's failure text.
        Assert.Contains(Host.Log, line => line.Contains("Gear icon model for Broken gun failed; the game's own model is used: it has no parts"));
    }
}
