namespace ForgeUI;

/// <summary>
/// The game's localized-text value made from a plain text, for the game's own text surfaces that
/// take one (the Warden message box reads an event's WardenIntel).
/// </summary>
internal static class GameText
{
    /// <summary>
    /// A localized text with no text id, so the game shows <paramref name="text"/> as given rather
    /// than looking up a translation.
    /// </summary>
    internal static LocalizedText Localized(string text) => new LocalizedText { Id = 0, UntranslatedText = text };
}
