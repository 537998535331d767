namespace ForgeUI;

/// <summary>
/// How icon names are spelled in the shared icon book: a pack's icon is "&lt;pack&gt;/&lt;icon&gt;", so two
/// mods' packs can never collide, and a name without the '/' is a sprite the game itself has loaded.
/// </summary>
internal static class IconNames
{
    /// <summary>
    /// The name the book keeps a pack's icon under, such as "medic/heart". No checks here: the book
    /// checks the icon name when it is registered, and a name that never was is simply not found.
    /// </summary>
    internal static string Join(string pack, string name) => ModIds.Join(pack, name);

    /// <summary>
    /// What is wrong with a pack name, or null when it can be used: the same rules as a mod's own
    /// names (not empty, at most 64 characters, no space, control character or '/').
    /// </summary>
    internal static string? CheckPack(string? pack) => ModIds.Problem(pack ?? "", "icon pack name");

    /// <summary>What is wrong with an icon name inside a pack, or null when it can be used.</summary>
    internal static string? CheckIcon(string? name) => ModIds.Problem(name ?? "", "icon name");

    /// <summary>Whether a name is a pack's icon rather than one of the game's sprites.</summary>
    internal static bool InPack(string name) => name.IndexOf(ModIds.Separator) >= 0;
}
