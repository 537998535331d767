// Stand-in for the game: the player layer of the HUD (weapon list, player status, objectives, timer,
// warden intel, event log, subtitles, compass, teammates, screen flash) and the chat manager. Each
// piece is a component on a tree of sprites and texts built by GameWorld; the methods the plug-in
// patches are real and do the game's plain part: write the texts and bars the plug-in then reads.
using System.Runtime.CompilerServices;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using LevelGeneration;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;

/// <summary>A line of the objective pop-up under the objectives.</summary>
public partial class SubObjectiveMessage : Il2CppSystem.Object
{
    public string NewText = "";
    public float Duration = 5f;
}

public partial class PlayerGuiLayer : GuiLayer
{
    public PUI_LocalPlayerStatus? m_playerStatus;
    public PUI_Inventory? m_inventory;
    public PUI_GameObjectives? m_wardenObjective;
    public PUI_ObjectiveTimer? m_objectiveTimer;
    public PUI_WardenIntel? m_wardenIntel;
    public PUI_GameEventLog? m_gameEventLog;
    public PUI_Subtitles? m_subtitles;
    public PUI_Compass? m_compass;
    public SpriteRenderer? m_screenFlashOverlay;
    public TextMeshPro? m_skipText;
    public ChainedPuzzles.CP_Bioscan_Hud? m_bioscanHud;
    public Il2CppReferenceArray<PUI_TeammateStatusItem> m_teammates = new(0);

    /// <summary>The teammate item every teammate's item is made from.</summary>
    public static PUI_TeammateStatusItem? s_teammate;

    /// <summary>Whether the big timer on the middle of the screen shows (the host sets it).</summary>
    public bool TimerOnMainScreenVisible;

