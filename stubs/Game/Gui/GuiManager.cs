// Stand-in for the game: the GUI manager and its layers (interaction, crosshair, watermark, nav
// markers), the nav markers themselves and the glass settings of the GUI shader. The layers are
// trees of sprites and texts on the GUI layer, built by GameWorld; their methods do the game's plain
// part (show a prompt, place a marker, pop a hit indicator), state in plain fields.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A layer of the game's GUI: a root the layer's pieces hang from.</summary>
public partial class GuiLayer : MonoBehaviour
{
    public Transform? m_root;

    public Transform Root => m_root != null ? m_root : transform;

    public virtual void SetVisible(bool visible) => gameObject.SetActive(visible);
}

public partial class GuiManager : MonoBehaviour
{
    public static GuiManager? Current;

    /// <summary>The GUI's root; the GUI cameras sit under it.</summary>
    public Transform? m_root;

    public PlayerGuiLayer? m_playerLayer;
    public InteractionGuiLayer? m_interactionLayer;
    public CrosshairGuiLayer? m_crosshairLayer;
    public WatermarkGuiLayer? m_watermarkLayer;
    public NavMarkerLayer? m_navMarkerLayer;
    public MainMenuGuiLayer? m_mainMenuLayer;

    /// <summary>The shared locator beacon and terminal ping markers.</summary>
    public SyncedNavMarkerWrapper? m_locatorBeacon;
    public SyncedNavMarkerWrapper? m_terminalPing;

    public static PlayerGuiLayer? PlayerLayer => Current != null ? Current.m_playerLayer : null;
    public static InteractionGuiLayer? InteractionLayer => Current != null ? Current.m_interactionLayer : null;
    public static CrosshairGuiLayer? CrosshairLayer => Current != null ? Current.m_crosshairLayer : null;
    public static WatermarkGuiLayer? WatermarkLayer => Current != null ? Current.m_watermarkLayer : null;
    public static NavMarkerLayer? NavMarkerLayer => Current != null ? Current.m_navMarkerLayer : null;
    public static MainMenuGuiLayer? MainMenuLayer => Current != null ? Current.m_mainMenuLayer : MainMenuGuiLayer.Current;

    /// <summary>Each player's ping marker, by seat.</summary>
    private static readonly Dictionary<int, (NavMarker Marker, GameObject Spot)> Pings = new();

    /// <summary>Sets a player's ping: a marker at a point, in the player's colour; or takes it away.</summary>
    public static void AttemptSetPlayerPingStatus(PlayerAgent player, bool visible, Vector3 worldPos, eNavMarkerStyle style)
    {
        if (player == null) return;
        var slot = player.PlayerSlotIndex;
        if (!visible)
        {
            if (Pings.Remove(slot, out var gone))
            {
                NavMarkerLayer?.RemoveMarker(gone.Marker);
                if (gone.Spot != null) UnityEngine.Object.Destroy(gone.Spot);
            }
            return;
        }
        if (!Pings.TryGetValue(slot, out var ping) || ping.Marker == null || ping.Spot == null)
        {
            var layer = NavMarkerLayer;
            if (layer == null) return;
            var spot = new GameObject("Ping_" + slot);
            var marker = layer.PlaceCustomMarker(NavMarkerOption.Icon | NavMarkerOption.Distance, spot, "", 0f);
            if (marker == null)
            {
                UnityEngine.Object.Destroy(spot);
                return;
            }
            Pings[slot] = ping = (marker, spot);
        }
        ping.Spot.transform.position = worldPos;
        ping.Marker.m_style = style;
        ping.Marker.SetColor(PlayerManager.GetStaticPlayerColor(slot));
        ping.Marker.SetVisible(true);
    }
}

// ---- the interaction layer ----

public enum ePUIMessageStyle
{
    Default,
    Message,
    Bioscan,
    Warning,
    BioscanAlarm,
}

