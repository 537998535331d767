namespace ForgeUI;

/// <summary>The two-part ID shape: Foo/Bar is the element Bar that module Foo registered.</summary>
internal static class ModIds
{
    public const char Separator = '/';

    // The per-part rules: not empty, at most 64 characters, no space, control character or separator.
    public static string? Problem(string part, string what)
    {
        if (string.IsNullOrEmpty(part)) return $"the {what} is empty";
        if (part.Length > 64) return $"the {what} '{part}' is longer than 64 characters";
        foreach (var c in part)
            if (char.IsWhiteSpace(c) || char.IsControl(c) || c == Separator)
                return $"the {what} '{part}' contains a space, a control character or '{Separator}'";
        return null;
    }

    /// <summary>
    /// No validation here; both parts are expected to have passed Problem, which rejects the
    /// separator.
    /// </summary>
    public static string Join(string mod, string name) => mod + Separator + name;

    // The two halves, where the id carries a module: first part, second. An id without one comes
    // back with an empty first part.
    public static (string Mod, string Name) Split(string id)
    {
        var slash = id.IndexOf(Separator);
        // Only the first separator splits, so anything after it, including further separators,
        // stays in the name.
        return slash >= 0 ? (id[..slash], id[(slash + 1)..]) : ("", id);
    }
}
