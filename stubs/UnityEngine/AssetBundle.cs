// Stand-in for the Unity engine: AssetBundle. A real bundle cannot be read here, so the stand-in
// reads a placeholder bundle of its own: a UTF-8 text file listing asset names and types, from which
// it makes blank objects (a Shader or a Font of that name; nothing is compiled or rasterised).
//
// Placeholder bundle format (what the lead writes for the plug-in's shader and font bundles):
//
//     UnityEngine stand-in asset bundle
//     # comment lines start with '#'; blank lines are skipped
//     <type> | <asset path> [| <object name>]
//
//   - The first non-blank line must be exactly "UnityEngine stand-in asset bundle"; any other file
//     (e.g. a real bundle) does not load (LoadFromFile/LoadFromMemory give null), as an unreadable
//     bundle does in the engine.
//   - <type> is Shader or Font. <asset path> is the name LoadAsset is asked for, e.g.
//     "Assets/Fonts/Rajdhani-Medium.ttf". <object name> is the made object's name; without it the
//     name is the path's file name without extension (a shader would usually give its shader name,
//     e.g. "Hidden/ForgeUI/ScreenEffects"; a loaded shader is also found by Shader.Find).
//   - Example:
//         UnityEngine stand-in asset bundle
//         Shader | Assets/ForgeUIScreenEffects.shader | Hidden/ForgeUIScreenEffects
//         Font | Assets/Fonts/Rajdhani-Medium.ttf
//
// LoadAsset finds an asset by its full path, its file name or its file name without extension
// (ignoring case), and gives the same object each time. A bundle file already loaded does not load
// again (null), as in the engine.
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public sealed class AssetBundle : Object
{
    /// <summary>The first line of a placeholder bundle.</summary>
    public const string PlaceholderHeader = "UnityEngine stand-in asset bundle";

    private static readonly List<AssetBundle> Loaded = new();

    private readonly List<Entry> _entries = new();
    private string _source = "";

    private AssetBundle()
    {
    }

    private AssetBundle Me => Self as AssetBundle ?? this;

    private sealed class Entry(string type, string path, string objectName)
    {
        public string Type { get; } = type;
        public string Path { get; } = path;
        public string ObjectName { get; } = objectName;
        public Object? Made { get; set; }
    }

    public static AssetBundle? LoadFromFile(string path)
    {
        if (!File.Exists(path))
        {
            Debug.LogError($"Unable to open archive file: {path}");
            return null;
        }
        var bytes = File.ReadAllBytes(path);
        return Open(bytes, Path.GetFullPath(path), Path.GetFileName(path));
    }

    public static AssetBundle? LoadFromMemory(Il2CppStructArray<byte> binary)
    {
        var bytes = binary.ToArray();
        // Bundles from memory are told apart by their content.
        var source = "memory:" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes));
        return Open(bytes, source, "");
    }

    private static AssetBundle? Open(byte[] bytes, string source, string name)
    {
        lock (Loaded)
        {
            if (Loaded.Any(b => b._source == source && Alive(b)))
            {
                Debug.LogError($"The AssetBundle '{source}' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
        }
        var entries = Parse(bytes);
        if (entries == null)
        {
            Debug.LogError($"Failed to read data for the AssetBundle '{source}'.");
            return null;
        }
        var bundle = new AssetBundle { name = name, _source = source };
        bundle._entries.AddRange(entries);
        lock (Loaded) Loaded.Add(bundle);
        return bundle;
    }

    private static List<Entry>? Parse(byte[] bytes)
    {
        string text;
        try
        {
            text = new UTF8Encoding(false, true).GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
        var lines = text.Replace("\r\n", "\n").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith('#')).ToList();
        if (lines.Count == 0 || lines[0] != PlaceholderHeader) return null;
        var entries = new List<Entry>();
        foreach (var line in lines.Skip(1))
        {
            var parts = line.Split('|').Select(p => p.Trim()).ToArray();
            if (parts.Length is < 2 or > 3 || parts[1].Length == 0) return null;
            if (parts[0] is not ("Shader" or "Font")) return null;
            var objectName = parts.Length == 3 && parts[2].Length > 0 ? parts[2] : Path.GetFileNameWithoutExtension(parts[1]);
            entries.Add(new Entry(parts[0], parts[1], objectName));
        }
        return entries;
    }

    private Entry? FindEntry(string name)
    {
        foreach (var entry in Me._entries)
            if (string.Equals(entry.Path, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileName(entry.Path), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(entry.Path), name, StringComparison.OrdinalIgnoreCase))
                return entry;
        return null;
    }

    // The same asset asked twice is the same object, until the bundle unloads it.
    private static Object Make(Entry entry)
    {
        if (entry.Made is { } made && Alive(made)) return made;
        entry.Made = entry.Type switch
        {
            "Shader" => Shader.Create(entry.ObjectName),
            _ => new Font(entry.ObjectName),
        };
        return entry.Made;
    }

    public Object? LoadAsset(string name, Il2CppSystem.Type type)
    {
        var entry = FindEntry(name);
        if (entry == null) return null;
        var made = Make(entry);
        return type.ManagedType.IsInstanceOfType(made) ? made : null;
    }
}

/// <summary>Resources: finding live objects. There is no Resources folder in the stand-in.</summary>
public static class Resources
{
    /// <summary>Every live object of the type, active or not, assets included.</summary>
    public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type)
        => new(EngineHost.LiveObjects().Where(o => type.ManagedType.IsInstanceOfType(o)).ToArray());

}
