using System;
using System.Collections.Generic;
using SNetwork;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A strip of icons sitting in the gap between two lobby bars, one cell per player from
/// the top; each cell is <see cref="LobbyStripItem.Empty"/> (nothing drawn there) or an
/// icon with text beside it.
/// </summary>
public sealed class LobbyStrip
{
    /// <summary>
    /// Built only internally, so the shape of a strip is fixed when it is registered.
    /// </summary>
    internal LobbyStrip(string id, UIKitMod mod, Func<SNet_Player, IReadOnlyList<LobbyStripItem>> items, int max)
    {
        Id = id;
        Mod = mod;
        Items = items;
        Max = max;
    }

    public string Id { get; }
    internal UIKitMod Mod { get; }
    internal Func<SNet_Player, IReadOnlyList<LobbyStripItem>> Items { get; }
    /// <summary>
    /// Max is stored as passed; any cap on the number of cells is applied where the strip is drawn.
    /// </summary>
    internal int Max { get; }

    /// <summary>Takes the strip away.</summary>
    public void Remove() => LobbyStrips.Remove(this);
}
