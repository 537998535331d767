namespace ForgeUI
{
    /// <summary>What a <see cref="HudShape"/> draws.</summary>
    public enum HudShapeKind : byte
    {
        /// <summary>A solid box: <c>X</c>/<c>Y</c> are its top-left corner in pixels, <c>W</c>/<c>H</c> its size.</summary>
        Rect = 0,

        /// <summary>A box snapped to the pixel grid.</summary>
        Cell = 1,

        /// <summary>A stroke of thickness <c>T</c> from (<c>X</c>, <c>Y</c>) to (<c>W</c>, <c>H</c>) in pixels.</summary>
        Line = 2,
    }
}
