using UnityEngine;

namespace ForgeUI;

/// <summary>One cell of a <see cref="LobbyStrip"/>: an icon, or nothing and nothing drawn.</summary>
public readonly struct LobbyStripItem
{
    private readonly UIText _text;

    /// <summary>
    /// A cell built here is never empty, even with a null icon and no text.
    /// </summary>
    public LobbyStripItem(Sprite icon, UIText text = null)
    {
        Icon = icon;
        _text = text;
        IsEmpty = false;
    }

    /// <summary>A cell with nothing drawn in it.</summary>
    public static LobbyStripItem Empty => new(true);

    private LobbyStripItem(bool empty)
    {
        Icon = null;
        _text = null;
        IsEmpty = empty;
    }

    /// <summary>The icon's sprite.</summary>
    public Sprite Icon { get; }

    /// <summary>The text beside the icon; <see cref="UIText.Empty"/> for none.</summary>
    public UIText Text => _text ?? UIText.Empty;

    /// <summary>Whether the cell has nothing to draw at all.</summary>
    public bool IsEmpty { get; }
}
