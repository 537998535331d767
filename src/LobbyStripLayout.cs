using System;

namespace ForgeUI;

// The lobby's row of playstyles: how wide one icon may be when a row of them is fitted across
// some width, and where each icon's middle then goes.
internal static class LobbyStripLayout
{
    internal const float Gap = 8f;

    internal static float CellWidth(float width, int count) =>
        count <= 0 ? 0f : Math.Max(0f, (width - Gap * (count - 1)) / count);

    internal static float CellCentre(float left, float cellWidth, int index) =>
        left + cellWidth / 2f + index * (cellWidth + Gap);
}
