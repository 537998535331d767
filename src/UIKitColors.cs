using Enemies;
using Player;
using UnityEngine;

namespace ForgeUI;

/// <summary>
/// The colours the UI panels are drawn in. Defaults stand in for the game's own interface
/// palette and are replaced by reads from the components the game already draws with.
///
/// <see cref="Text"/> and <see cref="Bright"/> are the neutral ramp: readable body text and
/// highlight text. <see cref="Warn"/>, <see cref="Alert"/> and <see cref="Good"/> are the state
/// colours, so an amber number means the same wherever it appears. <see cref="Accent"/> is the
/// headline colour. <see cref="Slab"/> and <see cref="Line"/> are the translucent plate and rule
/// every panel sits on. A read that fails is not tried again and leaves its defaults in place.
/// </summary>
public static class UIKitColors
{
    /// <summary>
    /// Each settable colour starts at a default and is replaced once by the matching game read in
    /// Refresh.
    /// </summary>
    public static Color GameText { get; private set; } = Hex(0xB8E2FA);
    public static Color Highlight { get; private set; } = Hex(0xE8A33C);
    public static Color Downed { get; private set; } = Hex(0xE24851);
    public static Color Grabbed { get; private set; } = new(0.98f, 0.78f, 0.25f, 1f);
    public static Color HealthGood { get; private set; } = Hex(0xB8E2FA);
    public static Color HealthBad { get; private set; } = Hex(0xE24851);
    private static readonly Color LevelFull = Hex(0x4FE36B);
    private static readonly Color LevelMid = Hex(0xFFD23C);
    private static readonly Color LevelEmpty = Hex(0xFF4D4D);
    public static Color Infection { get; private set; } = new(0.62f, 0.42f, 0.95f, 1f);
    public static Color MenuText { get; private set; } = Hex(0xB8E2FA);
    public static Color MenuOver { get; private set; } = Hex(0xFFFFFF);

    /// <summary>
    /// This array is written in place by ReadPlayers, so Player returns the game's colours after
    /// they are read.
    /// </summary>
    private static readonly Color[] Players =
    {
        // The player colours, opaque, in slot order, until the game's own are read.
        Hex(0xC23B3B),
        Hex(0x3BA35B),
        Hex(0x3B6BC2),
        Hex(0xC2A23B),
    };

    public static readonly Color Text = new(0.871f, 0.886f, 0.875f, 0.92f);
    public static readonly Color Bright = new(0.957f, 0.965f, 0.957f, 1.0f);
    public static readonly Color Dim = new(0.871f, 0.886f, 0.875f, 0.38f);

    public static readonly Color Accent = new(1.0f, 0.561f, 0.169f, 1.0f);
    public static readonly Color OnAccent = new(0.086f, 0.086f, 0.086f, 1.0f);
    public static Color Warn { get; private set; } = new(0.98f, 0.78f, 0.25f, 1.0f);
    public static Color Alert { get; private set; } = Hex(0xE24851);
    /// <summary>The success colour, read from the game's event log.</summary>
    public static Color Good { get; private set; } = new(0.5f, 0.86f, 0.5f, 1.0f);

    public static readonly Color Slab = new(0.588f, 0.604f, 0.596f, 0.20f);
    public static readonly Color Line = new(0.871f, 0.886f, 0.875f, 0.45f);
    public static readonly Color Shade = new(0.039f, 0.047f, 0.051f, 0.72f);

    /// <summary>An ice-blue tint, <c>#D9F2FA</c>.</summary>
    public static readonly Color Cockpit = new(0.851f, 0.949f, 0.980f, 1.0f);

    /// <summary>An orange, <c>#FF7A2E</c>.</summary>
    public static readonly Color Orange = new(1.0f, 0.478f, 0.18f, 1.0f);

    /// <summary>A cyan for warning levels.</summary>
    public static readonly Color Cyan = new(0.361f, 0.839f, 1.0f, 1.0f);

