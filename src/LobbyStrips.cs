using System;
using System.Collections.Generic;
using System.Linq;
using ForgeCore.Client;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;

namespace ForgeUI;

/// Custom strips of cells, drawn beside each lobby bar's APPAREL button and filled
/// from each registered strip's items for the bar's player.
internal static class LobbyStrips
{
    /// The cut of each cell's corners.
    private const float Cut = 12;

    /// The space between a cell's edges and its icon.
    private const float PadX = 10;
    private const float PadY = 7;

    /// What share of a cell's height text gets, when it stands in for an image.
    private const float TextShare = 0.3f;

    private static readonly Color Fill = new(0.14f, 0.16f, 0.18f, 0.88f);
    private static readonly Color Line = new(0.92f, 0.94f, 0.96f, 0.85f);
    private static readonly Color Band = new(0.92f, 0.94f, 0.96f, 0.45f);

    /// The line of a free cell.
    private static readonly Color FreeLine = new(0.92f, 0.94f, 0.96f, 0.28f);

    /// The box APPAREL sits in, kept while it cannot be measured.
    private static (float Left, float Width, float Height) _box;

    private sealed class Row
    {
        internal MenuCanvas Canvas = null!;
        internal Sprite?[] Icons = null!;
        internal string[] Texts = null!;
        internal bool[] Free = null!;
        internal float Left;
        internal float Width;
        internal float Height;

        /// How many cells were last drawn; -1 before the first draw.
        internal int Count = -1;
    }

    private static readonly Registry<LobbyStrip> Registered = new();

    /// Our cells keyed to the bars they are drawn on, and to the strip each one
    /// holds. A key is the bar's Il2Cpp pointer.
    private static readonly Dictionary<nint, Dictionary<string, Row>> Rows = new();
    private static readonly List<nint> Gone = new();

    internal static bool Add(LobbyStrip strip)
    {
        var problem = Registered.Add(strip.Id, strip);
        if (problem is not null)
        {
            Plugin.Error("ui-lobby-strip-not-added", $"Lobby strip not added: {problem}.");
            return false;
        }

        return true;
    }

    internal static void Remove(LobbyStrip strip)
    {
        if (!Registered.Remove(strip.Id, strip))
        {
            return;
        }

        foreach (var map in Rows.Values)
        {
            if (map.Remove(strip.Id, out var row))
            {
                row.Canvas.Destroy();
            }
        }
    }

    /// Draws the strips on every lobby bar, and forgets bars whose cells are all gone.
    internal static void Update()
    {
        // With nothing registered, stale rows are left as they are; Remove has already destroyed
        // the rows of each strip it takes out.
        if (Registered.Ordered.Count == 0)
        {
            return;
        }

        Gone.Clear();
        // A bar whose canvases are all destroyed, as when the lobby is rebuilt, is forgotten, so a
        // reused pointer starts from an empty map.
        foreach (var (bar, map) in Rows)
        {
            if (!map.Values.Any(r => r.Canvas.Alive))
            {
                Gone.Add(bar);
            }
        }
        foreach (var bar in Gone)
        {
            Rows.Remove(bar);
        }

        var page = CellMenu.CM_PageLoadout.Current;
        if (page == null || ((Il2CppObjectBase)page).WasCollected)
        {
            return;
        }

        var bars = page.m_playerLobbyBars;
        if (bars == null)
        {
            return;
        }

        for (var i = 0; i < bars.Length; i++)
        {
            var bar = bars[i];
            if (bar == null || ((Il2CppObjectBase)bar).WasCollected)
            {
                continue;
            }

            // One failing bar is logged and the rest are still drawn.
            try
            {
                Sync(bar);
            }
            catch (Exception ex)
            {
                Plugin.Error("ui-lobby-strips-failed-update", $"Lobby strips failed to update: {ex}");
            }
        }
    }

