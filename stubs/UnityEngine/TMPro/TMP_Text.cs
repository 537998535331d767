// Stand-in for TextMesh Pro: TMP_Text keeps its text and settings; its preferred sizes and text bounds
// are estimated from the text's length and the font size (each character half an em wide, a CJK one a
// full em; lines spaced by the font's face metrics), wrapping at spaces when wrapping is on. Nothing
// is meshed or drawn.
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

[RequireComponent(typeof(RectTransform))]
public class TMP_Text : MaskableGraphic
{
    private static readonly Regex Tag = new(@"<(/?[a-zA-Z#][^<>]*|br\s*/?)>", RegexOptions.Compiled);

    private string _text = "";
    private TMP_FontAsset? _font;
    private Material? _sharedMaterial;

    public TMP_Text()
    {
    }

    private TMP_Text Me => Resolved as TMP_Text ?? this;

    // ---- text and settings ----

    public string text
    {
        get => Me._text;
        set => Me._text = value ?? "";
    }

    public void SetText(string sourceText) => text = sourceText;

    public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;

    /// <summary>Setting a font takes its material as the shared material, as the package does.</summary>
    public TMP_FontAsset? font
    {
        get => Me._font;
        set
        {
            Me._font = value;
            Me._sharedMaterial = value?.material;
        }
    }

    public Material? fontSharedMaterial
    {
        get => Me._sharedMaterial;
        set => Me._sharedMaterial = value;
    }

    public float fontSize { get; set; } = 36f;
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public FontStyles fontStyle { get; set; }
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    public bool richText { get; set; } = true;
    public int maxVisibleCharacters { get; set; } = 99999;
    public Vector4 margin { get; set; }
    public bool overrideColorTags { get; set; }
    public bool enableVertexGradient { get; set; }

    public float alpha
    {
        get => color.a;
        set => color = new Color(color.r, color.g, color.b, value);
    }

    public HorizontalAlignmentOptions horizontalAlignment
    {
        get => (HorizontalAlignmentOptions)((int)alignment & 0xFF);
        set => alignment = (TextAlignmentOptions)(((int)alignment & 0xFF00) | (int)value);
    }

    private VerticalAlignmentOptions VerticalAlignment => (VerticalAlignmentOptions)((int)alignment & 0xFF00);

    /// <summary>Nothing is meshed: the measures below are worked out whenever they are read.</summary>
    public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
    {
    }

    // ---- measures ----

    /// <summary>The text as shown: rich-text tags removed (a &lt;br&gt; becomes a line break).</summary>
    private string Parsed(string source)
        => richText ? Tag.Replace(source, m => m.Value.StartsWith("<br", StringComparison.OrdinalIgnoreCase) ? "\n" : "") : source;

    // The font's metrics relative to its size (a plain face when there is no font).
    private (float Ascent, float Descent, float Cap, float Line) Face
    {
        get
        {
            var face = font != null && font.faceInfo.pointSize > 0f ? font.faceInfo : TMP_FontAsset.Face(90f);
            return (face.ascentLine / face.pointSize, face.descentLine / face.pointSize, face.capLine / face.pointSize,
                face.lineHeight / face.pointSize);
        }
    }

    private static bool IsWide(char c) => c >= '\u2E80' && c <= '\uFFEF' && !(c >= '\uFF61' && c <= '\uFFDC');

    /// <summary>Width of one line of shown text at a size.</summary>
    private static float LineWidth(string line, float size)
    {
        var ems = 0f;
        foreach (var c in line) ems += IsWide(c) ? 1f : 0.5f;
        return ems * size;
    }

