// Stand-in for the game, the host's part (no such class is in the game): builds the game's scenes as
// the game would (the GUI root and camera, the main menu with its pages and menu bars, the lobby with
// its four bars, a level's HUD layers, players and enemies), calls the game's own setup methods on
// them, and runs the game's per-frame GUI update on the engine's frames. examples/Host and the tests
// share it. State a test changes is in the game's own plain fields (see the report / README).
using CellMenu;
using Enemies;
using GameData;
using Localization;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Agents;

public static partial class GameWorld
{
    private static readonly Action TickAction = Tick;
    private static readonly InventorySlot[] WeaponListOrder =
    [
        InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee,
        InventorySlot.ResourcePack, InventorySlot.Consumable, InventorySlot.HackingTool,
    ];

    private static int _enemies;

    // ---- the GUI root ----

    /// <summary>The GUI root with its orthographic camera (one unit a pixel, the screen's centre at 0).</summary>
    public static GuiManager Gui()
    {
        var existing = GuiManager.Current;
        if (existing != null) return existing;
        var root = GameGui.Node("GUI", null);
        var manager = root.AddComponent<GuiManager>();
        manager.m_root = root.transform;
        root.AddComponent<UI_Apply>();
        var cameraGo = GameGui.Node("GUI_Camera", root.transform, 0f, 0f, -500f);
        var camera = cameraGo.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = Screen.height / 2f;
        camera.cullingMask = 1 << GameGui.UiLayer;
        camera.nearClipPlane = 0.1f;
        camera.farClipPlane = 2000f;
        camera.clearFlags = CameraClearFlags.Depth;
        camera.depth = 10f;
        manager.m_locatorBeacon = GameGui.Node("LocatorBeacon", root.transform).AddComponent<SyncedNavMarkerWrapper>();
        manager.m_locatorBeacon.SetState(false, Vector3.zero);
        manager.m_terminalPing = GameGui.Node("TerminalPing", root.transform).AddComponent<SyncedNavMarkerWrapper>();
        manager.m_terminalPing.SetState(false, Vector3.zero);
        GuiManager.Current = manager;
        Text.TextLocalizationService ??= new TextLocalizationService();
        InputMapper.Current ??= new InputMapper();
        StartTicking();
        return manager;
    }

    // ---- the main menu ----

    /// <summary>The main menu: its layer with the rundown, loadout and settings pages, each with a menu bar.</summary>
    public static MainMenuGuiLayer MainMenu()
    {
        var gui = Gui();
        var layer = gui.m_mainMenuLayer;
        if (layer == null)
        {
            var go = GameGui.Node("MainMenuLayer", gui.m_root);
            layer = go.AddComponent<MainMenuGuiLayer>();
            layer.m_root = go.transform;
            gui.m_mainMenuLayer = layer;
            var rundown = Page<CM_PageRundown>(layer, eCM_MenuPage.Page_Rundown);
            GameGui.Label("Title", rundown.m_movingContentHolder!, "RUNDOWN", 48f, new Vector2(800f, 60f), localized: true, y: 300f);
            var loadout = Page<CM_PageLoadout>(layer, eCM_MenuPage.Page_Loadout);
            BuildLobbyBars(loadout);
            var settings = Page<CM_PageSettings>(layer, eCM_MenuPage.Settings);
            settings.m_resolutionHolder = GameGui.Node("ResolutionHolder", settings.m_movingContentHolder, 600f, -460f).transform;
            GameGui.Label("Resolution", settings.m_resolutionHolder, Screen.width + " x " + Screen.height, 18f, new Vector2(300f, 30f));
            settings.m_tooltip = GameGui.Node("Tooltip", settings.m_movingContentHolder, 0f, -480f).transform;
            GameGui.Box("Plate", settings.m_tooltip, new Vector2(600f, 60f), new Color(0f, 0f, 0f, 0.8f));
            settings.m_settingsWindowPrefab = GamePrefabs.SettingsWindow;
            settings.m_sliderRowPrefab = GamePrefabs.SliderRow;
            settings.m_keyRowPrefab = GamePrefabs.KeyRow;
            settings.m_sectionButtonPrefab = GamePrefabs.SectionButton;
            settings.m_redButtonPrefab = GamePrefabs.RedButton;
            layer.m_pages = new CM_PageBase[] { rundown, loadout, settings };
            foreach (var page in layer.m_pages) page.gameObject.SetActive(false);
            layer.Setup();
        }
        layer.gameObject.SetActive(true);
        if (GameStateManager.CurrentStateName is eGameStateName.Startup or eGameStateName.InLevel or eGameStateName.AfterLevel)
            GameStateManager.ChangeState(SNet.IsInLobby ? eGameStateName.Lobby : eGameStateName.NoLobby);
        FocusStateManager.ChangeState(eFocusState.MainMenu);
        layer.ChangePage(GameStateManager.CurrentStateName == eGameStateName.Lobby ? eCM_MenuPage.Page_Loadout : eCM_MenuPage.Page_Rundown, false);
        return layer;
    }

