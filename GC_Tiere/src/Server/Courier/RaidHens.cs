/*
 * Builds a combat hen prefab from the vanilla hen, with the boar's items and a more aggressive AI,
 * and registers a non-random event that spawns it. Init waits for vanilla prefabs. CreatePrefab
 * then stores the result in the static prefab field, and AddEvent needs that field before it adds
 * the event when RandEventSystem awakes. Raid hens are recognised by the prefab hash on their ZDO.
 * Their StartAttack is replaced by Peck, which builds and deals the hit directly, and the IsEnemy
 * patch narrows their hostility to players in both directions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace GC.Server.Courier;

/// <summary>Kampfhühner: eine kampffähige Henne mit dem Angriff des Wildschweins und ein eigener Raid mit ihr.</summary>
internal static class RaidHens
{
    /// <summary>
    /// Name of the cloned prefab; its stable hash identifies raid hens in Is.
    /// </summary>
    internal const string Prefab = "GC_RaidHen";
    /// <summary>
    /// Event name used for the duplicate check in AddEvent, and excluded from random choice in
    /// Raids.
    /// </summary>
    internal const string EventName = "gc_hen_raid";
    private static readonly int PrefabHash = StringExtensionMethods.GetStableHashCode(Prefab);
    /// <summary>
    /// Stays null until CreatePrefab succeeds, and AddEvent does nothing while it is null.
    /// </summary>
    private static GameObject? prefab;

    internal static void Init()
        => PrefabManager.OnVanillaPrefabsAvailable += CreatePrefab;

    private static void CreatePrefab()
    {
        // Unsubscribed first, so the prefab is built at most once even if the event fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefab;
        try
        {
            var boar = PrefabManager.Instance.GetPrefab("Boar");
            var hen = PrefabManager.Instance.CreateClonedPrefab(Prefab, "Hen");
            if (hen == null || boar == null)
            {
                ServerPlugin.Log.LogWarning("Kampfhühner: Henne oder Wildschwein fehlt, der Hühner-Raid entfällt.");
                return;
            }
            // Every component of these five types is removed from the clone before it is rebuilt.
            foreach (System.Type part in new System.Type[] { typeof(Tameable), typeof(Procreation), typeof(CharacterDrop), typeof(Growup), typeof(EggGrow) })
            {
                foreach (var unwanted in hen.GetComponents(part)) Object.DestroyImmediate(unwanted);
            }
            var source = boar.GetComponent<Character>();
            var sourceHuman = boar.GetComponent<Humanoid>();
            var sourceAi = boar.GetComponent<MonsterAI>();
            // The hen's Character is replaced by a Humanoid, which carries the item fields set
            // below.
            var humanoid = MakeHumanoid(hen);
            var monsterAi = hen.GetComponent<MonsterAI>();
            // On failure the half-built clone is destroyed and no prefab is stored, so the hen
            // raid is never added.
            if (humanoid == null || monsterAi == null || sourceHuman == null || sourceAi == null)
            {
                ServerPlugin.Log.LogWarning("Kampfhühner: Henne lässt sich nicht kampffähig machen, der Hühner-Raid entfällt.");
                Object.DestroyImmediate(hen);
                return;
            }
            humanoid.m_name = "$gc_raidhen";
            // Without a boar Character the faction falls back to forest monsters and the health
            // stays the hen's own.
            humanoid.m_faction = source != null ? source.m_faction : Character.Faction.ForestMonsters;
            // Health is the larger of the two values, so the hen is never below the boar.
            humanoid.m_health = source != null ? Mathf.Max(humanoid.m_health, source.m_health) : humanoid.m_health;
            // The boar's default items supply the weapon that Peck later reads through
            // GetCurrentWeapon.
            humanoid.m_defaultItems = sourceHuman.m_defaultItems;
            // Random gear lists are emptied, so only the default items remain as equipment.
            humanoid.m_randomWeapon = System.Array.Empty<GameObject>();
            humanoid.m_randomArmor = System.Array.Empty<GameObject>();
            humanoid.m_randomShield = System.Array.Empty<GameObject>();
            humanoid.m_randomSets = System.Array.Empty<Humanoid.ItemSet>();
            humanoid.m_tolerateWater = true;
            // The AI hunts players and ignores player structures, sees, hears and is alerted from
            // at least 30, 30 and 20 units, and does not flee from low health, fire or unreachable
            // targets.
            monsterAi.m_enableHuntPlayer = true;
            monsterAi.m_attackPlayerObjects = false;
            monsterAi.m_viewRange = Mathf.Max(sourceAi.m_viewRange, 30F);
            monsterAi.m_hearRange = Mathf.Max(sourceAi.m_hearRange, 30F);
            monsterAi.m_alertRange = Mathf.Max(sourceAi.m_alertRange, 20F);
            monsterAi.m_fleeIfLowHealth = 0F;
            monsterAi.m_fleeIfNotAlerted = false;
            monsterAi.m_fleeIfHurtWhenTargetCantBeReached = false;
            monsterAi.m_avoidFire = false;
            monsterAi.m_afraidOfFire = false;
            // An empty list means the hen consumes no items.
            monsterAi.m_consumeItems = new List<ItemDrop>();
            // Circling, intercept, chase and attack timing are copied from the boar.
            monsterAi.m_circleTargetInterval = sourceAi.m_circleTargetInterval;
            monsterAi.m_circleTargetDuration = sourceAi.m_circleTargetDuration;
            monsterAi.m_circleTargetDistance = sourceAi.m_circleTargetDistance;
            monsterAi.m_interceptTimeMin = sourceAi.m_interceptTimeMin;
            monsterAi.m_interceptTimeMax = sourceAi.m_interceptTimeMax;
            monsterAi.m_maxChaseDistance = sourceAi.m_maxChaseDistance;
            monsterAi.m_minAttackInterval = sourceAi.m_minAttackInterval;
            // Registered so the prefab can be spawned by name; the static field is set only after
            // registration.
            PrefabManager.Instance.AddPrefab(new CustomPrefab(hen, false));
            prefab = hen;
            ServerPlugin.Log.LogInfo($"Kampfhühner: {Prefab} angelegt (Leben {humanoid.m_health:0}, Angriff des Wildschweins).");
        }
        catch (Exception exception)
        {
            // Any exception leaves prefab null, so no raid is added.
            ServerPlugin.Log.LogWarning($"Kampfhühner: nicht angelegt: {exception}");
        }
    }

    /// <summary>Die Bauklassen Character und Humanoid schließen sich aus, also wird die Glucke mit ihrem Zustand zum Humanoid umgebaut.</summary>
    private static Humanoid? MakeHumanoid(GameObject hen)
    {
        var character = hen.GetComponent<Character>();
        if (character == null) return null;
        // A component that is already a Humanoid is returned unchanged.
        if (character is Humanoid existing) return existing;
        var humanoid = hen.AddComponent<Humanoid>();
        // Walks Character and each base class up to, but not including, MonoBehaviour, copying
        // every declared instance field, public or not, onto the new Humanoid; fields declared by
        // Humanoid itself keep their defaults.
        for (System.Type? type = typeof(Character); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                field.SetValue(humanoid, field.GetValue(character));
            }
        }
        // Destroyed immediately, so the clone never holds both components when it is registered.
        Object.DestroyImmediate(character);
        return humanoid;
    }

    /// <summary>Trägt den Hühner-Raid einmalig in die Raids ein, sobald die Henne angelegt ist.</summary>
    internal static void AddEvent(RandEventSystem events)
    {
        // Skipped while the prefab is missing or when an event with this name already exists, so
        // repeated Awake calls add it only once.
        if (prefab == null || events.m_events.Any(e => e is not null && e.m_name == EventName)) return;
        // The event lasts 120, covers a range of 96 and never starts on its own because m_random
        // is false. Its biome mask int.MaxValue sets all 31 low bits, so any biome flag matches.
        // Raids starts it through GetEvent.
        var random = new RandomEvent
        {
            m_name = EventName,
            m_enabled = true,
            m_random = false,
            m_duration = 120F,
            m_nearBaseOnly = false,
            m_pauseIfNoPlayerInArea = true,
            m_eventRange = 96F,
            m_spawnerDelay = 2F,
            m_biome = (Heightmap.Biome)int.MaxValue,
            m_startMessage = "$gc_henraid_start",
            m_endMessage = "$gc_henraid_end",
            m_forceMusic = Sounds.MusicBattle,
            m_forceEnvironment = ""
        };
        // A single spawner: groups of 3 to 6 raid hens, at most 10 alive, every 3 at a 100 percent
        // chance, 8 to 25 units out, by day and night, in and out of forest, inside bases, hunting
        // players, at levels 1 to 3.
        random.m_spawn.Add(new SpawnSystem.SpawnData
        {
            m_name = "GC_RaidHens",
            m_enabled = true,
            m_prefab = prefab,
            m_biome = (Heightmap.Biome)int.MaxValue,
            m_biomeArea = Heightmap.BiomeArea.Everything,
            m_maxSpawned = 10,
            m_spawnInterval = 3F,
            m_spawnChance = 100F,
            m_spawnDistance = 4F,
            m_spawnRadiusMin = 8F,
            m_spawnRadiusMax = 25F,
            m_groupSizeMin = 3,
            m_groupSizeMax = 6,
            m_groupRadius = 4F,
            m_spawnAtDay = true,
            m_spawnAtNight = true,
            m_minAltitude = 0F,
            m_maxAltitude = 1000F,
            m_maxTilt = 45F,
            m_inForest = true,
            m_outsideForest = true,
            m_canSpawnCloseToPlayer = true,
            m_insidePlayerBase = true,
            m_huntPlayer = true,
            m_groundOffset = 0.5F,
            m_minLevel = 1,
            m_maxLevel = 3
        });
        // The event is added only after its spawner is complete.
        events.m_events.Add(random);
    }

    /// <summary>Eine Henne mit diesem Prefab ist die Kampfvariante.</summary>
    internal static bool Is(Character? character)
    {
        // A null character, view or ZDO counts as not a raid hen.
        var nview = character != null ? character.m_nview : null;
        var zdo = nview != null ? nview.GetZDO() : null;
        // Identity rests on the ZDO's prefab hash, so it holds for every instance of the clone.
        return zdo is not null && zdo.GetPrefab() == PrefabHash;
    }

    /// <summary>Zeitpunkt des letzten Glucksens je Henne.</summary>
    private static readonly Dictionary<int, float> LastCluck = new();

    /// <summary>Schnabelhieb auf einen Spieler in Reichweite, mit Sprung nach vorn und Glucksen.</summary>
    internal static bool Peck(Humanoid hen, Character? target)
    {
        // The weapon comes from the default items; without one there is no attack.
        var weapon = hen.GetCurrentWeapon();
        var ai = hen.GetBaseAI() as MonsterAI;
        // The explicit target wins; otherwise the AI's current target creature is used.
        var victim = target != null ? target : (ai != null ? ai.m_targetCreature : null);
        // Only living players are pecked, and only by a living hen.
        if (weapon == null || victim == null || !victim.IsPlayer() || victim.IsDead() || hen.IsDead()) return false;
        // Reach adds both radii and 0.4 to the weapon's AI range; e.g. range 1.5 with radii 0.4
        // and 0.3 gives 2.6.
        var reach = weapon.m_shared.m_aiAttackRange + victim.GetRadius() + hen.GetRadius() + 0.4F;
        var toward = victim.transform.position - hen.transform.position;
        if (toward.magnitude > reach) return false;
        // Marks the weapon and the hen as having just attacked and fought.
        weapon.m_lastAttackTime = Time.time;
        hen.m_timeSinceLastAttack = 0F;
        hen.m_lastCombatTimer = 0F;
        // The hit is assembled from the weapon's shared data; the status effect is attached
        // whenever its chance is 1 or more, otherwise only when a random roll falls below the
        // chance.
        var hit = new HitData
        {
            m_damage = weapon.GetDamage(),
            m_point = victim.GetCenterPoint(),
            m_dir = toward.normalized,
            m_pushForce = weapon.m_shared.m_attackForce,
            m_backstabBonus = weapon.m_shared.m_backstabBonus,
            m_toolTier = (short)weapon.m_shared.m_toolTier,
            m_staggerMultiplier = 1F,
            m_blockable = weapon.m_shared.m_blockable,
            m_dodgeable = weapon.m_shared.m_dodgeable,
            m_skill = weapon.m_shared.m_skillType,
            m_skillLevel = hen.GetSkillLevel(weapon.m_shared.m_skillType),
            m_itemLevel = (short)weapon.m_quality,
            m_statusEffectHash = weapon.m_shared.m_attackStatusEffect != null && (weapon.m_shared.m_attackStatusEffectChance >= 1F || Random.value < weapon.m_shared.m_attackStatusEffectChance) ? weapon.m_shared.m_attackStatusEffect.NameHash() : 0,
            m_hitType = HitData.HitType.EnemyHit
        };
        // Damage scales by 1 plus 0.5 per level above 1: level 1 gives 1, level 3 gives 2.
        hit.m_damage.Modify(1F + (Mathf.Max(0, hen.GetLevel() - 1) * 0.5F));
        hit.SetAttacker(hen);
        victim.Damage(hit);
        var body = hen.m_body;
        // A velocity change of 3.2 upward and 2.2 toward the victim makes the hop, independent of
        // the body's mass.
        if (body != null) body.AddForce((Vector3.up * 3.2F) + (toward.normalized * 2.2F), ForceMode.VelocityChange);
        var id = hen.GetInstanceID();
        // At most one cluck per hen every 1.5 seconds, keyed by Unity instance id.
        if (!LastCluck.TryGetValue(id, out var last) || Time.time - last > 1.5F)
        {
            LastCluck[id] = Time.time;
            // Either sound is chosen with even odds.
            Show.Local(Random.value < 0.5F ? "sfx_chicken_idle_wingflap" : "sfx_chicken_hurt", hen.transform.position, Quaternion.identity, 1F, null, 20F);
        }
        // Clearing the whole map once it passes 200 entries bounds its size, at the cost of some
        // hens clucking again early.
        if (LastCluck.Count > 200) LastCluck.Clear();
        return true;
    }
}

[HarmonyPatch(typeof(RandEventSystem), nameof(RandEventSystem.Awake))]
internal static class RaidHenEventPatch
{
    private static void Postfix(RandEventSystem __instance)
    {
        // Runs after each RandEventSystem.Awake; the name check in AddEvent prevents duplicates,
        // and errors are only logged.
        try { RaidHens.AddEvent(__instance); }
        catch (Exception exception) { ServerPlugin.Log.LogWarning("Kampfhühner: Raid nicht eingetragen: " + exception.Message); }
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
internal static class RaidHenAttackPatch
{
    /// <summary>
    /// High priority places this prefix ahead of normal-priority prefixes on StartAttack.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static bool Prefix(Humanoid __instance, Character target, ref bool __result)
    {
        // Other humanoids run the original attack.
        if (!RaidHens.Is(__instance)) return true;
        try { __result = RaidHens.Peck(__instance, target); }
        catch (Exception exception) { __result = false; ServerPlugin.Log.LogWarning("Kampfhühner: Angriff: " + exception.Message); }
        // False skips the original StartAttack; __result carries whether the peck landed, and
        // false on error.
        return false;
    }
}

/// <summary>Kampfhühner sind nur Spielern feind, und nur Spieler sind ihnen feind.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new Type[] { typeof(Character), typeof(Character) })]
internal static class RaidHenEnemyPatch
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // Only true results are narrowed, so this patch never makes two characters enemies.
        if (!__result || a == null || b == null) return;
        // A raid hen is an enemy only of players, whichever argument it is.
        if (RaidHens.Is(a)) { __result = b.IsPlayer(); return; }
        if (RaidHens.Is(b)) __result = a.IsPlayer();
    }
}
