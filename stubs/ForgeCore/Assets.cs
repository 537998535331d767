// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: opening the
// engine's asset bundles (from a file, or from bytes kept under an id) and reading assets from them.
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeCore;

public static class Assets
{
    // An engine bundle cannot be opened twice, so each is kept under its plug-in and path or id.
    private static readonly Dictionary<(string Plugin, string Name), AssetBundle> Open = new();

    /// <summary>The bundle in the file at <paramref name="path"/>, or null when it cannot be opened.</summary>
    public static AssetBundle? Load(string pluginId, string path) =>
        Opened(pluginId, "file:" + Path.GetFullPath(path), () => AssetBundle.LoadFromFile(path));

    /// <summary>The bundle in <paramref name="bundle"/>, kept under <paramref name="id"/>, or null when the bytes are no bundle.</summary>
    public static AssetBundle? LoadBytes(string pluginId, string id, byte[] bundle) =>
        Opened(pluginId, "id:" + id, () => AssetBundle.LoadFromMemory(bundle));

    /// <summary>The asset at <paramref name="assetPath"/> in the bundle as a T, or null when it has none.</summary>
    public static T? Get<T>(string pluginId, AssetBundle bundle, string assetPath) where T : UnityEngine.Object
    {
        if (bundle.Gone()) return null;
        var asset = bundle.LoadAsset(assetPath, Il2CppType.Of<T>());
        return asset.Gone() ? null : asset.TryCast<T>();
    }

    private static AssetBundle? Opened(string pluginId, string name, Func<AssetBundle?> open)
    {
        lock (Open)
        {
            if (Open.TryGetValue((pluginId, name), out var kept) && !kept.Gone()) return kept;
            var bundle = open();
            if (bundle.Gone()) return null;
            return Open[(pluginId, name)] = bundle;
        }
    }
}
