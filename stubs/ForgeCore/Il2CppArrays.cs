// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: copying
// pixel arrays between managed arrays and the engine's Il2Cpp arrays.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeCore;

public static class Il2CppArrays
{
    /// <summary>A managed copy of an Il2Cpp array.</summary>
    public static T[] ToManaged<T>(Il2CppStructArray<T> array) where T : unmanaged
    {
        ArgumentNullException.ThrowIfNull(array);
        var managed = new T[array.Length];
        array.CopyTo(managed, 0);
        return managed;
    }

    /// <summary>Sets the texture's pixels (bottom row first, as GetPixels32 gives them); the caller applies them.</summary>
    public static void Upload(Texture2D texture, Color32[] pixels)
    {
        ArgumentNullException.ThrowIfNull(texture);
        ArgumentNullException.ThrowIfNull(pixels);
        if (pixels.Length != texture.width * texture.height)
            throw new ArgumentException($"{pixels.Length} pixels do not fill a {texture.width}x{texture.height} texture.", nameof(pixels));
        texture.SetPixels32(pixels);
    }
}