    /// <summary>The shown lines: split at line breaks and, with wrapping on and a finite width, at the
    /// last space that fits (a word wider than the width is split where it overflows).</summary>
    private List<string> Lines(string shown, float size, float wrapWidth)
    {
        const float slack = 1e-4f;
        var lines = new List<string>();
        foreach (var paragraph in shown.Replace("\r", "").Split('\n'))
        {
            if (!enableWordWrapping || float.IsInfinity(wrapWidth) || wrapWidth <= 0f || LineWidth(paragraph, size) <= wrapWidth + slack)
            {
                lines.Add(paragraph);
                continue;
            }
            var current = new StringBuilder();
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (LineWidth(candidate, size) <= wrapWidth + slack)
                {
                    current.Clear().Append(candidate);
                    continue;
                }
                if (current.Length > 0)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                }
                var rest = word;
                while (LineWidth(rest, size) > wrapWidth + slack && rest.Length > 1)
                {
                    var take = 1;
                    while (take < rest.Length && LineWidth(rest[..(take + 1)], size) <= wrapWidth + slack) take++;
                    lines.Add(rest[..take]);
                    rest = rest[take..];
                }
                current.Append(rest);
            }
            lines.Add(current.ToString());
        }
        return lines;
    }

    /// <summary>From the first line's ascent to the last line's descent.</summary>
    private float BlockHeight(int lineCount, float size)
    {
        if (lineCount == 0) return 0f;
        var face = Face;
        return (face.Ascent - face.Descent + (lineCount - 1) * face.Line) * size;
    }

    // The rect less the margins (left, top, right, bottom).
    private Rect TextArea
    {
        get
        {
            var rect = transform is RectTransform rt ? rt.rect : default;
            var m = margin;
            return new Rect(rect.x + m.x, rect.y + m.w, rect.width - m.x - m.z, rect.height - m.y - m.w);
        }
    }

    /// <summary>Width and height the text would take, wrapped at width (margins included).</summary>
    public Vector2 GetPreferredValues(string text, float width, float height)
    {
        var m = margin;
        var size = fontSize;
        var lines = Lines(Parsed(text ?? ""), size, width - m.x - m.z);
        var widest = lines.Count == 0 ? 0f : lines.Max(l => LineWidth(l, size));
        return new Vector2(widest + m.x + m.z, BlockHeight(lines.Count, size) + m.y + m.w);
    }

    /// <summary>The width unwrapped, the height wrapped at the rect's width.</summary>
    public Vector2 GetPreferredValues(string text) => new(GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x,
        GetPreferredValues(text, TextArea.width + margin.x + margin.z, float.PositiveInfinity).y);

    /// <summary>The width of the text on unwrapped lines.</summary>
    public float preferredWidth => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity).x;

    // With auto sizing, the largest size between the bounds at which the text fits the rect.
    private float ShownSize(Rect area)
    {
        if (!enableAutoSizing) return fontSize;
        var shown = Parsed(text);
        for (var size = fontSizeMax; size > fontSizeMin; size -= 0.5f)
        {
            var lines = Lines(shown, size, area.width);
            if (BlockHeight(lines.Count, size) <= area.height && lines.All(l => LineWidth(l, size) <= area.width))
                return size;
        }
        return fontSizeMin;
    }

    /// <summary>The box of the visible characters in the text's own space, placed in the rect by the
    /// alignment; with Ellipsis or Truncate overflow, lines are measured as cut to the rect.</summary>
    public Bounds textBounds
    {
        get
        {
            var area = TextArea;
            var size = ShownSize(area);
            var shown = Parsed(text);
            if (maxVisibleCharacters < shown.Length) shown = shown[..Math.Max(0, maxVisibleCharacters)];
            var lines = Lines(shown, size, area.width);
            if (overflowMode is TextOverflowModes.Ellipsis or TextOverflowModes.Truncate)
            {
                // Whole lines that do not fit the height are dropped (the first always stays).
                while (lines.Count > 1 && BlockHeight(lines.Count, size) > area.height) lines.RemoveAt(lines.Count - 1);
                lines = lines.Select(l => LineWidth(l, size) > area.width ? Cut(l, size, area.width) : l).ToList();
            }
            if (lines.All(l => l.Length == 0)) return new Bounds(new Vector3(area.center.x, area.center.y, 0f), Vector3.zero);
            var left = float.PositiveInfinity;
            var right = float.NegativeInfinity;
            foreach (var line in lines)
            {
                var width = LineWidth(line, size);
                var x = horizontalAlignment switch
                {
                    HorizontalAlignmentOptions.Center or HorizontalAlignmentOptions.Geometry => area.center.x - width / 2f,
                    HorizontalAlignmentOptions.Right => area.xMax - width,
                    _ => area.xMin,
                };
                left = MathF.Min(left, x);
                right = MathF.Max(right, x + width);
            }
            var face = Face;
            var height = BlockHeight(lines.Count, size);
            // The top of the block (the first line's ascent), by the vertical alignment: the first
            // baseline, or the middle of its capitals, sits on the rect's middle for Baseline and Capline.
            var top = VerticalAlignment switch
            {
                VerticalAlignmentOptions.Top => area.yMax,
                VerticalAlignmentOptions.Bottom => area.yMin + height,
                VerticalAlignmentOptions.Baseline => area.center.y + face.Ascent * size,
                VerticalAlignmentOptions.Capline => area.center.y + (face.Ascent - face.Cap / 2f) * size,
                _ => area.center.y + height / 2f,
            };
            return new Bounds(new Vector3((left + right) / 2f, top - height / 2f, 0f), new Vector3(right - left, height, 0f));
        }
    }

    private string Cut(string line, float size, float width)
    {
        var ellipsis = overflowMode == TextOverflowModes.Ellipsis ? "\u2026" : "";
        for (var take = line.Length; take >= 0; take--)
        {
            var candidate = line[..take] + ellipsis;
            if (LineWidth(candidate, size) <= width) return candidate;
        }
        return ellipsis;
    }
}
