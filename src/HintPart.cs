namespace ForgeUI;

/// <summary>One piece of a hint line: a key drawn as a keycap, or a word.</summary>
public readonly struct HintPart
{
    private HintPart(UIText text, bool key, bool wide)
    {
        Text = text;
        IsKey = key;
        Wide = wide;
    }

    public UIText Text { get; }
    public bool IsKey { get; }
    /// <summary>Followed by a wider gap.</summary>
    public bool Wide { get; }

    /// <summary>
    /// A null text is stored as UIText.Empty, never as null.
    /// </summary>
    public static HintPart Word(UIText text) => new HintPart(text ?? UIText.Empty, false, false);

    /// <summary>
    /// A null key name is stored as an empty string.
    /// </summary>
    public static HintPart Key(string name, bool wide = false) => new HintPart((UIText)(name ?? ""), true, wide);
}
