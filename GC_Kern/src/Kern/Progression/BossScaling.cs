/*
 * Scales combat by how many main bosses have fallen. Tick, called from the plugin's Update,
 * recounts the boss keys every two seconds into count and shows a centre message when the number
 * grows. The two Harmony prefixes read Factor only while Active holds. Percent picks the per-boss
 * percentage: either the configured value or, in automatic mode, the largest Ausgleich among
 * modules that are On, starting from 10 when EpicLoot is loaded. Source names whichever of these
 * won. Init must run first, because every path reads Automatic.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Kern.Progression
{
    // Bosses: every defeated main boss raises enemy and boss health and damage by a
    // percentage, added up. Automatic takes the highest value of the running GC mods
    // (at least EpicLoot's 10 percent, zero with no easing mod, as Valheim itself);
    // otherwise the own rule applies. Damage from the own player and his animals to
    // foes is divided by the factor, damage from foes to them multiplied.
    internal static class BossScaling
    {
        internal const string EpicLootGuid = "randyknapp.mods.epicloot";
        /// <summary>
        /// Floor for automatic mode when EpicLoot is loaded; a module only replaces it with a
        /// strictly larger Ausgleich.
        /// </summary>
        internal const float EpicLootPercent = 10f;

        internal static ConfigEntry<bool> Automatic;
        internal static ConfigEntry<float> PercentPerBoss;

        internal static void Init(ConfigFile config)
        {
            // Both entries go through Gc.BindSynced, and Percent, Factor and Tick read them
            // directly, so this binding has to happen before any of those run.
            Automatic = Gc.BindSynced(config, "13 - Boss Progression",
                "Automatic", true,
                "Prozent je besiegtem Hauptboss automatisch: der höchste Ausgleichswert der laufenden GC-Mods (z. B. Tiere 5), mit EpicLoot mindestens 10, ohne erleichternde Mods 0 (wie Valheim). Aus: es gilt PercentPerBoss.");
            PercentPerBoss = Gc.BindSynced(config, "13 - Boss Progression",
                "PercentPerBoss", 5f,
                "Gegner und Bosse haben je besiegtem Hauptboss (Eikthyr, Ältester, Bonemass, Moder, Yagluth, Königin, Fader, Kall Mandefimbul) so viel Prozent mehr Leben und machen so viel mehr Schaden, addiert. Gilt nur, wenn Automatic aus ist. Es zählt der eigene Fortschritt jedes Spielers (mit World Advancement Progression seine privaten Schlüssel, mit Guilds_Progress samt Gilden-Fortschritt, ohne diese Mods die Welt).",
                new AcceptableValueRange<float>(0f, 100f));
        }

        internal static float Percent()
        {
            // Manual mode: the configured value, clamped at zero; the binding's range also limits
            // it to 0 through 100.
            if (!Automatic.Value) return Mathf.Max(0f, PercentPerBoss.Value);
            // Ties keep the earlier value because the test is strictly greater, and a module that
            // is not On never counts. Example: EpicLoot loaded and one module On with Ausgleich 5
            // gives 10; without EpicLoot the same module gives 5.
            float best = Chainloader.PluginInfos.ContainsKey(EpicLootGuid) ? EpicLootPercent : 0f;
            foreach (GcModule module in GcKern.Modules)
                if (module.Info.Ausgleich > best && module.On) best = module.Info.Ausgleich;
            return best;
        }

        internal static string Source()
        {
            // Empty in manual mode, and also when automatic mode finds nothing above 0; Note then
            // appends no source.
            if (!Automatic.Value) return "";
            float best = 0f;
            string name = "";
            if (Chainloader.PluginInfos.ContainsKey(EpicLootGuid)) { best = EpicLootPercent; name = "EpicLoot"; }
            foreach (GcModule module in GcKern.Modules)
                if (module.Info.Ausgleich > best && module.On)
                {
                    best = module.Info.Ausgleich;
                    // The shown name is the translation under gck_mod_ plus the module id, or the
                    // plain Info.Name when the lookup returns the key itself. This is the same
                    // fallback GcKern.MenuGroup uses for titles.
                    string key = "gck_mod_" + module.Info.Id;
                    string t = GcLoc.Get(key);
                    name = t == key ? module.Info.Name : t;
                }
            return name;
        }

        /// <summary>
        /// Global keys counted by CountBosses, so the count, and with it the factor, rises by at
        /// most one step per entry here.
        /// </summary>
        internal static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3"
        };

        /// <summary>
        /// Bosses found at the last recount for the current local player; it is reset to zero
        /// whenever there is no local player.
        /// </summary>
        private static int count;
        internal static int Count { get { return count; } }
        internal static float Factor
        {
            // Example: Percent 5 with three bosses gives 1 + 5 / 100 * 3 = 1.15; without a local
            // player the factor stays 1.
            get { return Player.m_localPlayer == null ? 1f : 1f + Percent() / 100f * count; }
        }

        internal static bool OnGcServer
        {
            // True on the machine that is itself the server, and on a client once GcKern.Server
            // holds the info the server stated.
            get { return ZNet.instance != null && (ZNet.instance.IsServer() || GcKern.Server != null); }
        }

        internal static bool Active
        {
            // With zero bosses, zero percent, no local player or a server without GC, both damage
            // prefixes leave every hit untouched.
            get { return count > 0 && Player.m_localPlayer != null && OnGcServer && Percent() > 0f; }
        }

        internal static bool IsFoe(Character character)
        {
            // Null, players and tamed creatures are never foes, and neither is anything of the
            // player, player-spawned or training dummy factions.
            if (character == null || character.IsPlayer() || character.IsTamed()) return false;
            Character.Faction faction = character.GetFaction();
            return faction != Character.Faction.Players
                && faction != Character.Faction.PlayerSpawned
                && faction != Character.Faction.TrainingDummy;
        }

        internal static bool Ours(Character character)
        {
            if (character == null) return false;
            if (character == Player.m_localPlayer) return true;
            ZNetView view = character.m_nview;
            // Besides the local player, only a tamed non-player whose network view is valid and
            // owned by this client counts as ours.
            return !character.IsPlayer() && character.IsTamed() && view != null && view.IsValid() && view.IsOwner();
        }

        private static int CountBosses()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Before the zone system exists, no boss counts.
            if (zones == null) return 0;
            int result = 0;
            foreach (string key in BossKeys) if (zones.GetGlobalKey(key)) result++;
            return result;
        }

        /// <summary>
        /// Recount state: the player the count belongs to, the time of the next recount, when that
        /// player was first seen, and whether messages are enabled for him.
        /// </summary>
        private static Player countedFor;
        private static float nextCount;
        private static float spawnedAt;
        private static bool announced;

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // Without a local player the count is cleared, so Factor, Active and Note fall back to
            // their neutral values.
            if (player == null) { countedFor = null; count = 0; return; }
            float now = Time.time;
            // A new player object is counted at once without any message, so keys already held at
            // spawn announce nothing.
            if (player != countedFor)
            {
                countedFor = player; spawnedAt = now; announced = false;
                count = CountBosses(); nextCount = now + 2f;
                return;
            }
            // Recounts are throttled to one every two seconds of game time.
            if (now < nextCount) return;
            nextCount = now + 2f;
            int found = CountBosses();
            // Keys that arrive in the first seconds after spawning are counted but not
            // announced.
            bool live = announced || now - spawnedAt > 15f;
            // Example: percent 5, count 2 and found 3 after the first 15 seconds show plus 5 and
            // total 15. A drop in found only lowers the count, silently.
            if (found > count && live && OnGcServer)
            {
                float percent = Percent();
                if (percent > 0f)
                {
                    string plus = Mathf.RoundToInt(percent * (found - count)).ToString();
                    string total = Mathf.RoundToInt(percent * found).ToString();
                    MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center,
                        GcLoc.Get("gcbp_stronger", plus, total));
                }
            }
            // Once live, it stays live for this player, because announced feeds into the next
            // check.
            announced = live;
            count = found;
        }

        internal static string Note()
        {
            // With a player, the note gives the percent, the boss count and their product;
            // otherwise it gives only the rule. The winning source is appended when automatic mode
            // has one.
            string percent = Mathf.RoundToInt(Percent()).ToString();
            string now = Player.m_localPlayer != null
                ? GcLoc.Get("gcsv_bossscale_now", percent, count.ToString(),
                    Mathf.RoundToInt(Percent() * count).ToString())
                : GcLoc.Get("gcsv_bossscale_rule", percent);
            string source = Source();
            return source.Length > 0 ? now + " " + GcLoc.Get("gck_bossscale_source", source) : now;
        }
    }

    // Every swing has these two hooks: damage dealt divided down, taken multiplied up.
    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class BossScalingDealtPatch
    {
        /// <summary>
        /// Runs for the character being hit. When a foe is hit by the local player or one of his
        /// owned tamed animals, the hit is scaled by 1 / Factor, for example 1 / 1.15 ≈ 0.87; hits
        /// a character deals to itself are left alone.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !BossScaling.Active || !BossScaling.IsFoe(__instance)) return;
            Character attacker = hit.GetAttacker();
            if (attacker != null && attacker != __instance && BossScaling.Ours(attacker))
                hit.ApplyModifier(1f / BossScaling.Factor);
        }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BossScalingTakenPatch
    {
        /// <summary>
        /// Mirror case on incoming damage: when the local player or an owned tamed animal is hit by
        /// a foe, the hit is multiplied by Factor, so with 1.15 a 100 point hit becomes 115.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !BossScaling.Active || !BossScaling.Ours(__instance)) return;
            Character attacker = hit.GetAttacker();
            if (attacker != null && attacker != __instance && BossScaling.IsFoe(attacker))
                hit.ApplyModifier(BossScaling.Factor);
        }
    }
}