    private static T Page<T>(MainMenuGuiLayer layer, eCM_MenuPage which) where T : CM_PageBase
    {
        var go = GameGui.Node(typeof(T).Name, layer.transform);
        var page = go.AddComponent<T>();
        page.m_pageEnum = which;
        var holder = GameGui.RectNode("MovingContentHolder", go.transform, new Vector2(Screen.width, Screen.height));
        page.m_movingContentHolder = holder.GetComponent<RectTransform>();
        page.m_menuBar = MenuBar(page);
        return page;
    }

    /// <summary>
    /// A page's top menu bar with its six buttons, the expedition readout and the status align. Its
    /// space runs from 0 at the screen's left edge to the screen's width, as the game's bar does.
    /// </summary>
    private static CM_MenuBar MenuBar(CM_PageBase page)
    {
        var go = GameGui.Node("CM_MenuBar", page.transform, -Screen.width / 2f, Screen.height / 2f - 40f);
        var bar = go.AddComponent<CM_MenuBar>();
        bar.m_basePage = page;
        bar.m_menuBarItemPrefab = GamePrefabs.MenuBarItem;
        bar.m_popupWindowPrefab = GamePrefabs.PopupWindow;
        GameGui.Box("Background", go.transform, new Vector2(Screen.width, 60f), new Color(0f, 0f, 0f, 0.6f), -1, Screen.width / 2f);
        bar.m_settings = BarItem(bar, "Settings", "SETTINGS");
        bar.m_rundown = BarItem(bar, "Rundown", "RUNDOWN");
        bar.m_loadout = BarItem(bar, "Loadout", "LOADOUT");
        bar.m_exitLobbyAndExpedition = BarItem(bar, "ExitLobby", "LEAVE EXPEDITION");
        bar.m_returnToLobby = BarItem(bar, "ReturnToLobby", "RETURN TO LOBBY");
        bar.m_quitGame = BarItem(bar, "Quit", "QUIT");
        bar.m_expIcon = GameGui.Box("ExpeditionIcon", go.transform, new Vector2(40f, 40f), Color.white, 1);
        bar.m_expText = GameGui.Label("ExpeditionText", go.transform, "", 22f, new Vector2(200f, 44f));
        var status = GameGui.Node("StatusAlign", go.transform);
        GameGui.Box("Status", status.transform, new Vector2(60f, 30f), new Color(0.3f, 0.8f, 0.3f, 1f), 1);
        bar.m_statusAlign = status.transform;
        return bar;
    }

    private static CM_MenuBarItem BarItem(CM_MenuBar bar, string name, string text)
    {
        var go = UnityEngine.Object.Instantiate(bar.m_menuBarItemPrefab!, bar.transform);
        go.name = name;
        var item = go.GetComponent<CM_MenuBarItem>()!;
        GameGui.SetLabel(item.m_text, text);
        return item;
    }

