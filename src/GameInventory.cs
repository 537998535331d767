using ForgeCore;
using HarmonyLib;
using Il2CppInterop.Runtime;
using System;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// One weapon row for the panel.
    /// </summary>
    public readonly struct InventoryRow
    {
        internal InventoryRow(Player.InventorySlot slot, string key, string kind, string name,
            bool selected, int clip, int reserve, float reserveRel, bool infinite,
            float stamina, Sprite icon, int clipSize, int reserveMax)
        {
            Slot = slot;
            Key = key;
            Kind = kind;
            Name = name;
            Selected = selected;
            Clip = clip;
            Reserve = reserve;
            ReserveRel = reserveRel;
            Infinite = infinite;
            Stamina = stamina;
            Icon = icon;
            ClipSize = clipSize;
            ReserveMax = reserveMax;
        }

        public Player.InventorySlot Slot { get; }

        /// <summary>The action key, as the key face shows it.</summary>
        public string Key { get; }

        public string Kind { get; }

        public string Name { get; }

        public bool Selected { get; }

        /// <summary>Rounds in the magazine; negative when the weapon is not a gun.</summary>
        public int Clip { get; }

        /// <summary>Rounds in the pack; negative when the weapon is not a gun.</summary>
        public int Reserve { get; }

        public float ReserveRel { get; }

        public bool Infinite { get; }

        /// <summary>Charge left on the blade, 0..1; negative when it isn't one.</summary>
        public float Stamina { get; }

        public Sprite Icon { get; }

        /// <summary>
        /// The whole magazine the weapon uses, for judging how low Clip is.
        /// </summary>
        public int ClipSize { get; }

        /// <summary>The whole reserve, for the same reason.</summary>
        public int ReserveMax { get; }

        /// <summary>
        /// What is left to fire, against all of it: 1.0 is everything the weapon
        /// carries, 0 is none of it.
        /// </summary>
        public float TotalRel
        {
            get
            {
                // Any negative count, a zero magazine size or a negative reserve size makes the
                // ratio unknowable, so it returns -1 like the other "not a gun" values.
                if (Clip < 0 || Reserve < 0 || ClipSize <= 0 || ReserveMax < 0) return -1f;
                // Clip and reserve share one denominator, so a full magazine with an empty pack
                // still reads low: with Clip 30, Reserve 0, ClipSize 30 and ReserveMax 270, it
                // gives 30/300 = 0.1.
                return Math.Clamp((float)(Clip + Reserve) / (ClipSize + ReserveMax), 0f, 1f);
            }
        }

        internal InventoryRow WithStamina(float stamina) => new(
            Slot, Key, Kind, Name, Selected, Clip, Reserve, ReserveRel,
            Infinite, stamina, Icon, ClipSize, ReserveMax);

        /// <summary>
        /// Sizes of zero or less keep the row's earlier values, so a read that has no maximum does
        /// not wipe out the known size or the reserve fraction.
        /// </summary>
        internal InventoryRow WithAmmo(in LoadoutAmmo ammo) => new(
            Slot, Key, Kind, Name, Selected, ammo.Clip, ammo.Reserve,
            ammo.ReserveMax > 0
                ? Math.Clamp((float)ammo.Reserve / ammo.ReserveMax, 0f, 1f)
                : ReserveRel,
            Infinite, Stamina, Icon,
            ammo.ClipSize > 0 ? ammo.ClipSize : ClipSize,
            ammo.ReserveMax > 0 ? ammo.ReserveMax : ReserveMax);
    }

    /// <summary>
    /// The loadout as the game has it: up to twelve weapons of any kind, the one in
    /// hand marked, the rounds left in the magazine and in the reserve.
    /// </summary>
    public sealed partial class GameInventory
    {
        /// <summary>
        /// The twelve rows are indexed by slot, and _keys holds one extra entry because RefreshKeys
        /// walks slots 0 through Max inclusive.
        /// </summary>
        private const int Max = 12;
        /// <summary>
        /// The carried item is polled ten times a second, while key bindings and retried pictures
        /// are polled once a second.
        /// </summary>
        private const float CarryEvery = 0.1f;
        private const float KeysEvery = 1f;

        private int _count;
        private bool _numbers;
        private bool _names;
        private bool _picturePending;
        private float _nextCarry;
        private float _nextKeys;
        /// <summary>
        /// The carried item's native pointer, compared so that swapping one carried item for
        /// another still counts as a change even when Carrying stays true.
        /// </summary>
        private nint _carried;

        private readonly InventoryRow[] _rows = new InventoryRow[Max];
        private readonly nint[] _items = new nint[Max];
        private readonly string[] _keys = new string[Max + 1];
        private float _stamina = -1f;
        private readonly SlotFacts[] _facts = new SlotFacts[Max];
        /// <summary>
        /// The starting text matches what RefreshHeld prints for an unlimited weapon, and -2 is
        /// never a valid key, so the first refresh cannot be skipped.
        /// </summary>
        private string _heldText = "∞";
        private int _heldTextFor = -2;

        /// <summary>What is in their hand, as the count the game's own ammo row prints.</summary>
        public string HeldText => _heldText;

        public bool Aiming { get; private set; }

        public HeldMagazine Held { get; private set; } = HeldMagazine.Unlimited;

        public int Count => _count;

        public InventoryRow Row(int index)
        {
            // The unsigned cast also rejects negative indices in the same comparison.
            if ((uint)index >= (uint)Count) throw new ArgumentOutOfRangeException(nameof(index));
            // Copied, so one caller cannot move another's number. The melee slot is
            // the only one whose stamina changes between reads.
            var row = _rows[index];
            if (row.Slot == Player.InventorySlot.GearMelee) row = row.WithStamina(_stamina);
            return row;
        }

        /// <summary>Whether they are carrying an item of the level.</summary>
        public bool Carrying { get; private set; }

        /// <summary>The name of what they carry; empty when nothing.</summary>
        public string CarryName { get; private set; }

        public bool Flashlight { get; internal set; }

        /// <summary>Bumped whenever the rows may have changed; frame-rate reads keep whatever they had.</summary>
        public int Version { get; private set; }

        internal void MarkNamesDirty() => _names = true;

        public event Action Changed;

        internal GameInventory()
        {
            for (int i = 0; i < _keys.Length; i++) _keys[i] = "";
            CarryName = "";
        }

        internal void ReadInFull() => _numbers = _names = true;

        /// <summary>
        /// Runs once per frame. The patches below only raise flags, and the rebuild happens here,
        /// so several game prints in one frame cost one rebuild.
        /// </summary>
        internal void Tick()
        {
            float now = Frame.UnscaledTime;
            bool changed = false;
            try
            {
                ReadAim();
                // The deadline is set before the read, so a throwing read still waits a full
                // interval before the next try.
                if (now >= _nextCarry) { _nextCarry = now + CarryEvery; changed |= ReadCarry(); }
                bool keysDue = now >= _nextKeys;
                if (keysDue) _nextKeys = now + KeysEvery;

                if (_numbers || _names || keysDue)
                {
                    // A picture retry waits for the slow key pass rather than rebuilding every
                    // frame while a model is still loading.
                    bool picture = keysDue && _picturePending;
                    // Cleared here, so ModelIcon can set it again during this rebuild when a
                    // picture is still missing.
                    _picturePending = false;
                    changed |= Rebuild(_names || picture, keysDue);
                }
            }
            catch (Exception e) { Plugin.Error("ui-reading-weapon-list-failed", $"Reading the weapon list failed: {e}"); }
            // Cleared outside the try block, so a failed read is not retried every frame. The next
            // game print or key pass will ask again.
            _numbers = _names = false;
            if (changed) Bump();
        }

        internal void Bump()
        {
            Version++;
            // Listener errors are caught so that one failing subscriber cannot break the per-frame
            // tick.
            try { Changed?.Invoke(); }
            catch (Exception e) { Plugin.Error("ui-inventory-listener-failed", $"An inventory listener failed: {e}"); }
        }

        // ---------- aiming ----------

        /// <summary>
        /// Whether they have the weapon up.
        /// </summary>
        private void ReadAim()
        {
            var player = Players.Local;
            // The Unity bool conversion is false for destroyed objects, and WasCollected catches
            // managed wrappers whose native object is gone.
            var inv = player && !player.WasCollected ? player.Inventory : null;
            var weapon = inv && !inv.WasCollected ? inv.WieldedItem : null;
            Aiming = weapon && !weapon.WasCollected && weapon.AimButtonHeld;
        }

        /// <summary>
        /// What is in their hand, as the count the game's own ammo row prints.
        /// </summary>
        private void RefreshHeld()
        {
            var held = HeldMagazine.Pick(_facts.AsSpan(0, _count));
            Held = held;
            int key = held.Limited ? held.Clip : -1;
            if (key == _heldTextFor) return;
            _heldTextFor = key;
            _heldText = held.Limited
                ? held.Clip.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "∞";
        }

        /// <summary>
        /// What they carry: the item in hand when the carry slot is wielded, otherwise
        /// the one their backpack holds in that slot. Returns whether that changed.
        /// </summary>
        private bool ReadCarry()
        {
            var player = Players.Local;
            var inv = player && !player.WasCollected ? player.Inventory : null;
            Item carried = null;

            // While the carry slot is wielded, the item in hand is read; otherwise the backpack is
            // asked, since the item is stowed there.
            if (inv != null && inv.WieldedSlot == Player.InventorySlot.InLevelCarry)
                carried = inv.WieldedItem;
            else if (player != null)
            {
                var pack = Player.PlayerBackpackManager.LocalBackpack;
                if (pack != null && pack.TryGetBackpackItem(Player.InventorySlot.InLevelCarry, out var backpackItem)
                    && backpackItem != null && backpackItem.IsLoaded)
                    carried = backpackItem.Instance;
            }

            // A wrapper whose native object was collected counts as carrying nothing.
            if (carried != null && carried.WasCollected) carried = null;

            bool carrying = carried != null;
            nint pointer = carrying ? carried.Pointer : nint.Zero;
            if (carrying == Carrying && pointer == _carried) return false;
            Carrying = carrying;
            _carried = pointer;
            CarryName = carried != null ? carried.PublicName ?? "" : "";
            return true;
        }

        /// <summary>
        /// The slots whose picture is drawn from the item's own model.
        /// </summary>
        private static bool ModelPictured(Player.InventorySlot slot) =>
            slot is Player.InventorySlot.ResourcePack or Player.InventorySlot.Consumable
                or Player.InventorySlot.Pickup or Player.InventorySlot.InPocket;

        /// <summary>
        /// The picture of the item in a slot, drawn from its model. The model loads
        /// asynchronously, so a miss marks the next key pass to ask again.
        /// </summary>
        private Sprite ModelIcon(Player.InventorySlot slot)
        {
            var pack = Players.Local ? Player.PlayerBackpackManager.LocalBackpack : null;
            var item = pack != null && pack.TryGetBackpackItem(slot, out var backpackItem) && backpackItem != null && backpackItem.IsLoaded
                ? backpackItem.Instance
                : null;
            var sprite = ItemModelIcons.Of(item);
            if (!sprite)
                if (!item || ItemModelIcons.Waiting(item)) _picturePending = true;
            return sprite;
        }

        private void RefreshKeys(ref bool names)
        {
            // The bound is inclusive, matching the Max + 1 length of _keys.
            for (int i = 0; i <= Max; i++)
            {
                var action = ActionOf((Player.InventorySlot)i);
                // Slots with no select action show an empty key face.
                var face = action == default ? "" : UIKitKeys.Binding(action, "");
                if (face == _keys[i]) continue;
                _keys[i] = face;
                names = true;
            }
        }

        private static InputAction ActionOf(Player.InventorySlot slot) => slot switch
        {
            Player.InventorySlot.GearMelee => InputAction.SelectMelee,
            Player.InventorySlot.GearStandard => InputAction.SelectStandard,
            Player.InventorySlot.GearSpecial => InputAction.SelectSpecial,
            Player.InventorySlot.GearClass => InputAction.SelectTool,
            Player.InventorySlot.ResourcePack => InputAction.SelectResourcePack,
            Player.InventorySlot.Consumable => InputAction.SelectConsumable,
            Player.InventorySlot.HackingTool => InputAction.SelectHackingTool,
            _ => default,
        };

        /// <summary>
        /// The comparison leaves out Stamina, which Row overlays on each read, so stamina ticks
        /// alone never count as a change.
        /// </summary>
        private static bool Same(in InventoryRow a, in InventoryRow b) =>
            a.Slot == b.Slot && a.Selected == b.Selected && a.Clip == b.Clip && a.Reserve == b.Reserve &&
            a.ReserveRel == b.ReserveRel && a.Infinite == b.Infinite && a.ClipSize == b.ClipSize &&
            a.ReserveMax == b.ReserveMax && a.Icon == b.Icon &&
            string.Equals(a.Key, b.Key, StringComparison.Ordinal) &&
            string.Equals(a.Kind, b.Kind, StringComparison.Ordinal) &&
            string.Equals(a.Name, b.Name, StringComparison.Ordinal);

        internal void Clear()
        {
            Array.Clear(_rows, 0, Max);
            Array.Clear(_items, 0, Max);
            // Worked out before anything is reset, so clearing an already empty inventory does not
            // raise Changed.
            bool changed = _count != 0 || Carrying || Flashlight;
            _count = 0;
            Array.Clear(_facts, 0, Max);
            // Runs after _count is zero, so Held falls back to what Pick returns for no slots.
            RefreshHeld();
            Aiming = false;
            Carrying = false;
            CarryName = "";
            _carried = nint.Zero;
            Flashlight = false;
            _stamina = -1f;
            // A zero deadline makes the first tick after a level load read the carried item and
            // the keys at once.
            _nextCarry = _nextKeys = 0f;
            _numbers = _names = false;
            if (changed) Bump();
        }

        // ---------- the game's own prints ----------

        [HarmonyPatch]
        [PatchGroup(PatchGroup.Inventory)]
        private static class Names
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetState));
                yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetArchetypeName));
                yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetDetailedName));
                yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetAllShowFlags));
                yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetIcon));
            }

            /// <summary>
            /// Runs for any of these setters, with no arguments, since the rebuild reads everything
            /// again anyway.
            /// </summary>
            private static void Postfix() => UIKit.Inventory._names = true;
        }

        [HarmonyPatch]
        [PatchGroup(PatchGroup.Inventory)]
        private static class Numbers
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetAll));
                yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.OnAmmoUpdated));
                yield return AccessTools.Method(typeof(PUI_Inventory), nameof(PUI_Inventory.UpdateAmmoForItem));
                yield return AccessTools.Method(typeof(PUI_Inventory), nameof(PUI_Inventory.SetSlotAmmo));
            }

            private static void Postfix() => UIKit.Inventory._numbers = true;
        }

        [HarmonyPatch]
        [PatchGroup(PatchGroup.Inventory)]
        private static class Stamina
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(PUI_InventoryItem), nameof(PUI_InventoryItem.SetMeleeStamina));
                yield return AccessTools.Method(typeof(PUI_Inventory), nameof(PUI_Inventory.SetMeleeStamina));
            }

            /// <summary>
            /// Clamped to 0..1 here, so a stray value from the game cannot push a row outside the
            /// documented range; -1 is only ever set by Clear.
            /// </summary>
            private static void Postfix(float stamina) => UIKit.Inventory._stamina = Ease.Clamp01(stamina);
        }

        [HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.OnLevelCleanup))]
        [PatchGroup(PatchGroup.Inventory)]
        private static class Cleanup
        {
            /// <summary>
            /// Runs on level cleanup, so nothing from the old level outlives it.
            /// </summary>
            private static void Postfix() => UIKit.Inventory.Clear();
        }
    }
}
