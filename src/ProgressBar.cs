namespace ForgeUI;

/// <summary>The mission progress bar: a background track, the filled part of it, the fill at the
/// instant it completed held white and fading over 0.15 s, the track folding to nothing over the
/// 0.25 s after that.</summary>
internal static class ProgressBar
{
    /// <summary>How long a completed fill flashes toward white.</summary>
    public const float FlashSeconds = 0.15f;

    /// <summary>How long the track takes to fold away after the flash.</summary>
    public const float FoldSeconds = 0.25f;

    /// <summary>Period of the sweep that runs along a filling bar.</summary>
    public const float SweepSeconds = 1.1f;

    public const int MaxShapes = 20;

    /// <summary>The track is divided into this many parts; a tick marks each inner boundary.</summary>
    private const int Ticks = 10;

    public static readonly HudColour Track = new(0.039f, 0.047f, 0.051f, 0.62f);
    public static readonly HudColour Tick = new(0.039f, 0.047f, 0.051f, 0.55f);
    public static readonly HudColour White = new(0.957f, 0.965f, 0.957f, 1f);

    /// <summary>True while the widget still draws: before completion (negative age) and for 0.4 s after.</summary>
    public static bool Visible(float doneAge) => doneAge < 0.4f;

    public static int Build(Span<HudShape> into, float left, float y, float width, float height,
        float fraction, HudColour colour, float doneAge, float now)
    {
        // The span is checked against MaxShapes up front, so the writes below never overrun it.
        // The negated tests also reject NaN sizes.
        if (!(width > 0f) || !(height > 0f) || !Visible(doneAge) || into.Length < MaxShapes) return 0;

        int count = 0;
        // A non-negative doneAge means completed, so the bar draws full no matter what fraction is
        // passed.
        bool full = doneAge >= 0f;
        float shown = full ? 1f : Math.Clamp(fraction, 0f, 1f);

        float alpha = 1f;
        // The bar stays at full height during the flash, and folds only after it.
        if (full && doneAge > FlashSeconds)
        {
            float fold = Math.Clamp((doneAge - FlashSeconds) / FoldSeconds, 0f, 1f);
            // The smoothstep fold narrows the height while alpha falls linearly.
            height *= 1f - Ease(fold);
            alpha = 1f - fold;
            // Shapes under half a unit high are not drawn at all.
            if (height < 0.5f) return 0;               // folded flat: gone
        }
        // End caps: 0.9 of the height, at most a fifth of the width.
        float radius = Math.Min(height * 0.9f, width * 0.2f);
        // The caps take a radius from each end, so the track and ticks span only the middle part.
        float fillWidth = width - 2f * radius;
        var limitX = left + radius;
        // Flash falls from 1 at completion to 0 at 0.15 s, mixing at most 85% toward white.
        float flash = full && doneAge <= FlashSeconds ? 1f - doneAge / FlashSeconds : 0f;
        var lit = colour.Mix(White, flash * 0.85f).Faded(alpha);

        // The track is the whole width; the fill paints over its own length
        // from the same left edge.
        Rect(into, ref count, limitX + fillWidth / 2f, y, fillWidth, height, Track.Faded(alpha));
        // Both rects are centred, so the fill's centre sits at half its own width from the same
        // left edge.
        if (shown > 0f) Rect(into, ref count, limitX + fillWidth * shown / 2f, y, fillWidth * shown, height, lit);

        // The sweep slides along the lit length while the bar is filling, on bars wide enough to show it.
        bool swept = fillWidth >= 60f;
        if (swept && !full && shown > 0.08f)
        {
            float t = Fract(now / SweepSeconds);
            // The sweep is at least 1.5 heights or 12% of the track, and never longer than the lit
            // length.
            float sweep = Math.Min(fillWidth * shown, Math.Max(height * 1.5f, fillWidth * 0.12f));
            float runX = limitX + (fillWidth * shown - sweep) * t;
            Rect(into, ref count, runX + sweep / 2f, y, sweep, height * 0.5f, White.Faded(0.22f * alpha));
        }

        // One tick at each inner tenth of the track.
        for (int i = 1; swept && i < Ticks; i++)
        {
            float x = limitX + fillWidth * i / Ticks;
            Line(into, ref count, x, y - height * 0.32f, x, y + height * 0.32f,
                 Math.Max(1f, height * 0.12f), Tick.Faded(alpha));
        }

        // A marker on the fill's own end, so a fraction between ticks also reads.
        if (shown > 0f && shown < 1f)
        {
            float x = limitX + fillWidth * shown;
            Line(into, ref count, x, y - height * 0.7f, x, y + height * 0.7f,
                 Math.Max(1.5f, height * 0.18f), White.Faded(0.9f * alpha));
        }

        // The two end caps, one radius wide each.
        Cell(into, ref count, left + radius / 2f, y, radius, height, shown > 0f ? lit : Track.Faded(alpha));
        // The right cap lights only at a full fill, while the left cap lights at any fill.
        Cell(into, ref count, left + width - radius / 2f, y, radius, height, shown >= 1f ? lit : Track.Faded(alpha));
        return count;
    }

    /// <summary>
    /// Smoothstep: 3t² - 2t³.
    /// </summary>
    private static float Ease(float t) => t * t * (3f - 2f * t);
    private static float Fract(float v) => v - MathF.Floor(v);

    private static void Rect(Span<HudShape> into, ref int n, float x, float y, float w, float h, HudColour c)
        => into[n++] = new HudShape { Kind = HudShapeKind.Rect, X = x, Y = y, W = w, H = h, R = c.R, G = c.G, B = c.B, A = c.A };

    private static void Cell(Span<HudShape> into, ref int n, float x, float y, float w, float h, HudColour c)
        => into[n++] = new HudShape { Kind = HudShapeKind.Cell, X = x, Y = y, W = w, H = h, R = c.R, G = c.G, B = c.B, A = c.A };

    /// <summary>
    /// A line reuses W and H as its second end point.
    /// </summary>
    private static void Line(Span<HudShape> into, ref int n, float x0, float y0, float x1, float y1, float t, HudColour c)
        => into[n++] = new HudShape { Kind = HudShapeKind.Line, X = x0, Y = y0, W = x1, H = y1, T = t, R = c.R, G = c.G, B = c.B, A = c.A };
}
