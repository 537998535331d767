using ForgeCore;
using HarmonyLib;
using UnityEngine;

namespace ForgeUI
{
    /// <summary>
    /// The local player's vitals, read at most once per frame.
    /// </summary>
    public sealed class GameVitals
    {
        public float Health { get { Read(); return _health; } }

        public float Infection { get { Read(); return _infection; } }

        public bool Alive { get { Read(); return _alive; } }
        public bool Downed { get { Read(); return _downed; } }

        /// <summary>
        /// Someone is on them -- stunned or grabbed.
        /// </summary>
        public PlayerHold Held { get { Read(); return _held; } }

        /// <summary>
        /// Whether the game's HUD last showed the melee buff as active.
        /// </summary>
        public bool MeleeBuff { get; private set; }

        private float _health, _infection;
        private bool _alive, _downed;
        private PlayerHold _held;
        private int _frame = -1;

        internal GameVitals() { }

        private void Read()
        {
            if (_frame == Time.frameCount) return;
            _frame = Time.frameCount;
            // Reset before the try block, so a missing player or a throwing read shows zeros and
            // not last frame's values.
            _health = _infection = 0f;
            _alive = _downed = false;
            _held = PlayerHold.None;

            try
            {
                var player = Players.Local;
                if (player == null || player.WasCollected) return;

                var damage = player.Damage;
                if (damage != null)
                {
                    // A maximum of zero or less reads as empty health rather than dividing by
                    // zero.
                    _health = damage.HealthMax > 0f ? Ease.Clamp01(damage.Health / damage.HealthMax) : 0f;
                    _infection = Ease.Clamp01(damage.Infection);
                }
                _alive = player.Alive;
                _downed = GameTeammates.IsDowned(player);
                _held = GameTeammates.HoldOf(player);
            }
            catch (System.Exception e) { Plugin.Error("ui-reading-local-players-health-failed", $"Reading the local player's health failed: {e}"); }
        }

        /// <summary>
        /// Taken from the argument the game's own health display is given.
        /// </summary>
        [HarmonyPatch(typeof(PlayerGuiLayer), nameof(PlayerGuiLayer.UpdateHealth))]
        [PatchGroup(PatchGroup.Vitals)]
        private static class HealthShown
        {
            /// <summary>
            /// Taken from the game's own call rather than read, so the value stays as it was until
            /// the game next updates its health display.
            /// </summary>
            private static void Postfix(bool meleeBuffActive) => UIKit.Vitals.MeleeBuff = meleeBuffActive;
        }
    }
}
