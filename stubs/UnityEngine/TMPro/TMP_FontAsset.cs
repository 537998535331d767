// Stand-in for TextMesh Pro: TMP_FontAsset keeps its face metrics, material, atlas and the set of
// characters it holds; a dynamic asset adds a character its source font covers when asked. Nothing
// is rasterised (the atlas stays blank).
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro;

public class TMP_Asset : ScriptableObject
{
    public TMP_Asset()
    {
    }

    public Material? material { get; set; }
}

public sealed class TMP_FontAsset : TMP_Asset
{
    private readonly HashSet<uint> _characters = new();
    private Font? _source;
    private AtlasPopulationMode _population;

    /// <summary>A static asset of the plain face (ascent 0.8, cap 0.7, descent -0.2, lines 1.2 of the
    /// size) holding no characters until SetCharacters.</summary>
    public TMP_FontAsset()
    {
        faceInfo = Face(90f);
    }

    private TMP_FontAsset Me => Self as TMP_FontAsset ?? this;

    internal static FaceInfo Face(float pointSize) => new()
    {
        pointSize = pointSize,
        lineHeight = pointSize * 1.2f,
        ascentLine = pointSize * 0.8f,
        capLine = pointSize * 0.7f,
        descentLine = pointSize * -0.2f,
    };

    public FaceInfo faceInfo { get; set; }

    public Texture2D? atlasTexture { get; private set; }

    public Il2CppSystem.Collections.Generic.List<TMP_FontAsset>? fallbackFontAssetTable { get; set; } = new();

    /// <summary>An empty asset over the font, with a blank atlas and a material showing it.</summary>
    public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode,
        int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
    {
        if (font == null) throw new ArgumentNullException(nameof(font));
        var atlas = new Texture2D(atlasWidth, atlasHeight, TextureFormat.Alpha8, false) { name = font.name + " Atlas" };
        var material = new Material(Shader.Find("TextMeshPro/Distance Field")!) { name = font.name + " Atlas Material" };
        material.SetTexture("_MainTex", atlas);
        material.SetFloat("_TextureWidth", atlasWidth);
        material.SetFloat("_TextureHeight", atlasHeight);
        material.SetFloat("_GradientScale", atlasPadding + 1);
        return new TMP_FontAsset
        {
            name = font.name + " SDF",
            faceInfo = Face(samplingPointSize),
            _source = font,
            _population = atlasPopulationMode,
            atlasTexture = atlas,
            material = material,
        };
    }

    /// <summary>Whether the asset holds the character; a dynamic asset adds it when asked to and its
    /// source font covers it; the fallbacks are asked when searchFallbacks.</summary>
    public bool HasCharacter(char character, bool searchFallbacks = false, bool tryAddCharacter = false)
        => HasCharacter(character, searchFallbacks, tryAddCharacter, new HashSet<TMP_FontAsset>(ReferenceEqualityComparer.Instance));

    private bool HasCharacter(uint character, bool searchFallbacks, bool tryAddCharacter, HashSet<TMP_FontAsset> seen)
    {
        var me = Me;
        if (!seen.Add(me)) return false;
        if (me._characters.Contains(character)) return true;
        if (tryAddCharacter && me._population != AtlasPopulationMode.Static && me._source != null && me._source.Covers(character))
        {
            me._characters.Add(character);
            return true;
        }
        if (!searchFallbacks || me.fallbackFontAssetTable == null) return false;
        foreach (var fallback in me.fallbackFontAssetTable)
            if (fallback != null && fallback.HasCharacter(character, true, tryAddCharacter, seen)) return true;
        return false;
    }

    /// <summary>Stand-in only: sets the characters the asset holds (the game's own font assets).</summary>
    public void SetCharacters(string characters)
    {
        var me = Me;
        me._characters.Clear();
        foreach (var c in characters) me._characters.Add(c);
    }
}
