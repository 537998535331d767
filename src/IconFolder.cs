using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// The rules for registering a folder of icon PNGs at once: which icons the folder holds, which file
/// stands for each, and when the double-size file ("&lt;icon&gt;@2x.png") is the one to use. Works on
/// file names only; the caller lists the folder.
/// </summary>
internal static class IconFolder
{
    private const string Extension = ".png";
    private const string DoubleSuffix = "@2x";

    /// <summary>
    /// The lines the plain icons are drawn for; a taller screen draws them bigger, so it takes the
    /// double-size files instead, which shrink cleanly rather than blur.
    /// </summary>
    internal const int PlainHeight = 1080;

    /// <summary>Whether a screen this many pixels tall takes the double-size files.</summary>
    internal static bool UseDouble(int screenHeight) => screenHeight > PlainHeight;

    /// <summary>
    /// The icons to register: the requested names, in order and each once; or, when none are
    /// requested, every icon the folder holds, named after its file without ".png" and without
    /// "@2x", in ordinal order so a folder always registers the same way.
    /// </summary>
    internal static IEnumerable<string> Names(List<string> fileNames, string[] requested)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var names = new List<string>();
        if (requested is { Length: > 0 })
        {
            foreach (var name in requested)
                if (name is not null && seen.Add(name)) names.Add(name);
            return names;
        }

        // File names are matched without case, as the file systems the game runs on do.
        var folded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in fileNames)
        {
            if (file is null || !file.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) continue;
            var name = file[..^Extension.Length];
            if (name.EndsWith(DoubleSuffix, StringComparison.OrdinalIgnoreCase)) name = name[..^DoubleSuffix.Length];
            if (name.Length > 0 && folded.Add(name)) names.Add(name);
        }

        names.Sort(StringComparer.Ordinal);
        return names;
    }

    /// <summary>
    /// The file that stands for an icon, as spelled in the list: "&lt;icon&gt;@2x.png" when doubled and
    /// present, else "&lt;icon&gt;.png"; the other size when only that one is there, since a blurred or
    /// shrunk icon beats none. Null when the folder has neither.
    /// </summary>
    internal static string? Pick(List<string> fileNames, string name, bool doubled)
    {
        if (string.IsNullOrEmpty(name)) return null;
        var plain = Find(fileNames, name + Extension);
        var twice = Find(fileNames, name + DoubleSuffix + Extension);
        return doubled ? twice ?? plain : plain ?? twice;
    }

    private static string? Find(List<string> fileNames, string wanted)
    {
        foreach (var file in fileNames)
            if (string.Equals(file, wanted, StringComparison.OrdinalIgnoreCase)) return file;
        return null;
    }
}
