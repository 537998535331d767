using HarmonyLib;
using Player;
using System;
using System.Collections.Generic;

namespace ForgeUI
{
    /// <summary>
    /// Keeps the weapon list from redrawing the items mods hid.
    /// </summary>
    internal static class WeaponListHidden
    {
        private static readonly HashSet<uint> Ids = new HashSet<uint>();

        /// <summary>Hides an item from the weapon list.</summary>
        internal static void Add(uint id)
        {
            // The patches are only installed once something is hidden.
            PatchGroups.Ensure(PatchGroup.WeaponListHidden);
            Ids.Add(id);
        }

        /// <summary>The weapon list itself, and only while something is hidden.</summary>
        private static bool Own(PUI_Inventory inventory)
        {
            // When nothing is hidden, the game's code always runs.
            if (Ids.Count == 0)
            {
                return false;
            }

            PUI_Inventory own = GuiManager.PlayerLayer?.Inventory;
            // The instances are compared by Il2Cpp pointer, because separate wrappers can stand
            // for the same inventory.
            return own != null && own.Pointer == inventory.Pointer;
        }

        private static bool Hidden(BackpackItem item) => item != null && Ids.Contains(item.ItemID);

        /// <summary>The local player's carried item in the slot is one mods hid.</summary>
        private static bool HiddenIn(InventorySlot slot)
        {
            // Without a local player or a backpack, nothing counts as hidden.
            if (ForgeCore.Players.Local != null && PlayerBackpackManager.LocalBackpack is PlayerBackpack backpack
                && backpack.TryGetBackpackItem(slot, out BackpackItem item))
            {
                return Hidden(item);
            }

            return false;
        }

        /// <summary>Any of the list's slots carries an item mods hid.</summary>
        private static bool Holding(PUI_Inventory inventory)
        {
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<InventorySlot> order = inventory.m_slotGUIOrder;

            if (order == null)
            {
                return false;
            }

            for (int index = 0; index < order.Length; index++)
            {
                if (HiddenIn(order[index]))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The full redraw is skipped while a slot carries a hidden item.
        /// </summary>
        [PatchGroup(PatchGroup.WeaponListHidden)]
        [HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.UpdateAllSlots))]
        private static class AllSlots
        {
            private static bool Prefix(PUI_Inventory __instance)
            {
                try
                {
                    if (!Own(__instance))
                    {
                        return true;
                    }

                    // Returning false skips the game's full redraw whenever any slot holds a
                    // hidden item, which affects the other slots too.
                    return !Holding(__instance);
                }
                catch (Exception exception)
                {
                    Plugin.Error("ui-holding-weapon-list-hidden-item-failed", $"Holding the weapon list for a hidden item failed: {exception}");
                    // On failure, the game's own method runs, so the list still draws.
                    return true;
                }
            }
        }

        /// <summary>
        /// A hidden item's info is not redrawn.
        /// </summary>
        [PatchGroup(PatchGroup.WeaponListHidden)]
        [HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.UpdateInfoForItem))]
        private static class ItemInfo
        {
            private static bool Prefix(PUI_Inventory __instance, BackpackItem bpItem)
            {
                // A null item is not hidden, so the game's method runs for it.
                return !Own(__instance) || !Hidden(bpItem);
            }
        }

        /// <summary>
        /// And its ammo counts.
        /// </summary>
        [PatchGroup(PatchGroup.WeaponListHidden)]
        [HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.UpdateAmmoForItem))]
        private static class ItemAmmo
        {
            private static bool Prefix(PUI_Inventory __instance, BackpackItem bpItem)
            {
                return !Own(__instance) || !Hidden(bpItem);
            }
        }

        /// <summary>
        /// A slot's ammo is not redrawn while it carries a hidden item.
        /// </summary>
        [PatchGroup(PatchGroup.WeaponListHidden)]
        [HarmonyPatch(typeof(PUI_Inventory), nameof(PUI_Inventory.SetSlotAmmo))]
        private static class SlotAmmo
        {
            private static bool Prefix(PUI_Inventory __instance, InventorySlot slot)
            {
                try
                {
                    return !Own(__instance) || !HiddenIn(slot);
                }
                catch (Exception exception)
                {
                    Plugin.Error("ui-holding-weapon-lists-counts-hidden-item", $"Holding the weapon list's counts for a hidden item failed: {exception}");
                    return true;
                }
            }
        }
    }
}
