namespace ForgeUI;

/// <summary>The display gate for an ammo class the local player may or may not carry.</summary>
internal static class InventoryAmmo
{
    /// <summary>The count for a class the local player may carry; -1 for a class they do not.</summary>
    public static int Shown(bool show, int value) =>
        show ? value : -1;

    /// <summary>The bar fill for a class the local player may carry; -1 for one they do not.</summary>
    public static float Shown(bool show, float value) =>
        show ? value : -1f;
}
