namespace ForgeUI;

/// <summary>Marks a patch class as belonging to a <see cref="PatchGroup"/>.</summary>
[AttributeUsage(AttributeTargets.Class)]
internal sealed class PatchGroupAttribute : Attribute
{
    /// <summary>
    /// Only the constructor sets the group, so a tagged class has exactly one.
    /// </summary>
    public PatchGroupAttribute(PatchGroup group) => Group = group;
    internal PatchGroup Group { get; }
}
