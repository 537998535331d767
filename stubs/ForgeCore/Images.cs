// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: decoding an
// image file's bytes (PNG) into a texture through the engine's own image loading.
using UnityEngine;

namespace ForgeCore;

public static class Images
{
    /// <summary>The decoded texture, or null with the reason in <paramref name="why"/>.</summary>
    public static Texture2D? Decode(byte[] data, out string why)
    {
        if (data == null || data.Length == 0)
        {
            why = "the file is empty";
            return null;
        }
        var texture = new Texture2D(2, 2);
        if (!ImageConversion.LoadImage(texture, data))
        {
            UnityEngine.Object.Destroy(texture);
            why = "the bytes are not an image the engine can read";
            return null;
        }
        why = "";
        return texture;
    }
}
