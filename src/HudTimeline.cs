using UnityEngine;

namespace ForgeUI;

/// <summary>A time-axis mark: time, colour, label, lane, shape.</summary>
public readonly record struct TimelineMark(
    uint TimeMs, Color Colour, string Label, int Lane = 0, TimelineShape Shape = TimelineShape.Tick);

/// <summary>
/// A filled horizontal time range (e.g. a keyed display window).
/// </summary>
public readonly record struct TimelineSpan(uint FromMs, uint ToMs, Color Colour);
