using Agents;
using UnityEngine;

namespace ForgeUI;

internal static partial class LocalHits
{
    /// <summary>Before the game applies a hit: keeps the enemy and its health when the hitting agent is the
    /// local player and the hits are wanted.</summary>
    private static void Before(Dam_EnemyDamageBase target, Agent source)
    {
        // Cleared first, so a hit that is not the local player's leaves nothing for the postfix.
        _hitBase = IntPtr.Zero;
        if (!Wanted || source == null) return;
        // Another player's or a bot's hit has an owner that is not the local player.
        var player = source.TryCast<Player.PlayerAgent>();
        if (player == null || player.Owner == null || !player.Owner.IsLocal) return;
        _hitBase = target.Pointer;
        _hitBefore = target._Health_k__BackingField;
    }

    /// <summary>After the game applied the hit: hands the health it took and whether it killed to the hit
    /// feedback and the enemy bars.</summary>
    private static void After(Dam_EnemyDamageBase target, Vector3 position)
    {
        if (_hitBase == IntPtr.Zero || _hitBase != target.Pointer) return;
        _hitBase = IntPtr.Zero;
        var after = target._Health_k__BackingField;
        // Only the hit that took the last health counts as the kill; a hit on a body already at zero does not.
        var killed = _hitBefore > 0f && after <= 0f;
        HitFeedbacks.LocalHit(target.Pointer, _hitBefore - after, position, killed);
        EnemyHealthBars.Hit(target, _hitBefore, after);
    }
}
