// Stand-in for the game: the cell menu's clickable items (CM_Item and its kinds) and the interface
// wrappers the interop gives for the menu's interfaces. An item's click is its OnBtnPress, which the
// host calls as the game's menu cursor would; the game's part of a click is invoking m_onBtnPress.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

/// <summary>Where on the screen a GUI piece is anchored.</summary>
public enum GuiAnchor
{
    TopLeft,
    TopCenter,
    TopRight,
    MidLeft,
    MidCenter,
}

/// <summary>The main menu's pages.</summary>
public enum eCM_MenuPage
{
    Page_Intro,
    Page_Rundown,
    Page_Loadout,
    Settings,
}

/// <summary>The game's settings, by id (the audio volumes are 101 and up).</summary>
public enum eCellSettingID
{
    None = 0,
    Gameplay_FOV = 1,
    Gameplay_MouseSensitivity = 2,
    Video_Brightness = 20,
    Audio_MasterVolume = 101,
    Audio_MusicVolume = 102,
    Audio_SFXVolume = 103,
    Audio_DialogVolume = 104,
    Audio_VoiceChatVolume = 105,
}

/// <summary>The game's store of setting values, each 0 to 1 for a slider.</summary>
public static partial class CellSettingsManager
{
    public static readonly Dictionary<eCellSettingID, float> Values = new();

    public static readonly Dictionary<eCellSettingID, float> Defaults = new()
    {
        [eCellSettingID.Audio_MasterVolume] = 0.8f,
        [eCellSettingID.Audio_MusicVolume] = 0.6f,
        [eCellSettingID.Audio_SFXVolume] = 0.8f,
        [eCellSettingID.Audio_DialogVolume] = 0.8f,
        [eCellSettingID.Audio_VoiceChatVolume] = 0.7f,
    };

    public static float GetFloat(eCellSettingID id)
        => Values.TryGetValue(id, out var value) ? value : Defaults.GetValueOrDefault(id, 0.5f);

    public static void SetFloat(eCellSettingID id, float value) => Values[id] = value;
}

namespace CellMenu
{
    /// <summary>The settings page's sub menus.</summary>
    public enum eSettingsSubMenuId
    {
        Gameplay,
        Video,
        Audio,
        Controls,
        AA_KeyMapping,
    }

    public partial class CM_TooltipInfo : Il2CppSystem.Object
    {
        public bool UseTooptip;
        public string TooltipHeader = "";
        public string TooltipText = "";
    }

    // ---- the interfaces, as the interop wraps them: a wrapper shares its object's pointer ----

    public partial class iCellMenuCursorItem : Il2CppSystem.Object
    {
        public iCellMenuCursorItem(IntPtr pointer) : base(pointer)
        {
        }

        public int ID => (Resolved as CM_Item)?.ID ?? 0;
    }

    public partial class iScrollWindowContent : Il2CppSystem.Object
    {
        public iScrollWindowContent(IntPtr pointer) : base(pointer)
        {
        }
    }

    public partial class iCellMenuPopupController : Il2CppSystem.Object
    {
        public iCellMenuPopupController(IntPtr pointer) : base(pointer)
        {
        }

        /// <summary>The controller hears that its popup closed itself.</summary>
        public void OnPopupHidden() => (Resolved as CM_MenuBar)?.SetPopupVisible(false);
    }

    public partial class iCellMenuCursorInputAnywhereItem : Il2CppSystem.Object
    {
        public iCellMenuCursorInputAnywhereItem(IntPtr pointer) : base(pointer)
        {
        }

        public void OnBtnPressAnywhere(Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem> hoverItems)
            => (Resolved as CM_PopupOverlay)?.OnBtnPressAnywhere(hoverItems);
    }

    // ---- items ----

    /// <summary>A clickable piece of the cell menu: its collider, text, tooltip and click event.</summary>
    public partial class CM_Item : MonoBehaviour
    {
        /// <summary>The cursor's id for the item; Setup gives it a new one.</summary>
        public int ID;

        public BoxCollider2D? m_collider;

        public TextMeshPro? m_text;

        public UnityEvent? m_onBtnPress;

        public CM_TooltipInfo? m_tooltipInfo;

        /// <summary>The text's alpha while the cursor is elsewhere, when it fades on hover.</summary>
        public float m_textAlphaOut = 0.5f;

        public bool m_alphaTextOnHover;

        public bool m_isHovering;

        public Il2CppStructArray<Color> m_textColorOrg = new(0);

        public Il2CppStructArray<Color> m_textColorOver = new(0);

        public bool m_forcePopupLayer;

        public GuiAnchor m_anchor = GuiAnchor.MidCenter;

        /// <summary>The GUI root the item reports its cursor position in.</summary>
        public Transform? m_root;

        public void Setup()
        {
            ID = CM_PageBase.NextCellItemID();
            if (m_collider == null) m_collider = GetComponent<BoxCollider2D>();
            m_onBtnPress ??= new UnityEvent();
            CheckAndSetTextAlpha();
        }

