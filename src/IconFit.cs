using System;

namespace ForgeUI;

// An icon inside the square its text goes beside.
internal static class IconFit
{
    // The size an icon takes when it is as big as it may get while keeping its own proportions.
    // Zero when either the cell or the icon has no size.
    internal static (float, float) Fit(float cellWidth, float cellHeight, float spriteWidth, float spriteHeight)
    {
        if (cellWidth <= 0f || cellHeight <= 0f || spriteWidth <= 0f || spriteHeight <= 0f) return (0f, 0f);
        // The smaller ratio wins: a 100 by 50 icon in a 40 by 40 cell scales by 0.4, giving 40 by
        // 20.
        var scale = Math.Min(cellWidth / spriteWidth, cellHeight / spriteHeight);
        return (spriteWidth * scale, spriteHeight * scale);
    }
}
