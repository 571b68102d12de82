/*
 * Harmony patches that pass game events on to Care and Young. Feeding and petting go to
 * Care.Cared, each with its own stamp key, cooldown and xp, and taming compares the tamed state
 * before and after Tame. Growth, hatching and births work through static fields: a prefix sets the
 * object under way, creatures waking in between are tied to it, and the postfix clears it or
 * finishes the birth.
 */
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Füttern, Streicheln und Zähmen: der Pfleger lernt Tierpflege.</summary>
    [HarmonyPatch(typeof(Tameable))]
    internal static class CareTamePatches
    {
        [HarmonyPostfix, HarmonyPatch(nameof(Tameable.OnConsumedItem))]
        private static void Fed(Tameable __instance)
        {
            Care.Cared(__instance, Care.FedHash, Care.FeedCooldown.Value, Care.FeedXp.Value);
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Tameable.Interact))]
        private static void Petted(Tameable __instance, bool __result)
        {
            // Only interactions the game accepted count as petting.
            if (__result)
            {
                Care.Cared(__instance, Care.PetHash, Care.PetCooldown.Value, Care.PetXp.Value);
            }
        }

        [HarmonyPrefix, HarmonyPatch(nameof(Tameable.Tame))]
        private static void Taming(Tameable __instance, out Character __state)
        {
            Character animal = __instance.GetComponent<Character>();
            // __state carries the animal to the postfix only if it was still wild, so calling Tame
            // on a tamed animal grants nothing.
            __state = animal != null && !animal.IsTamed() ? animal : null;
        }

        [HarmonyPostfix, HarmonyPatch(nameof(Tameable.Tame))]
        private static void Tamed(Character __state)
        {
            if (__state != null && __state.IsTamed())
            {
                Care.Grant(Care.CaretakerOf(__state, __state.m_nview.GetZDO(), Care.Radius.Value), Care.TameXp.Value);
            }
        }
    }

    /// <summary>Ein Gegner stirbt: hat ihn ein gezähmtes Tier getötet, lernen Tier und Pfleger.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class CareKillPatch
    {
        private static void Prefix(Character __instance)
        {
            // As a prefix, Killed sees the victim before the game's own death handling runs.
            Care.Killed(__instance, __instance.m_lastHitBy);
        }
    }

    /// <summary>Das Zögern, bevor ein Tier seinem Spieler folgt.</summary>
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    internal static class CareFollowPatch
    {
        private static bool Prefix(BaseAI __instance, GameObject go)
        {
            // False skips the game's Follow for this call, which makes the animal wait.
            return Care.MayFollow(__instance, go);
        }
    }

    /// <summary>Heranwachsen: was in GrowUpdate erwacht, ist das große Tier.</summary>
    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    internal static class CareGrowPatch
    {
        private static void Prefix(Growup __instance)
        {
            // Growing is set only while GrowUpdate runs, so Young.Awoke can tell the grown
            // creature that spawns inside it.
            Young.Growing = __instance.GetComponent<Character>();
        }

        private static void Postfix()
        {
            Young.Growing = null;
        }
    }

    /// <summary>Schlüpfen: was in GrowUpdate des Eis erwacht, ist das Küken.</summary>
    [HarmonyPatch(typeof(EggGrow), "GrowUpdate")]
    internal static class CareHatchPatch
    {
        private static void Prefix(EggGrow __instance)
        {
            Young.Hatching = __instance.GetComponent<ItemDrop>();
        }

        private static void Postfix()
        {
            Young.Hatching = null;
        }
    }

    /// <summary>Geburten: was in Procreate erwacht, ist das Junge oder das Ei.</summary>
    [HarmonyPatch]
    internal static class CareSpawnPatches
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Procreation), "Procreate")]
        private static void Procreating()
        {
            // A fresh Spawning for every Procreate call; the Character and ItemDrop Awake
            // postfixes fill it while the call runs.
            Care.Pending = new Care.Spawning();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Procreation), "Procreate")]
        private static void Procreated(Procreation __instance)
        {
            Care.Born(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static void Woke(Character __instance)
        {
            Young.Awoke(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static void EggWoke(ItemDrop __instance)
        {
            // Only the first item that wakes during Procreate is taken as the egg.
            if (Care.Pending != null && Care.Pending.Egg == null)
            {
                Care.Pending.Egg = __instance;
            }
        }
    }
}
