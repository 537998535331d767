using System;
using System.Collections.Generic;
using System.IO;

namespace ForgeUI;

/// <summary>
/// The shared book of icon names: which mod owns each icon pack, which PNG stands for each pack icon,
/// and the sprite a name draws, a pack icon loaded from its file or, for a bare name, a sprite the
/// game has loaded. Knows sprites only through the functions it is given, so its rules run without
/// the engine.
/// </summary>
internal sealed class IconBook<TSprite> where TSprite : class
{
    private readonly Func<string, TSprite?> _loadFile;
    private readonly Func<string, TSprite?> _gameSprite;
    private readonly Action<string> _report;

    // Pack name to the id of the mod that claimed it first.
    private readonly Dictionary<string, string> _owners = new(StringComparer.Ordinal);
    // Joined icon name ("pack/icon") to its PNG path.
    private readonly Dictionary<string, string> _files = new(StringComparer.Ordinal);
    // Names already reported as not found, so a widget asking every frame logs the miss once.
    private readonly HashSet<string> _reported = new(StringComparer.Ordinal);

    /// <summary>
    /// loadFile turns a PNG path into a sprite (null when it cannot, having said why itself);
    /// gameSprite finds a sprite the game has loaded by its name; report receives every problem
    /// the book finds.
    /// </summary>
    internal IconBook(Func<string, TSprite?> loadFile, Func<string, TSprite?> gameSprite, Action<string> report)
    {
        _loadFile = loadFile;
        _gameSprite = gameSprite;
        _report = report;
    }

    /// <summary>
    /// Gives the pack to the mod. True when the pack was free or is already this mod's; false, with
    /// a report, when another mod claimed it first. UIKitMod.Icons has checked the name already.
    /// </summary>
    internal bool ClaimPack(string pack, string modId)
    {
        if (_owners.TryGetValue(pack, out var owner))
        {
            if (string.Equals(owner, modId, StringComparison.Ordinal)) return true;
            _report("Icon pack '" + pack + "' belongs to " + owner + "; " + modId + " cannot use it.");
            return false;
        }

        _owners.Add(pack, modId);
        return true;
    }

    /// <summary>
    /// Records a PNG as the pack's icon under the name, replacing the file the name had before.
    /// False, with a report, when the name cannot be an icon's or the file does not exist. The file
    /// itself is only read the first time the icon is drawn.
    /// </summary>
    internal bool Register(string modId, string pack, string name, string pngPath)
    {
        var problem = IconNames.CheckIcon(name);
        if (problem is not null) { _report("Icon not registered in pack '" + pack + "': " + problem + "."); return false; }

        // IconPack.Register has refused an empty path already.
        if (!File.Exists(pngPath))
        {
            _report("Icon '" + IconNames.Join(pack, name) + "' not registered: the file " + pngPath + " does not exist.");
            return false;
        }

        var full = IconNames.Join(pack, name);
        _files[full] = pngPath;
        // A name registered after it was missed may be missed again later and deserves a new report.
        _reported.Remove(full);
        return true;
    }

    /// <summary>
    /// The sprite a name draws: a pack icon ("pack/icon") from its file, null when no pack registered
    /// it (reported once); a bare name is one of the game's own sprites, null while the game has none
    /// by that name (not reported, as the game may load it later).
    /// </summary>
    internal TSprite? Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (_files.TryGetValue(name, out var path)) return _loadFile(path);
        if (IconNames.InPack(name))
        {
            if (_reported.Add(name)) _report("No icon '" + name + "' is registered; nothing is drawn for it.");
            return null;
        }

        return _gameSprite(name);
    }
}