    /// <summary>The amber the stronger state colours use for a warning.</summary>
    public static readonly Color Amber = new(1.0f, 0.710f, 0.278f, 1.0f);

    public static readonly Color Red = new(1.0f, 0.231f, 0.231f, 1.0f);

    /// <summary>A muted teal.</summary>
    public static readonly Color Teal = new(0.310f, 0.541f, 0.580f, 1.0f);

    /// <summary>A dark blue plate colour.</summary>
    public static readonly Color Plate = new(0.031f, 0.075f, 0.102f, 1.0f);

    /// <summary>
    /// Share is clamped to 0..1, then blended empty to mid over the lower half and mid to full over
    /// the upper: 0.75 lands halfway between mid and full.
    /// </summary>
    public static Color Level(float share)
    {
        share = Mathf.Clamp01(share);

        return share >= 0.5f
            ? Color.Lerp(LevelMid, LevelFull, (share - 0.5f) * 2f)
            : Color.Lerp(LevelEmpty, LevelMid, share * 2f);
    }

    /// <summary>
    /// Wraps text in a rich-text colour tag, the form every game text component takes.
    /// </summary>
    public static string Tint(string text, Color colour) =>
        "<color=#" + ColorUtility.ToHtmlStringRGBA(colour) + ">" + text + "</color>";

    /// <summary>
    /// Each flag is set once its read succeeds or throws, and a set flag skips that read for good.
    /// </summary>
    private static bool _log;
    private static bool _status;
    private static bool _mate;
    private static bool _players;
    private static bool _prompt;
    private static bool _menu;

    /// <summary>
    /// Each source is read independently, so one that is not yet loaded leaves the others free to
    /// succeed.
    /// </summary>
    public static void Refresh()
    {
        if (!_log) _log = Read("the chat log line", () =>
        {
            // A missing layer or prefab returns false, so the read is retried on the next refresh.
            PUI_GameEventLog_Item? item = GuiManager.PlayerLayer?.m_gameEventLog?.m_logItemPrefab?
                .GetComponent<PUI_GameEventLog_Item>();

            if (item == null)
            {
                return false;
            }

            // Every read colour is forced opaque, so the game's alpha never leaks into the
            // palette.
            GameText = Opaque(item.m_colorGameEvent);
            Alert = Opaque(item.m_colorAlert);
            Good = Opaque(item.m_colorPositivePop);

            return true;
        });

        if (!_status) _status = Read("the player status", () =>
        {
            PUI_LocalPlayerStatus? status = GuiManager.PlayerLayer?.m_playerStatus;

            if (status == null)
            {
                return false;
            }

            HealthGood = Opaque(status.m_healthGood);
            HealthBad = Opaque(status.m_healthBad);
            Infection = Opaque(status.m_infectionHigh);

            return true;
        });

        if (!_mate) _mate = Read("a teammate status item", () =>
        {
            // The first teammate item under the player layer, else the layer's static one.
            Transform? layer = GuiManager.PlayerLayer?.Root;

            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<PUI_TeammateStatusItem>? items =
                layer == null ? null : layer.GetComponentsInChildren<PUI_TeammateStatusItem>(true);

            // A layer with no teammate items falls back to the static one, which may also be
            // absent.
            PUI_TeammateStatusItem? item = items != null && items.Length > 0
                ? items[0]
                : PlayerGuiLayer.s_teammate;

            if (item == null)
            {
                return false;
            }

            Downed = Opaque(item.m_noticeDowned);
            Grabbed = Opaque(item.m_noticeGrabbed);
            Warn = Opaque(item.m_noticeAmmoLow);

            return true;
        });

        // The player colours share their once-only flag with Player, so whichever runs first does
        // the read.
        ReadPlayers();

        if (!_prompt) _prompt = Read("the interaction prompt", () =>
        {
            PUI_InteractionPrompt? prompt = GuiManager.InteractionLayer?.m_interactPrompt;

            if (prompt == null)
            {
                return false;
            }

            Highlight = Opaque(prompt.m_colorButtonPrompt);

            return true;
        });

        if (!_menu) _menu = Read("the settings page", () =>
        {
            CellMenu.CM_PageBase? page = GuiManager.MainMenuLayer?.GetPage(eCM_MenuPage.Settings);

            if (page == null)
            {
                return false;
            }

            // The first item with colours for both states speaks for the whole menu.
            CellMenu.CM_Item? item = null;

            // Inactive children are included, so hidden rows still count.
            foreach (CellMenu.CM_Item candidate in page.GetComponentsInChildren<CellMenu.CM_Item>(true))
            {
                // The mod's own rows are skipped.
                if (candidate.gameObject.name.StartsWith("ForgeUI.", System.StringComparison.Ordinal))
                {
                    continue;
                }

                // The first colour of each state array is taken, so an empty array is passed over.
                if (candidate.m_textColorOrg != null && candidate.m_textColorOrg.Length > 0 &&
                    candidate.m_textColorOver != null && candidate.m_textColorOver.Length > 0)
                {
                    item = candidate;

                    break;
                }
            }

            if (item == null)
            {
                return false;
            }

            MenuText = Opaque(item.m_textColorOrg[0]);
            MenuOver = Opaque(item.m_textColorOver[0]);

            return true;
        });
    }

