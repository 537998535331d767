using UnityEngine;

namespace ForgeUI;

public sealed partial class HudCanvas
{
    // How far the glow copy's edge is blurred and grown past the text's own (the distance-field
    // shader's softness 0..1 and dilation -1..1), so it reads as a halo and not a second text.
    private const float GlowSoftness = 0.6f;
    private const float GlowDilate = 0.3f;

    /// <summary>
    /// The face's material with its edge softened: index 0 for the game face, 1 for kit regular,
    /// 2 for kit bold. Made once and kept; made again when the face's material has another shader
    /// or atlas than the copy (a new level's game face, kit fonts made again) or the copy is gone.
    /// </summary>
    private static Material SoftMaterial(Material material, int index)
    {
        ref var soft = ref index == 0 ? ref _gameSoft : ref index == 1 ? ref _kitRegularSoft : ref _kitBoldSoft;
        if (soft != null && soft.shader == material.shader && soft.mainTexture == material.mainTexture) return soft;
        soft = new Material(material)
        {
            name = material.name + " (ForgeUI soft)",
            hideFlags = HideFlags.HideAndDontSave,
        };
        soft.SetFloat("_OutlineSoftness", GlowSoftness);
        soft.SetFloat("_FaceDilate", GlowDilate);
        return soft;
    }
}
