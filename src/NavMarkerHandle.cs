using UnityEngine;

namespace ForgeUI;

/// <summary>A marker placed on the game's nav-marker layer.</summary>
public sealed class NavMarkerHandle
{
    // Handles whose title follows a countdown, walked each frame while their marker lives.
    private static readonly List<NavMarkerHandle> Counting = new();

    private readonly NavMarker _marker;

    // The title the marker shows now, so the marker is only told when it changes.
    private string _title;

    private GameObject? _anchor;
    private MarkerCountdown? _countdown;

    internal NavMarkerHandle(NavMarker marker, string title)
    {
        _marker = marker;
        _title = title;
    }

    /// <summary>
    /// Hands the handle the object the marker was placed on, which exists only for the marker, and
    /// the countdown its title shows.
    /// </summary>
    internal void Attach(GameObject anchor, MarkerCountdown countdown)
    {
        _anchor = anchor;
        _countdown = countdown;
        Counting.Add(this);
    }

    /// <summary>Each frame: every counting marker's title is brought up to date; a marker that
    /// has gone takes its anchor with it.</summary>
    internal static void Tick()
    {
        for (var i = Counting.Count - 1; i >= 0; i--)
        {
            var handle = Counting[i];
            if (handle._marker == null || handle._anchor == null)
            {
                // The anchor was made for the marker alone, so it goes when the marker does.
                if (handle._anchor != null) UnityEngine.Object.Destroy(handle._anchor);
                handle._anchor = null;
                Counting.RemoveAt(i);
                continue;
            }

            var label = handle._countdown!.Label();
            if (label == handle._title) continue;
            handle._title = label;
            handle._marker.SetTitle(label);
        }
    }
}

/// <summary>The title of a countdown marker: its name and the seconds left until the arrival time
/// on the game clock, drawn as Countdown draws it.</summary>
internal sealed class MarkerCountdown
{
    private readonly UIText _name;
    private readonly UITexts _texts;
    private readonly float _arriveAt;
    private readonly string _accentHex;

    internal MarkerCountdown(Vector3 position, UIText name, UITexts texts, float arriveAt, Color accent)
    {
        _name = name;
        _texts = texts;
        _arriveAt = arriveAt;
        _accentHex = ColorUtility.ToHtmlStringRGB(accent);
    }

    internal string Label()
    {
        var remaining = _arriveAt - Time.time;
        // The name is looked up each time, so a language switch reaches a marker already placed.
        return Countdown.Label(Countdown.NamePart(_name.In(_texts)), remaining, _accentHex, Countdown.Digits(remaining));
    }
}