    /// <summary>
    /// One of the four player colours, read once a player manager is there.
    /// </summary>
    internal static Color Player(int slot)
    {
        ReadPlayers();

        // The slot is masked to 0..3, so any integer picks one of the four colours: 5 gives slot
        // 1.
        return Players[slot & 3];
    }

    private static void ReadPlayers()
    {
        if (!_players) _players = Read("the player colours", () =>
        {
            if (PlayerManager.Current == null)
            {
                return false;
            }

            for (int slot = 0; slot < 4; slot++)
            {
                Players[slot] = Opaque(PlayerManager.GetStaticPlayerColor(slot));
            }

            return true;
        });
    }

    /// <summary>
    /// Returns true when the read is done for good, on success and on failure alike; false means
    /// try again later.
    /// </summary>
    private static bool Read(string what, System.Func<bool> read)
    {
        try
        {
            return read();
        }
        catch (System.Exception error)
        {
            // Stop asking: a failing read would fail again on every refresh. The defaults stay.
            Plugin.Error("ui-reading-games-colours-from-failed-screenshot", "Reading the game's colours from " + what + " failed; the screenshot values stay: " + error.Message);

            // An exception counts as done, so the flag is set and the defaults stay.
            return true;
        }
    }

    private static Color Opaque(Color c) => new(c.r, c.g, c.b, 1f);

    /// <summary>
    /// Takes 0xRRGGBB and always gives an opaque colour: 0xFF8000 gives (1, 0.502, 0, 1).
    /// </summary>
    private static Color Hex(int rgb) =>
        new((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f, 1f);

    /// <summary>
    /// Any tone without its own colour falls back to Accent.
    /// </summary>
    public static Color Of(NoticeTone tone) => tone switch
    {
        NoticeTone.Good => Good,
        NoticeTone.Warn => Warn,
        NoticeTone.Alert => Alert,
        _ => Accent,
    };

    /// <summary>
    /// The state override every status meter shares: the warning and critical colours,
    /// or the normal one.
    /// </summary>
    public static Color Of(MeterTone tone, Color normal) => tone switch
    {
        MeterTone.Warn => Warn,
        MeterTone.Critical => Alert,
        _ => normal,
    };

    /// <summary>
    /// The same state colours in stronger forms: amber for a warning, red for critical,
    /// or the normal one.
    /// </summary>
    public static Color Tone(MeterTone tone, Color normal) => tone switch
    {
        MeterTone.Warn => Amber,
        MeterTone.Critical => Red,
        _ => normal,
    };

    /// <summary>
    /// The same colour with alpha scaled.
    /// </summary>
    public static Color Faded(Color colour, float alpha) =>
        new(colour.r, colour.g, colour.b, colour.a * alpha);
}
