namespace ForgeUI;

/// <summary>The lobby stack: each marker takes the next row below the one before it.</summary>
internal static class LobbyLayout
{
    internal const float Step = 73f;

    /// <summary>
    /// Index 0 already sits one step below the offset: index 2 with offset 0 lands at Y -219.
    /// </summary>
    internal static (float X, float Y) Offset(int index, float offsetX, float offsetY) =>
        (offsetX, -Step * (index + 1) + offsetY);
}
