using System;
using System.Collections.Generic;
using System.Reflection;
using CellMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace ForgeUI;

// One settings page row group made of copies of the game's own slider rows: a heading row and
// one row per slider, each reading and writing its own value within the slider's own range.
internal sealed class SliderRows : PageRows
{
    // How often the page is rechecked against the values, in seconds.
    private const float RefreshInterval = 0.5f;

    // Page it is added to.
    private readonly CellMenu.eSettingsSubMenuId _page;

    // Setting whose slider row is copied.
    private readonly eCellSettingID _template;

    // Text key of the group's heading.
    private readonly string _headingKey;

    // Sliders the group adds.
    private readonly IReadOnlyList<SettingsSlider> _sliders;

    // What the mod does when its sliders are put back to their values.
    private readonly Action _onPageReset;

    // Window the rows were copied into.
    private CellMenu.CM_ScrollWindow _window;

    // When the page is next rechecked against the values.
    private float _nextRefresh;

    // The rows by the pointer of their slider, for routing input.
    private static readonly Dictionary<nint, Row> BySlider = new();

    // The pointers of every copied row.
    private static readonly HashSet<nint> Copies = new();

    // The rows themselves.
    private readonly List<Row> _rows = new();

    // Texts the rows were last labelled with.
    private int _titlesVersion = -1;

    internal SliderRows(
        string id,
        CellMenu.eSettingsSubMenuId page,
        eCellSettingID template,
        string headingKey,
        IReadOnlyList<SettingsSlider> sliders,
        Action onPageReset)
    {
        this.Id = id;
        this._page = page;
        this._template = template;
        this._headingKey = headingKey;
        this._sliders = sliders;
        this._onPageReset = onPageReset;
    }

    internal string Id { get; }

    internal override PageBuilder Builder => PageBuilder.Submenu;

    internal override CellMenu.eSettingsSubMenuId Page => this._page;

    internal override string Owner => "the sliders of " + this.Id;

