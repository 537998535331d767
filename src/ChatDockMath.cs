using System;
using System.Collections.Generic;

namespace ForgeUI;

/// <summary>
/// Pure layout and fade for the chat dock: a slot with padding, an input
/// row and a capped number of log lines.
/// </summary>
public static class ChatDockMath
{
    public const float Pad = 10;
    public const float InputRow = 25;
    public const float Line = 20;
    public const int DefaultLines = 6;

    /// <summary>Seconds to fade in while typing, and out after.</summary>
    public const float FadeInSeconds = 0.12f;
    public const float FadeOutSeconds = 0.2f;

    /// <summary>Seconds the idle log takes to fade out.</summary>
    public const float IdleFadeSeconds = 1.5f;

    public static int Lines(int lines) => Math.Clamp(lines, 1, MaxLines);

    /// <summary>
    /// Upper bound used by Lines. Requests are clamped to 1..20.
    /// </summary>
    public const int MaxLines = 20;

    /// <summary>Padding, input row, <paramref name="lines"/> log lines.</summary>
    public static float SlotHeight(int lines, float line, float inputRow) =>
        Line + Math.Max(0f, inputRow) + Lines(lines) * Math.Max(0f, line);

    /// <summary>Where the log's line tops must stop: the slot top less the padding.</summary>
    public static float Ceiling(HudBox slot) => slot.Top - Pad;

    /// <summary>The window an idle log needs, never the empty room above;
    /// the active window's own ceiling where it is already lower.</summary>
    public static float IdleCeiling(
        HudBox slot, float inputRow, float line, int idleLines)
    {
        var (_, y) = Corner(slot);
        // The idle window ends just above the idle lines and is never higher than the normal
        // ceiling.
        return Math.Min(Ceiling(slot),
            y + Math.Max(0f, inputRow) + Lines(idleLines) * Math.Max(0f, line));
    }

    /// <summary>Whether a line's top runs past the ceiling, with half a unit
    /// of tolerance.</summary>
    public static bool Overflows(float ceiling, float lineTop) =>
        lineTop > ceiling + 0.5f;

    /// <summary>Solid for <paramref name="idleSeconds"/>, then linear to
    /// nothing over the next <see cref="IdleFadeSeconds"/>.</summary>
    public static float IdleAlpha(float since, float idleSeconds, float opacity)
    {
        float ceiling = Math.Clamp(opacity, 0f, 1f);
        float faded = Math.Max(0f, since) - Math.Max(0f, idleSeconds);
        // Before the idle delay is over, the result is the clamped opacity.
        if (faded <= 0) return ceiling;
        return ceiling * Math.Clamp(1f - faded / IdleFadeSeconds, 0f, 1f);
    }

    public static (float x, float y) Corner(HudBox slot) =>
        (slot.Left + Pad, slot.Bottom + Pad);

    /// <summary>The plate behind the text: up to the content top, never
    /// above the slot, and never shorter than the input row.</summary>
    public static HudBox Plate(HudBox slot, float contentTop, float inputRow)
    {
        var (_, y) = Corner(slot);
        float height = Math.Max(
            Math.Max(0f, inputRow), contentTop - y);
        // The added Line (20) is the headroom above the content, and the plate is capped at the
        // slot's height.
        float top = Math.Min(slot.Height, height + Line);
        return new HudBox(slot.Left, slot.Bottom, slot.Right, slot.Bottom + top);
    }

    /// <summary>The pixel size mapped into the slot's own scale, capped
    /// below the line so glyphs cannot overlap their rows.</summary>
    public static float TextSize(
        float hudSize, float px, float scale, float line)
    {
        // The size is scaled relative to the 20 px reference line.
        float size = (hudSize * px / Line) * scale;
        // Zero, negative and NaN sizes all collapse to 0.
        if (!(size > 0)) return 0;
        return Math.Min(size, 0.95f * line);
    }

    /// <summary>One frame-time's move toward the target alpha (0 or 1).</summary>
    public static float Fade(float alpha, bool typing, float dt)
    {
        // Moving from 0 to 1 takes 0.12 s while typing, and moving back takes 0.2 s after.
        float step = Math.Max(0f, dt) / (typing ? FadeInSeconds : FadeOutSeconds);
        return Math.Clamp(
            typing ? alpha + step : alpha - step, 0f, 1f);
    }
}

/// <summary>
/// Splits a room into columns: when all wants fit, each gets its want;
/// otherwise wants within the fair share are granted in turn and the rest
/// share what is left evenly.
/// </summary>
public static class ColumnFit
{
    /// <summary>
    /// into must hold at least wants.Count entries. -1 marks a column not yet placed during the
    /// passes.
    /// </summary>
    public static void Widths(
        IReadOnlyList<float> wants, float room, float[] into)
    {
        int n = wants.Count;
        float left = Math.Max(0f, room);
        int unplaced = n;
        float demand = 0;
        for (int i = 0; i < n; i++)
        {
            into[i] = -1f;
            demand += wants[i];
        }
        if (demand <= left)
        {
            for (int i = 0; i < n; i++) into[i] = wants[i];
            return;
        }
        bool placed = true;
        // Each pass recomputes the fair share from what is left, so granting small wants can raise
        // it for others. The loop stops when a pass places nothing.
        while (unplaced > 0 && placed)
        {
            placed = false;
            float share = left / unplaced;
            for (int i = 0; i < n; i++)
            {
                if (into[i] >= 0) continue;
                if (wants[i] > share) continue;
                into[i] = wants[i];
                left -= wants[i];
                unplaced--;
                placed = true;
            }
        }
        if (unplaced == 0) return;
        // Example: wants 50, 300, 300 in room 400. The share is 133, so 50 is granted, and the
        // others get 175 each.
        float equal = left / unplaced;
        for (int i = 0; i < n; i++)
            if (into[i] < 0) into[i] = equal;
    }
}
