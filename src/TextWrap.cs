using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// Word-wrapping by measurement: a line is cut where the measured width of its text would exceed the width given.
/// </summary>
internal static class TextWrap
{
    /// <param name="text">The text as it is meant to be read; "" and null → no lines.</param>
    /// <param name="px">The size the text is estimated at.</param>
    /// <param name="width">The width a line may not exceed. A word wider than it is broken where it overflows.</param>
    /// <param name="maxLines"><b>The text is shown at most this many lines</b>; whatever is left over ends the last one with an ellipsis, which every line then fits. A line at least.</param>
    /// <param name="lines">Receives the lines; cleared first, so a caller keeps one and reuses it.</param>
    /// <returns>How many lines the text came out to, the last ending in "…" when the text did not fit <paramref name="maxLines"/>.</returns>
    public static int Lines(string text, float px, float width, int maxLines, List<string> lines)
        => Lines(text, s => TextWidth.Estimate(s, px), width, maxLines, lines);

    /// <summary>As <see cref="Lines(string,float,float,int,List{string})"/>, at the width <paramref name="measure"/> says each piece of the text comes to.</summary>
    public static int Lines(string text, Func<string, float> measure, float width, int maxLines, List<string> lines)
    {
        lines.Clear();
        // maxLines below 1 gives no lines even for text, and no ellipsis, since there is no line
        // to carry one.
        if (string.IsNullOrEmpty(text) || maxLines < 1) return 0;
        var at = 0;
        while (at < text.Length && lines.Count < maxLines)
        {
            // The widest prefix of what is left that still fits, ending where the text does.
            var i = at;
            var cut = -1; // the last space there is room to end a line at
            while (i < text.Length && text[i] != '\n')
            {
                // The i > at guard keeps at least one character on every line, so a character
                // wider than the width cannot stall the loop.
                if (measure(text[at..(i + 1)]) > width && i > at) break;
                if (text[i] == ' ') cut = i;
                else if (text[i] is '、' or '。' or '，' or '：' or '；') cut = i + 1; // a line may also end after this punctuation, for text written without spaces
                i++;
            }
            // Without a usable space, the line ends exactly where it overflowed, breaking the word
            // mid-way.
            var end = i >= text.Length || text[i] == '\n' || cut <= at ? i : cut;
            lines.Add(text[at..end].TrimEnd());
            at = end;
            if (at < text.Length && (text[at] == '\n' || text[at] == ' ')) at++; // the break the line ended at
            while (at < text.Length && text[at] == ' ') at++;
        }
        if (at < text.Length && lines.Count > 0) // the text did not fit; say so
        {
            var last = lines[lines.Count - 1];
            while (last.Length > 0 && measure(last + "…") > width) last = last[..^1];
            lines[lines.Count - 1] = last + "…";
        }
        return lines.Count;
    }
}
