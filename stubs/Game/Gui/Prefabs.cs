// Stand-in for the game: its GUI prefabs, built once as trees under the inactive prefab holder (the
// game loads them from its asset bundles). Each tree has the children and components the game's own
// prefab has where the plug-in looks: colliders, sliced plates, texts with their localizers.
using CellMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static partial class GamePrefabs
{
    private static readonly Color Plate = new(0.08f, 0.08f, 0.08f, 0.85f);
    private static readonly Color Window = new(0.04f, 0.04f, 0.05f, 0.94f);
    private static readonly Color Accent = new(1f, 0.62f, 0.2f, 1f);

    // A prefab is made once per holder; after the engine is reset the holder is new and they are made again.
    private static GameObject Cached(string name, Func<Transform, GameObject> build)
    {
        var found = GameGui.Prefabs.Find(name);
        if (found != null) return found.gameObject;
        var made = build(GameGui.Prefabs);
        made.name = name;
        return made;
    }

    public static GameObject MenuBarItem => Cached("CM_MenuBarItem", parent =>
    {
        var go = GameGui.Node("CM_MenuBarItem", parent);
        var item = go.AddComponent<CM_MenuBarItem>();
        item.m_collider = GameGui.Collider(go, new Vector2(160f, 44f));
        item.m_background = GameGui.Box("Background", go.transform, new Vector2(160f, 44f), Plate);
        item.m_text = GameGui.Label("Text", go.transform, "MENU", 24f, new Vector2(140f, 44f), localized: true);
        item.m_textColorOrg = new[] { Color.white };
        item.m_textColorOver = new[] { Accent };
        item.m_tooltipInfo = new CM_TooltipInfo();
        return go;
    });

    public static GameObject ScrollWindowHeader => Cached("CM_ScrollWindowHeader", parent =>
    {
        var go = GameGui.Node("CM_ScrollWindowHeader", parent);
        var header = go.AddComponent<CM_ScrollWindowHeader>();
        var size = new Vector2(CM_ScrollWindow.HeaderWidth, CM_ScrollWindow.HeaderHeight);
        header.m_collider = GameGui.Collider(go, size);
        header.m_background = GameGui.Box("Background", go.transform, size, header.m_colorIdle, 2);
        header.m_text = GameGui.Label("Text", go.transform, "", 22f, new Vector2(size.x - 20f, size.y), order: 3);
        return go;
    });

    /// <summary>A scroll window's tree: plate, header row, clip rect, content container, cross.</summary>
    public static CM_ScrollWindow ScrollWindowTree(string name, Transform parent, Vector2 size)
    {
        var go = GameGui.Node(name, parent);
        var window = go.AddComponent<CM_ScrollWindow>();
        window.m_collider = GameGui.Collider(go, size);
        window.m_background = GameGui.Box("Background", go.transform, size, Window, 0);
        window.m_headerAlign = GameGui.Node("HeaderAlign", go.transform).transform;
        window.m_headerPrefab = ScrollWindowHeader;
        window.m_clipRect = GameGui.RectNode("ClipRect", go.transform, size).GetComponent<RectTransform>();
        window.m_contentContainer = GameGui.Node("ContentContainer", go.transform);
        var cross = GameGui.Node("Cross", go.transform);
        window.m_cross = cross.AddComponent<CM_Item>();
        window.m_cross.m_collider = GameGui.Collider(cross, new Vector2(40f, 40f));
        window.m_cross.m_text = GameGui.Label("Text", cross.transform, "X", 24f, new Vector2(40f, 40f), order: 3);
        window.m_uiClipFeeder = go.AddComponent<UI_ClipFeeder>();
        window.m_uiClipFeeder.m_window = window;
        window.SetSize(size);
        return window;
    }

    /// <summary>The menu bar's popup window: a scroll window whose first header says OPTIONS.</summary>
    public static GameObject PopupWindow => Cached("CM_ScrollWindow_Popup", parent =>
    {
        var window = ScrollWindowTree("CM_ScrollWindow_Popup", parent, new Vector2(800f, 600f));
        window.AddHeader("OPTIONS", 0, null);
        var title = window.m_headers[0].m_text;
        if (title != null) title.gameObject.AddComponent<Localization.TMP_Localizer>().m_text = "OPTIONS";
        return window.gameObject;
    });

    public static GameObject SettingsWindow => Cached("CM_ScrollWindow_Settings", parent =>
    {
        var window = ScrollWindowTree("CM_ScrollWindow_Settings", parent, new Vector2(1100f, 760f));
        var reset = GameGui.Node("ResetButton", window.transform, 420f, -730f);
        var timed = reset.AddComponent<CM_TimedButton>();
        timed.m_collider = GameGui.Collider(reset, new Vector2(220f, 40f));
        timed.m_text = GameGui.Label("Text", reset.transform, "HOLD TO RESET", 18f, new Vector2(220f, 40f), localized: true);
        return window.gameObject;
    });

    public static GameObject WeaponInfoBox => Cached("CM_ScrollWindowInfoBox_Weapon", parent =>
    {
        var go = GameGui.Node("CM_ScrollWindowInfoBox_Weapon", parent);
        var box = go.AddComponent<CM_ScrollWindowInfoBox>();
        var size = new Vector2(CM_PlayerLobbyBar.WEAPON_INFOBOX_WIDTH, 600f);
        box.m_collider = GameGui.Collider(go, size);
        box.m_background = GameGui.Box("Background", go.transform, size, Plate, 1);
        box.m_infoMainIcon = GameGui.Box("MainIcon", go.transform, new Vector2(400f, 160f), Color.white, 2, 0f, 180f);
        box.m_infoMainTitleText = GameGui.Label("Title", go.transform, "", 28f, new Vector2(500f, 40f), y: 60f, order: 3);
        box.m_infoDescriptionText = GameGui.Label("Description", go.transform, "", 18f, new Vector2(500f, 300f), TextAlignmentOptions.TopLeft, y: -120f, order: 3);
        return go;
    });

    /// <summary>A gear card of the lobby's popups.</summary>
    public static GameObject LobbyCard => Cached("CM_InventorySlotItem_Card", parent =>
    {
        var go = GameGui.Node("CM_InventorySlotItem_Card", parent);
        var card = go.AddComponent<CM_InventorySlotItem>();
        Card(card, go, new Vector2(450f, 80f));
        return go;
    });

    /// <summary>Fills a gear card's tree: plate, name, sub title, description and hover panel.</summary>
    public static void Card(CM_InventorySlotItem card, GameObject go, Vector2 size)
    {
        card.m_collider = GameGui.Collider(go, size);
        card.m_background = GameGui.Box("Background", go.transform, size, Plate);
        card.m_nameText = GameGui.Label("Name", go.transform, "", 24f, new Vector2(size.x - 20f, 30f), TextAlignmentOptions.Left, y: 12f);
        card.m_text = card.m_nameText;
        card.m_subTitleText = GameGui.Label("SubTitle", go.transform, "", 16f, new Vector2(size.x - 20f, 22f), TextAlignmentOptions.Left, y: -16f);
        card.m_descText = GameGui.Label("Description", go.transform, "", 14f, new Vector2(size.x - 20f, 20f), TextAlignmentOptions.Left, y: -32f);
        var info = GameGui.Node("InfoPopup", go.transform, size.x / 2f + 160f);
        GameGui.Box("Plate", info.transform, new Vector2(300f, 120f), Plate, 5);
        info.SetActive(false);
        card.m_infoPopup = info.transform;
        card.m_textColorOrg = new[] { Color.white };
        card.m_textColorOver = new[] { Accent };
    }

    /// <summary>A lobby bar's button (APPAREL, BOOSTERS).</summary>
    public static CM_LobbyScrollItem LobbyButton(string name, Transform parent, string text, float y)
    {
        var go = GameGui.Node(name, parent, 0f, y);
        var item = go.AddComponent<CM_LobbyScrollItem>();
        var size = new Vector2(450f, 55f);
        item.m_collider = GameGui.Collider(go, size);
        item.m_background = GameGui.Box("Background", go.transform, size, Plate);
        item.m_nameText = GameGui.Label("Text", go.transform, text, 26f, new Vector2(420f, 55f), localized: true);
        item.m_text = item.m_nameText;
        var info = GameGui.Node("InfoPopup", go.transform, 0f, 90f);
        GameGui.Box("Plate", info.transform, new Vector2(300f, 80f), Plate, 5);
        info.SetActive(false);
        item.m_infoPopup = info.transform;
        item.m_textColorOrg = new[] { Color.white };
        item.m_textColorOver = new[] { Accent };
        return item;
    }

    private static CM_SettingsItem Row(GameObject go)
    {
        var row = go.AddComponent<CM_SettingsItem>();
        var size = new Vector2(1000f, 50f);
        row.m_collider = GameGui.Collider(go, size);
        row.m_background = GameGui.Box("Background", go.transform, size, Plate);
        row.m_title = GameGui.Label("Title", go.transform, "", 22f, new Vector2(450f, 50f), TextAlignmentOptions.Left, x: -250f);
        row.m_text = row.m_title;
        row.m_inputAlign = GameGui.Node("InputAlign", go.transform, 250f).transform;
        row.m_tooltipInfo = new CM_TooltipInfo();
        row.m_textColorOrg = new[] { Color.white };
        row.m_textColorOver = new[] { Accent };
        return row;
    }

    public static GameObject SliderRow => Cached("CM_SettingsItem_Slider", parent =>
    {
        var go = GameGui.Node("CM_SettingsItem_Slider", parent);
        var row = Row(go);
        var sliderGo = GameGui.Node("Slider", row.m_inputAlign);
        var slider = sliderGo.AddComponent<CM_SettingScrollReceiver>();
        GameGui.Box("Bar", sliderGo.transform, new Vector2(240f, 6f), new Color(0.5f, 0.5f, 0.5f, 1f), 1);
        var handleGo = GameGui.Node("Handle", sliderGo.transform);
        var handle = handleGo.AddComponent<CM_Item>();
        handle.m_collider = GameGui.Collider(handleGo, new Vector2(20f, 30f));
        GameGui.Box("Knob", handleGo.transform, new Vector2(20f, 30f), Color.white, 2);
        slider.m_handle = handle;
        slider.m_progress = GameGui.Label("Progress", sliderGo.transform, "", 20f, new Vector2(70f, 40f), x: 170f);
        return go;
    });

    public static GameObject KeyRow => Cached("CM_SettingsItem_KeyBinding", parent =>
    {
        var go = GameGui.Node("CM_SettingsItem_KeyBinding", parent);
        var row = Row(go);
        var fieldGo = GameGui.Node("KeyField", row.m_inputAlign);
        var keyField = fieldGo.AddComponent<CM_SettingKeyBindingField>();
        keyField.m_collider = GameGui.Collider(fieldGo, new Vector2(200f, 40f));
        keyField.m_background = GameGui.Box("Background", fieldGo.transform, new Vector2(200f, 40f), keyField.m_bgNotActive, 1);
        keyField.m_valueText = GameGui.Label("Value", fieldGo.transform, "", 20f, new Vector2(190f, 40f), order: 2);
        return go;
    });

    private static GameObject FramedButton(string name, Transform parent, Color frame)
    {
        var go = GameGui.Node(name, parent);
        var item = go.AddComponent<CM_Item>();
        item.m_collider = GameGui.Collider(go, new Vector2(300f, 56f));
        GameGui.Box("Frame", go.transform, new Vector2(300f, 56f), frame);
        item.m_text = GameGui.Label("Text", go.transform, "", 24f, new Vector2(280f, 56f), localized: true);
        item.m_tooltipInfo = new CM_TooltipInfo { UseTooptip = true, TooltipHeader = name };
        item.m_textColorOrg = new[] { Color.white };
        item.m_textColorOver = new[] { Accent };
        return go;
    }

    public static GameObject SectionButton => Cached("CM_ButtonFramed", parent => FramedButton("CM_ButtonFramed", parent, Plate));

    public static GameObject RedButton => Cached("CM_RedButtonFramed", parent => FramedButton("CM_RedButtonFramed", parent, new Color(0.5f, 0.08f, 0.06f, 0.9f)));

    public static GameObject LogItem => Cached("PUI_GameEventLog_Item", parent =>
    {
        var go = GameGui.Node("PUI_GameEventLog_Item", parent);
        var item = go.AddComponent<PUI_GameEventLog_Item>();
        item.m_text = GameGui.Label("Text", go.transform, "", 18f, new Vector2(600f, 22f), TextAlignmentOptions.Left);
        return go;
    });

    public static GameObject Marker => Cached("NavMarker", parent =>
    {
        var go = GameGui.Node("NavMarker", parent);
        var marker = go.AddComponent<NavMarker>();
        marker.m_icon = GameGui.Box("Icon", go.transform, new Vector2(24f, 24f), Color.white, 1);
        marker.m_title = GameGui.Label("Title", go.transform, "", 18f, new Vector2(300f, 24f), y: 28f);
        marker.m_distance = GameGui.Label("Distance", go.transform, "", 14f, new Vector2(100f, 20f), y: -24f);
        return go;
    });

    public static GameObject Teammate => Cached("PUI_TeammateStatusItem", parent =>
    {
        var go = GameGui.Node("PUI_TeammateStatusItem", parent);
        var item = go.AddComponent<PUI_TeammateStatusItem>();
        item.m_nameText = GameGui.Label("Name", go.transform, "", 18f, new Vector2(240f, 24f), TextAlignmentOptions.Left, y: 10f);
        item.m_healthBar = GameGui.Box("HealthBar", go.transform, new Vector2(240f, 6f), Color.white, 1, 0f, -8f);
        return go;
    });

    /// <summary>A UGUI image under a rect (the crosshair layer's pieces).</summary>
    public static Image Image(string name, Transform parent, Vector2 size, Color color)
    {
        var go = GameGui.RectNode(name, parent, size, layer: parent.gameObject.layer);
        var image = go.AddComponent<Image>();
        image.sprite = GameGui.White;
        image.color = color;
        image.raycastTarget = false;
        return image;
    }
}
