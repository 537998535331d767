namespace ForgeUI;

/// <summary>Reading a player's name out of a TMP rich-text string.
///
/// Player names can carry many tags, in the named form as well as hex. A name with no
/// tags is returned as given, so ordinary names pay nothing.</summary>
public static class PlayerName
{
    /// <summary>The eight colours TMP names, which a player's name may use in place of a hex.</summary>
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "black", "blue", "green", "orange", "purple", "red", "white", "yellow",
    };

    /// <summary>The name with every TMP tag removed.</summary>
    public static string Plain(string name) => RichText.StripTags(name);

    /// <summary>The name with its colour tags kept and every other tag stripped.
    ///
    /// Colours are rebuilt through <see cref="ColourOf"/>, so what a player typed is never handed
    /// through verbatim, and every colour opened here is closed again.</summary>
    public static string Rich(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        // A name with no '<' cannot hold a tag, so it is returned without building anything.
        if (name.IndexOf('<') < 0) return name;

        var o = new System.Text.StringBuilder(name.Length + 16);
        var run = new System.Text.StringBuilder(name.Length);
        var open = 0;

        Walk(name, run, (closing, tag) =>
        {
            // Colour tags include the closing </color>, since closing ones reach here too.
            if (!IsColourTag(tag)) return;                // <b>, <size>, a sprite tag: dropped
            // The text gathered so far is flushed before the tag, so colour changes land in the
            // right place.
            if (run.Length > 0)
            {
                // Each text run passes through RichText.Plain before it goes out, so leftover
                // markup in plain text is not passed on as live.
                o.Append(RichText.Plain(run.ToString()));
                run.Clear();
            }
            if (closing)
            {
                // A close with no matching open here is dropped, so a stray </color> from the name
                // cannot close an outer colour.
                if (open > 0) { o.Append("</color>"); open--; }
                return;
            }
            var c = ColourOf(tag);
            // An open that is rejected does not count toward open, so the closes stay balanced.
            if (c == null) return;                        // an unknown colour is dropped
            o.Append("<color=").Append(c).Append('>');
            open++;
        });

        if (run.Length > 0) o.Append(RichText.Plain(run.ToString()));
        while (open > 0) { o.Append("</color>"); open--; }  // a name that never closed still closes ours
        return o.ToString();
    }

    /// <summary>The first colour a name's own markup asks for, or null for a name without one.</summary>
    public static string Colour(string name)
    {
        if (string.IsNullOrEmpty(name) || name.IndexOf('<') < 0) return null;
        string found = null;
        // Only the first opening colour is kept, and an unknown one leaves found null so a later
        // tag can still set it.
        Walk(name, null, (closing, tag) => { if (found == null && !closing && IsColourTag(tag)) found = ColourOf(tag); });
        return found;
    }

    /// <summary>The walk both of the above share, so the two cannot drift apart on what counts as a
    /// tag: a '<' counts only when followed by a letter, '/' or '#', so "<3" stays content.</summary>
    private static void Walk(string text, System.Text.StringBuilder run, Action<bool, string> onTag)
    {
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '<')
            {
                // In "</", the name starts two characters in.
                var closing = i + 1 < text.Length && text[i + 1] == '/';
                var start = closing ? i + 2 : i + 1;
                if (start < text.Length && (char.IsLetter(text[start]) || text[start] == '#'))
                {
                    // No nested '<' and no newline inside a tag.
                    var end = start;
                    while (end < text.Length && text[end] != '>' && text[end] != '<' && text[end] != '\n') end++;
                    // An unterminated tag falls through, and its '<' is kept as content.
                    if (end < text.Length && text[end] == '>')
                    {
                        onTag(closing, text.Substring(start, end - start));
                        // Jumps to the '>'. The loop's i++ then resumes just after the tag.
                        i = end;
                        continue;
                    }
                }
            }
            // run is null when only the tags are wanted, as in Colour.
            run?.Append(c);
        }
    }

    private static bool IsColourTag(string tag)
        => tag.Length > 0 && (tag[0] == '#' || tag.StartsWith("color", StringComparison.OrdinalIgnoreCase));

    /// <summary>The colour a tag names, or null when it names none that is safe to paste back.</summary>
    private static string ColourOf(string tag)
    {
        string value;
        if (tag[0] == '#') value = tag;
        else { var i = tag.IndexOf('='); value = i > 0 ? tag[(i + 1)..] : ""; }

        value = value.Trim().Trim('"', '\'');
        if (value.Length == 0) return null;
        // Named colours are accepted only from the fixed set and come back lowercase, never as
        // typed.
        if (value[0] != '#') return Names.Contains(value) ? value.ToLowerInvariant() : null;

        var hex = value[1..];
        // Only the 3, 4, 6 or 8 digit forms are accepted.
        if (hex.Length is not (3 or 4 or 6 or 8)) return null;
        foreach (var c in hex) if (!Uri.IsHexDigit(c)) return null;
        return "#" + hex.ToUpperInvariant();            // normalised, which is what makes it safe
    }
}