    private static void BuildLobbyBars(CM_PageLoadout page)
    {
        var holder = page.m_movingContentHolder!;
        var bars = new CM_PlayerLobbyBar[4];
        for (var slot = 0; slot < 4; slot++)
        {
            var go = GameGui.Node("CM_PlayerLobbyBar" + slot, holder, (slot - 1.5f) * 480f, -40f);
            var bar = go.AddComponent<CM_PlayerLobbyBar>();
            GameGui.Box("Background", go.transform, new Vector2(470f, 760f), new Color(0.05f, 0.05f, 0.05f, 0.7f), -1);
            bar.m_nickText = GameGui.Label("NickName", go.transform, "", 30f, new Vector2(440f, 44f), y: 340f);
            var slots = new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee };
            var items = new CM_InventorySlotItem[slots.Length];
            for (var i = 0; i < slots.Length; i++)
            {
                var slotGo = GameGui.Node("Slot_" + slots[i], go.transform, 0f, 240f - 95f * i);
                var item = slotGo.AddComponent<CM_InventorySlotItem>();
                GamePrefabs.Card(item, slotGo, new Vector2(450f, 80f));
                item.m_slot = slots[i];
                items[i] = item;
            }
            bar.m_inventorySlotItems = items;
            bar.m_clothesButton = GamePrefabs.LobbyButton("ClothesButton", go.transform, "APPAREL", -200f);
            bar.m_boosterButton = GamePrefabs.LobbyButton("BoosterButton", go.transform, "BOOSTERS", -270f);
            var popup = UnityEngine.Object.Instantiate(GamePrefabs.PopupWindow, holder);
            popup.name = "PopupScrollWindow" + slot;
            popup.transform.localPosition = new Vector3(0f, 350f, -10f);
            bar.m_popupScrollWindow = popup.GetComponent<CM_ScrollWindow>();
            bar.m_scrollWindowCardPrefab = GamePrefabs.LobbyCard;
            bar.m_popupInfoBoxWeaponPrefab = GamePrefabs.WeaponInfoBox;
            bars[slot] = bar;
        }
        page.m_playerLobbyBars = bars;
    }

    // ---- the lobby ----

    /// <summary>A player of the session (not yet in the lobby).</summary>
    public static SNet_Player NewPlayer(string name, int slot, ulong lookup = 0)
        => new() { NickName = name, PlayerSlotIndex = slot, Lookup = lookup != 0 ? lookup : (ulong)(76561190000000000L + slot + 1), PlayerColor = PlayerManager.GetStaticPlayerColor(slot) };

    /// <summary>
    /// The lobby: the local player (made if there is none) and players more seated, SNet in the lobby,
    /// the state Lobby, and the loadout page with its four bars shown.
    /// </summary>
    public static CM_PageLoadout Lobby(int players = 1)
    {
        if (SNet.LocalPlayer == null) SNet.LocalPlayer = NewPlayer("Player 1", 0);
        if (!SNet.LobbyPlayers.Contains(SNet.LocalPlayer)) SNet.LobbyPlayers.Add(SNet.LocalPlayer);
        for (var slot = 0; slot < Math.Clamp(players, 1, 4); slot++)
        {
            var taken = false;
            foreach (var player in SNet.LobbyPlayers)
                if (player.PlayerSlotIndex == slot) taken = true;
            if (!taken) SNet.LobbyPlayers.Add(NewPlayer("Player " + (slot + 1), slot));
        }
        foreach (var player in SNet.LobbyPlayers) PlayerBackpackManager.AddBackpack(player);
        SNet.IsInLobby = true;
        GameStateManager.ChangeState(eGameStateName.Lobby);
        var layer = MainMenu();
        var page = (CM_PageLoadout)layer.GetPage(eCM_MenuPage.Page_Loadout)!;
        page.UpdatePlayerBars();
        layer.ChangePage(eCM_MenuPage.Page_Loadout, false);
        return page;
    }

    // ---- a level ----

    /// <summary>
    /// A level: the HUD layers (player, interaction, crosshair, watermark, nav markers), a PlayerAgent
    /// for each lobby player (the local one with the camera), backpacks filled from the lobby's picks,
    /// state InLevel and focus FPS. Gives back the local player.
    /// </summary>
    public static PlayerAgent Level()
    {
        var gui = Gui();
        if (SNet.LocalPlayer == null) Lobby();
        if (gui.m_mainMenuLayer != null) gui.m_mainMenuLayer.gameObject.SetActive(false);
        BuildHud(gui);
        if (PlayerManager.Current == null) PlayerManager.Current = new GameObject("PlayerManager").AddComponent<PlayerManager>();
        if (PlayerChatManager.Current == null) PlayerChatManager.Current = new GameObject("PlayerChatManager").AddComponent<PlayerChatManager>();
        WorldEventManager.Current ??= new WorldEventManager();

        PlayerAgent? local = null;
        foreach (var player in SNet.LobbyPlayers)
        {
            var agent = FindAgent(player) ?? Spawn(player);
            if (agent.IsLocallyOwned) local = agent;
        }
        foreach (var player in SNet.LobbyPlayers) Equip(FindAgent(player)!);

        var layer = gui.m_playerLayer!;
        var mates = 0;
        foreach (var agent in PlayerManager.PlayerAgentsInLevel)
        {
            if (agent == null || agent.IsLocallyOwned) continue;
            if (mates < layer.m_teammates.Length) layer.m_teammates[mates++].SetPlayer(agent);
            var place = agent.GetComponent<PlaceNavMarkerOnGO>() ?? agent.gameObject.AddComponent<PlaceNavMarkerOnGO>();
            place.m_player = agent;
            place.PlaceMarker();
        }
        for (var i = mates; i < layer.m_teammates.Length; i++) layer.m_teammates[i].SetPlayer(null);

        GameStateManager.ChangeState(eGameStateName.InLevel);
        FocusStateManager.ChangeState(eFocusState.FPS);
        foreach (var hudLayer in new GuiLayer?[] { gui.m_playerLayer, gui.m_interactionLayer, gui.m_crosshairLayer, gui.m_watermarkLayer, gui.m_navMarkerLayer })
            hudLayer?.SetVisible(true);
        layer.m_inventory?.UpdateAllSlots();
        return local!;
    }

    private static PlayerAgent? FindAgent(SNet_Player player)
    {
        foreach (var agent in PlayerManager.PlayerAgentsInLevel)
            if (agent != null && agent.Owner != null && agent.Owner.Lookup == player.Lookup) return agent;
        return null;
    }

    private static PlayerAgent Spawn(SNet_Player player)
    {
        var go = new GameObject("PlayerAgent_" + player.NickName) { layer = LayerManager.LAYER_PLAYER };
        go.transform.position = new Vector3(player.PlayerSlotIndex * 2f, 0f, 0f);
        var agent = go.AddComponent<PlayerAgent>();
        agent.PlayerSlotIndex = player.PlayerSlotIndex;
        agent.Owner = player;
        agent.IsLocallyOwned = player.IsLocal;
        agent.PlayerName = player.NickName;
        agent.Damage = go.AddComponent<Dam_PlayerDamageBase>();
        agent.Damage.Owner = agent;
        agent.Inventory = go.AddComponent<PlayerInventory>();
        agent.Inventory.Owner = agent;
        agent.Locomotion = go.AddComponent<PlayerLocomotion>();
        agent.Locomotion.m_owner = agent;
        var eye = new GameObject("FPSCamera") { layer = LayerManager.LAYER_PLAYER };
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var camera = eye.AddComponent<Camera>();
        camera.fieldOfView = 70f;
        camera.cullingMask = ~(1 << GameGui.UiLayer);
        camera.enabled = agent.IsLocallyOwned;
        agent.FPSCamera = eye.AddComponent<FPSCamera>();
        agent.FPSCamera.HUDGlassShatter = eye.AddComponent<UI.HUDGlassShatter>();
        PlayerBackpackManager.AddBackpack(player);
        PlayerManager.PlayerAgentsInLevel.Add(agent);
        return agent;
    }

    // Fills a player's backpack from the gear picked on the lobby bar (or the first the game offers).
    private static void Equip(PlayerAgent agent)
    {
        var pack = PlayerBackpackManager.AddBackpack(agent.Owner);
        CM_PlayerLobbyBar? bar = null;
        var page = CM_PageLoadout.Current;
        if (page != null)
            foreach (var candidate in page.m_playerLobbyBars)
                if (candidate != null && candidate.m_player != null && candidate.m_player.Lookup == agent.Owner.Lookup) bar = candidate;
        foreach (var slot in new[] { InventorySlot.GearStandard, InventorySlot.GearSpecial, InventorySlot.GearClass, InventorySlot.GearMelee })
        {
            if (pack.TryGetBackpackItem(slot, out _)) continue;
            Gear.GearIDRange? gear = null;
            if (bar != null && bar.m_pickedGear.TryGetValue(slot, out var picked)) gear = picked;
            else if (GearManager.GetAllGearForSlot(slot) is { Count: > 0 } offered) gear = offered[0];
            if (gear != null) Give(agent, slot, gear);
        }
        if (agent.Inventory.WieldedSlot == InventorySlot.None) agent.Inventory.Wield(InventorySlot.GearStandard);
    }

    /// <summary>
    /// Puts an item in a player's backpack slot: its object (held items are ItemEquippable) with the
    /// gear's names; a weapon gets a full magazine of clipSize, and the slot's ammo in the pack.
    /// </summary>
    public static BackpackItem Give(PlayerAgent agent, InventorySlot slot, Gear.GearIDRange gear, int clipSize = 0,
        float ammoInPack = 0f, float ammoMaxCap = 0f, uint itemId = 0)
    {
        var pack = PlayerBackpackManager.AddBackpack(agent.Owner);
        var go = new GameObject("Item_" + gear.PublicGearName);
        go.transform.SetParent(agent.transform, false);
        var item = go.AddComponent<ItemEquippable>();
        item.PublicName = gear.PublicGearName;
        item.ArchetypeName = gear.ArchetypeName;
        item.ClipSize = clipSize;
        item.m_clip = clipSize;
        item.ItemDataBlock = new ItemDataBlock { persistentID = itemId, name = gear.PlayfabItemName, publicName = gear.PublicGearName };
        var backpackItem = new BackpackItem { ItemID = itemId, Instance = item, GearIDRange = gear, IsLoaded = true };
        pack.SetItem(slot, backpackItem);
        var ammo = pack.AmmoStorage.GetInventorySlotAmmo(slot);
        if (ammo != null && (ammoMaxCap > 0f || clipSize > 0))
        {
            ammo.AmmoInPack = ammoInPack;
            ammo.AmmoMaxCap = ammoMaxCap;
            ammo.BulletClipSize = clipSize;
        }
        return backpackItem;
    }

    private static void BuildHud(GuiManager gui)
    {
        var root = gui.m_root!;
        if (gui.m_playerLayer == null) gui.m_playerLayer = PlayerLayer(root);
        if (gui.m_interactionLayer == null) gui.m_interactionLayer = InteractionLayer(root);
        if (gui.m_crosshairLayer == null) gui.m_crosshairLayer = CrosshairLayer(root);
        if (gui.m_watermarkLayer == null)
        {
            var go = GameGui.Node("WatermarkLayer", root);
            var layer = go.AddComponent<WatermarkGuiLayer>();
            layer.m_root = go.transform;
            var mark = GameGui.Node("Watermark", go.transform, Screen.width / 2f - 200f, -Screen.height / 2f + 30f);
            layer.m_watermark = mark.AddComponent<PUI_Watermark>();
            layer.m_watermark.m_watermarkText = GameGui.Label("Text", mark.transform, "STAND-IN BUILD", 16f, new Vector2(360f, 24f), TextAlignmentOptions.Right);
            gui.m_watermarkLayer = layer;
        }
        if (gui.m_navMarkerLayer == null)
        {
            var go = GameGui.Node("NavMarkerLayer", root);
            var layer = go.AddComponent<NavMarkerLayer>();
            layer.m_root = go.transform;
            layer.m_markerPrefab = GamePrefabs.Marker;
            gui.m_navMarkerLayer = layer;
        }
    }

    private static PlayerGuiLayer PlayerLayer(Transform root)
    {
        float w = Screen.width / 2f, h = Screen.height / 2f;
        var go = GameGui.Node("PlayerLayer", root);
        var layer = go.AddComponent<PlayerGuiLayer>();
        layer.m_root = go.transform;

        var inventoryGo = GameGui.Node("Inventory", go.transform, w - 260f, -h + 440f);
        var inventory = inventoryGo.AddComponent<PUI_Inventory>();
        inventory.m_slotGUIOrder = WeaponListOrder;
        for (var i = 0; i < WeaponListOrder.Length; i++)
        {
            var slot = WeaponListOrder[i];
            var itemGo = GameGui.Node("Slot_" + slot, inventoryGo.transform, 0f, -40f * i);
            var item = itemGo.AddComponent<PUI_InventoryItem>();
            item.m_slot = slot;
            item.m_background = GameGui.Box("Background", itemGo.transform, new Vector2(360f, 36f), new Color(0f, 0f, 0f, 0.5f));
            item.m_icon = GameGui.Box("Icon", itemGo.transform, new Vector2(60f, 30f), Color.white, 1, -140f);
            item.m_slim_archetypeName = GameGui.Label("SlimArchetypeName", itemGo.transform, "", 18f, new Vector2(200f, 30f), TextAlignmentOptions.Left, x: -10f);
            item.m_selected_archetypeName = GameGui.Label("SelectedArchetypeName", itemGo.transform, "", 18f, new Vector2(200f, 30f), TextAlignmentOptions.Left, x: -10f);
            item.m_selected_archetypeName.gameObject.SetActive(false);
            item.m_selected_detailedName = GameGui.Label("SelectedDetailedName", itemGo.transform, "", 14f, new Vector2(200f, 20f), TextAlignmentOptions.Left, x: -10f, y: 18f);
            item.m_selected_detailedName.gameObject.SetActive(false);
            item.m_ammoText = GameGui.Label("Ammo", itemGo.transform, "", 18f, new Vector2(100f, 30f), TextAlignmentOptions.Right, x: 120f);
            if (slot == InventorySlot.GearMelee) item.m_staminaBar = GameGui.Box("StaminaBar", itemGo.transform, new Vector2(120f, 3f), Color.white, 1, 100f, -14f);
            inventory.m_inventorySlots[slot] = item;
        }
        layer.m_inventory = inventory;

        var statusGo = GameGui.Node("PlayerStatus", go.transform, -w + 260f, -h + 60f);
        var status = statusGo.AddComponent<PUI_LocalPlayerStatus>();
        status.m_health1 = GameGui.Box("Health1", statusGo.transform, new Vector2(300f, 12f), status.m_healthGood, 1);
        status.m_health2 = GameGui.Box("Health2", statusGo.transform, new Vector2(0f, 12f), status.m_infectionHigh, 2);
        status.m_healthText = GameGui.Label("HealthText", statusGo.transform, "100%", 20f, new Vector2(100f, 30f), x: 210f);
        status.m_staminaBar = GameGui.Box("Stamina", statusGo.transform, new Vector2(300f, 4f), Color.white, 1, 0f, -12f);
        var shield = GameGui.RectNode("ShieldParent", statusGo.transform, new Vector2(300f, 24f), 0f, 24f);
        status.m_shieldUIParent = shield;
        status.m_shieldBar = GameGui.Box("ShieldBar", shield.transform, new Vector2(0f, 8f), new Color(0.4f, 0.7f, 1f, 1f), 1);
        status.m_shieldText = GameGui.Label("ShieldText", shield.transform, "", 16f, new Vector2(120f, 24f), TextAlignmentOptions.Left, x: 210f);
        shield.SetActive(false);
        layer.m_playerStatus = status;

        var objectivesGo = GameGui.Node("WardenObjective", go.transform, -w + 360f, h - 120f);
        var objectives = objectivesGo.AddComponent<PUI_GameObjectives>();
        objectives.m_header = GameGui.Label("Header", objectivesGo.transform, "", 24f, new Vector2(640f, 32f), TextAlignmentOptions.Left, y: 40f);
        var mains = new TextMeshPro[3];
        var subs = new TextMeshPro[3];
        for (var i = 0; i < 3; i++)
        {
            mains[i] = GameGui.Label("MainObjective" + i, objectivesGo.transform, "", 20f, new Vector2(640f, 28f), TextAlignmentOptions.Left, y: -60f * i);
            subs[i] = GameGui.Label("SubObjective" + i, objectivesGo.transform, "", 16f, new Vector2(640f, 24f), TextAlignmentOptions.Left, y: -60f * i - 26f);
            mains[i].gameObject.SetActive(false);
            subs[i].gameObject.SetActive(false);
        }
        objectives.m_mainObjectiveTexts = mains;
        objectives.m_subObjectiveTexts = subs;
        objectives.m_pressBtn_Text = GameGui.Label("PressBtnText", objectivesGo.transform, "PRESS [TAB] FOR MAP", 14f, new Vector2(640f, 20f), TextAlignmentOptions.Left, localized: true, y: -190f);
        var icons = new SpriteRenderer[4];
        for (var i = 0; i < 4; i++)
        {
            icons[i] = GameGui.Box("MapIcon" + i, objectivesGo.transform, new Vector2(16f, 16f), PlayerManager.GetStaticPlayerColor(i), 1, 220f + 20f * i, -190f);
            icons[i].enabled = false;
        }
        objectives.m_playersActiveInMapIcons = icons;
        objectives.m_subObjectiveMessage = GameGui.Label("SubObjectiveMessage", objectivesGo.transform, "", 20f, new Vector2(640f, 28f), TextAlignmentOptions.Left, y: -230f);
        objectives.m_subObjectiveMessage.gameObject.SetActive(false);
        objectives.m_progressionAlign = GameGui.Node("ProgressionAlign", objectivesGo.transform, 0f, -270f).transform;
        layer.m_wardenObjective = objectives;

        var timerGo = GameGui.Node("ObjectiveTimer", go.transform, 0f, h - 80f);
        var timer = timerGo.AddComponent<PUI_ObjectiveTimer>();
        timer.m_titleText = GameGui.Label("Title", timerGo.transform, "", 20f, new Vector2(400f, 28f), y: 20f);
        timer.m_timerText = GameGui.Label("Timer", timerGo.transform, "", 32f, new Vector2(400f, 40f), y: -14f);
        timerGo.SetActive(false);
        layer.m_objectiveTimer = timer;

        var intelGo = GameGui.Node("WardenIntel", go.transform, 0f, h - 200f);
        var intel = intelGo.AddComponent<PUI_WardenIntel>();
        intel.m_intelText = GameGui.Label("IntelText", intelGo.transform, "", 24f, new Vector2(1000f, 60f));
        intel.m_intelText.gameObject.SetActive(false);
        layer.m_wardenIntel = intel;

        var logGo = GameGui.RectNode("GameEventLog", go.transform, new Vector2(600f, 200f), -w + 340f, -h + 300f);
        var log = logGo.AddComponent<PUI_GameEventLog>();
        // The input row is the log box's bottom 28 units; the lines stack up from just above it.
        log.m_itemAlign = GameGui.Node("ItemAlign", logGo.transform, 0f, -72f).transform;
        log.m_logItemPrefab = GamePrefabs.LogItem;
        log.m_inputText = GameGui.Label("InputText", logGo.transform, "", 18f, new Vector2(600f, 22f), TextAlignmentOptions.Left, y: -86f);
        log.m_inputText.gameObject.SetActive(false);
        layer.m_gameEventLog = log;

        var subtitlesGo = GameGui.Node("Subtitles", go.transform, 0f, -h + 260f);
        var subtitles = subtitlesGo.AddComponent<PUI_Subtitles>();
        subtitles.m_header = GameGui.Label("Header", subtitlesGo.transform, "", 18f, new Vector2(1200f, 26f), y: 30f);
        subtitles.m_header.gameObject.SetActive(false);
        subtitles.m_text = GameGui.Label("Text", subtitlesGo.transform, "", 22f, new Vector2(1200f, 60f));
        subtitles.m_text.gameObject.SetActive(false);
        layer.m_subtitles = subtitles;

        var compassGo = GameGui.Node("Compass", go.transform, 0f, h - 30f);
        var compass = compassGo.AddComponent<PUI_Compass>();
        compass.m_strip = GameGui.Box("Strip", compassGo.transform, new Vector2(600f, 20f), new Color(1f, 1f, 1f, 0.3f));
        compass.m_headingText = GameGui.Label("Heading", compassGo.transform, "0", 16f, new Vector2(80f, 20f), y: -20f);
        layer.m_compass = compass;

        layer.m_screenFlashOverlay = GameGui.Box("ScreenFlash", go.transform, new Vector2(Screen.width, Screen.height), new Color(1f, 1f, 1f, 0f), 20);
        layer.m_skipText = GameGui.Label("SkipText", go.transform, "PRESS [SPACE] TO SKIP", 18f, new Vector2(400f, 24f), localized: true, y: -h + 40f);
        layer.m_skipText.gameObject.SetActive(false);

        var scanGo = GameGui.Node("BioscanHud", go.transform, 0f, -120f);
        var scan = scanGo.AddComponent<ChainedPuzzles.CP_Bioscan_Hud>();
        scan.m_text = GameGui.Label("Text", scanGo.transform, "", 20f, new Vector2(300f, 28f));
        scanGo.SetActive(false);
        layer.m_bioscanHud = scan;

        PlayerGuiLayer.s_teammate = GamePrefabs.Teammate.GetComponent<PUI_TeammateStatusItem>();
        var matesGo = GameGui.Node("Teammates", go.transform, -w + 160f, -h + 200f);
        var mates = new PUI_TeammateStatusItem[3];
        for (var i = 0; i < 3; i++)
        {
            var mate = UnityEngine.Object.Instantiate(GamePrefabs.Teammate, matesGo.transform);
            mate.name = "Teammate" + i;
            mate.transform.localPosition = new Vector3(0f, 40f * i, 0f);
            mates[i] = mate.GetComponent<PUI_TeammateStatusItem>()!;
        }
        layer.m_teammates = mates;
        return layer;
    }

    private static PUI_InteractionPrompt Prompt(string name, Transform parent, float y)
    {
        var go = GameGui.Node(name, parent, 0f, y);
        var prompt = go.AddComponent<PUI_InteractionPrompt>();
        prompt.m_headerText = GameGui.Label("Header", go.transform, "", 22f, new Vector2(700f, 30f));
        prompt.m_buttonText = GameGui.Label("Button", go.transform, "", 20f, new Vector2(200f, 30f), y: -26f);
        prompt.m_timer = GameGui.Box("TimerBar", go.transform, new Vector2(0f, 6f), Color.white, 1, 0f, -44f);
        prompt.m_timer.gameObject.SetActive(false);
        go.SetActive(false);
        return prompt;
    }

    private static InteractionGuiLayer InteractionLayer(Transform root)
    {
        var go = GameGui.Node("InteractionLayer", root);
        var layer = go.AddComponent<InteractionGuiLayer>();
        layer.m_root = go.transform;
        layer.m_interactPrompt = Prompt("InteractPrompt", go.transform, -120f);
        layer.m_message = Prompt("Message", go.transform, -200f);
        layer.m_timer = layer.m_message.m_timer;
        layer.m_pickupText = GameGui.Label("PickupText", go.transform, "", 18f, new Vector2(600f, 26f), y: -260f);
        layer.m_pickupText.gameObject.SetActive(false);
        return layer;
    }

    private static CrosshairGuiLayer CrosshairLayer(Transform root)
    {
        var go = GameGui.RectNode("CrosshairLayer", root, new Vector2(Screen.width, Screen.height));
        go.AddComponent<Canvas>();
        var layer = go.AddComponent<CrosshairGuiLayer>();
        layer.m_root = go.transform;
        var crosshairs = GameGui.RectNode("Crosshairs", go.transform, new Vector2(200f, 200f));

        var circleGo = GameGui.RectNode("CircleCrosshair", crosshairs.transform, new Vector2(40f, 40f));
        var circle = circleGo.AddComponent<CircleCrosshair>();
        circle.m_image = circleGo.AddComponent<Image>();
        circle.m_image.sprite = GameGui.White;
        circle.m_image.raycastTarget = false;
        var charge = GamePrefabs.Image("ChargeUp", circleGo.transform, new Vector2(50f, 50f), new Color(1f, 1f, 1f, 0.6f));
        charge.gameObject.AddComponent<ChargeUpCrosshair>().m_image = charge;
        circle.m_chargeupImage = charge;
        layer.m_circleCrosshair = circle;

        var meleeGo = GameGui.RectNode("MeleeCrosshair", crosshairs.transform, new Vector2(30f, 30f));
        var melee = meleeGo.AddComponent<MeleeCrosshair>();
        melee.m_image = meleeGo.AddComponent<Image>();
        melee.m_image.sprite = GameGui.White;
        meleeGo.SetActive(false);
        layer.m_crosshairs = new CrosshairBase[] { circle, melee };

        var indicators = GameGui.RectNode("HitIndicators", go.transform, new Vector2(100f, 100f));
        CrosshairHitIndicator Indicator(string name, Color color)
        {
            var image = GamePrefabs.Image(name, indicators.transform, new Vector2(30f, 30f), color);
            var indicator = image.gameObject.AddComponent<CrosshairHitIndicator>();
            indicator.m_image = image;
            image.gameObject.SetActive(false);
            return indicator;
        }
        var hit = Indicator("Hit", Color.white);
        var weakspot = Indicator("WeakspotHit", new Color(1f, 0.3f, 0.2f, 1f));
        var noDamage = Indicator("NoDamageHit", new Color(0.5f, 0.5f, 0.5f, 1f));
        var friendly = Indicator("FriendlyHit", new Color(0.3f, 0.8f, 1f, 1f));
        layer.m_hitIndicators = new[] { hit };
        layer.m_weakspotHitIndicators = new[] { weakspot };
        layer.m_noDamageHitIndicators = new[] { noDamage };
        layer.m_hitIndicatorFriendly = friendly;
        layer.m_allHitIndicators = new[] { hit, weakspot, noDamage, friendly };
        layer.m_crosshairFriendlyTarget = GamePrefabs.Image("FriendlyTarget", go.transform, new Vector2(40f, 40f), new Color(0.3f, 0.8f, 1f, 1f));
        layer.m_crosshairFriendlyTarget.gameObject.SetActive(false);
        layer.m_pingIndicator = GamePrefabs.Image("PingIndicator", go.transform, new Vector2(30f, 30f), Color.white);
        layer.m_pingIndicator.gameObject.SetActive(false);
        return layer;
    }

    // ---- enemies ----

    /// <summary>An enemy at a point: its agent, mind (alert mode), health and limbs (the first a weak spot).</summary>
    public static EnemyAgent AddEnemy(Vector3 position, AgentMode mode = AgentMode.Hibernate, float health = 100f, int limbs = 2)
    {
        var go = new GameObject("EnemyAgent" + ++_enemies) { layer = LayerManager.LAYER_ENEMY };
        go.transform.position = position;
        var enemy = go.AddComponent<EnemyAgent>();
        enemy.AI = go.AddComponent<EnemyAI>();
        enemy.AI.Mode = mode;
        enemy.AI.m_enemyAgent = enemy;
        enemy.Damage = go.AddComponent<Dam_EnemyDamageBase>();
        enemy.Damage.Owner = enemy;
        enemy.Damage.HealthMax = enemy.Damage.Health = health;
        var body = new GameObject("Body") { layer = LayerManager.LAYER_ENEMY };
        body.transform.SetParent(go.transform, false);
        body.AddComponent<SkinnedMeshRenderer>();
        var parts = new Dam_EnemyDamageLimb[Math.Max(0, limbs)];
        for (var i = 0; i < parts.Length; i++)
        {
            var limbGo = new GameObject(i == 0 ? "Head" : "Limb" + i) { layer = LayerManager.LAYER_ENEMY };
            limbGo.transform.SetParent(go.transform, false);
            limbGo.transform.localPosition = new Vector3(0f, i == 0 ? 1.7f : 1f, 0f);
            var limb = limbGo.AddComponent<Dam_EnemyDamageLimb>();
            limb.m_base = enemy.Damage;
            limb.m_limbID = i;
            limb.m_type = i == 0 ? eLimbDamageType.Weakspot : eLimbDamageType.Normal;
            parts[i] = limb;
        }
        enemy.Damage.DamageLimbs = parts;
        return enemy;
    }

    // ---- the level's end ----

    /// <summary>The level ends: the HUD cleans up, the state leaves InLevel (to the lobby by default), the agents go.</summary>
    public static void EndLevel(eGameStateName next = eGameStateName.Lobby)
    {
        var gui = GuiManager.Current;
        gui?.m_playerLayer?.OnLevelCleanup();
        GameStateManager.ChangeState(next);
        foreach (var agent in PlayerManager.PlayerAgentsInLevel.ToArray())
            if (agent != null) UnityEngine.Object.Destroy(agent.gameObject);
        PlayerManager.PlayerAgentsInLevel.Clear();
        foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAgent>(true))
            UnityEngine.Object.Destroy(enemy.gameObject);
        if (gui != null)
            foreach (var hudLayer in new GuiLayer?[] { gui.m_playerLayer, gui.m_interactionLayer, gui.m_crosshairLayer, gui.m_watermarkLayer, gui.m_navMarkerLayer })
                hudLayer?.SetVisible(false);
        if (next == eGameStateName.Lobby && SNet.IsInLobby) Lobby();
    }

    // ---- the menu cursor ----

    /// <summary>The menu cursor presses on an item: popups listening for presses anywhere hear it, then the item is pressed.</summary>
    public static void Press(CM_Item item)
    {
        var page = item != null ? item.GetComponentInParent<CM_PageBase>(true) : null;
        page ??= MainMenuGuiLayer.Current?.GetPage(MainMenuGuiLayer.Current.m_currentPageEnum);
        if (page != null) page.OnCursorPress(item);
        else item?.OnBtnPress();
    }

    /// <summary>The menu cursor moves onto an item, or off it.</summary>
    public static void Hover(CM_Item item, bool inside)
    {
        if (inside) item.OnHoverIn();
        else item.OnHoverOut();
    }

    // ---- the game's frame ----

    private static void StartTicking()
    {
        EngineHost.RemoveUpdate(TickAction);
        EngineHost.OnUpdate(TickAction);
    }

    /// <summary>The game's per-frame GUI update (registered on the engine's frames by Gui()).</summary>
    public static void Tick()
    {
        var gui = GuiManager.Current;
        if (gui == null) return;
        var camera = gui.m_root != null ? gui.m_root.GetComponentInChildren<Camera>(true) : null;
        if (camera != null && camera.orthographic) camera.orthographicSize = Screen.height / 2f;
        if (GameStateManager.CurrentStateName != eGameStateName.InLevel) return;
        if (gui.m_playerLayer != null && gui.m_playerLayer.gameObject.activeInHierarchy) gui.m_playerLayer.UpdateGUI();
        gui.m_crosshairLayer?.UpdateIndicators();
        gui.m_navMarkerLayer?.UpdateMarkers();
        foreach (var place in UnityEngine.Object.FindObjectsOfType<PlaceNavMarkerOnGO>()) place.UpdateExtraInfo();
    }
}
