/*
 * Loads a plug-in whose DLL path sits beside a freshly written lang folder. It then drives the
 * Language setting and the game's language, and reads texts through UIKit. The setting entry is
 * bound with the same section and key the plug-in uses, so its changes reach UIKit.Language. A
 * counter on LanguageChanged checks how many switches were raised. The finally block puts back the
 * handler, the setting and the game's language, because this state is static and later tests read
 * it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Xunit;

namespace ForgeUI.Tests;

// A mod's texts: UIKit.Mod(id).Text from the lang/*.forge files beside its DLL, in the language the
// Language setting picks (Auto follows the game's), with the fallbacks each said once.
public class TextTests
{
    [BepInPlugin("Test.Texts.Mod", "Test texts", "1.0.0")]
    private sealed class TextsMod : BasePlugin
    {
        public override void Load() { }
    }

    /// <summary>
    /// Creates the folder and any missing parents, writes each file into it (replacing one already
    /// there), and returns the folder's path.
    /// </summary>
    private static string Folder(string name, params (string File, string Text)[] files)
    {
        string folder = Path.Combine(Host.Root, name);
        Directory.CreateDirectory(folder);
        foreach (var (file, text) in files) File.WriteAllText(Path.Combine(folder, file), text);
        return folder;
    }

    [Fact]
    public void TextsFollowTheLanguageAndFallBackEachSaidOnce()
    {
        Host.MainMenu();
        string plugin = Path.Combine(Host.Root, "plugins", "TestTexts");
        // The xx file holds a number where a string belongs, so it must be rejected while the
        // other three load.
        Folder(Path.Combine(plugin, "lang"),
            ("en.forge", "{ \"own\": \"Own\", \"tongue\": \"Tongue\", \"base\": \"Base\", // comments are allowed\n }"),
            ("pt.forge", "{ \"own\": \"Proprio pt\", \"tongue\": \"Lingua\" }"),
            ("pt-br.forge", "{ \"own\": \"Proprio\" }"),
            ("xx.forge", "{ \"own\": 5 }"));
        // The DLL path places the mod in plugins/TestTexts, whose lang folder was just written.
        IL2CPPChainloader.Instance!.LoadPlugin(typeof(TextsMod), Path.Combine(plugin, "TestTexts.dll"));
        UIKitMod mod = UIKit.Mod("Test.Texts.Mod");
        ConfigEntry<string> setting = ForgeCore.Settings.Bind(Plugin.Id, "Language", "Language", "Auto", "");
        int changes = 0;
        Action changed = () => changes++;
        UIKit.LanguageChanged += changed;
        try
        {
            // A code in the setting picks the language.
            setting.Value = "pt-BR";
            // The code is held lower-cased, so pt-BR picks pt-br.forge.
            Assert.Equal("pt-br", UIKit.Language);
            Assert.Equal(1, changes);
            Assert.Equal("Proprio", mod.Text("own"));
            // Reading each key twice checks that each fallback is logged once, not on every read.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal("Lingua", mod.Text("tongue"));
                Assert.Equal("Base", mod.Text("base"));
                // Lookups fall back from pt-br to pt, then to en, then to the key itself.
                Assert.Equal("nowhere", mod.Text("nowhere"));
            }
            Assert.Single(Host.Log, line => line.Contains("'tongue' has no pt-br text; showing the pt text."));
            Assert.Single(Host.Log, line => line.Contains("'base' has no pt-br text; showing the en text."));
            Assert.Single(Host.Log, line => line.Contains("'nowhere' has no text in pt-br or en; showing the key."));
            Assert.Contains(Host.Log, line => line.Contains("xx.forge: not a valid language file, so it is not used"));
            Assert.DoesNotContain("xx", mod.Texts.Languages);

            // Auto follows the game's language as it changes; a code wins over the game.
            setting.Value = "Auto";
            Assert.Equal("en", UIKit.Language);
            Localization.Text.TextLocalizationService!.SetCurrentLanguage(Localization.Language.Portuguese_Brazil);
            Assert.Equal("pt-br", UIKit.Language);
            Assert.Equal("Proprio", mod.Text("own"));
            setting.Value = "pt";
            Localization.Text.TextLocalizationService.SetCurrentLanguage(Localization.Language.German);
            Assert.Equal("pt", UIKit.Language);
            Assert.Equal("Proprio pt", mod.Text("own"));
            // Four changes: pt-BR, then Auto (en), then the game's pt-br, then pt. The game's
            // switch to German while a code is set raises none.
            Assert.Equal(4, changes);

            // A folder's texts, shared by every spelling of its path.
            string app = Folder("texts-app", ("en.forge", "{ \"hello\": \"Hello {0}\" }"), ("pt.forge", "{ \"hello\": \"Ola {0}\" }"));
            UITexts texts = UIKit.Texts(app);
            // Appending "." names the same folder, so the same UITexts is returned.
            Assert.Same(texts, UIKit.Texts(Path.Combine(app, ".")));
            // With pt still set, the argument fills {0}, so "Ola {0}" becomes "Ola Ada".
            Assert.Equal("Ola Ada", texts.Text("hello", "Ada"));

            // A mod that is no loaded plug-in shows its keys and is told why.
            Assert.Equal("title", UIKit.Mod("Test.Texts.Nobody").Text("title"));
            Assert.Contains(Host.Log, line => line.Contains("Test.Texts.Nobody: no loaded plugin has this ID"));
        }
        finally
        {
            UIKit.LanguageChanged -= changed;
            // Back to Auto so the language follows the game again in later tests.
            setting.Value = "Auto";
            Localization.Text.TextLocalizationService!.SetCurrentLanguage(Localization.Language.English);
        }
        // Once the finally block has run, the language reads en again.
        Assert.Equal("en", UIKit.Language);
    }
}
