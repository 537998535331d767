// Stand-in for the game: the players in a level. A PlayerAgent is a component on its GameObject with
// the FPS camera below it; its health, infection, locomotion state, inventory, backpack and ammo are
// plain fields the host sets (GameWorld builds them). The managers keep the lists the game keeps.
using Agents;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using SNetwork;
using UnityEngine;

namespace Player
{
    /// <summary>The inventory's slots; the stacked ones (packs, consumables, pickups, pocket items) count items.</summary>
    public enum InventorySlot : byte
    {
        None = 0,
        GearStandard = 1,
        GearSpecial = 2,
        GearMelee = 3,
        GearClass = 4,
        ResourcePack = 5,
        Consumable = 6,
        Pickup = 7,
        InLevelCarry = 8,
        InPocket = 9,
        HackingTool = 10,
        HandJets = 11,
        GlueGun = 12,
        Grenade = 13,
        Flashlight = 14,
        Special1 = 15,
        Special2 = 16,
    }

    public partial class PlayerAgent : Agent
    {
        /// <summary>The seat, 0 to 3.</summary>
        public int PlayerSlotIndex;

        public bool IsLocallyOwned;

        public SNet_Player Owner = null!;

        public string PlayerName = "";

        public Dam_PlayerDamageBase Damage = null!;

        public FPSCamera FPSCamera = null!;

        public PlayerInventory Inventory = null!;

        public PlayerLocomotion Locomotion = null!;

        public AIG_CourseNode? CourseNode;

        /// <summary>0 (spent) to 1 (rested).</summary>
        public float Stamina = 1f;

        /// <summary>Whether a charged melee hit is ready (the host sets it).</summary>
        public bool MeleeBuffActive;

        public override Vector3 Position => transform.position;
    }

    /// <summary>The player's health; values the host sets, in the game's units (HealthMax 25 is a full bar).</summary>
    public partial class Dam_PlayerDamageBase : MonoBehaviour
    {
        public float Health = 25f;
        public float HealthMax = 25f;

        /// <summary>0 (none) to 1 (fully infected).</summary>
        public float Infection;

        public PlayerAgent Owner = null!;
    }

    /// <summary>The states of the player's body.</summary>
    public enum PLOC_State
    {
        Stand,
        Crouch,
        Run,
        Jump,
        Fall,
        Land,
        ClimbLadder,
        OnTerminal,
        Downed,
        Stunned,
        Grabbed,
        HoldGrabbed,
        GrabAiming,
    }

    public partial class PlayerLocomotion : MonoBehaviour
    {
        public PLOC_State m_currentStateEnum = PLOC_State.Stand;

        public PlayerAgent m_owner = null!;

        public void ChangeState(PLOC_State state) => m_currentStateEnum = state;
    }

    /// <summary>What the player holds in hand.</summary>
    public partial class PlayerInventory : MonoBehaviour
    {
        public InventorySlot WieldedSlot = InventorySlot.None;

        public ItemEquippable? WieldedItem;

        public PlayerAgent Owner = null!;

        /// <summary>The game's wield: the slot's item from the owner's backpack goes to hand.</summary>
        public bool Wield(InventorySlot slot)
        {
            var pack = PlayerBackpackManager.GetBackpack(Owner != null ? Owner.Owner : null);
            if (pack == null || !pack.TryGetBackpackItem(slot, out var item) || item == null) return false;
            WieldedSlot = slot;
            WieldedItem = item.Instance as ItemEquippable;
            return true;
        }
    }

    public partial class PlayerManager : MonoBehaviour
    {
        public static PlayerManager? Current;

        public static readonly Il2CppSystem.Collections.Generic.List<PlayerAgent> PlayerAgentsInLevel = new();

        /// <summary>The colours of the four seats.</summary>
        public static readonly Color[] s_playerColors =
        [
            new(0.86f, 0.32f, 0.25f, 1f),
            new(0.32f, 0.62f, 0.87f, 1f),
            new(0.44f, 0.78f, 0.35f, 1f),
            new(0.86f, 0.73f, 0.28f, 1f),
        ];

        public static Color GetStaticPlayerColor(int slot) => s_playerColors[(slot % 4 + 4) % 4];

        public static PlayerAgent? GetLocalPlayerAgent()
        {
            foreach (var agent in PlayerAgentsInLevel)
                if (agent != null && agent.IsLocallyOwned) return agent;
            return null;
        }
    }

    /// <summary>One kind of ammunition in a backpack.</summary>
    public partial class InventorySlotAmmo : Il2CppSystem.Object
    {
        public float AmmoInPack;
        public float AmmoMaxCap;

        /// <summary>Rounds in a full magazine of the weapon this ammo feeds.</summary>
        public int BulletClipSize;

        public float RelInPack => AmmoMaxCap > 0f ? Math.Clamp(AmmoInPack / AmmoMaxCap, 0f, 1f) : 0f;
    }

