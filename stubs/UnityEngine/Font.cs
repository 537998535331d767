// Stand-in for the Unity engine: Font, a named font (no glyphs are rasterised).
namespace UnityEngine;

public sealed class Font : Object
{
    public Font(string name) => this.name = name;

    public Font(IntPtr pointer) : base(pointer)
    {
    }

    /// <summary>Stand-in only: the characters the font file covers; null (the default) covers every
    /// character. A dynamic TMP_FontAsset made from the font can add only covered characters.</summary>
    public HashSet<uint>? CoveredCharacters { get; set; }

    internal bool Covers(uint character) => CoveredCharacters == null || CoveredCharacters.Contains(character);
}
