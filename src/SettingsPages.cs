namespace ForgeUI;

/// <summary>One slider on a settings page: its id, the text key of its label, and the getter and setter of its value.</summary>
public sealed record SettingsSlider(string Id, string TextKey, System.Func<float> Get, System.Action<float> Set);

/// <summary>A group of rows added to one of the game's own settings pages.</summary>
internal abstract class PageRows
{
    /// <summary>Which builder builds its page.</summary>
    internal abstract PageBuilder Builder { get; }

    /// <summary>Which submenu it belongs on.</summary>
    internal abstract CellMenu.eSettingsSubMenuId Page { get; }

    /// <summary>Who added it (for the log when its rows can't land).</summary>
    internal abstract string Owner { get; }

    /// <summary>Add its <see cref="Items">rows</see> to <paramref name="content"/> of a page being laid out.</summary>
    internal abstract void Append(CellMenu.CM_ScrollWindow window, Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> content);

    /// <summary>The game reset the page's settings.</summary>
    internal virtual void PageReset() { }

    /// <summary>Per-frame work.</summary>
    internal virtual void Update() { }

    /// <summary>The rows this group put on its page in the last layout.</summary>
    internal readonly System.Collections.Generic.List<CellMenu.CM_SettingsItem> Items = new();
}

/// <summary>Rows added to the game's own settings pages: the rows are handed to the page's scroll window when its submenu is laid out, and checked afterwards.</summary>
public static class SettingsPages
{
    /// <summary>The registered row groups.</summary>
    private static readonly System.Collections.Generic.List<PageRows> Groups = [KeyBindSettings.Group];

    /// <summary>The pages built this session, by builder and submenu.</summary>
    private static readonly System.Collections.Generic.HashSet<(PageBuilder Builder, CellMenu.eSettingsSubMenuId Page)> Built = [];

    /// <summary>The submenu the key mapping or normal submenu build under way is building (null: none).</summary>
    private static CellMenu.eSettingsSubMenuId? _keyMapping, _submenu;

    /// <summary>The page the layout under way is (or was last) being put on.</summary>
    private static (PageBuilder Builder, CellMenu.eSettingsSubMenuId Page) _laying;

    #region The audio page's sliders

    /// <summary>Add sliders to the game's audio settings page under <paramref name="headingKey"/>, as the section <paramref name="sectionId"/>; <paramref name="onPageReset"/> runs when the game resets the page. False when the section is already registered or the page was already built (logged); call it in your package's Load.</summary>
    public static bool AddAudioSliders(string sectionId, string headingKey, System.Collections.Generic.IReadOnlyList<SettingsSlider> sliders, System.Action onPageReset = null)
    {
        if (string.IsNullOrWhiteSpace(sectionId)) { throw new System.ArgumentException("Name the section.", nameof(sectionId)); }
        if (sliders == null || sliders.Count == 0) { throw new System.ArgumentException("Give at least one slider.", nameof(sliders)); }
        foreach (var group in Groups)
        {
            // A duplicate section id returns false without logging, and the first registration
            // stays.
            if (group is SliderRows s && s.Id == sectionId) { return false; } // section already registered
        }

        // Rows added after the page is built would not be listed on it.
        if (Built.Contains((PageBuilder.Submenu, CellMenu.eSettingsSubMenuId.Audio)))
        {
            Plugin.Error("ui-sliders-were-added-after-game-built", "The sliders of " + sectionId + " were added after the game built its audio settings page and are not listed there; add them in the package's Load.");
            return false;
        }

        // The layout patches must be in place before the group is added, or the page would be
        // built without its rows.
        PatchGroups.Ensure(PatchGroup.Settings);
        Groups.Add(new SliderRows(sectionId, CellMenu.eSettingsSubMenuId.Audio, (eCellSettingID)101, headingKey, sliders, onPageReset));
        return true;
    }

    #endregion

    #region Shared machinery

    /// <summary>Run each group's per-frame work.</summary>
    internal static void Update()
    {
        foreach (var group in Groups) { group.Update(); }
    }

    /// <summary>Create rows with <paramref name="copy"/> under an inactive holder named <paramref name="holderName"/>, move them beside <paramref name="template"/>, add them to <paramref name="owner"/>'s items and to <paramref name="content"/>, and destroy the holder.</summary>
    internal static void CopyRows(PageRows owner, CellMenu.CM_SettingsItem template, string holderName, Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> content, System.Func<UnityEngine.Transform, System.Collections.Generic.IEnumerable<CellMenu.CM_SettingsItem>> copy)
    {
        var page = template.transform.parent;
        var holder = new UnityEngine.GameObject(holderName);
        holder.SetActive(false);
        holder.transform.SetParent(page, false);
        try
        {
            // The rows are created under an inactive holder, so they stay inactive in the
            // hierarchy until they are moved onto the page.
            owner.Items.AddRange(copy(holder.transform));
            // The layout prefix clears Items before Append. This loop therefore moves and lists
            // only the rows made in this layout.
            foreach (var item in owner.Items)
            {
                item.transform.SetParent(page, false);
                content.Add(new CellMenu.iScrollWindowContent(item.Pointer));
            }
        }
        finally { UnityEngine.Object.Destroy(holder); }
    }

