// Stand-in for the game: its session network (SNet). The session is plain state the host sets: the
// local player, whether the session is in a lobby, and who is in it. Nothing goes over a network.
using UnityEngine;

namespace SNetwork
{
    public partial class SNet_Player : Il2CppSystem.Object
    {
        public string NickName = "";

        /// <summary>The player's network id; zero is no one.</summary>
        public ulong Lookup;

        /// <summary>The seat in the lobby, 0 to 3, or -1 with none.</summary>
        public int PlayerSlotIndex = -1;

        public Color PlayerColor = Color.white;

        /// <summary>Whether this is the player at this machine.</summary>
        public bool IsLocal => SNet.LocalPlayer is { } local && local.Pointer == Pointer;

        public override string ToString() => NickName;
    }

    public static partial class SNet
    {
        public static SNet_Player? LocalPlayer;

        public static bool IsInLobby;

        /// <summary>The players in the lobby, the local one included.</summary>
        public static readonly Il2CppSystem.Collections.Generic.List<SNet_Player> LobbyPlayers = new();
    }

    /// <summary>Keeps a state the session shares; here the state is simply set by the owner.</summary>
    public partial class SNet_StateReplicator<TState, TInteraction> : Il2CppSystem.Object where TState : struct
    {
        public TState State { get; set; }
    }
}
