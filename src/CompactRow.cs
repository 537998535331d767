/*
 * Holds the compact row's sizes and draws and places its parts. Plate paints the backing, and the
 * three position helpers measure leftward from the row's right edge, scaling every figure by the
 * canvas unit u.
 */
using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>Geometry and backing shared by the compact inventory rows.</summary>
internal static class CompactRow {
    internal const float Width = 300f, Height = 26f, Gap = 6f;
    internal const float ValuePx = 16f, NamePx = 16f, SmallPx = 14f;
    internal const float KeyColumn = 30f, Inset = 6f, KindGap = 10f;
    internal const float Backing = .5f, Text = .92f, Kind = .78f;

    /// <summary>The row's backing, flashed toward the ink colour, with a bottom rule and an edge strip.</summary>
    internal static void Plate(HudCanvas canvas, float right, float cy, float w, float h, float flash, Color edge) {
        float u = canvas.Unit;
        // A flash of 0 gives the plain backing, and a flash of 1 gives the faded cockpit colour.
        canvas.Plate(right - w / 2f, cy, w, h, 0f, Color.Lerp(UIKitColors.Faded(UIKitColors.Plate, Backing),
            UIKitColors.Faded(UIKitColors.Cockpit, .3f), flash));
        canvas.Rect(right - w / 2f, cy - h / 2f + .5f * u, w, u, UIKitColors.Faded(UIKitColors.Cockpit, .22f));
        canvas.Rect(right - w + .6f * u, cy, 1.2f * u, h - 6f * u, edge);
    }

    /// <summary>
    /// The key column is at least KeyColumn wide and widens for a wider key: with right 1000, u 1
    /// and a 20 px key, the centre is 1000 - 6 - 30/2 = 979, and NameRight gives 956.
    /// </summary>
    internal static float KeyCentre(float right, float keyWidth, float u) =>
        right - Inset * u - Math.Max(KeyColumn * u, keyWidth) / 2f;

    internal static float NameRight(float right, float keyWidth, float u) =>
        right - Inset * u - Math.Max(KeyColumn * u, keyWidth) - 8f * u;

    internal static float ValueLeft(float right, float w, float u) =>
        right - w + KindGap * u;
}
