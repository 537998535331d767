namespace ForgeUI;

/// <summary>
/// One held word a mod has asked to have shown where a gun is called something else, and the words it quotes
/// them by. Held apart from the book that keeps them so the bookkeeping can be exercised without a game.
/// </summary>
internal sealed class GearNameRule
{
    internal GearNameRule(object owner, string find, Func<string> text, bool byPacket)
    {
        Owner = owner;
        Find = find;
        _text = text;
        ByPacket = byPacket;
        // The registered word is always the first known text, so it keeps being replaced.
        _known.Add(find);
    }

    internal object Owner { get; }
    internal string Find { get; }
    internal bool ByPacket { get; }

    /// <summary>What the word is currently being shown as.</summary>
    internal string Shown { get; private set; } = "";

    private readonly Func<string> _text;
    private readonly List<string> _known = new();

    /// <summary>Every text this rule has yielded, including the word it was registered under.</summary>
    internal IReadOnlyList<string> Known => _known;

    /// <summary>Adds a text this rule yielded earlier under this word, so a quote from it is still mapped.</summary>
    internal void AddKnown(string text) => _known.Add(text);

    /// <summary>Reads the source again and shows what it returns.</summary>
    internal void Take()
    {
        var shown = _text();
        Shown = shown;
        // An empty text is shown but not recorded, so it is never treated as a word to replace.
        if (shown.Length != 0 && !_known.Contains(shown)) _known.Add(shown);
    }
}
