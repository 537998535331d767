using System.Text;

namespace ForgeUI;

/// <summary>Text for display with its tags shown as written: TMP reads a run wrapped in noparse
/// as plain text, and a close tag inside the text is broken so the wrap ends with exactly one
/// close.</summary>
internal static class RichText
{
    private const string Open = "<noparse>";
    private const string Close = "</noparse>";

    internal static string Plain(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // Text with no '<' cannot hold a tag, so it is returned unwrapped.
        if (text.IndexOf('<') < 0) return text;
        // Break a close tag inside the text with a zero-width space instead of stripping it, so
        // nothing visible is lost.
        return Open + text.Replace(Close, "<\u200B/noparse>") + Close;
    }

    // The text with its tags removed, for measuring.
    internal static string StripTags(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        if (text.IndexOf('<') < 0) return text;
        var sb = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '<')
            {
                // A close tag's name starts after the slash.
                var start = i + 1 < text.Length && text[i + 1] == '/' ? i + 2 : i + 1;
                // Only a letter or '#' after '<' counts as a tag, so a '<' used as a less-than
                // sign stays in the text.
                if (start < text.Length && (char.IsLetter(text[start]) || text[start] == '#'))
                {
                    var end = start;
                    while (end < text.Length && text[end] != '>' && text[end] != '<' && text[end] != '\n') end++;
                    if (end < text.Length && text[end] == '>') { i = end; continue; }
                }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }

    // The text without its tags, with the spans that a colour tag in an accent tone covered.
    internal static string Highlights(string text, List<(int Start, int End)> spans)
    {
        spans.Clear();
        if (string.IsNullOrEmpty(text)) return "";
        if (text.IndexOf('<') < 0) return text;
        var sb = new StringBuilder(text.Length);
        var tones = new List<bool>();
        var spanStart = -1;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '<')
            {
                var closing = i + 1 < text.Length && text[i + 1] == '/';
                var start = closing ? i + 2 : i + 1;
                if (start < text.Length && (char.IsLetter(text[start]) || text[start] == '#'))
                {
                    var end = start;
                    while (end < text.Length && text[end] != '>' && text[end] != '<' && text[end] != '\n') end++;
                    if (end < text.Length && text[end] == '>')
                    {
                        var tag = text[start..end];
                        if (tag.StartsWith("color", StringComparison.OrdinalIgnoreCase))
                        {
                            // A close tag pops the most recent colour whatever its name; an
                            // unmatched close on an empty stack is ignored.
                            if (closing) { if (tones.Count > 0) tones.RemoveAt(tones.Count - 1); }
                            else
                            {
                                var eq = tag.IndexOf('=');
                                // A colour tag with no '=' pushes a non-accent tone, so its
                                // matching close still pops the right entry.
                                tones.Add(Accent(eq > 0 ? tag[(eq + 1)..] : ""));
                            }
                        }
                        else if (!closing && tag[0] == '#') // an attribute-free colour tag
                            tones.Add(Accent(tag));
                        i = end;
                        continue;
                    }
                }
            }
            // Spans are measured in the output's character positions, after tags are removed,
            // which is what Mark expects.
            var lit = tones.Count > 0 && tones[^1];
            if (lit && spanStart < 0) spanStart = sb.Length;
            else if (!lit && spanStart >= 0) { spans.Add((spanStart, sb.Length)); spanStart = -1; }
            sb.Append(c);
        }
        // A span still open at the end of the text runs to its end.
        if (spanStart >= 0) spans.Add((spanStart, sb.Length));
        return sb.ToString();
    }

    /// <summary>The text shown as written except its colour tags: a red tone becomes the warning
    /// colour and any other accent the highlight colour, each run wrapped on its own.</summary>
    internal static string Toned(string text, string highlightHex, string warningHex)
    {
        if (string.IsNullOrEmpty(text)) return "";
        if (text.IndexOf('<') < 0) return text;
        var sb = new StringBuilder(text.Length + 32);
        var pending = new StringBuilder(text.Length);   // plain text awaiting its tone's decision
        var tones = new List<byte>();                   // 0 plain, 1 highlight, 2 warning
        byte open = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '<')
            {
                var closing = i + 1 < text.Length && text[i + 1] == '/';
                var start = closing ? i + 2 : i + 1;
                if (start < text.Length && (char.IsLetter(text[start]) || text[start] == '#'))
                {
                    var end = start;
                    while (end < text.Length && text[end] != '>' && text[end] != '<' && text[end] != '\n') end++;
                    if (end < text.Length && text[end] == '>')
                    {
                        var tag = text[start..end];
                        if (tag.StartsWith("color", StringComparison.OrdinalIgnoreCase))
                        {
                            if (closing) { if (tones.Count > 0) tones.RemoveAt(tones.Count - 1); }
                            else
                            {
                                var eq = tag.IndexOf('=');
                                tones.Add(Tone(eq > 0 ? tag[(eq + 1)..] : ""));
                            }
                        }
                        else if (!closing && tag[0] == '#')
                            tones.Add(Tone(tag));
                        i = end;
                        continue;
                    }
                }
            }
            // Text is buffered until the tone changes, so adjacent characters of one tone become
            // one wrapped run.
            var now = tones.Count > 0 ? tones[^1] : (byte)0;
            if (now != open)
            {
                Flush(sb, pending, open, highlightHex, warningHex);
                open = now;
            }
            pending.Append(c);
        }
        // The last run is flushed here, since no tone change follows it.
        Flush(sb, pending, open, highlightHex, warningHex);
        return sb.ToString();
    }

    private static void Flush(StringBuilder into, StringBuilder run, byte tone, string highlightHex, string warningHex)
    {
        if (run.Length == 0) return;
        // Each run closes its own noparse, so the runs on either side of a colour tag stay balanced.
        var safe = Plain(run.ToString());
        run.Clear();
        if (tone == 0) into.Append(safe);
        else into.Append("<color=#").Append(tone == 2 ? warningHex : highlightHex).Append('>').Append(safe).Append("</color>");
    }

    private static byte Tone(string value)
    {
        if (!Accent(value)) return 0;
        return Red(value) ? (byte)2 : (byte)1;
    }

    // Red rather than every accent: only a red tone is the warning.
    private static bool Red(string value)
    {
        var v = value.Trim().Trim('"', '\'');
        if (v.Length == 0) return false;
        if (v[0] != '#') return v.Equals("red", StringComparison.OrdinalIgnoreCase);
        if (!Rgb(v, out var r, out var g, out var b)) return false;
        var max = Math.Max(r, Math.Max(g, b));
        var min = Math.Min(r, Math.Min(g, b));
        // A grey with equal channels gives max - min of 0 and would divide by zero below.
        if (max != r || max - min <= 0) return false;   // red must be the strongest channel
        // Hue in degrees from pure red: #FF3300 gives 60 * 51 / 255 = 12, inside the ±20 band;
        // #FF6600 gives 24 and is not red.
        var hue = 60f * (g - b) / (max - min);          // around zero, both ways
        return hue <= 20f && hue >= -20f;
    }

    // The tag's colour read as its red, green and blue, shorthand doubled first ('#B22' is 'BB',
    // '22', '22'), or false for a form that does not parse.
    private static bool Rgb(string v, out int r, out int g, out int b)
    {
        r = g = b = 0;
        var hex = v[1..];
        // In the four-digit form the alpha digit is dropped.
        if (hex.Length is 3 or 4) hex = string.Concat(hex[0], hex[0], hex[1], hex[1], hex[2], hex[2]);
        return hex.Length >= 6 && int.TryParse(hex.Substring(0, 6), System.Globalization.NumberStyles.HexNumber, null, out var n)
            && (r = (n >> 16) & 255) >= 0 && (g = (n >> 8) & 255) >= 0 && (b = n & 255) >= 0;
    }

    /// <summary>True for an accent tone: a colour name other than white, black, grey or gray, or a
    /// '#' hex colour that is bright and saturated enough.</summary>
    internal static bool Accent(string value)
    {
        var v = value.Trim().Trim('"', '\'');
        if (v.Length == 0) return false;
        if (v[0] != '#')
            return !v.Equals("white", StringComparison.OrdinalIgnoreCase)
                && !v.Equals("black", StringComparison.OrdinalIgnoreCase)
                && !v.Equals("grey", StringComparison.OrdinalIgnoreCase)
                && !v.Equals("gray", StringComparison.OrdinalIgnoreCase);
        if (!Rgb(v, out var r, out var g, out var b)) return false;
        int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        // Too dark (max 40 or less) or too grey (spread 20% of max or less) is not an accent:
        // #808080 fails, #B22222 passes.
        return max > 40 && (max - min) / (float)max > 0.2f;
    }

    /// <summary>The line from start with its colour-tagged spans as given and its other characters
    /// shown as written.</summary>
    internal static string Mark(string line, int start, IReadOnlyList<(int Start, int End)> spans, string colourHex)
    {
        if (spans.Count == 0 || line.Length == 0) return Plain(line);
        var sb = new StringBuilder(line.Length + 32);
        for (var i = 0; i < line.Length;)
        {
            // Span positions are offsets into the whole text, so start places this line within it.
            var lit = Lit(start + i, spans);
            var j = i + 1;
            while (j < line.Length && Lit(start + j, spans) == lit) j++;
            var run = Plain(line[i..j]);
            if (lit) sb.Append("<color=#").Append(colourHex).Append('>').Append(run).Append("</color>");
            else sb.Append(run);
            i = j;
        }
        return sb.ToString();
    }

    private static bool Lit(int index, IReadOnlyList<(int Start, int End)> spans)
    {
        for (var s = 0; s < spans.Count; s++) if (index >= spans[s].Start && index < spans[s].End) return true;
        return false;
    }
}
