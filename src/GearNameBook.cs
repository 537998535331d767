namespace ForgeUI;

/// <summary>
/// Every held word a mod has asked to have shown where a gun is called something else, and the way those
/// words are written out. Held apart from the framework so the bookkeeping can be exercised without a game.
/// </summary>
internal sealed class GearNameBook
{
    private readonly List<GearNameRule> _rules = new();
    private readonly Dictionary<string, GearNameRule> _byFind = new(StringComparer.Ordinal);
    private readonly Dictionary<string, GearNameRule> _byPacket = new(StringComparer.Ordinal);
    private int _version = -1;

    /// <summary>True when no mod has asked for anything and the pass is not needed.</summary>
    internal bool IsEmpty => _rules.Count == 0;

    /// <summary>True while any registration is routed through a game message.</summary>
    internal bool HasPackets => _byPacket.Count != 0;

    /// <summary>
    /// Records one request, taking an unchanged registration's known texts with it so a quote from the old
    /// wording is still mapped across. Finishes with the word the source yields right now, so it is shown as
    /// the player's language reads. A <c>null</c> result means the request was taken; otherwise the result is
    /// the reason it was refused.
    /// </summary>
    internal string Add(object owner, string find, UITexts texts, string key, bool byPacket)
    {
        if (string.IsNullOrEmpty(key)) return "the language key is empty";
        return Add(owner, find, () => texts.Text(key), byPacket);
    }

    /// <summary>
    /// Records one request with an arbitrary source for what the word stands for instead of a language key.
    /// Same rules as the <c>UITexts</c> overload.
    /// </summary>
    internal string Add(object owner, string find, Func<string> text, bool byPacket)
    {
        if (string.IsNullOrEmpty(find)) return "the text that stands for the gear is empty";

        if (_byFind.TryGetValue(find, out var prior))
        {
            // Owners are compared by reference; re-registering by the same owner replaces the
            // rule.
            if (prior.Owner != owner) return "'" + find + "' is already registered by another mod";
            _rules.Remove(prior);
            // The packet route is cleared before re-adding, so dropping byPacket on re-register
            // takes the word off it.
            _byPacket.Remove(find);
        }

        var rule = new GearNameRule(owner, find, text, byPacket);
        if (prior != null)
            foreach (var known in prior.Known)
                if (known != find) rule.AddKnown(known);

        _rules.Add(rule);
        _byFind[find] = rule;
        if (byPacket) _byPacket[find] = rule;
        rule.Take();
        return null;
    }

    /// <summary>Re-derives every word when the language texts have changed.</summary>
    internal void Sync()
    {
        // The version check means rules read their sources again only after the language texts
        // change.
        if (_version == UITexts.Version) return;
        _version = UITexts.Version;
        foreach (var rule in _rules) rule.Take();
    }

    /// <summary>
    /// Replaces every known text of a rule in <paramref name="text"/> with what the rule currently shows,
    /// unless the shown word is already there.
    /// </summary>
    internal string Display(string text)
    {
        // A null text comes back as an empty string, never null.
        if (string.IsNullOrEmpty(text) || _rules.Count == 0) return text ?? "";
        Sync();
        foreach (var rule in _rules)
        {
            var shown = rule.Shown;
            // A text that already holds the shown word is left alone, so an old word inside it is
            // not replaced again.
            if (shown.Length == 0 || text.Contains(shown, StringComparison.Ordinal)) continue;
            var known = rule.Known;
            for (var k = 0; k < known.Count; k++)
                if (known[k] != shown && text.Contains(known[k], StringComparison.Ordinal))
                    text = text.Replace(known[k], shown, StringComparison.Ordinal);
        }
        return text;
    }

    /// <summary>The registration a packet's name is read through, or <c>null</c> for one nobody asked of.</summary>
    internal GearNameRule ForPacket(string packetName)
    {
        if (string.IsNullOrEmpty(packetName) || !_byPacket.TryGetValue(packetName, out var rule)) return null;
        // Sync runs before the rule is handed out, so its Shown is current for the present
        // language.
        Sync();
        return rule;
    }
}
