// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: placing
// markers on the game's nav-marker layer.
using UnityEngine;

namespace ForgeCore;

public static class NavMarkers
{
    /// <summary>The game's nav-marker layer, or null when the GUI has none (outside a level).</summary>
    public static NavMarkerLayer? Layer
    {
        get
        {
            var layer = GuiManager.NavMarkerLayer;
            return layer.Gone() ? null : layer;
        }
    }

    /// <summary>Whether markers can be placed now.</summary>
    public static bool Available => Layer != null;

    /// <summary>
    /// A marker that follows <paramref name="anchor"/>, placed by the game's layer with the given
    /// options and title; <paramref name="duration"/> is handed on to the game (0: stays). Null when
    /// the layer is missing or refuses.
    /// </summary>
    public static NavMarker? Place(NavMarkerOption option, GameObject anchor, string title, float duration)
    {
        var layer = Layer;
        if (layer == null || anchor.Gone()) return null;
        var marker = layer.PlaceCustomMarker(option, anchor, title ?? "", duration);
        return marker.Gone() ? null : marker;
    }
}
