using UnityEngine;

namespace ForgeUI;

internal static partial class TeammateOverheads
{
    // The tags placed Overhead, read for the marker's teammate and joined into one line on the
    // marker; the line goes when nothing is left to show or the marker now marks someone else.
    private static void Refresh(PlaceNavMarkerOnGO marker)
    {
        var key = marker.Pointer;
        Lines.TryGetValue(key, out var line);
        var agent = marker.m_player;
        var player = agent != null ? agent.Owner : null;
        var display = marker.m_marker != null ? marker.m_marker.m_title : null;

        Join.Clear();
        if (player != null && display != null)
        {
            foreach (var source in TeammateTags.All)
            {
                // Only the text is drawn over the marker; icons and bars belong to the row.
                if (source.Place != TeammateTagPlace.Overhead || !source.Read(player, out var tag)
                    || string.IsNullOrEmpty(tag.Text))
                {
                    continue;
                }

                if (Join.Length > 0)
                {
                    Join.Append("  ");
                }

                Join.Append(UIKitColors.Tint(tag.Text, tag.Colour ?? source.Colour));
            }
        }

        // A line whose text went with an earlier display of the marker is made again too.
        if (line != null && (Join.Length == 0 || line.Anchor != player!.Pointer || line.Text == null))
        {
            Drop(key, line);
            line = null;
        }

        if (Join.Length == 0)
        {
            return;
        }

        if (line == null)
        {
            line = new Line { Text = Create(display!), Anchor = player!.Pointer };
            Lines[key] = line;
        }

        line.Text!.SetText(Join.ToString());
    }
}
