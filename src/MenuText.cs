namespace ForgeUI;
/// <summary>Tint a snippet with a pack colour.</summary>
public static class MenuText
{
    /// <summary>
    /// The text is not escaped, so any tags it carries stay live inside the colour.
    /// </summary>
    public static string Tint(string text, MenuTone tone) => "<color=#" + Hex(tone) + ">" + text + "</color>";

    public static string Hex(MenuTone tone) => tone switch
    {
        MenuTone.Dim => "FFFFFF80",  // set-dressing, faint
        MenuTone.Alert => "EB4538",  // alive and threatening
        MenuTone.Warn => "FAC740",  // something needs looking at
        MenuTone.Mark => "FF8F2B",
        _ => "FFFFFF",
    };

    /// <summary>Drop any TMP tags from the text.</summary>
    public static string Plain(string text) => RichText.Plain(text);
}
