/*
 * Pairs a shader asset path with a 64-character hex digest of its source.
 */
namespace ForgeUI;
internal static partial class ScreenEffectsShaderBytes {
    internal const string SourceSha256 = "d4b6a980666b4c4c77a9e31d0f8377e72625fc71df142a4bd923226f5dff988d";
    internal const string AssetName = "Assets/ForgeUIScreenEffects.shader";
}