    public partial class PlayerAmmoStorage : Il2CppSystem.Object
    {
        public InventorySlotAmmo StandardAmmo = new();
        public InventorySlotAmmo SpecialAmmo = new();
        public InventorySlotAmmo ClassAmmo = new();
        public InventorySlotAmmo ResourcePackAmmo = new();
        public InventorySlotAmmo ConsumableAmmo = new();

        public InventorySlotAmmo? GetInventorySlotAmmo(InventorySlot slot) => slot switch
        {
            InventorySlot.GearStandard => StandardAmmo,
            InventorySlot.GearSpecial => SpecialAmmo,
            InventorySlot.GearClass => ClassAmmo,
            InventorySlot.ResourcePack => ResourcePackAmmo,
            InventorySlot.Consumable => ConsumableAmmo,
            _ => null,
        };
    }

    /// <summary>One item in a backpack: its id, whether its object has loaded, and the object.</summary>
    public partial class BackpackItem : Il2CppSystem.Object
    {
        public uint ItemID;
        public InventorySlot Slot;
        public bool IsLoaded = true;
        public Item? Instance;
        public Gear.GearIDRange? GearIDRange;
    }

    public partial class PlayerBackpack : Il2CppSystem.Object
    {
        public SNet_Player Owner = null!;

        public PlayerAmmoStorage AmmoStorage = new();

        public readonly Il2CppSystem.Collections.Generic.Dictionary<InventorySlot, BackpackItem> Slots = new();

        public bool TryGetBackpackItem(InventorySlot slot, out BackpackItem item)
        {
            if (Slots.TryGetValue(slot, out var found) && found != null)
            {
                item = found;
                return true;
            }
            item = null!;
            return false;
        }

        public void SetItem(InventorySlot slot, BackpackItem item)
        {
            item.Slot = slot;
            Slots[slot] = item;
        }
    }

    public static partial class PlayerBackpackManager
    {
        private static readonly Dictionary<ulong, PlayerBackpack> Backpacks = new();

        public static PlayerBackpack? LocalBackpack => GetBackpack(SNet.LocalPlayer);

        public static PlayerBackpack? GetBackpack(SNet_Player? player)
            => player != null && Backpacks.TryGetValue(player.Lookup, out var pack) ? pack : null;

        public static bool TryGetBackpack(SNet_Player player, out PlayerBackpack backpack)
        {
            backpack = GetBackpack(player)!;
            return backpack != null;
        }

        /// <summary>The game makes a backpack when a player joins.</summary>
        public static PlayerBackpack AddBackpack(SNet_Player player)
        {
            if (!Backpacks.TryGetValue(player.Lookup, out var pack))
                Backpacks[player.Lookup] = pack = new PlayerBackpack { Owner = player };
            return pack;
        }
    }
}

/// <summary>The player's first-person camera, on a GameObject that also carries the Camera.</summary>
public partial class FPSCamera : MonoBehaviour
{
    /// <summary>The cracked-visor effect drawn over the view.</summary>
    public UI.HUDGlassShatter? HUDGlassShatter;

    /// <summary>What the camera's centre ray hits, and where (the host sets both).</summary>
    public GameObject? CameraRayObject;

    public Vector3 CameraRayPos;

    public Vector3 Forward => transform.forward;

    public Camera? Camera => GetComponent<Camera>();
}

/// <summary>An item in the level: a weapon, a tool, a pack, a carried object.</summary>
public partial class Item : MonoBehaviour
{
    public string PublicName = "";

    public string ArchetypeName = "";

    public GameData.ItemDataBlock? ItemDataBlock;

    /// <summary>Where the item's model hangs; null when the model sits on the item itself.</summary>
    public Transform? m_itemModelHolder;

    public ItemModelData? BaseModel;
}

/// <summary>The model an item is built from.</summary>
public partial class ItemModelData : Il2CppSystem.Object
{
    public GameObject? Prefab;
}

/// <summary>An item that is held in hand: weapons, melee, tools.</summary>
public partial class ItemEquippable : Item
{
    public bool AimButtonHeld;

    /// <summary>Rounds in the magazine, and in a full one.</summary>
    public int m_clip;

    public int ClipSize;
}

namespace UI
{
    /// <summary>The cracks drawn over the visor when the player is hurt.</summary>
    public partial class HUDGlassShatter : MonoBehaviour
    {
    }
}

namespace LevelGeneration
{
    /// <summary>The level's layers: main, secondary and overload.</summary>
    public enum LG_LayerType : byte
    {
        MainLayer,
        SecondaryLayer,
        ThirdLayer,
    }

    public partial class LG_NavInfo : Il2CppSystem.Object
    {
        /// <summary>The zone number the game shows (ZONE 49).</summary>
        public int Number;
    }

    public partial class LG_Zone : Il2CppSystem.Object
    {
        public LG_NavInfo NavInfo = new();
    }

    /// <summary>A node of the level's course graph; the agent keeps the one it stands in.</summary>
    public partial class AIG_CourseNode : Il2CppSystem.Object
    {
        public LG_Zone? m_zone;
    }
}
