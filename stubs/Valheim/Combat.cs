// Stand-in for the parts of Valheim's fighting that the courier's guards and battle hens reach: max health
// by level, boss bars, weapon hits, the creature AI's settings and the enemy test.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Character
{
    public static readonly int s_maxHealthHash = "max_health".GetStableHashCode();
    public bool m_dontHideBossHud, m_tolerateWater;
    public float m_timeSinceLastAttack, m_lastCombatTimer;
    public Rigidbody m_body;

    public float GetMaxHealthBase() { return m_health; }
    public void SetMaxHealth(float health) { if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_maxHealthHash, health); }
    public void SetupMaxHealth() { SetMaxHealth(GetMaxHealthBase() * GetLevel()); }
    public virtual float GetSkillLevel(Skills.SkillType skill) { return 0f; }
}

public partial class Humanoid
{
    [Serializable]
    public class ItemSet { public string m_name = ""; public GameObject[] m_items = new GameObject[0]; }
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0], m_randomArmor = new GameObject[0], m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];

    // The ragdoll takes nothing over from the body in the stand-in.
    public virtual void OnRagdollCreated(Ragdoll ragdoll) { }

    // A hit with the weapon in hand on a target within its reach.
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || target == null || IsDead()) return false;
        if (Vector3.Distance(transform.position, target.transform.position) > weapon.m_shared.m_aiAttackRange + target.GetRadius() + GetRadius()) return false;
        weapon.m_lastAttackTime = Time.time;
        // The hit lands at once with the weapon's base damages. The game starts an attack
        // animation, deals the damage later from that attack and scales it by skill.
        HitData hit = new HitData { m_damage = weapon.GetDamage(), m_point = target.GetCenterPoint(), m_skill = weapon.m_shared.m_skillType, m_hitType = HitData.HitType.EnemyHit };
        hit.SetAttacker(this);
        target.Damage(hit);
        return true;
    }
}

public partial class HitData
{
    public float m_backstabBonus = 1f, m_staggerMultiplier = 1f, m_skillLevel;
    public short m_toolTier, m_itemLevel;
    public bool m_blockable, m_dodgeable;
    public int m_statusEffectHash;
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public DamageTypes GetDamage() { return m_shared.m_damages.Clone(); }
        public partial class SharedData
        {
            public float m_aiAttackRange = 2f, m_attackForce, m_backstabBonus = 1f, m_attackStatusEffectChance = 1f;
            public bool m_blockable, m_dodgeable;
            public StatusEffect m_attackStatusEffect;
        }
    }
}

public partial class BaseAI
{
    public float m_hearRange = 9999f, m_alertRange = 9999f;
    public bool m_avoidFire, m_afraidOfFire;
    protected bool m_alerted;

    // Tamed creatures stand with the players; other factions are foes of each other.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.IsTamed() ? Character.Faction.Players : a.GetFaction();
        Character.Faction fb = b.IsTamed() ? Character.Faction.Players : b.GetFaction();
        return fa != fb;
    }
    public void Alert() { m_alerted = true; }
    public bool IsAlerted() { return m_alerted; }
}

public partial class MonsterAI
{
    public bool m_enableHuntPlayer, m_attackPlayerObjects = true, m_fleeIfNotAlerted, m_fleeIfHurtWhenTargetCantBeReached = true, m_despawnInDay;
    public float m_fleeIfLowHealth, m_circleTargetInterval, m_circleTargetDuration = 5f, m_circleTargetDistance = 10f;
    public float m_interceptTimeMin, m_interceptTimeMax, m_maxChaseDistance, m_minAttackInterval;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public void SetDespawnInDay(bool despawn) { m_despawnInDay = despawn; }
    public void SetHuntPlayer(bool hunt) { m_enableHuntPlayer = hunt; }
}
