namespace ForgeUI;

/// <summary>
/// The bytes of the bundle that holds the power-on panel shader ("Assets/ForgeUIPowerOn.shader"),
/// embedded in ForgeUI.dll from shaders/; what ScreenPowerOn hands UIKit.LoadShader when its spec
/// names no shader.
/// </summary>
internal static class PowerOnShaderBytes
{
    /// <summary>Resource name of the embedded bundle (the root namespace, then its path under src/).</summary>
    private const string Resource = "ForgeUI.shaders.ForgeUIPowerOn.bundle";

    /// <summary>The bundle, read afresh on each call; UIKit.LoadShader asks once and caches the shader.</summary>
    internal static byte[] Read() => ScreenEffectsShaderBytes.Embedded(Resource);
}
