namespace ForgeUI;

/// <summary>
/// An interaction prompt a mod has added, kept under its full id.
/// </summary>
public sealed class InteractPrompt
{
    internal InteractPrompt(string id)
    {
        Id = id;
    }

    /// <summary>The name the prompt was added with, joined to the mod's id.</summary>
    public string Id { get; }
}
