using Player;

namespace ForgeUI;

internal static partial class GearNames
{
	/// <summary>
	/// The packet-name rule of the gear in <paramref name="slot"/> (entry
	/// <paramref name="i"/> of GearSlots), or null when the slot is empty or
	/// nobody registered its name.
	/// </summary>
	private static GearNameRule RuleOf(int i, PlayerBackpack backpack, InventorySlot slot)
	{
		BackpackItem item = backpack.TryGetBackpackItem(slot, out var found) && found != null && !found.WasCollected ? found : null;
		var range = item?.GearIDRange;
		nint itemPointer = item != null ? item.Pointer : IntPtr.Zero;
		nint rangePointer = range != null && !range.WasCollected ? range.Pointer : IntPtr.Zero;

		// The same item with the same gear keeps its rule; Sync still runs, so the rule's Shown
		// follows a language change.
		if (itemPointer == SlotItem[i] && rangePointer == SlotRange[i])
		{
			Book.Sync();
			return SlotRule[i];
		}

		SlotItem[i] = itemPointer;
		SlotRange[i] = rangePointer;
		// The packet carries the gear under its public name, which is what a packet-name
		// registration is keyed by.
		SlotRule[i] = rangePointer == IntPtr.Zero ? null : Book.ForPacket(range.PublicGearName);
		return SlotRule[i];
	}

	/// <summary>
	/// Forgets the per-slot rules, so a name registered after a slot was
	/// looked at is found the next time the slot is named.
	/// </summary>
	private static void ForgetSlots() => Array.Clear(SlotItem);
}
