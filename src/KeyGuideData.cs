using UnityEngine;

namespace ForgeUI;

/// <summary>One writing column's worth: keys on the left as keycaps, what they do on the right as words.</summary>
public readonly record struct KeyGuideRow(string[] Keys, string Text);

/// <summary>A titled bar with its rows - what that bar's switch is for.</summary>
public sealed record KeyGuideGroup(string Title, KeyGuideRow[] Rows);
