namespace ForgeUI;

/// <summary>
/// A row of the game's weapon list that a mod has claimed, named by the text it shows.
/// </summary>
public sealed class WeaponListLine
{
    internal WeaponListLine(string text, UITexts? texts)
    {
        Text = text;
        Texts = texts;
    }

    /// <summary>The text of the row claimed.</summary>
    public string Text { get; }

    // The claiming mod's texts; null when claimed through UIKit with no mod behind it.
    internal UITexts? Texts { get; }
}
