// Stand-in for the game: the main menu's pages (settings, rundown, loadout), the lobby bars, the top
// menu bar and the layer that switches pages. Each does the game's plain part: Setup wires what the
// page's tree holds, the settings page builds its sub menus into scroll windows, a lobby bar shows
// its popups from the gear the host listed, the menu bar shows the buttons the game state allows.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace CellMenu
{
    public partial class CM_PageBase : MonoBehaviour
    {
        private static int _nextCellItemID;

        public eCM_MenuPage m_pageEnum;

        /// <summary>The page's content, panned with the cursor by m_localHolderOffset.</summary>
        public RectTransform? m_movingContentHolder;

        public Vector2 m_localHolderOffset;

        public Il2CppSystem.Collections.Generic.List<iCellMenuCursorInputAnywhereItem> m_clickAnywhereListeners = new();

        /// <summary>The page's top menu bar.</summary>
        public CM_MenuBar? m_menuBar;

        public static int NextCellItemID() => ++_nextCellItemID;

        public virtual void Setup(MainMenuGuiLayer layer)
        {
            foreach (var item in GetComponentsInChildren<CM_Item>(true))
                if (item.ID == 0) item.Setup();
        }

        /// <summary>The page shows or hides; a shown page sets its menu bar up again.</summary>
        public virtual void SetPageActive(bool active)
        {
            gameObject.SetActive(active);
            if (active && m_menuBar != null) m_menuBar.Setup();
        }

        /// <summary>
        /// The menu cursor's press: every popup listening for presses anywhere hears it first (with the
        /// items under the cursor), then the item itself is pressed.
        /// </summary>
        public void OnCursorPress(CM_Item? item)
        {
            var hover = new Il2CppSystem.Collections.Generic.List<iCellMenuCursorItem>();
            if (item != null)
            {
                // The cursor sits on the item's centre; every shown item whose collider is under that
                // point is hovered too (a button on a window hovers the window as well), the pressed
                // item first.
                hover.Add(new iCellMenuCursorItem(item.Pointer));
                var at = item.m_collider != null ? item.m_collider.bounds.center : item.transform.position;
                foreach (var other in UnityEngine.Object.FindObjectsOfType<CM_Item>())
                {
                    var box = other.m_collider;
                    if (other == item || box == null || !box.enabled) continue;
                    var bounds = box.bounds;
                    if (at.x >= bounds.min.x && at.x <= bounds.max.x && at.y >= bounds.min.y && at.y <= bounds.max.y)
                        hover.Add(new iCellMenuCursorItem(other.Pointer));
                }
            }
            foreach (var listener in m_clickAnywhereListeners.ToArray())
                if (listener != null && !listener.WasCollected) listener.OnBtnPressAnywhere(hover);
            if (item != null && item.gameObject.activeInHierarchy) item.OnBtnPress();
        }
    }

    public partial class CM_PageRundown : CM_PageBase
    {
    }

    public partial class CM_PageSettings : CM_PageBase
    {
        public const float RowSpacing = 5f;

        public Vector2 m_screenResVec2 = new(1920f, 1080f);

        public Il2CppSystem.Collections.Generic.List<CM_ScrollWindow> m_allSettingsWindows = new();

        public Transform? m_resolutionHolder;

        public Transform? m_tooltip;

        public eSettingsSubMenuId m_currentSubMenuId;

        public GameObject? m_settingsWindowPrefab;
        public GameObject? m_sliderRowPrefab;
        public GameObject? m_keyRowPrefab;
        public GameObject? m_sectionButtonPrefab;
        public GameObject? m_redButtonPrefab;

        /// <summary>The sub menus the page offers, in order, and the sliders of each.</summary>
        public static readonly (eSettingsSubMenuId Id, string Title, eCellSettingID[] Sliders)[] SubMenus =
        [
            (eSettingsSubMenuId.Gameplay, "GAMEPLAY", [eCellSettingID.Gameplay_FOV, eCellSettingID.Gameplay_MouseSensitivity]),
            (eSettingsSubMenuId.Audio, "AUDIO", [eCellSettingID.Audio_MasterVolume, eCellSettingID.Audio_MusicVolume, eCellSettingID.Audio_SFXVolume, eCellSettingID.Audio_DialogVolume, eCellSettingID.Audio_VoiceChatVolume]),
            (eSettingsSubMenuId.AA_KeyMapping, "KEYBOARD", []),
        ];

        private readonly Dictionary<eSettingsSubMenuId, CM_ScrollWindow> _windows = new();

        private readonly Dictionary<eSettingsSubMenuId, CM_Item> _sections = new();

        public override void Setup(MainMenuGuiLayer layer)
        {
            m_screenResVec2 = new Vector2(Screen.width, Screen.height);
            var holder = m_movingContentHolder != null ? (Transform)m_movingContentHolder : transform;
            var row = 0;
            foreach (var (id, title, _) in SubMenus)
            {
                if (m_sectionButtonPrefab != null)
                {
                    var button = UnityEngine.Object.Instantiate(m_sectionButtonPrefab, holder);
                    button.name = "CM_ButtonFramed_" + id;
                    button.transform.localPosition = new Vector3(-720f, 300f - 70f * row++, 0f);
                    var item = button.GetComponent<CM_Item>()!;
                    item.Setup();
                    item.SetText(title);
                    var shown = id;
                    item.m_onBtnPress = new UnityEvent();
                    item.m_onBtnPress.AddListener(new UnityAction(() => ShowSubMenu(shown)));
                    _sections[id] = item;
                }
                if (id == eSettingsSubMenuId.AA_KeyMapping) CreateKeyMappingSubMenu(id);
                else CreateSubmenu(id);
            }
            if (m_redButtonPrefab != null)
            {
                var reset = UnityEngine.Object.Instantiate(m_redButtonPrefab, holder);
                reset.name = "CM_RedButtonFramed_Reset";
                reset.transform.localPosition = new Vector3(-720f, 300f - 70f * row - 40f, 0f);
                var item = reset.GetComponent<CM_Item>()!;
                item.Setup();
                item.SetText("RESET");
                item.m_onBtnPress = new UnityEvent();
                item.m_onBtnPress.AddListener(new UnityAction(() => ResetPageSettings(m_currentSubMenuId)));
            }
            base.Setup(layer);
            ShowSubMenu(SubMenus[0].Id);
        }

        private CM_ScrollWindow NewWindow(eSettingsSubMenuId id)
        {
            if (_windows.TryGetValue(id, out var old) && old != null)
            {
                m_allSettingsWindows.Remove(old);
                UnityEngine.Object.Destroy(old.gameObject);
            }
            var holder = m_movingContentHolder != null ? (Transform)m_movingContentHolder : transform;
            var go = UnityEngine.Object.Instantiate(m_settingsWindowPrefab!, holder);
            go.name = "SettingsWindow_" + id;
            go.transform.localPosition = new Vector3(150f, 380f, 0f);
            var window = go.GetComponent<CM_ScrollWindow>()!;
            window.Setup();
            window.SetSize(new Vector2(1100f, 760f));
            window.SetHeader(Title(id));
            _windows[id] = window;
            m_allSettingsWindows.Add(window);
            return window;
        }

        private static string Title(eSettingsSubMenuId id)
        {
            foreach (var menu in SubMenus)
                if (menu.Id == id) return menu.Title;
            return id.ToString().ToUpperInvariant();
        }

        private CM_SettingsItem Row(GameObject prefab, CM_ScrollWindow window, string title)
        {
            var container = window.m_contentContainer != null ? window.m_contentContainer.transform : window.transform;
            var go = UnityEngine.Object.Instantiate(prefab, container);
            go.name = prefab.name + "_" + title;
            var row = go.GetComponent<CM_SettingsItem>()!;
            row.Setup();
            row.m_titleText = title;
            row.UpdateText();
            return row;
        }

        /// <summary>Builds a sub menu's window of slider rows.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateSubmenu(eSettingsSubMenuId subMenuId)
        {
            var window = NewWindow(subMenuId);
            var content = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
            foreach (var menu in SubMenus)
            {
                if (menu.Id != subMenuId) continue;
                foreach (var setting in menu.Sliders)
                {
                    var row = Row(m_sliderRowPrefab!, window, SettingTitle(setting));
                    var slider = row.GetComponentInChildren<CM_SettingScrollReceiver>(true);
                    slider?.Setup(setting);
                    slider?.m_handle?.Setup();
                    content.Add(new iScrollWindowContent(row.Pointer));
                }
            }
            window.SetContentItems(content, RowSpacing);
        }

        private static string SettingTitle(eCellSettingID id)
        {
            var name = id.ToString();
            var cut = name.IndexOf('_');
            return (cut >= 0 ? name[(cut + 1)..] : name).ToUpperInvariant();
        }

        /// <summary>Builds the keyboard page: a key row for each binding (two for a two-button axis).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateKeyMappingSubMenu(eSettingsSubMenuId subMenuId)
        {
            var window = NewWindow(subMenuId);
            var content = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
            var map = InputMapper.Current?.m_currentKeyMouseMap;
            if (map != null)
                foreach (var data in map)
                {
                    if (data == null) continue;
                    if (data.type == InputType.TwoAxis)
                    {
                        content.Add(KeyRow(window, data, false, data.action + "+"));
                        content.Add(KeyRow(window, data, true, data.action + "-"));
                    }
                    else content.Add(KeyRow(window, data, false, data.action.ToString()));
                }
            window.SetContentItems(content, RowSpacing);
        }

        private iScrollWindowContent KeyRow(CM_ScrollWindow window, InputMapKeyMouseData data, bool negative, string title)
        {
            var row = Row(m_keyRowPrefab!, window, title.ToUpperInvariant());
            row.GetComponentInChildren<CM_SettingKeyBindingField>(true)?.Setup(data, negative);
            return new iScrollWindowContent(row.Pointer);
        }

        /// <summary>Puts a sub menu's settings back to the game's defaults.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetPageSettings(eSettingsSubMenuId settingsMenuId)
        {
            if (!_windows.TryGetValue(settingsMenuId, out var window) || window == null) return;
            if (settingsMenuId == eSettingsSubMenuId.AA_KeyMapping && InputMapper.Current != null)
            {
                InputMapper.Current.m_currentKeyMouseMap = InputMapper.DefaultKeyMouseMap();
                CreateKeyMappingSubMenu(settingsMenuId);
                ShowSubMenu(m_currentSubMenuId);
                return;
            }
            foreach (var slider in window.GetComponentsInChildren<CM_SettingScrollReceiver>(true)) slider.ResetValue();
        }

        public void ShowSubMenu(eSettingsSubMenuId id)
        {
            m_currentSubMenuId = id;
            foreach (var (menu, window) in _windows)
                if (window != null) window.gameObject.SetActive(menu == id);
        }

        public CM_ScrollWindow? GetSubMenuWindow(eSettingsSubMenuId id) => _windows.TryGetValue(id, out var window) ? window : null;
    }

    /// <summary>The lobby's loadout page: one bar per seat.</summary>
    public partial class CM_PageLoadout : CM_PageBase
    {
        public static CM_PageLoadout? Current;

        public Il2CppReferenceArray<CM_PlayerLobbyBar> m_playerLobbyBars = new(0);

        public override void Setup(MainMenuGuiLayer layer)
        {
            Current = this;
            base.Setup(layer);
            foreach (var bar in m_playerLobbyBars)
                if (bar != null) bar.Setup(this);
            UpdatePlayerBars();
        }

        /// <summary>Seats the lobby's players on the bars by their slot.</summary>
        public void UpdatePlayerBars()
        {
            for (var slot = 0; slot < m_playerLobbyBars.Length; slot++)
            {
                SNet_Player? seated = null;
                foreach (var player in SNet.LobbyPlayers)
                    if (player != null && player.PlayerSlotIndex == slot) seated = player;
                m_playerLobbyBars[slot]?.SetPlayer(seated);
            }
        }
    }

    /// <summary>The gear the lobby's popups offer; plain lists the host fills.</summary>
    public static partial class GearManager
    {
        public static readonly Dictionary<InventorySlot, List<Gear.GearIDRange>> Gear = new();

        public static readonly List<Gear.GearIDRange> Vanity = new();

        public static readonly List<Gear.GearIDRange> BoosterImplants = new();

        public static List<Gear.GearIDRange> GetAllGearForSlot(InventorySlot slot)
            => Gear.TryGetValue(slot, out var list) ? list : new List<Gear.GearIDRange>();
    }

    /// <summary>One seat of the lobby: the player's name, gear slots, APPAREL button and popup list.</summary>
    public partial class CM_PlayerLobbyBar : MonoBehaviour
    {
        public const float POPUP_WIDTH = 1800f;
        public const float POPUP_HEIGHT = 700f;
        public const float WEAPON_INFOBOX_WIDTH = 560f;

        public SNet_Player? m_player;

        public CM_PageLoadout? m_parentPage;

        public TextMeshPro? m_nickText;

        /// <summary>The APPAREL button.</summary>
        public CM_LobbyScrollItem? m_clothesButton;

        public CM_LobbyScrollItem? m_boosterButton;

        public CM_ScrollWindow? m_popupScrollWindow;

        public GameObject? m_scrollWindowCardPrefab;

        public GameObject? m_popupInfoBoxWeaponPrefab;

        /// <summary>The bar's gear slots (standard, special, tool, melee), in order.</summary>
        public Il2CppReferenceArray<CM_InventorySlotItem> m_inventorySlotItems = new(0);

        /// <summary>The gear each slot holds, as picked.</summary>
        public readonly Dictionary<InventorySlot, Gear.GearIDRange> m_pickedGear = new();

        public Gear.GearIDRange? m_pickedVanity;

        public Gear.GearIDRange? m_pickedBooster;

        public void Setup(CM_PageLoadout page)
        {
            m_parentPage = page;
            if (m_clothesButton != null)
            {
                m_clothesButton.Setup();
                m_clothesButton.m_parentBar = this;
                m_clothesButton.m_onBtnPress = new UnityEvent();
                m_clothesButton.m_onBtnPress.AddListener(new UnityAction(ShowClothesSelect));
            }
            if (m_boosterButton != null)
            {
                m_boosterButton.Setup();
                m_boosterButton.m_parentBar = this;
                m_boosterButton.m_onBtnPress = new UnityEvent();
                m_boosterButton.m_onBtnPress.AddListener(new UnityAction(() => ShowBoosterImplantSelect(0)));
            }
            foreach (var slot in m_inventorySlotItems)
            {
                if (slot == null) continue;
                slot.Setup();
                slot.m_parentBar = this;
                var which = slot.m_slot;
                slot.m_onBtnPress = new UnityEvent();
                slot.m_onBtnPress.AddListener(new UnityAction(() => ShowWeaponSelectionPopup(which)));
            }
            if (m_popupScrollWindow != null)
            {
                m_popupScrollWindow.Setup();
                m_popupScrollWindow.SetVisible(false);
            }
        }

        /// <summary>Seats a player (or no one) on the bar.</summary>
        public void SetPlayer(SNet_Player? player)
        {
            m_player = player;
            if (m_nickText != null) m_nickText.text = player?.NickName ?? "";
            for (var i = 0; i < transform.childCount; i++)
                transform.GetChild(i).gameObject.SetActive(player != null);
            UpdateWeaponWindowInfo();
        }

        /// <summary>Writes the picked gear's names into the bar's slots.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateWeaponWindowInfo()
        {
            foreach (var slot in m_inventorySlotItems)
            {
                if (slot == null) continue;
                if (m_pickedGear.TryGetValue(slot.m_slot, out var gear)) slot.LoadData(gear, true, false);
                else
                {
                    slot.GearPublicName = slot.GearArchetypeName = slot.GearDescription = "";
                    slot.UpdateText();
                }
            }
        }

        public void ShowPopup()
        {
            if (m_popupScrollWindow == null) return;
            m_popupScrollWindow.SetVisible(true);
            FocusStateManager.ChangeState(eFocusState.POPUP_WINDOW);
        }

        public void HidePopup()
        {
            if (m_popupScrollWindow != null) m_popupScrollWindow.SetVisible(false);
            if (FocusStateManager.CurrentState == eFocusState.POPUP_WINDOW)
                FocusStateManager.ChangeState(FocusStateManager.PreviousState == eFocusState.POPUP_WINDOW ? eFocusState.MainMenu : FocusStateManager.PreviousState);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowWeaponSelectionPopup(InventorySlot slot)
        {
            Fill(slot.ToString().ToUpperInvariant(), GearManager.GetAllGearForSlot(slot), gear =>
            {
                m_pickedGear[slot] = gear;
                UpdateWeaponWindowInfo();
            }, infoBox: true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowClothesSelect()
        {
            Fill("APPAREL", GearManager.Vanity, gear => m_pickedVanity = gear, infoBox: false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowBoosterImplantTeamView()
        {
            Fill("BOOSTERS", GearManager.BoosterImplants, null, infoBox: false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowBoosterImplantSelect(int category)
        {
            Fill("BOOSTER " + (category + 1), GearManager.BoosterImplants, gear => m_pickedBooster = gear, infoBox: false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowBoosterImplantSelect(int category, bool teamView)
        {
            if (teamView) ShowBoosterImplantTeamView();
            else ShowBoosterImplantSelect(category);
        }

        // The game's popup: its own cards for a list of gear, each picking its gear and closing.
        private void Fill(string header, List<Gear.GearIDRange> choices, Action<Gear.GearIDRange>? pick, bool infoBox)
        {
            var window = m_popupScrollWindow;
            if (window == null || m_scrollWindowCardPrefab == null) return;
            window.ClearContent();
            window.m_nonContentItems.Clear();
            window.hasInfoBox = infoBox;
            window.m_infoBoxWidth = WEAPON_INFOBOX_WIDTH;
            if (infoBox && m_popupInfoBoxWeaponPrefab != null) window.RespawnInfoBoxFromPrefab(m_popupInfoBoxWeaponPrefab);
            else if (window.InfoBox != null) window.InfoBox.gameObject.SetActive(false);
            window.SetSize(new Vector2(POPUP_WIDTH, POPUP_HEIGHT));
            window.ResetHeaders();
            window.AddHeader(header, 0, null);
            window.SelectHeader(0);
            var content = new Il2CppSystem.Collections.Generic.List<iScrollWindowContent>();
            foreach (var gear in choices)
            {
                var card = UnityEngine.Object.Instantiate(m_scrollWindowCardPrefab, window.transform).GetComponent<CM_InventorySlotItem>()!;
                card.Setup();
                card.m_parentBar = this;
                card.LoadData(gear, true, infoBox);
                var picked = gear;
                card.m_onBtnPress = new UnityEvent();
                card.m_onBtnPress.AddListener(new UnityAction(() =>
                {
                    pick?.Invoke(picked);
                    HidePopup();
                }));
                content.Add(new iScrollWindowContent(card.Pointer));
            }
            window.SetContentItems(content, 5f);
            ShowPopup();
        }
    }

    /// <summary>The top menu bar of a page: settings, rundown and loadout on the left; leave, return and quit on the right.</summary>
    public partial class CM_MenuBar : MonoBehaviour
    {
        public CM_PageBase? m_basePage;

        public Transform? m_root;

        public GameObject? m_menuBarItemPrefab;

        public GameObject? m_popupWindowPrefab;

        /// <summary>Each left-hand button takes at least this much room.</summary>
        public float m_buttonLeftSpacing = 200f;

        public CM_MenuBarItem? m_settings;
        public CM_MenuBarItem? m_rundown;
        public CM_MenuBarItem? m_loadout;
        public CM_MenuBarItem? m_exitLobbyAndExpedition;
        public CM_MenuBarItem? m_returnToLobby;
        public CM_MenuBarItem? m_quitGame;

        public SpriteRenderer? m_expIcon;
        public TextMeshPro? m_expText;
        public Transform? m_statusAlign;

        /// <summary>The popups the bar opened itself.</summary>
        public readonly List<CM_ScrollWindow> m_popups = new();

        /// <summary>The expedition the lobby is for (shown beside the right-hand buttons); empty with none.</summary>
        public static string ExpeditionName = "";

        /// <summary>Set when the player pressed QUIT.</summary>
        public static bool QuitRequested;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Setup()
        {
            m_root = GuiManager.Current != null ? GuiManager.Current.m_root : transform.root;
            Wire(m_settings, eCM_MenuPage.Settings, () => MainMenuGuiLayer.Current?.ChangePage(eCM_MenuPage.Settings, true));
            Wire(m_rundown, eCM_MenuPage.Page_Rundown, () => MainMenuGuiLayer.Current?.ChangePage(eCM_MenuPage.Page_Rundown, true));
            Wire(m_loadout, eCM_MenuPage.Page_Loadout, () => MainMenuGuiLayer.Current?.ChangePage(eCM_MenuPage.Page_Loadout, true));
            Wire(m_exitLobbyAndExpedition, eCM_MenuPage.Page_Rundown, () =>
            {
                SNet.IsInLobby = false;
                GameStateManager.ChangeState(eGameStateName.NoLobby);
                MainMenuGuiLayer.Current?.ChangePage(eCM_MenuPage.Page_Rundown, true);
            });
            Wire(m_returnToLobby, eCM_MenuPage.Page_Loadout, () => GameStateManager.ChangeState(eGameStateName.Lobby));
            Wire(m_quitGame, eCM_MenuPage.Page_Intro, () => QuitRequested = true);
            UpdateMenuOptions();
        }

        private void Wire(CM_MenuBarItem? item, eCM_MenuPage page, Action click)
        {
            if (item == null) return;
            item.Setup(m_root!, page);
            item.m_alphaTextOnHover = true;
            item.m_onBtnPress = new UnityEvent();
            item.m_onBtnPress.AddListener(new UnityAction(() => click()));
            item.CorrectSizeToText(120f, 560f);
            item.CheckAndSetTextAlpha();
        }

        /// <summary>Shows the buttons the game state allows and lays them out along the bar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMenuOptions()
        {
            var state = GameStateManager.CurrentStateName;
            var lobby = SNet.IsInLobby && state == eGameStateName.Lobby;
            var level = state == eGameStateName.InLevel;
            Show(m_settings, true);
            Show(m_rundown, !level);
            Show(m_loadout, lobby);
            Show(m_exitLobbyAndExpedition, lobby);
            Show(m_returnToLobby, level);
            Show(m_quitGame, !lobby);
            var expedition = lobby && ExpeditionName.Length > 0;
            if (m_expIcon != null) m_expIcon.gameObject.SetActive(expedition);
            if (m_expText != null)
            {
                m_expText.gameObject.SetActive(expedition);
                m_expText.text = ExpeditionName;
            }

            var x = 60f;
            foreach (var item in new[] { m_settings, m_rundown, m_loadout })
            {
                if (item == null || !item.gameObject.activeSelf) continue;
                item.SetXOffset(x);
                x += Math.Max(item.GetSize().x, m_buttonLeftSpacing);
            }
            var right = Screen.width - 60f;
            foreach (var item in new[] { m_quitGame, m_returnToLobby, m_exitLobbyAndExpedition })
            {
                if (item == null || !item.gameObject.activeSelf) continue;
                var width = item.GetSize().x;
                item.SetXOffset(right - width / 2f);
                right -= width + 20f;
            }
            if (m_expText != null) m_expText.transform.localPosition = new Vector3(right - 120f, 0f, 0f);
            if (m_expIcon != null) m_expIcon.transform.localPosition = new Vector3(right - 260f, 0f, 0f);
            if (m_statusAlign != null) m_statusAlign.localPosition = new Vector3(right - 300f, 0f, 0f);
        }

        private static void Show(CM_MenuBarItem? item, bool shown)
        {
            if (item != null && item.gameObject.activeSelf != shown) item.gameObject.SetActive(shown);
        }

        /// <summary>Shows or hides the popups the bar opened itself.</summary>
        public void SetPopupVisible(bool visible)
        {
            m_popups.RemoveAll(popup => popup == null);
            foreach (var popup in m_popups) popup.SetVisible(visible);
        }
    }
}

/// <summary>The main menu's layer: its pages, one shown at a time.</summary>
public partial class MainMenuGuiLayer : GuiLayer
{
    public static MainMenuGuiLayer? Current;

    public eCM_MenuPage m_currentPageEnum;

    public Il2CppReferenceArray<CellMenu.CM_PageBase> m_pages = new(0);

    public CellMenu.CM_PageBase? GetPage(eCM_MenuPage page)
    {
        foreach (var candidate in m_pages)
            if (candidate != null && candidate.m_pageEnum == page) return candidate;
        return null;
    }

    public void Setup()
    {
        Current = this;
        foreach (var page in m_pages)
            if (page != null) page.Setup(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangePage(eCM_MenuPage pageEnum, bool addToHistory)
    {
        m_currentPageEnum = pageEnum;
        foreach (var page in m_pages)
            if (page != null && page.m_pageEnum != pageEnum && page.gameObject.activeSelf) page.SetPageActive(false);
        GetPage(pageEnum)?.SetPageActive(true);
    }
}