        public void SetText(string text)
        {
            if (m_text != null) m_text.text = text ?? "";
        }

        public void SetAnchor(GuiAnchor anchor, bool refresh = true) => m_anchor = anchor;

        public void SetVisible(bool visible) => gameObject.SetActive(visible);

        /// <summary>Puts the item's drawing above the page, as popups are.</summary>
        public void ForcePopupLayer(bool force) => m_forcePopupLayer = force;

        /// <summary>Fades or lights the text, and colours it by hover.</summary>
        public void CheckAndSetTextAlpha()
        {
            if (m_text == null) return;
            var colours = m_isHovering ? m_textColorOver : m_textColorOrg;
            if (colours != null && colours.Length > 0) m_text.color = colours[0];
            m_text.alpha = m_alphaTextOnHover && !m_isHovering ? m_textAlphaOut : 1f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnBtnPress()
        {
            m_onBtnPress?.Invoke();
        }

        public virtual void OnHoverIn()
        {
            m_isHovering = true;
            CheckAndSetTextAlpha();
        }

        public virtual void OnHoverOut()
        {
            m_isHovering = false;
            CheckAndSetTextAlpha();
        }
    }

    /// <summary>A button of the top menu bar.</summary>
    public partial class CM_MenuBarItem : CM_Item
    {
        public SpriteRenderer? m_background;

        public eCM_MenuPage m_targetPage;

        /// <summary>Room left and right of the text inside the button.</summary>
        public float m_textPadding = 48f;

        public float m_height = 44f;

        public void Setup(Transform root, eCM_MenuPage page)
        {
            Setup();
            m_root = root;
            m_targetPage = page;
        }

        /// <summary>Makes the button as wide as its text (with padding), within the limits given.</summary>
        public void CorrectSizeToText(float minWidth, float maxWidth)
        {
            var width = GameGui.TextWidth(m_text) + m_textPadding;
            width = Math.Max(width, minWidth);
            if (maxWidth > 0f) width = Math.Min(width, maxWidth);
            var size = new Vector2(width, m_height);
            if (m_collider != null) m_collider.size = size;
            if (m_background != null) m_background.size = size;
            if (m_text != null && m_text.rectTransform != null) m_text.rectTransform.sizeDelta = new Vector2(Math.Max(0f, width - m_textPadding / 2f), m_height);
        }

        public Vector2 GetSize()
        {
            var size = m_collider != null ? m_collider.size : new Vector2(0f, m_height);
            var scale = transform.localScale;
            return new Vector2(size.x * Math.Abs(scale.x), size.y * Math.Abs(scale.y));
        }

        /// <summary>Places the button across the bar.</summary>
        public void SetXOffset(float x)
        {
            var position = transform.localPosition;
            transform.localPosition = new Vector3(x, position.y, position.z);
        }
    }

    /// <summary>A button of a lobby bar or a card in its popup list.</summary>
    public partial class CM_LobbyScrollItem : CM_Item
    {
        public CM_PlayerLobbyBar? m_parentBar;

        public bool m_useInfoPopup = true;

        /// <summary>The small panel shown on hover.</summary>
        public Transform? m_infoPopup;

        public TextMeshPro? m_nameText;

