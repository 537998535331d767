using System;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// A control on the overlay's main menu bar. Several mods feed one bar: each button opens
/// the page its handler builds, and page switching between them is the bar's own.
/// </summary>
public sealed class MenuBarButton
{
    UIText _title;

    internal MenuBarButton(string id, UIKitMod mod, UIText title, Action onClick, Action<MenuBarPage> build,
        Action<MenuScreen> buildScreen)
    {
        Id = id;
        Mod = mod;
        _title = title;
        OnClick = onClick;
        Build = build;
        BuildScreen = buildScreen;
    }

    /// <summary>What other mods know this button by.</summary>
    public string Id { get; }

    /// <summary>What the button shows: changing it relays the bar out.</summary>
    public UIText Title
    {
        get => _title;
        set
        {
            // Assigning the same instance again skips the relayout of the bar.
            if (ReferenceEquals(_title, value)) return;
            // Null is stored as the empty text, and the bar is relaid out after every real change.
            _title = value ?? UIText.Empty;
            MenuBar.Changed();
        }
    }

    internal string ShownTitle => _title.In(Mod.Texts);

    /// <summary>
    /// The hint drawn under the title. Null for none: buttons whose state the title already
    /// says leave it out, since a hover does not change it.
    /// </summary>
    public UIText Tooltip { get; set; }

    internal string ShownTooltip => Tooltip?.In(Mod.Texts);

    /// <summary>The mod that added it, whose texts it is shown in.</summary>
    internal UIKitMod Mod { get; }

    /// <summary>What pressing it does.</summary>
    internal Action OnClick { get; }
    /// <summary>
    /// This builds the button's page on the bar, used when BuildScreen is null.
    /// </summary>
    internal Action<MenuBarPage> Build { get; }

    /// <summary>What pressing a screen button opens: a screen to fill.</summary>
    internal Action<MenuScreen> BuildScreen { get; }

    /// <summary>
    /// Show the button's screen, or its bar page when it has none, now, the way pressing it would.
    /// </summary>
    public bool Open() => BuildScreen == null ? MenuBar.OpenNow(this) : MenuScreens.Open(this);

    /// <summary>Take the button back off the bar, rebuilding it.</summary>
    public void Remove() => MenuBar.Remove(this);
}