    public PUI_Inventory? Inventory => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateObjectives(LG_LayerType layer, Il2CppSystem.Func<string> mainObjective, WardenObjectiveDataBlock data,
        eWardenSubObjectiveStatus sub, bool visible)
    {
        m_wardenObjective?.SetLayer(layer, mainObjective, data, sub, visible);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateObjectiveHeader(Il2CppSystem.Func<string> header)
    {
        m_wardenObjective?.SetHeader(header);
    }

    /// <summary>The health bar, from the local player's health (0 to 1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(float health, bool meleeBuffActive)
    {
        m_playerStatus?.UpdateHealth(health, meleeBuffActive);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowWardenIntel(string intel, float duration)
    {
        m_wardenIntel?.ShowIntel(intel, duration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowSubObjectiveMessage(SubObjectiveMessage message)
    {
        if (message != null) m_wardenObjective?.ShowSubObjectiveMessage(message.NewText, message.Duration, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPrioritySubObjectiveMessage(SubObjectiveMessage message)
    {
        if (message != null) m_wardenObjective?.ShowSubObjectiveMessage(message.NewText, message.Duration, true);
    }

    /// <summary>The level is over: the objectives, timer, intel and log are cleared.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLevelCleanup()
    {
        m_wardenObjective?.CleanUp();
        m_objectiveTimer?.SetTimerActive(false);
        m_wardenIntel?.HideIntel();
        m_gameEventLog?.Clear();
        m_subtitles?.Hide();
    }

    /// <summary>The game's per-frame update of the HUD from the local player and the timers.</summary>
    public void UpdateGUI()
    {
        var local = PlayerManager.GetLocalPlayerAgent();
        if (local != null && local.Damage != null)
        {
            var damage = local.Damage;
            UpdateHealth(damage.HealthMax > 0f ? damage.Health / damage.HealthMax : 0f, local.MeleeBuffActive);
            m_playerStatus?.UpdateInfection(damage.Infection);
            m_playerStatus?.UpdateStamina(local.Stamina);
            m_compass?.UpdateHeading(local.FPSCamera != null ? local.FPSCamera.Forward : local.transform.forward);
        }
        m_inventory?.UpdateSelected(local != null && local.Inventory != null ? local.Inventory.WieldedSlot : InventorySlot.None);
        m_wardenObjective?.Refresh();
        m_wardenIntel?.Tick();
        m_subtitles?.Tick();
        if (m_bioscanHud != null && m_bioscanHud.gameObject.activeInHierarchy) m_bioscanHud.Update();
    }
}

// ---- the player's own status ----

public partial class PUI_LocalPlayerStatus : MonoBehaviour
{
    /// <summary>The health bar and the infection over it.</summary>
    public SpriteRenderer? m_health1;
    public SpriteRenderer? m_health2;
    public TextMeshPro? m_healthText;
    public SpriteRenderer? m_staminaBar;

    public Color m_healthGood = new(0.85f, 0.85f, 0.85f, 1f);
    public Color m_healthBad = new(0.9f, 0.2f, 0.15f, 1f);
    public Color m_infectionHigh = new(0.3f, 0.9f, 0.75f, 1f);

    public float m_barWidth = 300f;

    public bool m_staminaWarningLooping;
    public float m_staminaWarningThreshold = 0.2f;

    /// <summary>The shield line (a bar and its text), hidden unless shown.</summary>
    public GameObject? m_shieldUIParent;
    public TextMeshPro? m_shieldText;
    public SpriteRenderer? m_shieldBar;

    public float m_health = 1f;
    public bool m_meleeBuffActive;

    public void UpdateHealth(float health, bool meleeBuffActive)
    {
        m_health = Math.Clamp(health, 0f, 1f);
        m_meleeBuffActive = meleeBuffActive;
        if (m_health1 != null)
        {
            m_health1.size = new Vector2(m_barWidth * m_health, m_health1.size.y);
            m_health1.color = Color.Lerp(m_healthBad, m_healthGood, m_health);
        }
        if (m_healthText != null) m_healthText.text = Math.Round(m_health * 100f) + "%";
    }

    public void UpdateInfection(float infection)
    {
        if (m_health2 == null) return;
        m_health2.size = new Vector2(m_barWidth * Math.Clamp(infection, 0f, 1f), m_health2.size.y);
        m_health2.color = m_infectionHigh;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStamina(float stamina)
    {
        if (m_staminaBar != null) m_staminaBar.size = new Vector2(m_barWidth * Math.Clamp(stamina, 0f, 1f), m_staminaBar.size.y);
        if (stamina < m_staminaWarningThreshold)
        {
            if (!m_staminaWarningLooping) StartStaminaWarning();
        }
        else m_staminaWarningLooping = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartStaminaWarning()
    {
        m_staminaWarningLooping = true;
    }

    public void UpdateShield(float shield)
    {
        if (m_shieldBar != null) m_shieldBar.size = new Vector2(m_barWidth * Math.Clamp(shield, 0f, 1f), m_shieldBar.size.y);
        if (m_shieldText != null) m_shieldText.text = Math.Round(Math.Clamp(shield, 0f, 1f) * 100f) + "%";
    }
}

// ---- the weapon list ----

public partial class PUI_InventoryItem : MonoBehaviour
{
    public TextMeshPro? m_slim_archetypeName;
    public TextMeshPro? m_selected_archetypeName;
    public TextMeshPro? m_selected_detailedName;
    public TextMeshPro? m_ammoText;
    public SpriteRenderer? m_background;
    public SpriteRenderer? m_icon;
    public SpriteRenderer? m_staminaBar;

    public InventorySlot m_slot;
    public bool m_selected;
    public bool m_showArchetype = true;
    public bool m_showDetailed = true;
    public bool m_showAmmo = true;
    public int m_clipAbs = -1;
    public int m_inPackAbs = -1;
    public float m_inPackRel;
    public float m_meleeStamina = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(bool selected)
    {
        m_selected = selected;
        if (m_slim_archetypeName != null) m_slim_archetypeName.gameObject.SetActive(!selected && m_showArchetype);
        if (m_selected_archetypeName != null) m_selected_archetypeName.gameObject.SetActive(selected && m_showArchetype);
        if (m_selected_detailedName != null) m_selected_detailedName.gameObject.SetActive(selected && m_showDetailed);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetArchetypeName(string name)
    {
        if (m_slim_archetypeName != null) m_slim_archetypeName.text = name ?? "";
        if (m_selected_archetypeName != null) m_selected_archetypeName.text = name ?? "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDetailedName(string name)
    {
        if (m_selected_detailedName != null) m_selected_detailedName.text = name ?? "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAllShowFlags(bool showArchetype, bool showDetailed, bool showAmmo)
    {
        m_showArchetype = showArchetype;
        m_showDetailed = showDetailed;
        m_showAmmo = showAmmo;
        if (m_ammoText != null) m_ammoText.gameObject.SetActive(showAmmo);
        SetState(m_selected);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetIcon(Sprite icon)
    {
        if (m_icon != null) m_icon.sprite = icon;
    }

    /// <summary>Everything at once: names and ammo.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAll(string archetypeName, string detailedName, int clipAbs, int inPackAbs, float inPackRel)
    {
        SetArchetypeName(archetypeName);
        SetDetailedName(detailedName);
        OnAmmoUpdated(clipAbs, inPackAbs, inPackRel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAmmoUpdated(int clipAbs, int inPackAbs, float inPackRel)
    {
        m_clipAbs = clipAbs;
        m_inPackAbs = inPackAbs;
        m_inPackRel = inPackRel;
        if (m_ammoText == null) return;
        m_ammoText.text = clipAbs >= 0 && inPackAbs >= 0 ? clipAbs + " | " + inPackAbs
            : clipAbs >= 0 ? clipAbs.ToString()
            : inPackAbs >= 0 ? "x" + inPackAbs
            : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMeleeStamina(float stamina)
    {
        m_meleeStamina = stamina;
        if (m_staminaBar != null) m_staminaBar.size = new Vector2(120f * Math.Clamp(stamina, 0f, 1f), m_staminaBar.size.y);
    }
}

/// <summary>The weapon list: an item per slot, filled from the local player's backpack.</summary>
public partial class PUI_Inventory : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.Dictionary<InventorySlot, PUI_InventoryItem> m_inventorySlots = new();

    /// <summary>The slots in the order the list shows them.</summary>
    public Il2CppStructArray<InventorySlot> m_slotGUIOrder = new(0);

    public InventorySlot m_selectedSlot = InventorySlot.None;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAllSlots()
    {
        var pack = PlayerBackpackManager.LocalBackpack;
        if (pack == null) return;
        foreach (var slot in m_slotGUIOrder)
            if (pack.TryGetBackpackItem(slot, out var item)) UpdateInfoForItem(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInfoForItem(BackpackItem bpItem)
    {
        if (bpItem == null || !m_inventorySlots.TryGetValue(bpItem.Slot, out var hud) || hud == null) return;
        var instance = bpItem.Instance;
        var archetype = bpItem.GearIDRange?.ArchetypeName ?? instance?.ArchetypeName ?? "";
        var detailed = bpItem.GearIDRange?.PublicGearName ?? instance?.PublicName ?? "";
        hud.SetArchetypeName(archetype);
        hud.SetDetailedName(detailed);
        hud.SetState(bpItem.Slot == m_selectedSlot);
        UpdateAmmoForItem(bpItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAmmoForItem(BackpackItem bpItem)
    {
        if (bpItem == null) return;
        var pack = PlayerBackpackManager.LocalBackpack;
        var ammo = pack?.AmmoStorage.GetInventorySlotAmmo(bpItem.Slot);
        var clip = bpItem.Instance is ItemEquippable held && held.ClipSize > 0 ? held.m_clip : -1;
        SetSlotAmmo(bpItem.Slot, clip, ammo != null ? (int)ammo.AmmoInPack : -1, ammo?.RelInPack ?? 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSlotAmmo(InventorySlot slot, int clipAbs, int inPackAbs, float inPackRel)
    {
        if (m_inventorySlots.TryGetValue(slot, out var hud) && hud != null) hud.OnAmmoUpdated(clipAbs, inPackAbs, inPackRel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMeleeStamina(float stamina)
    {
        if (m_inventorySlots.TryGetValue(InventorySlot.GearMelee, out var hud) && hud != null) hud.SetMeleeStamina(stamina);
    }

    /// <summary>Marks the wielded slot's item.</summary>
    public void UpdateSelected(InventorySlot wielded)
    {
        if (wielded == m_selectedSlot) return;
        m_selectedSlot = wielded;
        foreach (var pair in m_inventorySlots)
            if (pair.Value != null) pair.Value.SetState(pair.Key == wielded);
    }
}

// ---- objectives, timer, intel ----

public partial class PUI_GameObjectives : MonoBehaviour
{
    public TextMeshPro? m_header;
    public Il2CppReferenceArray<TextMeshPro> m_mainObjectiveTexts = new(0);
    public Il2CppReferenceArray<TextMeshPro> m_subObjectiveTexts = new(0);
    public TextMeshPro? m_pressBtn_Text;
    public Il2CppReferenceArray<SpriteRenderer> m_playersActiveInMapIcons = new(0);
    public TextMeshPro? m_subObjectiveMessage;
    public Transform? m_progressionAlign;

    /// <summary>The tag each layer's objective is shown under.</summary>
    public static string[] s_layerTags = ["MAIN", "SECONDARY", "OVERLOAD"];

    public Il2CppSystem.Func<string>? m_headerText;
    public readonly Il2CppSystem.Func<string>?[] m_layerMain = new Il2CppSystem.Func<string>?[3];
    public readonly WardenObjectiveDataBlock?[] m_layerData = new WardenObjectiveDataBlock?[3];
    public readonly eWardenSubObjectiveStatus[] m_layerStatus = new eWardenSubObjectiveStatus[3];
    public readonly bool[] m_layerVisible = new bool[3];

    /// <summary>The progression objectives, by id: header, text and the line they are shown on.</summary>
    public readonly Dictionary<int, (Il2CppSystem.Func<string> Header, Il2CppSystem.Func<string> Sub, TextMeshPro Line)> m_progression = new();

    public float m_subObjectiveMessageUntil;

    public static string GetGameObjectiveTagFromLayer_Localized(LG_LayerType layer)
        => (int)layer >= 0 && (int)layer < s_layerTags.Length ? s_layerTags[(int)layer] : "";

    public string GetSubObjectiveText(LG_LayerType layer, WardenObjectiveDataBlock data, eWardenSubObjectiveStatus status, bool showHelp)
    {
        if (data == null) return "";
        if (showHelp && (int)status % 2 == 0) status += 1;
        return data.TextFor(status);
    }

    public void SetHeader(Il2CppSystem.Func<string> header) => m_headerText = header;

    public void SetLayer(LG_LayerType layer, Il2CppSystem.Func<string> main, WardenObjectiveDataBlock data, eWardenSubObjectiveStatus status, bool visible)
    {
        var index = (int)layer;
        if (index < 0 || index >= 3) return;
        m_layerMain[index] = main;
        m_layerData[index] = data;
        m_layerStatus[index] = status;
        m_layerVisible[index] = visible;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProgressionObjective(int id, Il2CppSystem.Func<string> header, Il2CppSystem.Func<string> subObjective)
    {
        if (m_progression.TryGetValue(id, out var shown))
        {
            m_progression[id] = (header, subObjective, shown.Line);
            return;
        }
        var parent = m_progressionAlign != null ? m_progressionAlign : transform;
        var line = GameGui.Label("Progression" + id, parent, "", 18f, new Vector2(500f, 26f), TextAlignmentOptions.Left,
            y: -28f * m_progression.Count);
        m_progression[id] = (header, subObjective, line);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveProgressionObjective(int id)
    {
        if (!m_progression.Remove(id, out var gone)) return;
        if (gone.Line != null) UnityEngine.Object.Destroy(gone.Line.gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CleanUp()
    {
        m_headerText = null;
        for (var i = 0; i < 3; i++)
        {
            m_layerMain[i] = null;
            m_layerData[i] = null;
            m_layerVisible[i] = false;
        }
        foreach (var id in m_progression.Keys.ToArray()) RemoveProgressionObjective(id);
        Refresh();
    }

    public void ShowSubObjectiveMessage(string text, float duration, bool priority)
    {
        if (m_subObjectiveMessage == null) return;
        m_subObjectiveMessage.text = priority ? text.ToUpperInvariant() : text;
        m_subObjectiveMessage.gameObject.SetActive(true);
        m_subObjectiveMessageUntil = Time.time + Math.Max(0.5f, duration);
    }

    /// <summary>Writes the texts from the objective readouts, as the game does every frame.</summary>
    public void Refresh()
    {
        if (m_header != null) m_header.text = Read(m_headerText);
        for (var i = 0; i < 3; i++)
        {
            var main = i < m_mainObjectiveTexts.Length ? m_mainObjectiveTexts[i] : null;
            var sub = i < m_subObjectiveTexts.Length ? m_subObjectiveTexts[i] : null;
            var shown = m_layerVisible[i] && m_layerMain[i] != null;
            if (main != null)
            {
                main.gameObject.SetActive(shown);
                main.text = shown ? GetGameObjectiveTagFromLayer_Localized((LG_LayerType)i) + ": " + Read(m_layerMain[i]) : "";
            }
            if (sub != null)
            {
                sub.gameObject.SetActive(shown);
                sub.text = shown ? GetSubObjectiveText((LG_LayerType)i, m_layerData[i]!, m_layerStatus[i], false) : "";
            }
        }
        foreach (var (header, text, line) in m_progression.Values)
            if (line != null) line.text = Read(header) + " " + Read(text);
        if (m_subObjectiveMessage != null && m_subObjectiveMessage.gameObject.activeSelf && Time.time >= m_subObjectiveMessageUntil)
            m_subObjectiveMessage.gameObject.SetActive(false);
    }

    private static string Read(Il2CppSystem.Func<string>? text) => text == null ? "" : text.Invoke() ?? "";
}

public partial class PUI_ObjectiveTimer : MonoBehaviour
{
    public TextMeshPro? m_titleText;
    public TextMeshPro? m_timerText;
    public float m_lastSetTimer;
    public int m_secondsCounter;

    public bool Visible => gameObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTimerActive(bool value)
    {
        gameObject.SetActive(value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTimerTitle(string timerTitle)
    {
        if (m_titleText != null) m_titleText.text = timerTitle ?? "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTimerText(float timer)
    {
        m_lastSetTimer = timer;
        m_secondsCounter = (int)Math.Floor(timer);
        if (m_timerText == null) return;
        var seconds = Math.Max(0, m_secondsCounter);
        m_timerText.text = (seconds / 60).ToString("00") + ":" + (seconds % 60).ToString("00");
    }

    public void SetTimerTextEnabled(bool enabled)
    {
        if (m_timerText != null) m_timerText.gameObject.SetActive(enabled);
    }
}

public partial class PUI_WardenIntel : MonoBehaviour
{
    /// <summary>The pending hide of a shown intel line (the game runs it as a coroutine).</summary>
    public partial class DisableTimer : Il2CppSystem.Object
    {
        public float HideAt;
    }

    public TextMeshPro? m_intelText;

    public DisableTimer? m_disableCoroutine;

    public bool IsVisible => gameObject.activeSelf && m_intelText != null && m_intelText.gameObject.activeSelf;

    public void SetIntelText(string text)
    {
        if (m_intelText != null) m_intelText.text = text ?? "";
    }

    public void ShowIntel(string intel, float duration)
    {
        SetIntelText(intel);
        gameObject.SetActive(true);
        if (m_intelText != null) m_intelText.gameObject.SetActive(true);
        m_disableCoroutine = new DisableTimer { HideAt = Time.time + Math.Max(0.1f, duration) };
    }

    public void HideIntel()
    {
        m_disableCoroutine = null;
        if (m_intelText != null) m_intelText.gameObject.SetActive(false);
    }

    public void Tick()
    {
        if (m_disableCoroutine != null && Time.time >= m_disableCoroutine.HideAt) HideIntel();
    }
}

// ---- event log and chat ----

public enum eGameEventChatLogType
{
    GameEvent,
    IncomingChat,
    OutgoingChat,
    Alert,
    PositivePop,
}

public partial class PUI_GameEventLog_Item : MonoBehaviour
{
    public TextMeshPro? m_text;

    public Color m_colorChatMsgIn = new(0.95f, 0.95f, 0.95f, 1f);
    public Color m_colorChatMsgOut = new(0.75f, 0.85f, 1f, 1f);
    public Color m_colorGameEvent = new(0.8f, 0.8f, 0.8f, 1f);
    public Color m_colorAlert = new(0.95f, 0.3f, 0.25f, 1f);
    public Color m_colorPositivePop = new(0.45f, 0.9f, 0.45f, 1f);

    public void Setup(string text, eGameEventChatLogType type)
    {
        if (m_text == null) return;
        m_text.text = text ?? "";
        m_text.color = type switch
        {
            eGameEventChatLogType.IncomingChat => m_colorChatMsgIn,
            eGameEventChatLogType.OutgoingChat => m_colorChatMsgOut,
            eGameEventChatLogType.Alert => m_colorAlert,
            eGameEventChatLogType.PositivePop => m_colorPositivePop,
            _ => m_colorGameEvent,
        };
    }
}

/// <summary>The chat and event log: lines stacked up from its item align, newest at the bottom.</summary>
public partial class PUI_GameEventLog : MonoBehaviour
{
    public GameObject? m_logItemPrefab;
    public Transform? m_itemAlign;
    public Il2CppSystem.Collections.Generic.List<PUI_GameEventLog_Item> m_logItems = new();
    public float m_logItemHeight = 22f;
    public int m_maxItems = 8;

    /// <summary>What follows the text being typed, blinking.</summary>
    public string m_blinkSuffix = "_";

    /// <summary>The chat line being typed, shown while in chat mode.</summary>
    public TextMeshPro? m_inputText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddLogItem(string text, eGameEventChatLogType type)
    {
        if (m_logItemPrefab == null) return;
        var parent = m_itemAlign != null ? m_itemAlign : transform;
        var item = UnityEngine.Object.Instantiate(m_logItemPrefab, parent).GetComponent<PUI_GameEventLog_Item>()!;
        item.Setup(text, type);
        m_logItems.Add(item);
        while (m_logItems.Count > m_maxItems)
        {
            var oldest = m_logItems[0];
            m_logItems.RemoveAt(0);
            if (oldest != null) UnityEngine.Object.Destroy(oldest.gameObject);
        }
        for (var i = 0; i < m_logItems.Count; i++)
            if (m_logItems[i] != null)
                m_logItems[i].transform.localPosition = new Vector3(0f, (m_logItems.Count - 1 - i) * m_logItemHeight, 0f);
    }

    public void Clear()
    {
        foreach (var item in m_logItems)
            if (item != null) UnityEngine.Object.Destroy(item.gameObject);
        m_logItems.Clear();
    }
}

public partial class PlayerChatManager : MonoBehaviour
{
    public static PlayerChatManager? Current;

    /// <summary>Whether the local player is typing a chat line.</summary>
    public static bool InChatMode;

    /// <summary>Who is talking on voice now (the host sets it).</summary>
    public SNet_Player? CurrentSNetSpeaker;

    /// <summary>Puts a chat line on this machine's log only.</summary>
    public static void PostChatMessageLocaly(SNet_Player fromPlayer, string message, SNet_Player? toPlayer)
    {
        var log = GuiManager.PlayerLayer?.m_gameEventLog;
        if (log == null || fromPlayer == null) return;
        var type = fromPlayer.IsLocal ? eGameEventChatLogType.OutgoingChat : eGameEventChatLogType.IncomingChat;
        log.AddLogItem(fromPlayer.NickName + ": " + message, type);
    }
}

// ---- subtitles, compass, teammates ----

public partial class PUI_Subtitles : MonoBehaviour
{
    /// <summary>The speaker's line over the subtitle (the host writes who speaks).</summary>
    public TextMeshPro? m_header;

    /// <summary>The subtitle's own line.</summary>
    public TextMeshPro? m_text;
    public float m_hideAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowSingleLineSubtitle(string text, float duration)
    {
        Show(text, duration);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMultiLineSubtitle(string text, float duration)
    {
        Show(text, duration);
    }

    private void Show(string text, float duration)
    {
        if (m_text != null)
        {
            m_text.text = text ?? "";
            m_text.gameObject.SetActive(true);
        }
        if (m_header != null) m_header.gameObject.SetActive(true);
        m_hideAt = Time.time + Math.Max(0.5f, duration);
    }

    public void Hide()
    {
        if (m_header != null) m_header.gameObject.SetActive(false);
        if (m_text != null) m_text.gameObject.SetActive(false);
    }

    public void Tick()
    {
        if (m_text != null && m_text.gameObject.activeSelf && Time.time >= m_hideAt) Hide();
    }
}

public partial class PUI_Compass : MonoBehaviour
{
    public TextMeshPro? m_headingText;
    public SpriteRenderer? m_strip;

    /// <summary>The heading in degrees, 0 north, clockwise.</summary>
    public float m_heading;

    public void UpdateHeading(Vector3 forward)
    {
        m_heading = (float)((Math.Atan2(forward.x, forward.z) * 180.0 / Math.PI + 360.0) % 360.0);
        if (m_headingText != null) m_headingText.text = Math.Round(m_heading).ToString();
    }
}

public partial class PUI_TeammateStatusItem : MonoBehaviour
{
    public TextMeshPro? m_nameText;
    public SpriteRenderer? m_healthBar;
    public PlayerAgent? m_player;

    public Color m_noticeDowned = new(0.95f, 0.25f, 0.2f, 1f);
    public Color m_noticeGrabbed = new(0.95f, 0.6f, 0.15f, 1f);
    public Color m_noticeAmmoLow = new(0.95f, 0.85f, 0.25f, 1f);

    public void SetPlayer(PlayerAgent? player)
    {
        m_player = player;
        gameObject.SetActive(player != null);
        if (m_nameText != null) m_nameText.text = player != null ? player.PlayerName : "";
    }
}