    /// Draws each registered strip, in order, on a bar from the items it gives for the
    /// bar's player, and hides a strip that gives none.
    private static void Sync(CellMenu.CM_PlayerLobbyBar bar)
    {
        var clothes = bar.m_clothesButton;
        if (clothes == null || ((Il2CppObjectBase)clothes).WasCollected)
        {
            return;
        }

        if (!Rows.TryGetValue(((Il2CppObjectBase)bar).Pointer, out var map))
        {
            Rows[((Il2CppObjectBase)bar).Pointer] = map = new Dictionary<string, Row>();
        }

        var player = bar.m_player;
        // A bar with no player, or one hidden in the hierarchy, gets no items, so every strip on
        // it is hidden.
        var occupied = player != null && ((Component)bar).gameObject.activeInHierarchy;

        /// How many line buttons are shown on this bar, so the strips are laid out
        /// after them.
        var shown = LobbyButtons.ShownOn(((Il2CppObjectBase)bar).Pointer);

        /// APPAREL's position, which each strip is offset from.
        var origin = clothes.transform.localPosition;

        var strips = Registered.Ordered;
        for (var index = 0; index < strips.Count; index++)
        {
            var strip = strips[index];
            IReadOnlyList<LobbyStripItem>? items = null;
            if (occupied)
            {
                try
                {
                    items = strip.Items(player!);
                }
                catch (Exception ex)
                {
                    Plugin.Error("ui-lobby-strip-items-failed", $"Lobby strip '{strip.Id}' items failed: {ex}");
                }
            }

            // A strip's Items may remove the strip itself; a strip no longer registered is skipped
            // so no row is made for it.
            if (!Registered.Contains(strip.Id, strip))
            {
                continue;
            }

            /// A strip with nothing to give, or no box to be drawn in, is hidden.
            var count = items == null ? 0 : Math.Min(items.Count, strip.Max);
            map.TryGetValue(strip.Id, out var row);
            if (count == 0 || !ButtonBox(clothes, origin, out var left, out var width, out var height))
            {
                if (row != null && row.Canvas.Alive && row.Canvas.Root.activeSelf)
                {
                    row.Canvas.Root.SetActive(false);
                }
                continue;
            }

            if (row == null || !row.Canvas.Alive)
            {
                var made = Create(clothes, strip);
                if (made == null)
                {
                    continue;
                }

                map[strip.Id] = row = made;
            }

            var root = row.Canvas.Root;
            if (!root.activeSelf)
            {
                root.SetActive(true);
            }

            /// The strip's offset from APPAREL, after the line buttons and the strips
            /// before it.
            var (dx, dy) = LobbyLayout.Offset(shown++, Plugin.OffsetX, Plugin.OffsetY);
            var position = new Vector3(origin.x + dx, origin.y + dy, origin.z);
            // Position is set only when it differs, to avoid touching the transform every frame.
            if (root.transform.localPosition != position)
            {
                root.transform.localPosition = position;
            }

            // Redrawing happens only when the count, box or any cell changed, since Draw rebuilds
            // the whole canvas.
            if (Changed(row, strip, items!, count, left, width, height))
            {
                Draw(row, count);
            }
        }
    }

    /// APPAREL's box from its collider, in the parent's space and relative to the
    /// button's position. Held while it cannot be measured.
    private static bool ButtonBox(CellMenu.CM_LobbyScrollItem clothes, Vector3 origin, out float left, out float width, out float height)
    {
        var collider = clothes.m_collider;
        if (collider != null && ((Behaviour)collider).enabled && ((Component)clothes).gameObject.activeInHierarchy)
        {
            var parent = ((Component)clothes).transform.parent;
            var bounds = ((Collider2D)collider).bounds;
            var min = parent.InverseTransformPoint(bounds.min);
            var max = parent.InverseTransformPoint(bounds.max);
            var w = Math.Abs(max.x - min.x);
            var h = Math.Abs(max.y - min.y);
            // A box of 1 unit or less comes from a collider not yet laid out, so the last good box
            // is kept instead.
            if (w > 1 && h > 1)
            {
                // Left is measured from APPAREL's position, so the cells follow the strip's own
                // offset. A collider spanning x from 40 to 200 with origin x 100 gives left -60
                // and width 160.
                _box = (Math.Min(min.x, max.x) - origin.x, w, h);
            }
        }

        (left, width, height) = _box;
        // Until some button has been measured the box is all zero, and no strip is drawn.
        return width > 1;
    }

