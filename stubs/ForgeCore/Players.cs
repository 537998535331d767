// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: the players
// of the session read from the game (the local one, each one with its seat, how each moves) and the
// camera the local player sees the world through.
using Player;
using UnityEngine;

namespace ForgeCore;

/// <summary>One player as Players.Each gives it.</summary>
public readonly record struct PlayerInfo(PlayerAgent Agent, bool IsLocal, int Slot);

/// <summary>What the player's body is held in; Normal is any state none of the others names.</summary>
public enum PlayerMotion
{
    Normal,
    Downed,
    Stunned,
    Grabbed,
    HoldGrabbed,
    GrabAiming,
}

public static class Players
{
    /// <summary>The local player's agent, or null outside a level (or when it is gone).</summary>
    public static PlayerAgent? Local
    {
        get
        {
            var local = PlayerManager.GetLocalPlayerAgent();
            return local.Gone() ? null : local;
        }
    }

    /// <summary>Calls <paramref name="visit"/> with <paramref name="state"/> for each live player in the level (no allocation).</summary>
    public static void Each<T>(T state, Action<T, PlayerInfo> visit)
    {
        var agents = PlayerManager.PlayerAgentsInLevel;
        for (var i = 0; i < agents.Count; i++)
        {
            var agent = agents[i];
            if (agent.Gone()) continue;
            visit(state, new PlayerInfo(agent, agent.IsLocallyOwned, agent.PlayerSlotIndex));
        }
    }

    /// <summary>The player's locomotion state, as far as Forge UI tells states apart.</summary>
    public static PlayerMotion Motion(PlayerAgent agent)
    {
        var locomotion = agent.Gone() ? null : agent.Locomotion;
        if (locomotion.Gone()) return PlayerMotion.Normal;
        return locomotion.m_currentStateEnum switch
        {
            PLOC_State.Downed => PlayerMotion.Downed,
            PLOC_State.Stunned => PlayerMotion.Stunned,
            PLOC_State.Grabbed => PlayerMotion.Grabbed,
            PLOC_State.HoldGrabbed => PlayerMotion.HoldGrabbed,
            PLOC_State.GrabAiming => PlayerMotion.GrabAiming,
            _ => PlayerMotion.Normal,
        };
    }

    /// <summary>The camera on the local player's FPS camera object, or null without one.</summary>
    public static Camera? WorldCamera()
    {
        var view = Local?.FPSCamera;
        if (view.Gone()) return null;
        var camera = view.GetComponent<Camera>();
        return camera.Gone() ? null : camera;
    }
}