/// <summary>A prompt (or message) line: header text, button text and a fill bar for timed actions.</summary>
public partial class PUI_InteractionPrompt : MonoBehaviour
{
    public TextMeshPro? m_headerText;
    public TextMeshPro? m_buttonText;

    /// <summary>The timed action's bar; its width runs from 0 to m_timerWidthMax.</summary>
    public SpriteRenderer? m_timer;

    public float m_timerWidthMax = 300f;

    public Color m_colorButtonPrompt = new(1f, 0.75f, 0.2f, 1f);

    public Color m_colorDefault = Color.white;
    public Color m_colorWarning = new(1f, 0.3f, 0.2f, 1f);
    public Color m_colorBioscan = new(0.4f, 0.8f, 1f, 1f);

    public ePUIMessageStyle m_style;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrompt(string header, string button)
    {
        if (m_headerText != null) m_headerText.text = header ?? "";
        if (m_buttonText != null)
        {
            m_buttonText.text = button ?? "";
            m_buttonText.color = m_colorButtonPrompt;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMessage(string message)
    {
        if (m_headerText != null) m_headerText.text = message ?? "";
        if (m_buttonText != null) m_buttonText.text = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMessage(TenCC.Utils.CharBuffer buffer)
    {
        SetMessageText(buffer?.ToString() ?? "");
    }

    private void SetMessageText(string text)
    {
        if (m_headerText != null) m_headerText.text = text;
        if (m_buttonText != null) m_buttonText.text = "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStyle(ePUIMessageStyle style)
    {
        m_style = style;
        if (m_headerText == null) return;
        m_headerText.color = style switch
        {
            ePUIMessageStyle.Warning => m_colorWarning,
            ePUIMessageStyle.Bioscan or ePUIMessageStyle.BioscanAlarm => m_colorBioscan,
            _ => m_colorDefault,
        };
    }

    /// <summary>Fills the timed action's bar, 0 to 1.</summary>
    public void SetTimerFill(float fill)
    {
        if (m_timer == null) return;
        m_timer.size = new Vector2(Math.Clamp(fill, 0f, 1f) * m_timerWidthMax, m_timer.size.y);
    }

    public void SetVisible(bool visible) => gameObject.SetActive(visible);
}

public partial class InteractionGuiLayer : GuiLayer
{
    public PUI_InteractionPrompt? m_interactPrompt;

    public PUI_InteractionPrompt? m_message;

    /// <summary>The message's timer bar.</summary>
    public SpriteRenderer? m_timer;

    public bool MessageVisible
    {
        get => m_message != null && m_message.gameObject.activeSelf;
        set => m_message?.SetVisible(value);
    }

    public bool MessageTimerVisible
    {
        get => m_timer != null && m_timer.gameObject.activeSelf;
        set
        {
            if (m_timer != null) m_timer.gameObject.SetActive(value);
        }
    }

    public bool InteractPromptVisible
    {
        get => m_interactPrompt != null && m_interactPrompt.gameObject.activeSelf;
        set => m_interactPrompt?.SetVisible(value);
    }

    /// <summary>The line that tells the local player what they just picked up.</summary>
    public TextMeshPro? m_pickupText;

    public void SetMessage(string text) => m_message?.SetMessage(text);

    /// <summary>The game tells the local player what they picked up (a pack, ammo, a refill): the line shows it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowPickupNotice(string text)
    {
        if (m_pickupText == null) return;
        m_pickupText.text = text ?? "";
        m_pickupText.gameObject.SetActive(true);
    }

    public void SetMessageTimer(float fill) => m_message?.SetTimerFill(fill);

    /// <summary>The game's prompt for what the player looks at: shown with its texts, or hidden.</summary>
    public void SetInteractPrompt(string header, string button, ePUIMessageStyle style = ePUIMessageStyle.Default)
    {
        if (m_interactPrompt == null) return;
        m_interactPrompt.SetPrompt(header, button);
        m_interactPrompt.SetStyle(style);
        m_interactPrompt.SetVisible(true);
    }
}

/// <summary>An interaction that takes a while (holding E on a door, a box ...).</summary>
public partial class Interact_Timed : MonoBehaviour
{
    /// <summary>The extra line under the prompt (the host sets it).</summary>
    public string m_additionalInfo = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetAdditionalInteractionInfo()
    {
        return m_additionalInfo ?? "";
    }
}

// ---- the crosshair layer (UGUI images) ----

/// <summary>One crosshair of the layer; only the current one is shown.</summary>
public partial class CrosshairBase : MonoBehaviour
{
    public Image? m_image;
}

public partial class CircleCrosshair : CrosshairBase
{
    /// <summary>The ring that fills while a weapon charges.</summary>
    public Image? m_chargeupImage;
}

public partial class ChargeUpCrosshair : MonoBehaviour
{
    public Image? m_image;
}

public partial class MeleeCrosshair : CrosshairBase
{
}

/// <summary>A hit marker: shown for a moment when a hit lands.</summary>
public partial class CrosshairHitIndicator : MonoBehaviour
{
    public Image? m_image;

    /// <summary>The game time the marker hides at.</summary>
    public float m_hideAt;

    public void Pop(float seconds)
    {
        gameObject.SetActive(true);
        m_hideAt = Time.time + seconds;
    }
}

public partial class CrosshairGuiLayer : GuiLayer
{
    public Il2CppReferenceArray<CrosshairBase> m_crosshairs = new(0);
    public CircleCrosshair? m_circleCrosshair;

    public Il2CppReferenceArray<CrosshairHitIndicator> m_allHitIndicators = new(0);
    public Il2CppReferenceArray<CrosshairHitIndicator> m_hitIndicators = new(0);
    public Il2CppReferenceArray<CrosshairHitIndicator> m_weakspotHitIndicators = new(0);
    public Il2CppReferenceArray<CrosshairHitIndicator> m_noDamageHitIndicators = new(0);
    public CrosshairHitIndicator? m_hitIndicatorFriendly;

    public Image? m_crosshairFriendlyTarget;
    public Image? m_pingIndicator;

    public float m_hitIndicatorSeconds = 0.2f;

    /// <summary>Pops the hit marker of the hit's kind.</summary>
    public void ShowHitIndicator(bool weakspot, bool dead, bool armor)
    {
        var set = armor ? m_noDamageHitIndicators : weakspot ? m_weakspotHitIndicators : m_hitIndicators;
        if (set == null || set.Length == 0) return;
        set[0]?.Pop(m_hitIndicatorSeconds * (dead ? 2f : 1f));
    }

    /// <summary>The game's per-frame update: hit markers hide when their moment is over.</summary>
    public void UpdateIndicators()
    {
        foreach (var indicator in m_allHitIndicators)
            if (indicator != null && indicator.gameObject.activeSelf && Time.time >= indicator.m_hideAt)
                indicator.gameObject.SetActive(false);
    }
}

// ---- the watermark layer ----

public partial class PUI_Watermark : MonoBehaviour
{
    public TextMeshPro? m_watermarkText;
}

public partial class WatermarkGuiLayer : GuiLayer
{
    public PUI_Watermark? m_watermark;
}

// ---- nav markers ----

/// <summary>What a nav marker shows.</summary>
[Flags]
public enum NavMarkerOption
{
    None = 0,
    Icon = 1,
    ArrowOffscreen = 2,
    PlayerName = 4,
    Distance = 8,
    Title = 16,
    ExtraInfo = 32,
    Pulse = 64,
    Enemy = 128,
}

public enum eNavMarkerStyle
{
    None,
    PlayerPingLookat,
    PlayerPingTerminal,
    PlayerPingEnemy,
    PlayerPingAmmo,
    LocationBeacon,
    TerminalPing,
}

public enum eNavMarkerStatus
{
    Visible,
    Hidden,
}

public partial struct pNavMarkerState
{
    public eNavMarkerStatus status;
    public Vector3 worldPos;
    public eNavMarkerStyle style;
}

public partial struct pNavMarkerInteraction
{
}

/// <summary>A shared marker (the locator beacon, a terminal ping) whose state the session keeps.</summary>
public partial class SyncedNavMarkerWrapper : MonoBehaviour
{
    public SNet_StateReplicator<pNavMarkerState, pNavMarkerInteraction> m_stateReplicator = new();

    public void SetState(bool visible, Vector3 worldPos)
        => m_stateReplicator.State = new pNavMarkerState
        {
            status = visible ? eNavMarkerStatus.Visible : eNavMarkerStatus.Hidden,
            worldPos = worldPos,
            style = m_stateReplicator.State.style,
        };
}

/// <summary>A marker drawn over a tracked object: title, distance, icon, colour.</summary>
public partial class NavMarker : MonoBehaviour
{
    public TextMeshPro? m_title;
    public TextMeshPro? m_distance;
    public SpriteRenderer? m_icon;

    public GameObject? m_trackingObj;
    public NavMarkerOption m_option;
    public eNavMarkerStyle m_style;
    public Color m_color = Color.white;
    public bool m_visible = true;

    /// <summary>The marker's extra line (a teammate's name and state).</summary>
    public string m_extraInfo = "";

    /// <summary>The game time the marker goes away at; 0 keeps it.</summary>
    public float m_removeAt;

    public void SetColor(Color color)
    {
        m_color = color;
        if (m_icon != null) m_icon.color = color;
        if (m_title != null) m_title.color = color;
    }

    public void SetTitle(string title)
    {
        if (m_title != null) m_title.text = title ?? "";
    }

    public void SetVisible(bool visible)
    {
        m_visible = visible;
        gameObject.SetActive(visible);
    }

    public void SetTrackingObject(GameObject? tracked) => m_trackingObj = tracked;

    public void SetOptions(NavMarkerOption option)
    {
        m_option = option;
        if (m_title != null) m_title.gameObject.SetActive((option & NavMarkerOption.Title) != 0);
        if (m_distance != null) m_distance.gameObject.SetActive((option & NavMarkerOption.Distance) != 0);
        if (m_icon != null) m_icon.gameObject.SetActive((option & (NavMarkerOption.Icon | NavMarkerOption.Enemy)) != 0);
    }
}

public partial class NavMarkerLayer : GuiLayer
{
    public GameObject? m_markerPrefab;

    public readonly List<NavMarker> m_markers = new();

    public NavMarker? PlaceCustomMarker(NavMarkerOption option, GameObject trackingObj, string title, float duration = 0f)
    {
        if (m_markerPrefab == null || trackingObj == null) return null;
        var go = UnityEngine.Object.Instantiate(m_markerPrefab, Root);
        go.name = "NavMarker_" + trackingObj.name;
        var marker = go.GetComponent<NavMarker>()!;
        marker.SetTrackingObject(trackingObj);
        marker.SetOptions(option);
        marker.SetTitle(title);
        marker.m_removeAt = duration > 0f ? Time.time + duration : 0f;
        m_markers.Add(marker);
        UpdateMarker(marker);
        return marker;
    }

    public void RemoveMarker(NavMarker marker)
    {
        if (marker == null) return;
        m_markers.Remove(marker);
        UnityEngine.Object.Destroy(marker.gameObject);
    }

    /// <summary>The game's per-frame update: markers follow their objects on screen.</summary>
    public void UpdateMarkers()
    {
        m_markers.RemoveAll(marker => marker == null);
        foreach (var marker in m_markers.ToArray())
        {
            if (marker.m_removeAt > 0f && Time.time >= marker.m_removeAt) RemoveMarker(marker);
            else UpdateMarker(marker);
        }
    }

    private void UpdateMarker(NavMarker marker)
    {
        var tracked = marker.m_trackingObj;
        var eye = PlayerManager.GetLocalPlayerAgent()?.FPSCamera;
        var camera = eye != null ? eye.Camera : null;
        if (tracked == null || camera == null) return;
        var world = tracked.transform.position;
        var viewport = camera.WorldToViewportPoint(world);
        var onScreen = viewport.z > 0f;
        if (marker.m_visible && marker.gameObject.activeSelf != onScreen) marker.gameObject.SetActive(onScreen);
        marker.transform.localPosition = new Vector3((viewport.x - 0.5f) * Screen.width, (viewport.y - 0.5f) * Screen.height, 0f);
        if (marker.m_distance != null)
            marker.m_distance.text = Math.Round(Vector3.Distance(eye!.transform.position, world)) + "m";
    }
}

/// <summary>Puts a marker on a GameObject (a teammate) and keeps its extra line up to date.</summary>
public partial class PlaceNavMarkerOnGO : MonoBehaviour
{
    public NavMarker? m_marker;

    public PlayerAgent? m_player;

    public NavMarkerOption m_option = NavMarkerOption.Title | NavMarkerOption.PlayerName | NavMarkerOption.ExtraInfo;

    public void PlaceMarker()
    {
        var layer = GuiManager.NavMarkerLayer;
        if (layer == null || m_marker != null) return;
        m_marker = layer.PlaceCustomMarker(m_option, gameObject, m_player != null ? m_player.PlayerName : gameObject.name, 0f);
        if (m_marker != null && m_player != null) m_marker.SetColor(PlayerManager.GetStaticPlayerColor(m_player.PlayerSlotIndex));
    }

    /// <summary>Writes the teammate's name and health onto the marker.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateExtraInfo()
    {
        if (m_marker == null || m_player == null) return;
        var damage = m_player.Damage;
        var health = damage != null && damage.HealthMax > 0f ? damage.Health / damage.HealthMax : 0f;
        m_marker.m_extraInfo = m_player.PlayerName + " " + Math.Round(health * 100f) + "%";
        m_marker.SetTitle(m_player.PlayerName);
    }

    /// <summary>Unity calls this when the object goes; the game takes its marker away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_marker != null) GuiManager.NavMarkerLayer?.RemoveMarker(m_marker);
        m_marker = null;
    }
}

// ---- the GUI shader's glass ----

/// <summary>The settings of the glass the game's GUI is drawn on (curve, reflections, opacity).</summary>
public partial class UI_Apply : MonoBehaviour
{
    public static float s_skewing = 0.12f;
    public static float s_reflectionAmount = 0.35f;
    public static float s_reflectionOpacity = 0.25f;
    public static float s_opacity = 0.9f;
    public static float s_pixelPatternOpacity = 0.15f;
    public static float s_mirrorOpacity = 0.1f;
    public static float s_backgroundIntensity = 0.5f;

    /// <summary>How many times the settings were pushed to the shader.</summary>
    public static int s_appliedCount;

    public static void SetParameters(float skewing, float reflectionAmount, float reflectionOpacity, float pixelPatternOpacity,
        float mirrorOpacity, float backgroundIntensity, float opacity)
    {
        s_skewing = skewing;
        s_reflectionAmount = reflectionAmount;
        s_reflectionOpacity = reflectionOpacity;
        s_pixelPatternOpacity = pixelPatternOpacity;
        s_mirrorOpacity = mirrorOpacity;
        s_backgroundIntensity = backgroundIntensity;
        s_opacity = opacity;
    }

    /// <summary>Hands the settings to the GUI shader as its globals.</summary>
    public static void ApplySetttings()
    {
        Shader.SetGlobalFloat("_UI_Skewing", s_skewing);
        Shader.SetGlobalFloat("_UI_ReflectionAmount", s_reflectionAmount);
        Shader.SetGlobalFloat("_UI_ReflectionOpacity", s_reflectionOpacity);
        Shader.SetGlobalFloat("_UI_Opacity", s_opacity);
        Shader.SetGlobalFloat("_UI_PixelPatternOpacity", s_pixelPatternOpacity);
        Shader.SetGlobalFloat("_UI_MirrorOpacity", s_mirrorOpacity);
        Shader.SetGlobalFloat("_UI_BackgroundIntensity", s_backgroundIntensity);
        s_appliedCount++;
    }
}
