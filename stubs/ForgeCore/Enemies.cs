// Replaces the maker's core plug-in (ForgeCore), written from Forge UI's calls alone: the live
// enemies of the level and how alert each is.
using Agents;
using EnemyAgent = Enemies.EnemyAgent;

namespace ForgeCore;

/// <summary>How alert an enemy is; the order matters (Idle &lt; Awake &lt; Hunting).</summary>
public enum EnemyAlert
{
    Idle,
    Awake,
    Hunting,
}

public static class Enemies
{
    /// <summary>The enemies whose objects are live and that are alive.</summary>
    public static IEnumerable<EnemyAgent> Live
    {
        get
        {
            foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyAgent>())
                if (!enemy.Gone() && enemy.Alive) yield return enemy;
        }
    }

    /// <summary>
    /// The enemy's alert level from its AI mode: off or hibernating is Idle, patrolling or scouting
    /// is Awake, aggressive is Hunting.
    /// </summary>
    public static EnemyAlert Alert(EnemyAgent enemy)
    {
        var ai = enemy.Gone() ? null : enemy.AI;
        if (ai.Gone()) return EnemyAlert.Idle;
        return ai.Mode switch
        {
            AgentMode.Agressive => EnemyAlert.Hunting,
            AgentMode.Patrolling or AgentMode.Scout => EnemyAlert.Awake,
            _ => EnemyAlert.Idle,
        };
    }
}