    private static bool Changed(Row row, LobbyStrip strip, IReadOnlyList<LobbyStripItem> items, int count, float left, float width, float height)
    {
        // Every field is written back even when unchanged, so the next call compares against this
        // frame.
        var changed = count != row.Count || left != row.Left || width != row.Width || height != row.Height;
        row.Count = count;
        row.Left = left;
        row.Width = width;
        row.Height = height;

        for (var i = 0; i < count; i++)
        {
            var item = items[i];
            // A free cell keeps empty text, and only a filled item's text is looked up, in its
            // mod's texts.
            var text = item.IsEmpty ? "" : item.Text!.In(strip.Mod.Texts);
            // Icons are compared by reference, so a new sprite object with the same look still
            // counts as a change.
            if (ReferenceEquals(item.Icon, row.Icons[i]) && text == row.Texts[i] && item.IsEmpty == row.Free[i])
            {
                continue;
            }

            row.Icons[i] = item.Icon;
            row.Texts[i] = text;
            row.Free[i] = item.IsEmpty;
            changed = true;
        }

        return changed;
    }

    /// Draws each cell as a cut plate with a frame and a corner band, holding the
    /// item's trimmed icon or, without one, its text. A free cell is drawn as a hollow
    /// frame with a plus, in a quieter line.
    private static void Draw(Row row, int count)
    {
        var canvas = row.Canvas;
        var width = LobbyStripLayout.CellWidth(row.Width, count);
        var height = row.Height;

        canvas.Begin();
        for (var i = 0; i < count; i++)
        {
            var centre = LobbyStripLayout.CellCentre(row.Left, width, i);
            var cell = new Rect(centre - width / 2, -height / 2, width, height);

            if (row.Free[i])
            {
                canvas.Frame(cell, Cut, FreeLine);
                // The plus is two 16-unit bars 1.5 units thick, crossed at the cell's centre.
                canvas.Rect(new Rect(centre - 8, -0.75f, 16, 1.5f), FreeLine, 0);
                canvas.Rect(new Rect(centre - 0.75f, -8, 1.5f, 16), FreeLine, 0);
                continue;
            }

            canvas.Plate(cell, Cut, Fill);
            canvas.Frame(cell, Cut, Line);
            // The band is a 24-unit square in the cell's top-left corner.
            canvas.Picture(UIKitSprites.CornerBand, new Rect(cell.xMin, cell.yMax - 24, 24, 24), Band);

            var icon = row.Icons[i];
            // A sprite that cannot be trimmed falls back to the text.
            var picture = icon == null ? null : IconSilhouette.Trimmed(icon);
            if (picture != null)
            {
                canvas.Icon(picture, Rect.MinMaxRect(cell.xMin + PadX, cell.yMin + PadY, cell.xMax - PadX, cell.yMax - PadY), Color.white);
            }
            else if (!string.IsNullOrEmpty(row.Texts[i]))
            {
                // Text is kept 10 units inside each side of the cell.
                canvas.Text(row.Texts[i], centre, 0, height * TextShare, MenuLook.Line, HudAlign.Centre, width - 20, false);
            }
        }
        canvas.End();
    }

    /// Makes a strip's canvas from the APPAREL button's sprite renderer and TMP text,
    /// beside the button and drawn in front of it.
    private static Row? Create(CellMenu.CM_LobbyScrollItem clothes, LobbyStrip strip)
    {
        // Inactive children are searched too, so a hidden APPAREL part can still be copied.
        var sprite = clothes.GetComponentInChildren<SpriteRenderer>(true);
        var text = clothes.GetComponentInChildren<TextMeshPro>(true);
        if (sprite == null || text == null)
        {
            Plugin.Error(
                "ui-lobby-strip-cannot-be-drawn-apparel",
                $"Lobby strip '{strip.Id}' cannot be drawn: the APPAREL button has no sprite or text to copy.");
            return null;
        }

        var canvas = new MenuCanvas(
            clothes.transform.parent,
            "ForgeUI.LobbyStrip." + strip.Id,
            sprite,
            text,
            MenuCanvas.TopOrder(clothes) + 1);

        // Count stays -1, so the first Changed call always reports a change.
        return new Row
        {
            Canvas = canvas,
            Icons = new Sprite?[strip.Max],
            Texts = new string[strip.Max],
            Free = new bool[strip.Max],
        };
    }
}
