namespace ForgeUI;

/// <summary>Where the visor's glyphs sit. Reference geometry is authored for a 1920x1080 screen.
///
/// Everything comes out as normalised edges at a screen aspect, so the same numbers work at any
/// aspect: horizontal positions are centred and scaled by the aspect, and Y is never touched.</summary>
public static class VisorMath
{
    /// <summary>Armour fraction at which each crack appears.</summary>
    public static readonly float[] CrackSteps = { 0.4f, 0.2f, 0.1f };

    /// <summary>Collapses the crack thresholds into a three-step 0..1 level.</summary>
    public static float CracksFor(float armour)
    {
        // Counts how many thresholds the armour is at or below. For example, armour 0.15 crosses
        // 0.4 and 0.2, so the level is 2/3.
        int crossed = 0;
        foreach (float step in CrackSteps)
            if (armour <= step) crossed++;
        return crossed / 3f;
    }

    /// <summary>Each layer opens across its own third of the range, in step order.</summary>
    public static float CrackLayer(float cracks, int layer)
        => Ease.Clamp01(Ease.Clamp01(cracks) * 3f - layer + 0.001f);

    /// <summary>Design pixel (1920x1080) to the normalised coordinate the edges take.
    /// The reference is symmetric about x=960.</summary>
    public static (float X, float Y) At1080(float x, float y, float aspect)
    {
        // The floor on aspect keeps the division away from zero or negative values.
        aspect = Math.Max(0.5f, aspect);
        // x is centred on 960 and scaled by 1/1080, then divided by the aspect so 0..1 spans the
        // width. At 16:9, x=960 maps to 0.5 and x=0 maps to 0. Y is flipped so y=1080 maps to 0.
        return (( aspect / 2f + (x - 960f) / 1080f) / aspect, 0.5f + (540f - y) / 1080f);
    }

    /// <summary>Struts lift by this much as they slide in; <paramref name="slide"/> is 0 hidden to 1 raised.</summary>
    public static float StrutDrop(float slide) => 0.25f * (1f - Ease.OutCubic(Ease.Clamp01(slide)));

    /// <summary>The visor's strut edges in normalised screen space, <c>{x0,y0,x1,y1}</c>, three per side,
    /// mirrored about the reference centre. Edges that touch share their end points exactly.</summary>
    public static float[][] Struts(float aspect)
    {
        var list = new List<float[]>();
        float[] sides = { 1f, -1f };
        for (int s = 0; s < sides.Length; s++)
        {
            float side = sides[s];
            // side is -1 on the second pass, so x=500 becomes 1420.
            float X(float x) => 960f + side * (x - 960f);   // mirror about the reference centre

            // The end points repeat exactly between segments (500,128 and 392,420), so the joints
            // meet.
            Seg(X(500f), 128f, X(392f), 420f);
            Seg(X(392f), 420f, X(452f), 1080f);
            Seg(X(500f), 128f, X(560f), 128f);
        }
        return list.ToArray();

        void Seg(float x0, float y0, float x1, float y1)
        {
            var a = At1080(x0, y0, aspect);
            var b = At1080(x1, y1, aspect);
            list.Add(new[] { a.X, a.Y, b.X, b.Y });
        }
    }

    /// <summary>The armour brackets at the four screen corners, same normalised shape. Each
    /// bracket is three edges, mirrored per corner.</summary>
    public static float[][] Brackets(float aspect)
    {
        var list = new List<float[]>();
        aspect = Math.Max(0.5f, aspect);
        for (int corner = 0; corner < 4; corner++)
        {
            float cx = (corner & 1) == 0 ? 1f : -1f;       // mirrored horizontally for odd corners
            float cy = (corner & 2) == 0 ? 1f : -1f;       // mirrored vertically for the second pair

            // The inset is 24 px in height units. Right-hand corners measure from the aspect and
            // are divided back out in Seg.
            float x = cx > 0f ? 24f / 1080f : aspect - 24f / 1080f;
            float y = cy > 0f ? 24f / 1080f : 1f - 24f / 1080f;

            Seg(x, y + cy * (70f / 1080f), x, y + cy * (12f / 1080f));         // the spine, 58px
            Seg(x, y + cy * (12f / 1080f), x + cx * (12f / 1080f), y);         // the vertical-to-horizontal joint
            Seg(x + cx * (12f / 1080f), y, x + cx * (90f / 1080f), y);         // the horizontal run, 78px
        }
        return list.ToArray();

        void Seg(float x0, float y0, float x1, float y1)
            => list.Add(new[] { x0 / aspect, y0, x1 / aspect, y1 });
    }

    /// <summary>Health heat tint: one channel mixed toward red, up to 0.8 of the way at full heat.</summary>
    /// <param name="tint">The current visor tint channel.</param>
    /// <param name="red">The red channel to lean toward.</param>
    public static float HeatChannel(float tint, float red, float heat) => Ease.Lerp(tint, red, Ease.Clamp01(heat) * 0.8f);
}
