/*
 * Harmony hooks that hand game events to Species, which holds the rules themselves. Most are
 * postfixes that only pass on their arguments, while the taming prefix takes over the game's
 * taming step for optional species.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash;

/// <summary>The game's events handed to the species rules.</summary>
[HarmonyPatch]
internal static class SpeciesPatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    private static void Graze(AnimalAI __instance, float dt) => Species.GrazeUpdate(__instance, dt);

    /// <summary>The optional species are tamed here, and only while their switch is on.</summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Tameable), "TamingUpdate")]
    private static bool Taming(Tameable __instance)
    {
        var character = __instance.m_character;
        var kind = Species.Of(character);
        // Species that are not optional keep the game's own taming.
        if (!kind.Optional) return true;
        if (!character.IsTamed() && Species.Enabled(kind)) Species.AnimalTamingUpdate(__instance, character);
        // False skips the game's TamingUpdate for every optional species, including while switched
        // off or once tamed, so these species never tame through the game's path.
        return false;
    }

    /// <summary>An optional species eats its added foods only while its switch is on.</summary>
    [HarmonyPostfix, HarmonyPatch(typeof(MonsterAI), "Awake")]
    internal static void Foods(MonsterAI __instance)
    {
        var kind = Species.Of(__instance.m_character);
        // The food list is chosen once, when the creature wakes, so switching a species later
        // affects only creatures that wake afterwards.
        if (kind.Optional && kind.AllFood.Count > 0) __instance.m_consumeItems = Species.Enabled(kind) ? kind.AllFood : kind.VanillaFood;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy))]
    private static void Enemy(Character a, Character b, ref bool __result) => Species.EnemyRules(a, b, ref __result);

    [HarmonyPostfix, HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
    private static void Loot(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result) => Species.LevelLoot(__instance, __result);

    [HarmonyPostfix, HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
    private static void Ate(Tameable __instance, ItemDrop item) => Species.OnBearAte(__instance, item);

    /// <summary>
    /// Runs after each ZRoutedRpc construction, so the species RPCs are registered on every new
    /// routed RPC instance.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
    private static void Rpcs() => Species.RegisterRpcs();
}