    /// <summary>Log it when <paramref name="window"/> holds an empty or destroyed row, when not all of <paramref name="group"/>'s rows are among its content items, or when any of them is gone or outside its content container.</summary>
    private static void CheckLaidOut(PageRows group, CellMenu.CM_ScrollWindow window)
    {
        var rows = window.m_contentItems;
        var container = window.m_contentContainer == null ? null : window.m_contentContainer.transform;
        int present = 0, displaced = 0;
        if (rows != null)
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // An empty slot or a destroyed row.
                var component = rows[i]?.TryCast<UnityEngine.Component>();
                // "is null" catches a missing cast. "== null" goes through Unity's equality and
                // also catches a destroyed object.
                if (component is null || component == null)
                {
                    Plugin.Error("ui-games-settings-page-holds-empty", "The game's " + group.Page + " settings page holds an empty or destroyed row at " + i + " after laying out " + group.Owner + ".");
                    continue;
                }

                foreach (var item in group.Items)
                {
                    // A collected row is skipped before its pointer is compared.
                    if (!item.WasCollected && item.Pointer == component.Pointer)
                    {
                        present++;
                        break;
                    }
                }
            }
        }

        foreach (var item in group.Items)
        {
            // A row is displaced when it was collected, when the window has no container, or when
            // its parent is not the container.
            if (item.WasCollected || container == null || item.transform.parent != container) { displaced++; }
        }

        if (present != group.Items.Count || displaced > 0)
        {
            Plugin.Error("ui-games-settings-page-laid-out-rows", "The game's " + group.Page + " settings page laid out " + present + " of " + group.Items.Count + " rows of " + group.Owner + " (" + displaced + " outside its content).");
        }
    }

    #endregion

    #region Page builders

    /// <summary>Records the submenu while the key mapping page is being built.</summary>
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyLib.HarmonyPatch(typeof(CellMenu.CM_PageSettings), nameof(CellMenu.CM_PageSettings.CreateKeyMappingSubMenu))]
    private static class KeyPageBuild
    {
        /// <summary>
        /// The submenu id is kept until the scroll window's SetContentItems runs during this build.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(CellMenu.eSettingsSubMenuId subMenuId) { _keyMapping = subMenuId; }

        /// <summary>
        /// The marker is cleared after the build, so a build that never laid out leaves nothing for
        /// later layouts.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix() { _keyMapping = null; }
    }

    /// <summary>Records the submenu while a normal submenu is being built.</summary>
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyLib.HarmonyPatch(typeof(CellMenu.CM_PageSettings), nameof(CellMenu.CM_PageSettings.CreateSubmenu))]
    private static class SubmenuBuild
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(CellMenu.eSettingsSubMenuId subMenuId) { _submenu = subMenuId; }

        [HarmonyLib.HarmonyPostfix]
        private static void Postfix() { _submenu = null; }
    }

    /// <summary>When a page being built is laid out, each of its groups' rows are cleared and appended to the content before the layout runs, and checked after it.</summary>
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyLib.HarmonyPatch(typeof(CellMenu.CM_ScrollWindow), nameof(CellMenu.CM_ScrollWindow.SetContentItems))]
    private static class PageLayout
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix(CellMenu.CM_ScrollWindow __instance, Il2CppSystem.Collections.Generic.List<CellMenu.iScrollWindowContent> contentItems, out bool __state)
        {
            __state = false;
            if (contentItems == null) { return; }

            (PageBuilder Builder, CellMenu.eSettingsSubMenuId Page)? laying;
            // When both markers are set, the key mapping build wins.
            if (_keyMapping is { } page) { laying = _laying = (PageBuilder.KeyMapping, page); }
            else if (_submenu is { } submenuPage) { laying = _laying = (PageBuilder.Submenu, submenuPage); }
            else { return; }

            // Both markers are cleared, so only the first SetContentItems of a build appends rows.
            // Later calls in the same build pass through untouched.
            _keyMapping = _submenu = null;
            // __state tells the postfix that this call appended rows and should check them.
            __state = true;
            // The page is recorded as built before any group appends. AddAudioSliders then refuses
            // this page even if appending fails.
            Built.Add(laying.Value);
            foreach (var group in Groups)
            {
                if (group.Builder == laying.Value.Builder && group.Page == laying.Value.Page)
                {
                    group.Items.Clear();
                    // A failing group is logged and skipped. The other groups still append, and
                    // the game's layout still runs.
                    try { group.Append(__instance, contentItems); }
                    catch (System.Exception e) { Plugin.Error("ui-adding-games-settings-page-failed", "Adding " + group.Owner + " to the game's " + group.Page + " settings page failed: " + e); }
                }
            }
        }

        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(CellMenu.CM_ScrollWindow __instance, bool __state)
        {
            if (!__state) { return; }

            // The prefix cleared the markers, so the page comes from _laying, which the prefix
            // set.
            var laying = _laying;
            foreach (var group in Groups)
            {
                // A group that put no rows on the page is not checked.
                if (group.Builder == laying.Builder && group.Page == laying.Page && group.Items.Count != 0)
                {
                    try { CheckLaidOut(group, __instance); } catch (System.Exception e) { Plugin.Error("ui-checking-games-settings-page-failed", "Checking " + group.Owner + " on the game's " + group.Page + " settings page failed: " + e); }
                }
            }
        }
    }

    /// <summary>The game reset a settings page: each group on it gets its <see cref="PageRows.PageReset"/>.</summary>
    [PatchGroup(PatchGroup.Settings)]
    [HarmonyLib.HarmonyPatch(typeof(CellMenu.CM_PageSettings), nameof(CellMenu.CM_PageSettings.ResetPageSettings))]
    private static class PageReset
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(CellMenu.eSettingsSubMenuId settingsMenuId)
        {
            foreach (var group in Groups)
            {
                // Only the page is matched here, not the builder, so every group on that submenu
                // id gets the reset.
                if (group.Page == settingsMenuId)
                {
                    try { group.PageReset(); } catch (System.Exception e) { Plugin.Error("ui-resetting-failed", "Resetting " + group.Owner + " failed: " + e); }
                }
            }
        }
    }

    #endregion
}
