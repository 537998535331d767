using Enemies;
using UnityEngine;

namespace ForgeUI;

internal static partial class EnemyHealthBars
{
    /// <summary>A hit the local player landed on an enemy: its bar is booked at the health after the hit,
    /// and the slot is pointed at the enemy when it held another.</summary>
    internal static void Hit(Dam_EnemyDamageBase target, float before, float after)
    {
        var style = Live;
        if (style == null) return;
        // The damage base is the key, as for the hit feedback. An evicted enemy's slot is taken over
        // whole by the Attach below.
        var slot = Book.Hit(target.Pointer, Time.time, before, after, target._HealthMax_k__BackingField,
            style.MaxBars, out _);
        if (Damage[slot] == null || Damage[slot].Pointer != target.Pointer) Attach(slot, target);
    }

    /// <summary>An enemy died, despawned or was destroyed: its bar goes at once.</summary>
    private static void Gone(EnemyAgent enemy)
    {
        for (var slot = 0; slot < EnemyBarBook.Capacity; slot++)
        {
            var damage = Damage[slot];
            if (ForgeCore.NativeObjects.Gone(damage) || damage.Owner == null || damage.Owner.Pointer != enemy.Pointer) continue;
            Book.Remove(Book.Bars[slot].Key);
            Detach(slot);
        }
    }
}
