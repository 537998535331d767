using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ForgeUI;

// Overhead tags: a line of text on a teammate's marker, one line per marker.
internal static partial class TeammateOverheads
{
    // Own lines by the game's marker, so one found again does not get a second.
    private static readonly Dictionary<nint, Line> Lines = new();

    // Assembled every frame for every line shown, kept here instead of made again on each.
    private static readonly StringBuilder Join = new();

    internal static void Clear()
    {
        foreach (var line in Lines.Values)
        {
            Release(line);
        }

        Lines.Clear();
    }

    private static void Drop(nint key, Line line)
    {
        // A key with no line has nothing to free.
        if (line is null)
        {
            return;
        }

        Release(line);
        Lines.Remove(key);
    }

    private static void Release(Line line)
    {
        // Only the line's own game object goes: the game's display it sits on is part of its
        // own marker.
        if (line.Text != null)
        {
            UnityEngine.Object.Destroy(line.Text.gameObject);
        }

        line.Text = null;
        // The line is cleared as well as destroyed, so a reference still held to it no longer
        // points at freed objects.
        line.Anchor = nint.Zero;
    }

    // One centred line of the game's text, grown off its own display and kept there until the
    // marker goes.
    private static TextMeshPro Create(TextMeshPro source)
    {
        var go = new GameObject("ForgeUI.TeammateOverhead");
        try
        {
            // Same layer as the game's display, so it is drawn by the same cameras.
            go.layer = source.gameObject.layer;
            go.transform.SetParent(source.transform, false);

            var text = go.AddComponent<TextMeshPro>();
            text.font = source.font;
            text.fontSharedMaterial = source.fontSharedMaterial;
            text.fontSize = source.fontSize;
            text.rectTransform.sizeDelta = source.rectTransform.sizeDelta;
            text.color = source.color;
            text.transform.localRotation = Quaternion.identity;
            text.transform.localScale = Vector3.one;
            text.margin = Vector4.zero;
            text.enableAutoSizing = false;
            text.richText = true;
            // Colour tags in the tag text keep their own colours rather than being overridden by
            // the line's colour.
            text.overrideColorTags = false;
            text.enableVertexGradient = false;
            text.alignment = TextAlignmentOptions.Top;
            text.overflowMode = TextOverflowModes.Overflow;

            text.SetText(string.Empty);

            var rect = text.rectTransform;
            // Anchored at the display's pivot with a bottom-centre pivot of its own, so the line
            // grows upward from that point.
            rect.anchorMin = rect.anchorMax = source.rectTransform.pivot;
            rect.pivot = new Vector2(0.5f, 0f);

            return text;
        }
        catch
        {
            // A half-built line is not left behind.
            UnityEngine.Object.Destroy(go);
            // The error still reaches the caller once the object is gone.
            throw;
        }
    }

    // Runs on every marker every frame; no patch is made while nothing draws over markers.
    [PatchGroup(PatchGroup.Markers)]
    [HarmonyPatch(typeof(PlaceNavMarkerOnGO), nameof(PlaceNavMarkerOnGO.UpdateExtraInfo))]
    private static class RefreshPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlaceNavMarkerOnGO __instance)
        {
            // A patch that stays in after the last overhead source is removed does nothing.
            if (TeammateTags.OverheadCount is 0 || __instance == null)
            {
                return;
            }

            try
            {
                Refresh(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Error("ui-drawing-teammate-overhead-line-failed", "Drawing a teammate overhead line failed: " + ex);
            }
        }
    }

    // A marker that goes takes its line with it.
    [PatchGroup(PatchGroup.Markers)]
    [HarmonyPatch(typeof(PlaceNavMarkerOnGO), nameof(PlaceNavMarkerOnGO.OnDestroy))]
    private static class DestroyPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlaceNavMarkerOnGO __instance)
        {
            // The lookup is skipped while no lines exist.
            if (__instance == null || Lines.Count is 0)
            {
                return;
            }

            try
            {
                if (Lines.Remove(__instance.Pointer, out var line))
                {
                    Release(line);
                }
            }
            catch (Exception ex)
            {
                Plugin.Error("ui-freeing-teammate-overhead-line-failed", "Freeing a teammate overhead line failed: " + ex);
            }
        }
    }

    private sealed class Line
    {
        // The line's own text.
        internal TextMeshPro Text;

        // The player marked the line belongs to, once.
        internal nint Anchor;
    }
}

// What one source shows on one teammate: an icon, a text, a bar filled to a fraction, and a
// colour of its own; empty when none of the first three is there.
public struct TeammateTag
{
    public Sprite Icon;

    public string Text;

    public float? Bar;

    public Color? Colour;

    public static TeammateTag None => default;

    /// <summary>
    /// A Colour alone does not make a tag worth showing.
    /// </summary>
    internal readonly bool IsEmpty => this.Icon == null && string.IsNullOrEmpty(this.Text) && !this.Bar.HasValue;
}

// Every teammate tag source, each under a name of its own.
internal static class TeammateTags
{
    internal static readonly List<TeammateTagSource> All = new();

    // How many sources draw over the markers; the marker patches go in with the first.
    internal static int OverheadCount { get; private set; }

    internal static TeammateTagSource Add(TeammateTagSource source)
    {
        for (var i = 0; i < All.Count; i++)
        {
            // Names are compared ordinally, so a name differing only in case counts as a different
            // name.
            if (string.Equals(All[i].Id, source.Id, StringComparison.Ordinal))
            {
                Plugin.Error("ui-teammate-tag-not-added-name-already", source.Id + ": teammate tag not added: the name is already taken.");
                return null;
            }
        }

        All.Add(source);
        if (source.Place == TeammateTagPlace.Overhead)
        {
            // Only overhead sources are counted; the marker patches are made with the first of
            // them.
            OverheadCount++;
            PatchGroups.Ensure(PatchGroup.Markers);
        }

        return source;
    }

    internal static void Remove(TeammateTagSource source)
    {
        if (!All.Remove(source) || source.Place != TeammateTagPlace.Overhead)
        {
            return;
        }

        // Lines are destroyed once no overhead source is left, since nothing would refresh or
        // remove them.
        OverheadCount--;
        if (OverheadCount == 0)
        {
            TeammateOverheads.Clear();
        }
    }
}
