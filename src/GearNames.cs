using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ForgeCore;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Player;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
	/// Gear names in the loadout screen, the lobby bars and the in-game inventory display,
	/// replaced by the translations mods register.
	/// </summary>
	internal static partial class GearNames
	{
		private static readonly GearNameBook Book = new GearNameBook();

		// Registers a gear name: the text matching find is shown as the key's text from texts.
		internal static void Register(UITexts texts, string find, string key, bool byPacket)
		{
			// The argument check runs before PatchGroups.Ensure, so a call with null texts applies
			// no patches.
			if (texts == null) throw new ArgumentNullException(nameof(texts));
			PatchGroups.Ensure(PatchGroup.GearNames);
			string failure = Book.Add(texts, find, texts, key, byPacket);
			ForgetSlots();
			if (failure != null) Plugin.Error("ui-gear-name-not-added", "Gear name not added: " + failure + ".");
		}

		// Registers a gear name computed by code for a packet name, owned by the calling assembly.
		internal static void Register(string packetName, Func<string> name)
		{
			// The argument check runs before PatchGroups.Ensure, so a call with a null name
			// applies no patches.
			if (name == null) throw new ArgumentNullException(nameof(name));
			PatchGroups.Ensure(PatchGroup.GearNames);
			// The owner is the assembly that defines the delegate's method, so a name registered
			// by code belongs to the mod that wrote that method.
			string failure = Book.Add(name.Method.Module.Assembly, packetName, name, byPacket: true);
			ForgetSlots();
			if (failure != null) Plugin.Error("ui-gear-name-not-added", "Gear name not added: " + failure + ".");
		}

		/// <summary>
		/// Re-translates the menus and inventory lines already on screen, then puts the registered
		/// slot names back. With nothing registered it returns at once.
		/// </summary>
		internal static void LanguageChanged()
		{
			if (Book.IsEmpty) return;
			foreach (var item in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CellMenu.CM_InventorySlotItem>()))
				Retext(item.Cast<CellMenu.CM_InventorySlotItem>());
			foreach (var bar in UnityEngine.Object.FindObjectsOfType(Il2CppType.Of<CellMenu.CM_PlayerLobbyBar>()))
				RetextChildren(bar.Cast<CellMenu.CM_PlayerLobbyBar>());
			foreach (var info in UnityEngine.Object.FindObjectsOfType(
				Il2CppType.Of<PUI_InventoryItem>()))
				RetextChildren(info.Cast<PUI_InventoryItem>());
			NameSlots();
		}

		/// <summary>Translate one text line in place.</summary>
		private static void Retext(TMPro.TextMeshPro text)
		{
			if (text == null || text.WasCollected) return;
			string painted = text.text, shown = Book.Display(painted);
			// Display hands back the same string instance when nothing is registered for it, so
			// the line is only written when a translation was actually found.
			if (!ReferenceEquals(shown, painted)) text.text = shown;
		}

		private static void Retext(CellMenu.CM_InventorySlotItem item)
		{
			if (item == null || item.WasCollected) return;
			// All three stored strings and all three text lines are translated, because the game
			// can repaint the lines from the stored strings later.
			string name = item.GearPublicName, label = Book.Display(name);
			if (!ReferenceEquals(label, name)) item.GearPublicName = label;
			name = item.GearArchetypeName;
			label = Book.Display(name);
			if (!ReferenceEquals(label, name)) item.GearArchetypeName = label;
			name = item.GearDescription;
			label = Book.Display(name);
			if (!ReferenceEquals(label, name)) item.GearDescription = label;
			Retext(item.m_nameText);
			Retext(item.m_subTitleText);
			Retext(item.m_descText);
		}

		/// <summary>Translate every text line under root, inactive ones included.</summary>
		private static void RetextChildren(Component root)
		{
			if (root == null || root.WasCollected) return;
			foreach (var text in root.GetComponentsInChildren<TMPro.TextMeshPro>(true))
				Retext(text);
		}

		/// <summary>The gear slots whose inventory display lines <c>NameSlots</c> writes.</summary>
		private static readonly Player.InventorySlot[] GearSlots =
		{
			Player.InventorySlot.GearStandard,
			Player.InventorySlot.GearSpecial,
			Player.InventorySlot.GearClass,
			Player.InventorySlot.GearMelee,
		};

		/// <summary>
		/// These three arrays line up with GearSlots, one entry per slot, indexed by the same i.
		/// </summary>
		private static readonly nint[] SlotItem = new nint[4];
		private static readonly nint[] SlotRange = new nint[4];
		private static readonly GearNameRule[] SlotRule = new GearNameRule[4];

		// Writes the registered name of the local player's gear onto the inventory display's name lines.
		private static void NameSlots()
		{
			// Only names registered by packet name can match a slot, so without any of them there
			// is nothing to write.
			if (!Book.HasPackets) return;
			var slots = GuiManager.PlayerLayer?.Inventory?.m_inventorySlots;
			if (slots == null || ForgeCore.Players.Local == null) return;
			var backpack = Player.PlayerBackpackManager.LocalBackpack;
			if (backpack == null) return;
			for (int i = 0; i < GearSlots.Length; i++)
			{
				var slot = GearSlots[i];
				if (!slots.ContainsKey(slot)) continue;
				var hud = slots[slot];
				if (hud == null || hud.WasCollected) continue;
				// A slot with no matching rule keeps the text the game or the prefix gave it.
				var rule = RuleOf(i, backpack, slot);
				if (rule == null) continue;
				Draw(hud.m_slim_archetypeName, rule.Shown);
				Draw(hud.m_selected_archetypeName, rule.Shown);
				Draw(hud.m_selected_detailedName, rule.Shown);
			}
		}

		private static void Draw(TMPro.TextMeshPro line, string name)
		{
			// Comparing first avoids rewriting a line that already shows the name.
			if (line != null && !line.WasCollected && line.text != name) line.text = name;
		}

		// The inventory display's archetype and detailed names, translated as the game sets them.
		[PatchGroup(PatchGroup.GearNames)]
		[HarmonyPatch]
		private static class ListNameText
		{
			private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetArchetypeName));
				yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetDetailedName));
			}

			/// <summary>
			/// Runs before the game's setter and translates the argument, so the game itself stores
			/// the translated text.
			/// </summary>
			[HarmonyPrefix]
			private static void Prefix(ref string name)
			{
				// An exception is logged instead of rethrown, so the game's own setter still runs
				// with the untranslated name.
				if(Book.IsEmpty) return;
				try { name = Book.Display(name); }
				catch(Exception ex) { Plugin.Error("ui-gear-name-weapon-list", "A gear name in the weapon list could not be translated: " + ex); }
			}
		}
		
		/// <summary>After the game names or refreshes the inventory display, the gear slots
		/// get their registered names again.</summary>
		[PatchGroup(PatchGroup.GearNames)]
		[HarmonyPatch]
		private static class ListSlotName
		{
			private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetArchetypeName));
				yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetDetailedName));
				yield return AccessTools.Method(typeof(PUI_Inventory), nameof(PUI_Inventory.UpdateInfoForItem));
				yield return AccessTools.Method(typeof(PUI_Inventory), nameof(PUI_Inventory.UpdateAllSlots));
			}

			/// <summary>
			/// These methods share targets with ListNameText. This postfix runs after the game has
			/// set the text and overwrites the slot lines with the registered names. NameSlots
			/// checks for registered names itself.
			/// </summary>
			[HarmonyPostfix]
			private static void Postfix()
			{
				// An exception is logged and swallowed, so a failed slot name never breaks the
				// game's inventory update.
				try { NameSlots(); }
				catch(Exception ex) { Plugin.Error("ui-gear-names-gear-name-weapon-list", "A gear name in the weapon list could not be set: " + ex); }
			}
		}

		/// <summary>The loadout screen's gear slots, translated after they load or update their text.</summary>
		[PatchGroup(PatchGroup.GearNames)]
		[HarmonyPatch]
		private static class LobbySlotText
		{
			private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
			{
				yield return AccessTools.Method(typeof(CellMenu.CM_InventorySlotItem), nameof(CellMenu.CM_InventorySlotItem.LoadData));
				yield return AccessTools.Method(typeof(CellMenu.CM_InventorySlotItem), nameof(CellMenu.CM_InventorySlotItem.UpdateText));
			}

			[HarmonyPostfix]
			private static void Postfix(CellMenu.CM_InventorySlotItem __instance)
			{
				// With nothing registered, the postfix skips the search through the item's text.
				if(Book.IsEmpty) return;
				try { Retext(__instance); }
				catch(Exception ex) { Plugin.Error("ui-gear-name-gear-slot", "A gear name in a gear slot could not be translated: " + ex); }
			}
		}

		/// <summary>The lobby bar's weapon window, translated after the game fills it in.</summary>
		[PatchGroup(PatchGroup.GearNames)]
		[HarmonyPatch(typeof(CellMenu.CM_PlayerLobbyBar), nameof(CellMenu.CM_PlayerLobbyBar.UpdateWeaponWindowInfo))]
		private static class LobbyWeaponWindow
		{
			[HarmonyPostfix]
			private static void Postfix(CellMenu.CM_PlayerLobbyBar __instance)
			{
				if(Book.IsEmpty) return;
				// Inactive children are translated too, so a window that is shown later already
				// carries the translated names.
				try { RetextChildren(__instance); }
				catch(Exception ex) { Plugin.Error("ui-gear-name-lobby-weapon-window", "A gear name in the lobby weapon window could not be translated: " + ex); }
			}
		}
	}
}
