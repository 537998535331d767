using ForgeCore;
using HarmonyLib;
using Il2CppInterop.Runtime;
using SNetwork;
using System;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>One teammate's row.</summary>
    public readonly struct TeammateState
    {
        internal TeammateState(
            SNetwork.SNet_Player player,
            string name,
            float health, bool downed, PlayerHold held, bool alive,
            int slot, float infection, float ammo,
            bool speaking)
        {
            Player = player;
            Name = name; Health = health;
            Infection = infection;
            Downed = downed; Held = held; Alive = alive; Slot = slot;
            Ammo = ammo; Speaking = speaking;
        }

        public float Infection { get; }

        /// <summary>Their ammo pack, 0..1, or negative when it can't be read.</summary>
        public float Ammo { get; }

        public bool Speaking { get; }

        /// <summary>The player themselves.</summary>
        public SNet_Player Player { get; }

        public string Name { get; }

        /// <summary>0..1 of their whole bar.</summary>
        public float Health { get; }

        public bool Downed { get; }

        /// <summary>Held -- stunned or grabbed -- on top of whatever else they are.</summary>
        public PlayerHold Held { get; }

        public bool Alive { get; }

        /// <summary>
        /// Where this one is shown in the game's own teammate rows; the list is ordered by it.
        /// </summary>
        public int Slot { get; }
    }

    /// <summary>
    /// The other players: who they are, how they are doing, their ammo, and whether
    /// they are speaking.
    /// </summary>
    public sealed class GameTeammates
    {
        private const int Max = 8;

        private readonly TeammateState[] _states = new TeammateState[Max];
        private readonly Cache[] _cache = new Cache[Max];

        private int _count;
        private float _nextNames, _nextSlow;
        private ulong _speaker;
        private bool _namesDue, _slowDue;

        /// <summary>
        /// What is known about one of them, carried between reads.
        /// </summary>
        private struct Cache
        {
            internal nint Agent;
            internal int Frame;
            internal string Name;
            internal float Ammo;
            internal bool Speaking;
        }

        /// <summary>Frame-gated like the local reads, so the list is the same whoever asks in a frame.</summary>
        private int _frame = -1;

        internal GameTeammates() { }

        public int Count { get { Read(); return _count; } }

        public TeammateState Get(int index)
        {
            Read();
            if ((uint)index >= (uint)_count) throw new ArgumentOutOfRangeException(nameof(index));
            return _states[index];
        }

        /// <summary>
        /// Whether the game has them downed.
        /// </summary>
        internal static bool IsDowned(Player.PlayerAgent agent) => Players.Motion(agent) == PlayerMotion.Downed;

        /// <summary>
        /// Whether they are stunned or grabbed; None otherwise.
        /// </summary>
        internal static PlayerHold HoldOf(Player.PlayerAgent agent) => Players.Motion(agent) switch
        {
            PlayerMotion.Stunned => PlayerHold.Stunned,
            PlayerMotion.Grabbed or PlayerMotion.HoldGrabbed or PlayerMotion.GrabAiming => PlayerHold.Grabbed,
            _ => PlayerHold.None,
        };

        // Indexed by agent, not arrival order. An empty entry, or one not read this
        // frame, is retaken for an agent not yet cached.
        private int CacheOf(nint agent)
        {
            // Takes the first empty or not-yet-refreshed entry. Entries refreshed this frame
            // belong to teammates already read, so they are kept.
            int stale = -1;
            for (int i = 0; i < Max; i++)
            {
                if (_cache[i].Agent == agent) return i;
                if (stale < 0 && (_cache[i].Agent == 0 || _cache[i].Frame != _frame)) stale = i;
            }

            // When every entry is live this frame, entry 0 is overwritten; ReadTeammate stops at
            // Max teammates, so this only happens when the list is full.
            stale = Math.Max(stale, 0);
            // A null Name marks the entry as fresh, so the next read fetches its name, ammo and
            // voice at once instead of waiting for the timers.
            _cache[stale] = new Cache { Agent = agent, Frame = _frame, Name = null, Ammo = -1f };
            return stale;
        }

        private void Read()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            // Reset before the try block, so a read that throws leaves an empty list, not a
            // partial one from the last frame.
            _count = 0;

            try
            {
                float now = Frame.UnscaledTime;
                _namesDue = now >= _nextNames;
                // Names are polled once a second; ammo and the current speaker four times a
                // second. Health and state are read every frame.
                if (_namesDue) _nextNames = now + 1f;
                _slowDue = now >= _nextSlow;
                if (_slowDue)
                {
                    _nextSlow = now + 0.25f;
                    _speaker = Speaker();
                }

                Players.Each<GameTeammates>(this, static (self, info) => self.ReadTeammate(info));

                // Sorted by the slot the game shows them in.
                for (int i = 1; i < _count; i++)
                    for (int j = i; j > 0 && _states[j].Slot < _states[j - 1].Slot; j--)
                        (_states[j], _states[j - 1]) = (_states[j - 1], _states[j]);
            }
            catch (Exception e) { Plugin.Error("ui-reading-teammates-failed", $"Reading the teammates failed: {e}"); }
        }

        private void ReadTeammate(ForgeCore.PlayerInfo info)
        {
            var player = info.Agent;
            // Extra players beyond Max are dropped, and the local player is always left out of the
            // list.
            if (_count >= Max || info.IsLocal) return;

            int slot = CacheOf(player.Pointer);
            bool fresh = _cache[slot].Name == null;
            _cache[slot].Frame = _frame;
            if (fresh || _namesDue) _cache[slot].Name = player.PlayerName ?? "";

            var sn = player.Owner;
            if (fresh || _slowDue)
            {
                _cache[slot].Ammo = AmmoOf(sn);
                // Speaking is matched by lookup, and a zero lookup means nobody, so it never
                // matches.
                _cache[slot].Speaking = _speaker != 0 && sn != null && sn.Lookup == _speaker;
            }

            string name = _cache[slot].Name ?? "";

            var damage = player.Damage;
            float health = damage != null && damage.HealthMax > 0f ? Ease.Clamp01(damage.Health / damage.HealthMax) : 0f;
            // Infection reads -1 when there is no damage component, while health reads 0 in that
            // case.
            float infection = damage != null ? Ease.Clamp01(damage.Infection) : -1f;
            _states[_count++] = new TeammateState(
                player.Owner, name, health, IsDowned(player), HoldOf(player), player.Alive, info.Slot, infection, _cache[slot].Ammo, _cache[slot].Speaking);
        }

        /// <summary>
        /// Who the game says is speaking, by lookup; 0 when nobody.
        /// </summary>
        private static ulong Speaker()
        {
            var chat = PlayerChatManager.Current;
            var sn = chat != null && !chat.WasCollected ? chat.CurrentSNetSpeaker : null;
            return sn != null ? sn.Lookup : 0;
        }

        /// <summary>
        /// Their pack's ammo, standard and special together, 0..1; negative when it
        /// can't be read.
        /// </summary>
        private static float AmmoOf(SNet_Player owner)
        {
            // Returns -1 for any missing link in the chain; a pack with standard ammo but no
            // special ammo counts the special part as 0 of 0.
            if (owner == null || !Player.PlayerBackpackManager.TryGetBackpack(owner, out var pack) || pack == null) return -1f;
            var storage = pack.AmmoStorage;
            var standard = storage?.StandardAmmo;
            if (standard == null) return -1f;
            var special = storage.SpecialAmmo;
            return TeammateAmmo.Rel(standard.AmmoInPack, standard.AmmoMaxCap, special?.AmmoInPack ?? 0f, special?.AmmoMaxCap ?? 0f);
        }
    }
}
