using System;
using CellMenu;
using UnityEngine;

namespace ForgeUI;

public sealed class LobbyButton
{
    UIText _title;

    internal LobbyButton(string id, UIKitMod mod, UIText title, Action<CM_PlayerLobbyBar> onClick,
        Func<string> note,
        Func<CM_PlayerLobbyBar, bool> visible)
    {
        Id = id;
        Mod = mod;
        _title = title;
        OnClick = onClick;
        Note = note;
        Visible = visible;
    }

    /// <summary>What other mods know this button by.</summary>
    public string Id { get; }

    public UIText Title
    {
        get => _title;
        // Null is turned into the empty text, so ShownTitle never dereferences null.
        set => _title = value ?? UIText.Empty;
    }

    internal string ShownTitle => _title.In(Mod.Texts);

    /// <summary>
    /// The hint drawn under the title. Null for none.
    /// </summary>
    public UIText Tooltip { get; set; }

    /// <summary>
    /// A null tooltip yields a null string, which means no hint is drawn.
    /// </summary>
    internal string ShownTooltip => Tooltip?.In(Mod.Texts);

    /// <summary>The mod that added it, whose texts it is shown in.</summary>
    internal UIKitMod Mod { get; }

    internal Action<CM_PlayerLobbyBar> OnClick { get; }
    internal Func<string> Note { get; }
    internal Func<CM_PlayerLobbyBar, bool> Visible { get; }

    /// <summary>
    /// The note's text as last read, kept for the frame in <see cref="NoteFrame"/>.
    /// </summary>
    internal string NoteValue;

    /// <summary>The frame NoteValue holds the read for.</summary>
    internal int NoteFrame = -1;

    /// <summary>
    /// Take the button back off.
    /// </summary>
    public void Remove() => LobbyButtons.Remove(this);
}
