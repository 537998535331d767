/*
 * Hooks the game's enemy damage with Harmony patches. One prefix and postfix pair wraps both the
 * bullet and the melee damage methods. The prefix hands the damaged base and the Agent argument to
 * Before, and the postfix hands the Vector3 argument to After. Those two calls share _hitBase and
 * _hitBefore within each hit. A separate postfix on the limb hit indicator reports weak-spot hits
 * to the hit feedback.
 */
using System;
using System.Collections.Generic;
using Agents;
using HarmonyLib;
using SNetwork;
using UnityEngine;

namespace ForgeUI;

/// Notices the local player hitting an enemy, for the hit feedback and the enemy
/// health bars.
internal static partial class LocalHits
{
    private static bool Wanted => EnemyHealthBars.WantsLocalHits || HitFeedbacks.WantsLocalHits;

    /// The enemy and its health found before the hit lands, read on the way out.
    private static nint _hitBase;
    private static float _hitBefore;

    internal static void LevelEnded()
    {
        // Enemy health bars are cleared only when they were used, while hit feedback is cleared at
        // every level end.
        if (EnemyHealthBars.Used)
        {
            EnemyHealthBars.Clear();
        }

        HitFeedbacks.Clear();
    }

    [PatchGroup(PatchGroup.LocalHits)]
    [HarmonyPatch]
    private static class HitPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            // Both methods share the Prefix and Postfix below, so their parameters must line up:
            // argument 1 must be an Agent and argument 2 a Vector3.
            yield return AccessTools.DeclaredMethod(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.BulletDamage));
            yield return AccessTools.DeclaredMethod(typeof(Dam_EnemyDamageBase), nameof(Dam_EnemyDamageBase.MeleeDamage));
        }

        private static void Prefix(Dam_EnemyDamageBase __instance, Agent __1)
        {
            try
            {
                Before(__instance, __1);
            }
            catch (Exception ex)
            {
                // Resetting _hitBase discards whatever the failed read left, so the shared state
                // starts empty again.
                _hitBase = IntPtr.Zero;
                Plugin.Error("ui-reading-local-players-hit-failed", $"Reading the local player's hit failed: {ex}");
            }
        }

        private static void Postfix(Dam_EnemyDamageBase __instance, Vector3 __2)
        {
            try
            {
                After(__instance, __2);
            }
            catch (Exception ex)
            {
                _hitBase = IntPtr.Zero;
                Plugin.Error("ui-reading-local-players-hit-failed", $"Reading the local player's hit failed: {ex}");
            }
        }
    }

    /// A weak-spot hit is read off the limb that showed it, and reported for the
    /// limb's enemy.
    [PatchGroup(PatchGroup.LocalHits)]
    [HarmonyPatch(typeof(Dam_EnemyDamageLimb), nameof(Dam_EnemyDamageLimb.ShowHitIndicator))]
    private static class WeakSpotPatch
    {
        private static void Postfix(Dam_EnemyDamageLimb __instance, bool __0)
        {
            // Only a true first argument counts as a weak-spot hit, and nothing is read unless hit
            // feedback wants local hits.
            if (!__0 || !HitFeedbacks.WantsLocalHits)
            {
                return;
            }

            try
            {
                var enemy = __instance.m_base;
                if (enemy != null)
                {
                    // The enemy is reported by its Il2Cpp pointer.
                    HitFeedbacks.Critical((nint)enemy.Pointer);
                }
            }
            catch (Exception ex)
            {
                Plugin.Error("ui-reading-local-players-weak-spot-hit", $"Reading the local player's weak-spot hit failed: {ex}");
            }
        }
    }
}
