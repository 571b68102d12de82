/*
 * Spawns three greydwarf guards in a ring around a point and keeps them larger, boss-flagged and
 * stronger through Harmony patches on Character, Humanoid, Ragdoll and EnemyHud. Spawn writes a
 * bool mark into each guard's ZDO, and every patch recognises guards through Guards.Is reading
 * that mark, so the traits follow the ZDO through reloads and to other clients. Scale and boss
 * flags are plain component fields, so they are reapplied in Character.Awake. Health is adjusted
 * when max health is set up, and damage when a guard's hit lands. Ragdoll size travels as a float
 * on the ragdoll's ZDO, and boss HUD rows are stacked while a guard is among the bosses.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GC.Server.Courier;

/// <summary>Walküren-Wächter: drei Grauzwerge, doppelt so stark wie normale Gegner.</summary>
internal static class Guards
{
    /// <summary>
    /// Level passed to SetLevel; GuardHealthPatch also multiplies base health by the guard's level.
    /// </summary>
    internal const int Level = 3;
    internal const float HealthFactor = 2F;
    internal const float DamageFactor = 2F;
    /// <summary>
    /// Factor applied to localScale by Apply, also used to enlarge the guard's ragdoll.
    /// </summary>
    internal const float Scale = 2.6F;
    /// <summary>
    /// Radius of the ring that Spots lays out around the center.
    /// </summary>
    internal const float Distance = 12F;

    /// <summary>
    /// One guard per entry; Spots and Spawn make one ring slot per prefab, and the fixed 120 degree
    /// step spreads them evenly only for three.
    /// </summary>
    internal static readonly string[] Prefabs = { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman" };
    /// <summary>
    /// ZDO key of the bool mark read by Is; stored on the ZDO, the guard status persists with the
    /// object.
    /// </summary>
    internal static readonly int MarkHash = StringExtensionMethods.GetStableHashCode("gc_courier_guard");
    /// <summary>
    /// ZDO key holding the ragdoll's x scale, written by GuardRagdollPatch and read in
    /// Ragdoll.Awake.
    /// </summary>
    internal static readonly int RagdollScaleHash = StringExtensionMethods.GetStableHashCode("gc_courier_guard_ragdoll");

    /// <summary>Ringplätze der drei Grauzwerge im Abstand von 120 Grad um die Karre, auf Bodenhöhe.</summary>
    internal static Vector3[] Spots(Vector3 center, long playerId)
    {
        // The start angle comes from the player id, so the same player always gets the same ring
        // orientation; e.g. id 725 or -725 gives 5, placing guards at 5, 125 and 245 degrees.
        var start = Mathf.Abs(playerId % 360);
        var spots = new Vector3[Prefabs.Length];
        for (var number = 0; number < spots.Length; number++)
        {
            // Sin on x and Cos on z put angle 0 along +z; each spot lies Distance units from the
            // center in the XZ plane.
            var angle = (start + (number * 120F)) * Mathf.Deg2Rad;
            var spot = center + (new Vector3(Mathf.Sin(angle), 0F, Mathf.Cos(angle)) * Distance);
            // Without a zone system the spot keeps the center's height.
            if (ZoneSystem.instance != null) spot.y = ZoneSystem.instance.GetGroundHeight(spot);
            spots[number] = spot;
        }
        return spots;
    }

    /// <summary>Drei Grauzwerge im Ring um die Karre, als Bosse markiert.</summary>
    internal static List<ZDOID> Spawn(Vector3 center, long playerId)
    {
        var spawned = new List<ZDOID>();
        var spots = Spots(center, playerId);
        for (var number = 0; number < Prefabs.Length; number++)
        {
            // A missing scene or prefab skips only that guard, so the returned list can hold fewer
            // than three ids.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Prefabs[number]) : null;
            if (prefab == null)
            {
                ServerPlugin.Log.LogWarning($"Walküren-Transport: Wächter {Prefabs[number]} fehlt.");
                continue;
            }

            // Flattened direction toward the center; when the spot sits almost on the center the
            // rotation falls back to identity.
            var toward = center - spots[number];
            toward.y = 0F;
            // Each guard appears 0.5 units above the ground height of its spot.
            var clone = Object.Instantiate(prefab, spots[number] + (Vector3.up * 0.5F), toward.sqrMagnitude > 0.01F ? Quaternion.LookRotation(toward) : Quaternion.identity);
            var character = clone.GetComponent<Character>();
            var nview = clone.GetComponent<ZNetView>();
            // Clones without a Character or a valid network view are destroyed again and not
            // counted.
            if (character == null || nview == null || !nview.IsValid())
            {
                Object.Destroy(clone);
                continue;
            }

            // The mark is written after Instantiate, so GuardAwakePatch did not see it during this
            // clone's Awake, and Apply is called below instead.
            nview.GetZDO().Set(MarkHash, true);
            // Counts the guard as a boss on its ZDO; GuardDeathPatch clears this at death.
            nview.GetZDO().Set(ZDOVars.s_bossCount, true);
            character.SetLevel(Level);
            character.SetHealth(character.GetMaxHealth());
            Apply(character);
            // Non-monster AI keeps its defaults; monster AI stays during the day, hunts players
            // and is alerted at once.
            if (character.GetBaseAI() is MonsterAI ai)
            {
                ai.SetDespawnInDay(false);
                ai.SetHuntPlayer(true);
                ai.Alert();
            }

            // Only fully set-up guards are returned, as ZDO ids.
            spawned.Add(nview.GetZDO().m_uid);
        }
        ServerPlugin.Log.LogInfo($"Walküren-Transport: {spawned.Count} Wächter erschienen.");
        return spawned;
    }

    internal static bool Is(Character? character)
    {
        // A missing character, missing view or invalid view counts as not a guard.
        var nview = character != null ? character.m_nview : null;
        return nview != null && nview.IsValid() && nview.GetZDO().GetBool(MarkHash, false);
    }

    /// <summary>Vergrößert den Wächter und zeigt ihn als Boss.</summary>
    internal static void Apply(Character character)
    {
        // Multiplies the current scale, so every call grows the object again; Spawn and the Awake
        // patch each apply it to different instances.
        character.transform.localScale *= Scale;
        // These boss fields live on the component, not on the ZDO, which is why the Awake patch
        // has to set them again.
        character.m_boss = true;
        character.m_dontHideBossHud = true;
    }
}

/// <summary>Markierte Wächter erhalten beim Laden wieder Größe und Bossstatus.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
internal static class GuardAwakePatch
{
    /// <summary>
    /// Runs on every Character.Awake, including saved guards loaded later and their copies on other
    /// clients; exceptions are only logged so nothing propagates out of Awake.
    /// </summary>
    private static void Postfix(Character __instance)
    {
        try { if (Guards.Is(__instance)) Guards.Apply(__instance); }
        catch (Exception exception) { ServerPlugin.Log.LogWarning("Walküren-Transport: Wächter nicht eingerichtet: " + exception.Message); }
    }
}

/// <summary>Der Wächter hat je Stufe das doppelte Grundleben.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.SetupMaxHealth))]
internal static class GuardHealthPatch
{
    /// <summary>
    /// Returning false skips the original setup for guards; e.g. base health 40 at level 3 gives 40
    /// × 3 × 2 = 240.
    /// </summary>
    private static bool Prefix(Character __instance)
    {
        if (!Guards.Is(__instance)) return true;
        __instance.SetMaxHealth(__instance.GetMaxHealthBase() * __instance.GetLevel() * Guards.HealthFactor);
        return false;
    }
}

/// <summary>Beim Sterben zählt der Wächter nicht mehr als Boss.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class GuardDeathPatch
{
    private static void Prefix(Character __instance)
    {
        // Cleared before the original OnDeath runs.
        if (Guards.Is(__instance)) __instance.m_nview.GetZDO().Set(ZDOVars.s_bossCount, false);
    }
}

/// <summary>Der Ragdoll des Wächters behält die Größe.</summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.OnRagdollCreated))]
internal static class GuardRagdollPatch
{
    /// <summary>Der Ragdoll wird vergrößert und trägt die Größe als Wert.</summary>
    private static void Postfix(Humanoid __instance, Ragdoll ragdoll)
    {
        // Only ragdolls of marked guards are touched.
        if (ragdoll == null || !Guards.Is(__instance)) return;
        var scaled = ragdoll.transform;
        // Scales only while the ragdoll is below 90 percent of the guard's x scale, so an already
        // enlarged ragdoll is not grown twice; e.g. guard 2.6 and ragdoll 1 gives 1 < 2.34, so it
        // becomes 2.6.
        if (scaled.localScale.x < (__instance.transform.localScale.x * 0.9F)) scaled.localScale *= Guards.Scale;
        var nview = ragdoll.GetComponent<ZNetView>();
        // The final x scale is stored for GuardRagdollAwakePatch, which rebuilds a uniform scale
        // from it.
        if (nview != null && nview.IsValid()) nview.GetZDO().Set(Guards.RagdollScaleHash, scaled.localScale.x);
    }
}

/// <summary>Der Ragdoll erbt die Größe von seinem Wert.</summary>
[HarmonyPatch(typeof(Ragdoll), nameof(Ragdoll.Awake))]
internal static class GuardRagdollAwakePatch
{
    private static void Postfix(Ragdoll __instance)
    {
        var nview = __instance.GetComponent<ZNetView>();
        if (nview == null || !nview.IsValid()) return;
        // Zero, the default when the key is absent, leaves ordinary ragdolls at their own size.
        var scale = nview.GetZDO().GetFloat(Guards.RagdollScaleHash, 0F);
        if (scale > 0F) __instance.transform.localScale = Vector3.one * scale;
    }
}

/// <summary>Ist ein Wächter unter den Bossen, rücken die Bossleisten untereinander; sonst kehren sie an die Stelle des Bossfelds zurück.</summary>
[HarmonyPatch(typeof(EnemyHud), nameof(EnemyHud.UpdateHuds))]
internal static class GuardHudPatch
{
    /// <summary>
    /// Static list, cleared and refilled on each call.
    /// </summary>
    private static readonly List<EnemyHud.HudData> Bosses = new();
    /// <summary>
    /// Whether the previous call moved the rows; it lets one more pass put them back after the last
    /// guard leaves the boss list.
    /// </summary>
    private static bool shifted;

    private static void Postfix(EnemyHud __instance)
    {
        Bosses.Clear();
        var guards = false;
        foreach (var data in __instance.m_huds.Values)
        {
            // Only boss HUDs that have both a GUI and a character are collected.
            if (data.m_gui == null || data.m_character == null || !data.m_character.IsBoss()) continue;
            Bosses.Add(data);
            guards |= Guards.Is(data.m_character);
        }
        // With no guard now and nothing moved before, the vanilla layout is left alone.
        if (!guards && !shifted) return;
        var panel = __instance.m_baseHudBoss != null ? __instance.m_baseHudBoss.transform as RectTransform : null;
        if (panel == null) return;
        // Row spacing is the panel height capped at 120 plus 8, or 60 when the height is 10 or
        // less; e.g. height 50 gives 58, so rows sit at 0, 58 and 116 below the panel.
        var band = panel.rect.height > 10F ? Mathf.Min(panel.rect.height, 120F) + 8F : 60F;
        // Sorting by instance id keeps each boss in the same row from frame to frame.
        Bosses.Sort((a, b) => a.m_character.GetInstanceID().CompareTo(b.m_character.GetInstanceID()));
        for (var number = 0; number < Bosses.Count; number++)
        {
            // Without guards every row gets offset 0, returning it to the boss panel position.
            if (Bosses[number].m_gui.transform is RectTransform row) row.anchoredPosition = panel.anchoredPosition + (Vector2.down * (guards ? band * number : 0F));
        }
        shifted = guards;
    }
}

/// <summary>
/// As a prefix this runs before Damage processes the hit, so the modifier changes the damage that
/// is then applied.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class GuardDamagePatch
{
    /// <summary>Der Schaden des eigenen Wächters wird verdoppelt.</summary>
    private static void Prefix(Character __instance, HitData hit)
    {
        if (hit == null) return;
        var attacker = hit.GetAttacker();
        // A guard damaging itself is excluded.
        if (attacker != null && attacker != __instance && Guards.Is(attacker)) hit.ApplyModifier(Guards.DamageFactor);
    }
}
