// Stand-in for the game: agents (players and enemies) and enemy damage. An agent is a component on
// its GameObject; its state (alive, alert mode, health) is in plain fields the host sets. The damage
// methods the plug-in patches are real and do the game's plain part: take the health, show the hit
// indicator for the local player's hits, and kill the enemy at zero.
using System.Runtime.CompilerServices;
using Agents;
using Enemies;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Agents
{
    public partial class Agent : MonoBehaviour
    {
        public bool Alive { get; set; } = true;

        public virtual Vector3 Position => transform.position;

    }

    /// <summary>What an enemy is doing, from asleep to hunting.</summary>
    public enum AgentMode
    {
        Off,
        Hibernate,
        Patrolling,
        Scout,
        Agressive,
    }
}

namespace Enemies
{
    public partial class EnemyAgent : Agent
    {
        /// <summary>How much bigger than the standard body this enemy is drawn.</summary>
        public float SizeMultiplier = 1f;

        public EnemyAI AI = null!;

        public Dam_EnemyDamageBase Damage = null!;


        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDead()
        {
            Alive = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDespawn()
        {
            gameObject.SetActive(false);
        }

        /// <summary>Unity calls this when the enemy's object goes; the game lets go of the agent here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy()
        {
            Alive = false;
        }
    }

    /// <summary>The enemy's mind; Mode is its alert state, set by the host.</summary>
    public partial class EnemyAI : MonoBehaviour
    {
        public AgentMode Mode = AgentMode.Hibernate;

        public EnemyAgent m_enemyAgent = null!;

    }
}

/// <summary>The enemy's health and its limbs.</summary>
public partial class Dam_EnemyDamageBase : MonoBehaviour
{
    public EnemyAgent Owner = null!;

    public Il2CppReferenceArray<Dam_EnemyDamageLimb> DamageLimbs = new(0);

    // The interop shows the properties' backing fields as fields; the plug-in reads these.
    public float _Health_k__BackingField = 100f;
    public float _HealthMax_k__BackingField = 100f;

    public float Health
    {
        get => _Health_k__BackingField;
        set => _Health_k__BackingField = value;
    }

    public float HealthMax
    {
        get => _HealthMax_k__BackingField;
        set => _HealthMax_k__BackingField = value;
    }

    public bool IsImortal;


    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal,
        bool allowDirectionalBonus = false, int limbID = -1, float staggerMulti = 1f, float precisionMulti = 1f)
    {
        TakeDamage(dam);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MeleeDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, int limbID = -1,
        float staggerMulti = 1f, float precisionMulti = 1f, float sleeperMulti = 1f)
    {
        TakeDamage(dam);
    }

    private void TakeDamage(float dam)
    {
        if (!Owner || !Owner.Alive || IsImortal) return;
        Health = Math.Max(0f, Health - Math.Max(0f, dam));
        if (Health <= 0f) Owner.OnDead();
    }
}

public enum eLimbDamageType
{
    Normal,
    Weakspot,
    Armor,
}

/// <summary>One hittable part of an enemy; a weak spot multiplies the damage it passes on.</summary>
public partial class Dam_EnemyDamageLimb : MonoBehaviour
{
    public Dam_EnemyDamageBase m_base = null!;

    public eLimbDamageType m_type;

    public int m_limbID;

    public float m_weakspotDamageMulti = 3f;

    public float m_armorDamageMulti = 0.5f;


    /// <summary>The game's hit on this limb: multiplied by its kind, passed to the body, then shown to the shooter.</summary>
    public void BulletDamage(float dam, Agent sourceAgent, Vector3 position, Vector3 direction, Vector3 normal)
    {
        var multi = m_type switch
        {
            eLimbDamageType.Weakspot => m_weakspotDamageMulti,
            eLimbDamageType.Armor => m_armorDamageMulti,
            _ => 1f,
        };
        var total = dam * multi;
        var willDie = m_base.Health - total <= 0f;
        m_base.BulletDamage(total, sourceAgent, position, direction, normal, false, m_limbID);
        // The indicator follows the body's hit: the weak-spot reading restyles the number that hit made.
        if (sourceAgent is Player.PlayerAgent player && player.IsLocallyOwned)
            ShowHitIndicator(m_type == eLimbDamageType.Weakspot, willDie, position, m_type == eLimbDamageType.Armor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHitIndicator(bool hitWeakspot, bool willDie, Vector3 position, bool hitArmor)
    {
        GuiManager.CrosshairLayer?.ShowHitIndicator(hitWeakspot, willDie, hitArmor);
    }
}
