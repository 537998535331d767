namespace ForgeUI;

/// <summary>
/// The bytes of the bundle that holds the screen effect shader, embedded in ForgeUI.dll from
/// shaders/.
/// </summary>
internal static partial class ScreenEffectsShaderBytes
{
    /// <summary>Resource name of the embedded bundle (the root namespace, then its path under src/).</summary>
    private const string Resource = "ForgeUI.shaders.ForgeUIScreenEffects.bundle";

    /// <summary>The bundle holding <see cref="AssetName"/>, read afresh on each call; UIKit.LoadShader
    /// asks once and caches the shader.</summary>
    internal static byte[] Read() => Embedded(Resource);

    /// <summary>A resource embedded in ForgeUI.dll, whole; the power-on shader's bundle is read the same way.</summary>
    internal static byte[] Embedded(string resource)
    {
        using Stream stream = typeof(ScreenEffectsShaderBytes).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidOperationException("ForgeUI.dll carries no " + resource);
        using MemoryStream bytes = new();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }
}
