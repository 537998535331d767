// Stand-in for the game: its data blocks and the objective data the HUD reads. Plain data the host
// fills in; the texts are the ones a data block would carry.
namespace GameData
{
    public partial class ItemDataBlock : Il2CppSystem.Object
    {
        public uint persistentID;
        public string name = "";
        public string publicName = "";
    }

    /// <summary>Where a layer's objective stands.</summary>
    public enum eWardenSubObjectiveStatus
    {
        FindLocationInfo,
        FindLocationInfoHelp,
        GoToZone,
        GoToZoneHelp,
        InZoneFindItem,
        InZoneFindItemHelp,
        SolveItem,
        SolveItemHelp,
        GoToWinCondition,
        GoToWinConditionHelp,
    }

    /// <summary>One layer's objective: its main text and the text of each step.</summary>
    public partial class WardenObjectiveDataBlock : Il2CppSystem.Object
    {
        public string FindLocationInfo = "";
        public string FindLocationInfoHelp = "";
        public string GoToZone = "";
        public string GoToZoneHelp = "";
        public string InZoneFindItem = "";
        public string InZoneFindItemHelp = "";
        public string SolveItem = "";
        public string SolveItemHelp = "";
        public string GoToWinCondition = "";
        public string GoToWinConditionHelp = "";

        /// <summary>The step's text as authored.</summary>
        public string TextFor(eWardenSubObjectiveStatus status) => status switch
        {
            eWardenSubObjectiveStatus.FindLocationInfo => FindLocationInfo,
            eWardenSubObjectiveStatus.FindLocationInfoHelp => FindLocationInfoHelp,
            eWardenSubObjectiveStatus.GoToZone => GoToZone,
            eWardenSubObjectiveStatus.GoToZoneHelp => GoToZoneHelp,
            eWardenSubObjectiveStatus.InZoneFindItem => InZoneFindItem,
            eWardenSubObjectiveStatus.InZoneFindItemHelp => InZoneFindItemHelp,
            eWardenSubObjectiveStatus.SolveItem => SolveItem,
            eWardenSubObjectiveStatus.SolveItemHelp => SolveItemHelp,
            eWardenSubObjectiveStatus.GoToWinCondition => GoToWinCondition,
            eWardenSubObjectiveStatus.GoToWinConditionHelp => GoToWinConditionHelp,
            _ => "",
        };
    }

    public enum eWardenObjectiveEventType
    {
        None,
    }

    public partial class WorldEventConditionPair : Il2CppSystem.Object
    {
        /// <summary>The condition an event waits for; -1 is none.</summary>
        public int ConditionIndex = -1;
    }

    /// <summary>One scripted event of a level; an intel line is shown when WardenIntel has text.</summary>
    public partial class WardenObjectiveEventData : Il2CppSystem.Object
    {
        public eWardenObjectiveEventType Type;
        public WorldEventConditionPair Condition = new();
        public LocalizedText? WardenIntel;
        public float Duration;
    }
}

namespace Gear
{
    /// <summary>A piece of gear as its parts' ids, with the names the game shows for it.</summary>
    public partial class GearIDRange : Il2CppSystem.Object
    {
        public string PublicGearName = "";
        public string ArchetypeName = "";
        public string Description = "";
        public string PlayfabItemName = "";
    }
}

/// <summary>Draws gear icons off-screen; a job loads a gear's model, then renders its icons.</summary>
public partial class GearIconRendering : UnityEngine.MonoBehaviour
{
    public partial class IconRenderJob : Il2CppSystem.Object
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<IconRenderSettings> datas = new(0);
        public Gear.GearIDRange? gearToRender;
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<IconRenderJobResult>? results;
        public bool asyncLoadingStarted;
        public bool asyncLoadingDone;
        public UnityEngine.GameObject? loadedGearGO;
    }
}

/// <summary>How one icon of a gear is framed.</summary>
public partial class IconRenderSettings : Il2CppSystem.Object
{
    public int resolutionX = 512;
    public int resolutionY = 256;
}

public partial class IconRenderJobResult : Il2CppSystem.Object
{
    public Gear.GearIDRange? gearID;
    public UnityEngine.Texture2D? iconTexture;
}

namespace ChainedPuzzles
{
    /// <summary>Who must stand in a scan.</summary>
    public enum PlayerRequirement
    {
        None,
        All,
        Solo,
    }

    /// <summary>The scan's readout on the HUD; its counts are plain fields the scan (the host) sets.</summary>
    public partial class CP_Bioscan_Hud : UnityEngine.MonoBehaviour
    {
        public bool m_visible;
        public bool m_isClosestToPlayer;
        public int m_playersInScan;
        public int m_playersMax = 4;
        public PlayerRequirement m_playerRequirement;
        public bool m_localPlayerInScan;
        public bool m_hasAlarm;

        /// <summary>0 to 1.</summary>
        public float m_progress;

        public TMPro.TextMeshPro? m_text;

        /// <summary>The game's per-frame update writes the scan's readout.</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Update()
        {
            if (m_text == null) return;
            m_text.text = m_visible
                ? $"{Math.Round(m_progress * 100f)}%  {m_playersInScan}/{m_playersMax}"
                : "";
        }
    }
}

namespace TenCC.Utils
{
    /// <summary>A reusable character buffer the game writes messages into without making strings.</summary>
    public partial class CharBuffer : Il2CppSystem.Object
    {
        public Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<char> m_chars = new(new char[128]);
        public int m_length;

        public void Set(string text)
        {
            text ??= "";
            if (text.Length > m_chars.Length) m_chars = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<char>(new char[text.Length]);
            for (var i = 0; i < text.Length; i++) m_chars[i] = text[i];
            m_length = text.Length;
        }

        public override string ToString() => new(((char[])m_chars)!, 0, m_length);
    }
}