    internal override void Update()
    {
        // Nothing to refresh until the rows have been copied into a window that still exists on
        // the native side.
        if (this._window == null || this._window.WasCollected || this._rows.Count == 0)
        {
            return;
        }

        var now = ForgeCore.Frame.UnscaledTime;
        // Rechecks at most every RefreshInterval of unscaled time, so a paused game still
        // refreshes and the values are not read every frame.
        if (now < this._nextRefresh)
        {
            return;
        }

        this._nextRefresh = now + RefreshInterval;

        // Hidden too, not only closed: a window is created once and kept while the menu is shut,
        // and a slider the player never opened the page to see has nothing to be wrong about.
        if (!this._window.gameObject.activeInHierarchy)
        {
            return;
        }

        try
        {
            // Relabels only when the shared texts have changed since the rows were last titled,
            // such as after a language switch.
            if (this._titlesVersion != UITexts.Version)
            {
                this.Titles();
            }

            // Not while one is dragged: the drag is writing those rows, and redrawing them here
            // would fight it.
            if (now - this._draggedAt > RefreshInterval)
            {
                foreach (var row in this._rows)
                {
                    Show(row);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is logged and the next recheck tries again, so one bad read does not stop
            // the menu's update.
            Plugin.Error("ui-slider-rows-failed-update", "The slider rows of " + this.Id + " failed to update: " + ex);
        }
    }

    internal override void Append(
        CM_ScrollWindow window, Il2CppSystem.Collections.Generic.List<iScrollWindowContent> content)
    {
        // The page may be built more than once; earlier copies are taken out of the window and
        // destroyed first, so rows never double up.
        this.Release();

        CM_SettingsItem template = null;
        // The first row whose slider belongs to the template setting and has a handle becomes the
        // pattern for every copy.
        for (var i = 0; i < content.Count; i++)
        {
            var item = content[i]?.TryCast<CM_SettingsItem>();
            var slider = item == null ? null : item.GetComponentInChildren<CM_SettingScrollReceiver>(true);
            if (item != null && slider != null && slider.m_settingId == this._template && slider.m_handle != null)
            {
                template = item;
                break;
            }
        }

        // Without a row to copy nothing is added, and the group keeps no window, so Update stays
        // idle.
        if (template == null)
        {
            Plugin.Error("ui-games-settings-page-has-no-slider", "The game's " + this._page + " settings page has no " + this._template + " slider row to add " + this.Owner + " to.");
            return;
        }

        this._window = window;

        SettingsPages.CopyRows(this, template, "ForgeUI.SliderRows." + this.Id, content, holder =>
        {
            // The heading row goes first, then one row per slider in the order the sliders were
            // given.
            this._rows.Add(this.Copy(template, holder, null));
            foreach (var source in this._sliders)
            {
                this._rows.Add(this.Copy(template, holder, source));
            }

            return this._rows.ConvertAll(r => r.Item);
        });

        // Titles and values are set straight away rather than waiting for the first recheck.
        this.Titles();

        foreach (var row in this._rows)
        {
            Show(row);
        }
    }

    internal override void PageReset()
    {
        // The mod puts its own values back first; the rows are then redrawn from what those values
        // read now.
        this._onPageReset?.Invoke();

        foreach (var row in this._rows)
        {
            Show(row);
        }
    }

    private Row Copy(CM_SettingsItem template, Transform holder, SettingsSlider source)
    {
        var go = UnityEngine.Object.Instantiate(template.gameObject, holder);
        // The source's Id keeps the object name of each copy apart within the group; the heading
        // row uses "heading".
        go.name = "ForgeUI.Slider." + this.Id + "." + (source?.Id ?? "heading");
        // The copy would otherwise keep the template's localization and show the game's own label.
        NativeUi.StripLocalization(go);

        var item = go.GetComponent<CM_SettingsItem>();
        var slider = go.GetComponentInChildren<CM_SettingScrollReceiver>(true);

        var row = new Row
        {
            Group = this,
            Item = item,
            Slider = slider,
            Source = source,
        };

        // Registered before anything else, so the patches below treat this row as a copy from the
        // start.
        Copies.Add(item.Pointer);
        if (slider != null)
        {
            // Even the heading's slider is registered, so the game's scroll, text and reset calls
            // on it are held off as well.
            BySlider[slider.Pointer] = row;
            if (slider.m_handle != null)
            {
                // A fresh cell ID keeps the copy's handle from sharing the template's, which would
                // send input meant for one to the other.
                slider.m_handle.ID = CellMenu.CM_PageBase.NextCellItemID();
            }
        }

        if (source is null)
        {
            // The heading row carries no value: its input boxes, or else its slider, are hidden.
            if (item.m_inputAlign != null)
            {
                item.m_inputAlign.gameObject.SetActive(false);
            }
            else if (slider != null)
            {
                slider.gameObject.SetActive(false);
            }
        }

        return row;
    }

    private void Release()
    {
        // Copies of every group are dropped from the window's content list; the list is swapped
        // only when something was actually removed.
        if (this._window != null && !this._window.WasCollected && this._window.m_contentItems is not null)
        {
            var kept = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
            var all = this._window.m_contentItems;
            for (var i = 0; i < all.Count; i++)
            {
                if (all[i] is not null && !Copies.Contains(all[i].Pointer))
                {
                    kept.Add(all[i]);
                }
            }

            if (kept.Count != all.Count)
            {
                this._window.m_contentItems = kept;
            }
        }

        foreach (var row in this._rows)
        {
            // A row the game has already destroyed has nothing left to free; its pointer keys are
            // left as they are.
            if (row.Item.WasCollected)
            {
                continue;
            }

            Copies.Remove(row.Item.Pointer);
            if (row.Slider != null && !row.Slider.WasCollected)
            {
                BySlider.Remove(row.Slider.Pointer);
            }

            UnityEngine.Object.Destroy(row.Item.gameObject);
        }

        this._rows.Clear();
        this._window = null;
    }

    // Moves a row's handle and text to the value it reads now.
    private static void Show(Row row)
    {
        // Heading rows and rows whose slider is gone have no value to show.
        var slider = row.Slider;
        if (slider == null || slider.WasCollected || row.Source is null)
        {
            return;
        }

        var value = row.Source.Get();
        var caps = slider.m_handleLocalXPosMinMax;
        if (slider.m_handle != null && !slider.m_handle.WasCollected)
        {
            var t = slider.m_handle.transform;
            var pos = t.localPosition;
            var x = SliderMath.PositionOf(value, caps.x, caps.y);
            // The handle is moved only by more than a small tolerance, so a row already in place
            // is not written every recheck.
            if (Math.Abs(pos.x - x) > 0.0001f)
            {
                pos.x = x;
                t.localPosition = pos;
            }
        }

        if (slider.m_progress != null)
        {
            NativeUi.SetText(slider.m_progress, SliderMath.Text(value));
        }
    }

    // The rows' headings, in the player's language.
    private void Titles()
    {
        this._titlesVersion = UITexts.Version;
        var texts = UIKit.Kit.Texts;
        foreach (var row in this._rows)
        {
            if (row.Item != null && !row.Item.WasCollected && row.Item.m_title != null)
            {
                NativeUi.SetText(row.Item.m_title, texts.Text(row.Source is null ? this._headingKey : row.Source.TextKey));
            }
        }
    }

    private void Scroll(Row row, float delta)
    {
        var slider = row.Slider;
        // A heading row or a slider with no handle is left unmoved.
        if (row.Source is null || slider.m_handle == null)
        {
            return;
        }

        var caps = slider.m_handleLocalXPosMinMax;

        var t = slider.m_handle.transform;
        var pos = t.localPosition;
        // The handle steps within the slider's own x range, and the value is read back from where
        // it lands, so the value always matches the handle.
        pos.x = SliderMath.Step(
            pos.x,
            delta,
            caps.x,
            caps.y);

        t.localPosition = pos;

        var value = SliderMath.ValueAt(
            pos.x,
            caps.x,
            caps.y);

        row.Source.Set(value);

        if (slider.m_progress != null)
        {
            NativeUi.SetText(slider.m_progress, SliderMath.Text(value));
        }

        // Marks the drag, so the periodic refresh keeps off these rows for the next
        // RefreshInterval.
        this._draggedAt = ForgeCore.Frame.UnscaledTime;
    }

    // When a slider was last moved, so the refresh leaves the rows be while one is dragged.
    private float _draggedAt = -10f;

    private sealed class Row
    {
        internal SliderRows Group;
        internal CM_SettingsItem Item;
        internal CM_SettingScrollReceiver Slider;
        internal SettingsSlider Source;
    }

    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch(typeof(CM_SettingScrollReceiver), nameof(CM_SettingScrollReceiver.DoScrollDelta))]
    private static class SliderScroll
    {
        [HarmonyPrefix]
        private static bool Prefix(CM_SettingScrollReceiver __instance, float delta)
        {
            // Sliders that are not copies run the game's own scroll.
            if (!BySlider.TryGetValue(__instance.Pointer, out var row))
            {
                return true;
            }

            try
            {
                row.Group.Scroll(row, delta);
            }
            catch (Exception ex)
            {
                Plugin.Error("ui-slider-failed", "A slider of " + row.Group.Id + " failed: " + ex);
            }

            // The game's own scroll is skipped even when ours failed, so a copy never writes to
            // the template's setting.
            return false;
        }
    }

    // The game's text and reset of a slider, which would write the game's own setting.
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch]
    private static class SliderSkip
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CM_SettingScrollReceiver), nameof(CM_SettingScrollReceiver.UpdateText));
            yield return AccessTools.Method(typeof(CM_SettingScrollReceiver), nameof(CM_SettingScrollReceiver.ResetValue));
        }

        [HarmonyPrefix]
        private static bool Prefix(CM_SettingScrollReceiver __instance) => !BySlider.ContainsKey(__instance.Pointer);
    }

    // The copied rows' own text, which the game would build from the template's key.
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyPatch]
    private static class RowSkip
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CM_SettingsItem), nameof(CM_SettingsItem.UpdateText));
        }

        [HarmonyPrefix]
        private static bool Prefix(CM_SettingsItem __instance) => !Copies.Contains(__instance.Pointer);
    }
}