        public SpriteRenderer? m_background;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBtnPress()
        {
            m_onBtnPress?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnHoverIn()
        {
            base.OnHoverIn();
            if (m_useInfoPopup && m_infoPopup != null) m_infoPopup.gameObject.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnHoverOut()
        {
            base.OnHoverOut();
            if (m_infoPopup != null) m_infoPopup.gameObject.SetActive(false);
        }
    }

    /// <summary>A gear card: a weapon, tool, booster or piece of clothing, with its names.</summary>
    public partial class CM_InventorySlotItem : CM_LobbyScrollItem
    {
        public TextMeshPro? m_subTitleText;

        public TextMeshPro? m_descText;

        public Gear.GearIDRange? m_gearID;

        public Player.InventorySlot m_slot;

        public bool m_clickable = true;

        public bool m_isWeaponPicker;

        public string GearPublicName { get; set; } = "";

        public string GearArchetypeName { get; set; } = "";

        public string GearDescription { get; set; } = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnBtnPress()
        {
            if (m_clickable) m_onBtnPress?.Invoke();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LoadData(Gear.GearIDRange idRange, bool clickable, bool detailedInfo)
        {
            m_gearID = idRange;
            m_clickable = clickable;
            GearPublicName = idRange?.PublicGearName ?? "";
            GearArchetypeName = idRange?.ArchetypeName ?? "";
            GearDescription = detailedInfo ? idRange?.Description ?? "" : "";
            UpdateText();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText()
        {
            if (m_nameText != null) m_nameText.text = GearPublicName;
            if (m_subTitleText != null) m_subTitleText.text = GearArchetypeName;
            if (m_descText != null) m_descText.text = GearDescription;
        }

        /// <summary>Readies a card for the weapon popup: no hover panel, picked by click.</summary>
        public void SetupAsWeaponPicker()
        {
            m_isWeaponPicker = true;
            m_useInfoPopup = false;
            if (m_infoPopup != null) m_infoPopup.gameObject.SetActive(false);
        }
    }

    /// <summary>A button that acts once held down for a moment (the settings windows' reset).</summary>
    public partial class CM_TimedButton : CM_Item
    {
    }

    /// <summary>A row of a settings window: its title, where its input sits, and its plate.</summary>
    public partial class CM_SettingsItem : CM_Item
    {
        public TextMeshPro? m_title;

        /// <summary>Where the row's input (slider, key field, toggle) sits.</summary>
        public Transform? m_inputAlign;

        public SpriteRenderer? m_background;

        /// <summary>The title as the game's text table has it.</summary>
        public string m_titleText = "";

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText()
        {
            if (m_title != null) m_title.text = m_titleText;
        }

        public void SetSize(Vector2 size)
        {
            if (m_background != null) m_background.size = size;
            if (m_collider != null) m_collider.size = size;
        }
    }

    /// <summary>A settings slider: its handle runs between two x positions; the value is 0 to 1.</summary>
    public partial class CM_SettingScrollReceiver : MonoBehaviour
    {
        public eCellSettingID m_settingId;

        public CM_Item? m_handle;

        /// <summary>The handle's local x at 0 and at 1.</summary>
        public Vector2 m_handleLocalXPosMinMax = new(-120f, 120f);

        public TextMeshPro? m_progress;

        public float m_value;

        public void Setup(eCellSettingID id)
        {
            m_settingId = id;
            m_value = CellSettingsManager.GetFloat(id);
            PlaceHandle();
            UpdateText();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoScrollDelta(float delta)
        {
            // The delta is in handle units and moves the handle against its sign.
            m_value = Math.Clamp(m_value - delta / (m_handleLocalXPosMinMax.y - m_handleLocalXPosMinMax.x), 0f, 1f);
            CellSettingsManager.SetFloat(m_settingId, m_value);
            PlaceHandle();
            UpdateText();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText()
        {
            if (m_progress != null) m_progress.text = Math.Round(m_value * 100f).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetValue()
        {
            m_value = CellSettingsManager.Defaults.GetValueOrDefault(m_settingId, 0.5f);
            CellSettingsManager.SetFloat(m_settingId, m_value);
            PlaceHandle();
            UpdateText();
        }

        private void PlaceHandle()
        {
            if (m_handle == null) return;
            var position = m_handle.transform.localPosition;
            var x = m_handleLocalXPosMinMax.x + (m_handleLocalXPosMinMax.y - m_handleLocalXPosMinMax.x) * m_value;
            m_handle.transform.localPosition = new Vector3(x, position.y, position.z);
        }
    }

    /// <summary>The key box of a key-binding row: shows the bound key, and its plate lights while waiting for one.</summary>
    public partial class CM_SettingKeyBindingField : CM_Item
    {
        public TextMeshPro? m_valueText;

        public SpriteRenderer? m_background;

        public Color m_bgActive = new(0.9f, 0.55f, 0.15f, 1f);

        public Color m_bgNotActive = new(0.12f, 0.12f, 0.12f, 1f);

        public InputMapKeyMouseData? m_data;

        /// <summary>The row binds the negative half of a two-button axis.</summary>
        public bool m_isNegCompOfTwoAxisValue;

        public void Setup(InputMapKeyMouseData data, bool negative)
        {
            Setup();
            m_data = data;
            m_isNegCompOfTwoAxisValue = negative;
            ShowValue();
        }

        public void ShowValue()
        {
            if (m_valueText == null || m_data == null) return;
            KeyCode key;
            int mouse;
            if (m_data.type == InputType.TwoAxis)
            {
                var mouseSide = m_isNegCompOfTwoAxisValue ? m_data.axisNegIsMouseButton : m_data.axisPosIsMouseButton;
                key = m_isNegCompOfTwoAxisValue ? m_data.axisNegKeycode : m_data.axisPosKeycode;
                mouse = mouseSide ? (m_isNegCompOfTwoAxisValue ? m_data.axisNegMouseButtonIndex : m_data.axisPosMouseButtonIndex) : -1;
            }
            else
            {
                key = m_data.device == InputMapperDevice.Keyboard ? m_data.keycode : KeyCode.None;
                mouse = m_data.device == InputMapperDevice.Mouse ? m_data.mouseButtonIndex : -1;
            }
            m_valueText.text = mouse >= 0 ? CellSettingGlobals.GetMouseButtonName(mouse) : key.ToString().ToUpperInvariant();
            if (m_background != null) m_background.color = m_bgNotActive;
        }
    }
}
