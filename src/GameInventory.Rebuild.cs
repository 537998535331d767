using ForgeCore;
using Player;
using UnityEngine;

namespace ForgeUI;

public sealed partial class GameInventory
{
    /// <summary>Every slot value, walked after the game's own list order for the slots the list leaves out.</summary>
    private static readonly InventorySlot[] AllSlots = Enum.GetValues<InventorySlot>();

    /// <summary>
    /// Reads the local player's slots into the rows: the game's weapon list
    /// order first, then any other slot the backpack fills, up to twelve.
    /// The hand and the numbers are read every time; key faces, names and
    /// pictures when <paramref name="names"/> is set or a row holds another
    /// item than before. Returns whether the count or any row changed.
    /// </summary>
    private bool Rebuild(bool names, bool keysDue)
    {
        // A key face that changed counts as a name change, so every row takes its new key.
        if (keysDue) RefreshKeys(ref names);

        var player = Players.Local;
        var alive = player != null && !player.WasCollected;
        var pack = alive ? PlayerBackpackManager.LocalBackpack : null;
        var hands = alive ? player.Inventory : null;
        var wielded = hands != null && !hands.WasCollected ? hands.WieldedSlot : InventorySlot.None;
        var list = GuiManager.PlayerLayer?.Inventory;
        if (list != null && list.WasCollected) list = null;

        var order = list?.m_slotGUIOrder;
        var listed = pack != null && order != null ? order.Length : 0;
        var count = 0;
        var changed = false;

        for (var k = 0; pack != null && count < Max && k < listed + AllSlots.Length; k++)
        {
            var slot = k < listed ? order[k] : AllSlots[k - listed];

            // The carried item is Carrying rather than a row, and a slot the list already placed is
            // not placed twice.
            if (slot is InventorySlot.None or InventorySlot.InLevelCarry || Placed(slot, count)) continue;
            if (!pack.TryGetBackpackItem(slot, out var item) || item == null || item.WasCollected) continue;

            changed |= Read(count, slot, item, pack, list, wielded, names);
            count += 1;
        }

        changed |= count != _count;
        _count = count;
        RefreshHeld();
        return changed;
    }

    /// <summary>Whether one of the first <paramref name="count"/> rows is already the slot's.</summary>
    private bool Placed(InventorySlot slot, int count)
    {
        for (var i = 0; i < count; i++)
            if (_rows[i].Slot == slot) return true;
        return false;
    }

    /// <summary>One slot into row <paramref name="row"/>; returns whether the row differs from what it was.</summary>
    private bool Read(int row, InventorySlot slot, BackpackItem item, PlayerBackpack pack, PUI_Inventory list, InventorySlot wielded, bool names)
    {
        var instance = item.Instance;
        if (instance != null && instance.WasCollected) instance = null;

        // The item's own pointer once it has loaded, the backpack entry's before, so a model that
        // loads later reads the row's names and picture again.
        nint pointer = instance != null ? instance.Pointer : item.Pointer;
        var old = _rows[row];
        var fresh = names || row >= _count || _items[row] != pointer || old.Slot != slot;
        _items[row] = pointer;

        var key = old.Key; var kind = old.Kind; var name = old.Name; var icon = old.Icon;
        if (fresh)
        {
            var hud = list != null && list.m_inventorySlots.ContainsKey(slot) ? list.m_inventorySlots[slot] : null;
            if (hud != null && hud.WasCollected) hud = null;

            key = (int)slot < _keys.Length ? _keys[(int)slot] : "";
            // The names as the game's weapon list prints them, so translated gear names come along.
            kind = Line(hud != null ? hud.m_slim_archetypeName : null);
            name = Line(hud != null ? hud.m_selected_detailedName : null);
            if (name.Length == 0 && instance != null) name = instance.PublicName ?? "";
            if (name.Length == 0) name = kind;
            icon = ModelPictured(slot) ? ModelIcon(slot) : hud != null && hud.m_icon != null ? hud.m_icon.sprite : null;
        }

        // A magazine only where the item has one, a reserve only where the backpack keeps ammo of
        // a known size for the slot; what has neither cannot run out.
        var held = instance?.TryCast<ItemEquippable>();
        var clipSize = held != null ? held.ClipSize : 0;
        var clip = clipSize > 0 ? held.m_clip : -1;
        var ammo = pack.AmmoStorage?.GetInventorySlotAmmo(slot);
        var reserveMax = ammo != null ? (int)ammo.AmmoMaxCap : 0;
        var reserve = reserveMax > 0 ? (int)ammo.AmmoInPack : -1;
        var reserveRel = reserve >= 0 ? ammo.RelInPack : -1f;
        var infinite = clip < 0 && reserve < 0;
        var selected = slot == wielded;

        // Stamina is left at -1 here; Row lays the blade's current charge over the melee row.
        var next = new InventoryRow(slot, key, kind, name, selected, clip, reserve, reserveRel, infinite, -1f, icon, clipSize, reserveMax);
        var changed = row >= _count || !Same(in old, in next);
        _rows[row] = next;
        _facts[row] = new SlotFacts(selected, clip, clipSize, infinite);
        return changed;
    }

    /// <summary>A text line's text, or "" when the line is not there.</summary>
    private static string Line(TMPro.TextMeshPro line) => line != null && !line.WasCollected ? line.text ?? "" : "";
}
