using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace ForgeUI;

/// <summary>How a mod's texts follow the game's language.</summary>
internal static class Language
{
    /// <summary>The setting value that follows the game.</summary>
    internal const string Auto = "Auto";

    private static ConfigEntry<string> _setting;

    /// <summary>How often the game's language is read again while it could not be read yet.</summary>
    private const float GameInterval = 0.25f;
    /// <summary>
    /// Earliest unscaled time at which Update may read the game's language again; 0 lets the first
    /// tick read at once.
    /// </summary>
    private static float _nextGameRead;
    /// <summary>
    /// Set once a read has thrown; from then on Auto stops polling and keeps the current texts.
    /// </summary>
    private static bool _gameUnreadable;
    private static bool _waitingForGame;

    internal static void Bind()
    {
        // The default is Auto, so a fresh config follows the game until the player picks a code.
        _setting = ForgeCore.Settings.Bind("EvtaNix.ForgeUI", "Language", "Language", Auto,
            "The language of the texts mods show through ForgeUI: Auto follows the game's " +
            "language; or a language code such as zh or en. A language a mod has no file for " +
            "shows its English texts.");
        _setting.SettingChanged += (_, _) => Apply();
        ForgeCore.GameEvents.LanguageChanged += Apply;
        UITexts.Changed += UIKit.LanguageSwitched;
        // The game's text service may not exist yet at bind time, so the first Apply is left to
        // the frame tick.
        _waitingForGame = true;
    }

    /// <summary>Called from the frame tick; only does anything while the game's language
    /// is still to be read.</summary>
    internal static void Update()
    {
        if (!_waitingForGame)
            return;
        var now = ForgeCore.Frame.UnscaledTime;
        if (now < _nextGameRead)
            return;
        // With GameInterval at 0.25, a wait for the game's language costs at most four reads a
        // second.
        _nextGameRead = now + GameInterval;
        Apply();
    }

    private static void Apply()
    {
        if (_setting is null)
            return;
        // Cleared first, so any return below ends polling unless the Auto branch sets it again.
        _waitingForGame = false;
        var wanted = UITexts.Normalize(_setting.Value);
        string code;
        // An empty setting counts as Auto, as does any spelling Normalize turns into "auto".
        if (wanted.Length == 0 || wanted == "auto")
        {
            if (!TryGameLanguage(out var name))
            {
                // The game's text service is not up yet; try again later, unless the
                // read failed outright.
                _waitingForGame = !_gameUnreadable;
                return;
            }
            code = UITexts.GameLanguageCode(name);
            // Unknown language: the current set stays rather than snapping to English.
            if (code is null)
                return;
        }
        else
            code = wanted;
        UITexts.SetLanguage(code);
    }

    /// <summary>The game's current language constant, as the game names it.</summary>
    private static bool TryGameLanguage(out string name)
    {
        name = "";
        try
        {
            // Before the game creates its text service, or if the localization is
            // unavailable, the next read can still succeed.
            var service = Localization.Text.TextLocalizationService;
            if (service is null)
                return false;
            name = service.CurrentLanguage.ToString();
            return true;
        }
        catch (Exception e)
        {
            // Logged only on the first failure, so a broken read does not flood the log.
            if (!_gameUnreadable)
                Plugin.Error("ui-games-language-could-not-be-read",
                    $"The game's language could not be read; texts stay {UITexts.Language}: {e}");
            _gameUnreadable = true;
            return false;
        }
    }

    /// <summary>
    /// The language files a mod's texts come from: its lang folder, or for a mod that
    /// did not give a loaded plugin's ID, none at all with a log line that says why.
    /// </summary>
    internal static UITexts ForPlugin(string modId)
    {
        string folder = null;
        // A null chainloader or an entry with no location both leave folder null and take the
        // keys-only path.
        if ((IL2CPPChainloader.Instance?.Plugins.TryGetValue(modId, out var info) ?? false) &&
            !string.IsNullOrEmpty(info.Location))
            folder = Path.Combine(Path.GetDirectoryName(info.Location)!, "lang");
        if (folder is null)
            return new UITexts(modId,
                () =>
                {
                    // Runs when the texts are loaded, so the missing ID is reported then rather
                    // than at registration.
                    Plugin.Error("ui-no-loaded-plugin-has-this-id",
                        $"{modId}: no loaded plugin has this ID, so its language files cannot be " +
                        $"found; texts show their keys. Pass your plugin GUID to UIKit.Mod.");
                    return Array.Empty<KeyValuePair<string, string>>();
                },
                message => Plugin.Error("ui-language-file-problem", message));
        return InFolder($"{modId} ({Shown(folder)})", folder);
    }

    /// <summary>Language files in an explicit folder, for apps and tests rather than mods.</summary>
    internal static UITexts InFolder(string owner, string folder)
        => new(owner, () =>
        {
            var files = new System.Collections.Generic.List<KeyValuePair<string, string>>();
            // A mod with no lang folder gets no files and no error.
            if (!Directory.Exists(folder))
                return files;
            // Ordinal order: which of two duplicate values wins must not change with the
            // machine's culture or which the OS happens to list first.
            var paths = Directory.GetFiles(folder, "*.forge");
            Array.Sort(paths, StringComparer.Ordinal);
            foreach (var path in paths)
            {
                try
                {
                    // One unreadable file is logged and skipped; the others still load.
                    files.Add(new KeyValuePair<string, string>(Path.GetFileName(path), File.ReadAllText(path)));
                }
                catch (Exception e)
                {
                    Plugin.Error("ui-could-not-be-read",
                        $"{owner}: {Path.GetFileName(path)} could not be read: {e}");
                }
            }
            return files;
        },
        message => Plugin.Error("ui-language-file-problem", message));

    private static string Shown(string path)
    {
        var relative = Path.GetRelativePath(Paths.BepInExRootPath, path);
        // A path outside the BepInEx root is shown whole, since a relative form would start with
        // "..".
        return relative.StartsWith("..", StringComparison.Ordinal) ? path : ForgeCore.PosixPath.ToPosix(relative);
    }
}
