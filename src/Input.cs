using System;
using System.Collections.Generic;
using HarmonyLib;

namespace ForgeUI;

/// Routes menu control presses and hovers to registered handlers. There is one patch per item
/// component type, and each patch looks up the item it fired for.
///
/// Bindings are keyed by the item's native pointer (`nint`), never by the proxy reference. Two
/// wrappers over one native item share one binding. `PruneDestroyed` releases bindings whose
/// item is gone.
static class Input
{
    /// Bindings by native pointer. A parallel key list gives each binding a slot, so the sweep can
    /// walk them in order.
    private static readonly Dictionary<nint, (CellMenu.CM_Item Item, Action OnClick, Action<bool> OnHover, int Slot)> Routes = new();
    private static readonly List<nint> Keys = new();

    /// The most bindings the sweep checks per call.
    private const int SweepBudget = 8;

    /// The slot where the sweep picks up.
    private static int _sweep;

    internal static nint Route(CellMenu.CM_Item item, Action onClick, Action<bool>? onHover = null)
    {
        PatchGroups.Ensure(PatchGroup.Clicks);

        // Re-routing replaces in place and keeps the old callback's slot, so rendering the same
        // items into the same buttons never grows the key list.
        var key = item.Pointer;
        // A new key takes the next slot at the end of the key list, so Keys[slot] == key holds for
        // every binding.
        var slot = Routes.TryGetValue(key, out var was) ? was.Slot : Keys.Count;
        if (slot == Keys.Count) Keys.Add(key);
        Routes[key] = (item, onClick, onHover, slot);
        return key;
    }

    /// Frees a binding whose owner is going away. The last key moves into the freed slot.
    internal static void Unroute(nint key)
    {
        if (!Routes.Remove(key, out var removed)) return;

        // This is a swap-remove. With keys [A, B, C], removing A moves C into slot 0, leaving [C,
        // B], and C's stored slot is updated to match.
        var lastKey = Keys[^1];
        Keys.RemoveAt(Keys.Count - 1);
        // When the removed binding was already last, nothing moves.
        if (removed.Slot < Keys.Count)
        {
            Keys[removed.Slot] = lastKey;
            var moved = Routes[lastKey];
            Routes[lastKey] = (moved.Item, moved.OnClick, moved.OnHover, removed.Slot);
        }
    }

    /// Releases bindings whose item was destroyed natively. Bindings whose owner never unroutes
    /// are pruned here.
    ///
    /// The sweep is incremental over the key list, so each call costs O(budget), not O(routes).
    internal static void PruneDestroyed()
    {
        // Each removal also uses up a step, so at most SweepBudget bindings are checked or freed
        // per call.
        var budget = Math.Min(SweepBudget, Keys.Count);
        for (var n = 0; n < budget && Keys.Count > 0; n++)
        {
            // The sweep wraps to the start once it runs past the end, including after removals
            // shrink the list.
            if (_sweep >= Keys.Count) _sweep = 0;
            var key = Keys[_sweep];
            var route = Routes[key];
            // Unroute moves the last key into the current slot, so the sweep stays put and checks
            // that key next. It advances only past live bindings.
            if (route.Item == null || route.Item.WasCollected) Unroute(key);
            else _sweep++;
        }
    }

    private static bool Press(Il2CppSystem.Object instance)
    {
        // Returning true lets the native press run for items that have no binding.
        if (!Routes.TryGetValue(instance.Pointer, out var route)) return true;

        try { route.OnClick(); }
        catch (Exception ex) { Plugin.Error("ui-menu-click-failed", $"Menu click failed: {ex}"); }
        // Returning false skips the native press, even when the handler throws. The failure is
        // only logged.
        return false;
    }

    private static void Hover(Il2CppSystem.Object instance, bool inside)
    {
        // The hover callback is optional, and a binding without one is ignored on hover.
        if (!Routes.TryGetValue(instance.Pointer, out var route) || route.OnHover is null) return;

        try { route.OnHover(inside); }
        catch (Exception ex) { Plugin.Error("ui-menu-hover-failed", $"Menu hover failed: {ex}"); }
    }

    /// Press on a routed item runs its handler in place of the native press. Unrouted items
    /// press as usual.
    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CellMenu.CM_Item), nameof(CellMenu.CM_Item.OnBtnPress))]
    private static class ItemPress
    {
        /// <summary>
        /// This prefix runs before the native press and can cancel it through Press's return value.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(CellMenu.CM_Item __instance) => Press(__instance);
    }

    /// The lobby scroll item and the inventory slot item override the press, so each is patched
    /// as well.
    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CellMenu.CM_LobbyScrollItem), nameof(CellMenu.CM_LobbyScrollItem.OnBtnPress))]
    private static class ScrollItemPress
    {
        [HarmonyPrefix]
        private static bool Prefix(CellMenu.CM_LobbyScrollItem __instance) => Press(__instance);
    }

    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CellMenu.CM_InventorySlotItem), nameof(CellMenu.CM_InventorySlotItem.OnBtnPress))]
    private static class SlotItemPress
    {
        [HarmonyPrefix]
        private static bool Prefix(CellMenu.CM_InventorySlotItem __instance) => Press(__instance);
    }

    /// Hover is routed for the lobby scroll item. It runs after the native hover.
    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CellMenu.CM_LobbyScrollItem), nameof(CellMenu.CM_LobbyScrollItem.OnHoverIn))]
    private static class ScrollItemHoverIn
    {
        [HarmonyPostfix]
        private static void Postfix(CellMenu.CM_LobbyScrollItem __instance) => Hover(__instance, true);
    }

    [PatchGroup(PatchGroup.Clicks)]
    [HarmonyPatch(typeof(CellMenu.CM_LobbyScrollItem), nameof(CellMenu.CM_LobbyScrollItem.OnHoverOut))]
    private static class ScrollItemHoverOut
    {
        [HarmonyPostfix]
        private static void Postfix(CellMenu.CM_LobbyScrollItem __instance) => Hover(__instance, false);
    }
}
