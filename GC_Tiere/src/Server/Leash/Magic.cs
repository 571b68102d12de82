/*
 * Carries saddle data with animals, adds the EpicLoot enchantments for leashes, and shows the
 * leash menu. Saddle data moves in three steps: a Tameable.UseItem postfix packs the saddle's
 * m_customData into the animal's ZDO, the SpawnSaddle prefix moves it into Saddles.Dropping, and
 * the ItemDrop.Awake postfix copies it into the saddle being spawned before the finalizer clears
 * it. The Loki and Bond enchantments read Links.Active every tick. Illusions spawns and steers a
 * copy of each such animal, and Bonds keeps per-animal state that the RPC_Damage prefix Spare uses
 * to turn a deadly hit into a faint.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash
{
    internal static class Saddles
    {
        /// <summary>
        /// ZDO key of the base64 package stored on the animal.
        /// </summary>
        internal static readonly int DataHash = "gc_saddle_data".GetStableHashCode();

        // The data of the saddle being spawned, or null.
        internal static string Dropping;

        internal static void Init(ConfigFile config)
        {
            PrefabManager.OnPrefabsRegistered += LogSaddled;
        }

        private static void LogSaddled()
        {
            // Counts the prefabs whose Tameable has a saddle item, once prefabs are registered.
            Plugin.Log.LogInfo("Sättel: " + ZNetScene.instance.m_prefabs.Count(p => p.GetComponent<Tameable>()?.m_saddleItem != null) + " Tierarten tragen Sättel.");
        }
    }

    /// <summary>Ein Sattel kommt aufs Tier: seine Daten (m_customData) bleiben am Tier.</summary>
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    internal static class SaddleOnPatch
    {
        private static void Postfix(Tameable __instance, ItemDrop.ItemData item, bool __result)
        {
            // Data is stored only when UseItem succeeded. The package is the entry count followed
            // by key and value pairs.
            if (__result)
            {
                var pkg = new ZPackage();
                pkg.Write(item.m_customData.Count);
                foreach (var pair in item.m_customData)
                {
                    pkg.Write(pair.Key);
                    pkg.Write(pair.Value);
                }

                // Overwrites any data stored by an earlier saddle.
                __instance.GetComponent<ZNetView>().GetZDO().Set(Saddles.DataHash, pkg.GetBase64());
            }
        }
    }

    /// <summary>Ein Sattel kommt herunter: der neue Sattel nimmt die Daten vom Tier mit.</summary>
    [HarmonyPatch(typeof(Tameable), "SpawnSaddle")]
    internal static class SaddleOffPatch
    {
        private static void Prefix(Tameable __instance)
        {
            var zdo = __instance.GetComponent<ZNetView>().GetZDO();
            // An empty string becomes null, so SaddleDropPatch does nothing. The ZDO entry is
            // cleared so the same data is not handed out twice.
            Saddles.Dropping = zdo.GetString(Saddles.DataHash) is { Length: > 0 } carried ? carried : null;
            zdo.Set(Saddles.DataHash, "");
        }

        private static void Finalizer()
        {
            // A Harmony finalizer runs even when SpawnSaddle throws, so the data is reset before
            // any later item drop awakes.
            Saddles.Dropping = null;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class SaddleDropPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            // Runs for every ItemDrop, but only drops that awake while Dropping is set get the
            // entries, read in the order SaddleOnPatch wrote them.
            var pkg = Saddles.Dropping != null ? new ZPackage(Saddles.Dropping) : null;
            for (var n = pkg?.ReadInt() ?? 0; n > 0; n--)
            {
                __instance.m_itemData.m_customData[pkg.ReadString()] = pkg.ReadString();
            }
        }
    }

    /// <summary>Die EpicLoot-Verzauberungen der Leine; sie wirken nur, solange EpicLoot geladen ist.</summary>
    internal static class LeashMagic
    {
        internal const string Bond = "GC_LeashBond";

        internal const string Loki = "GC_LeashLoki";

        /// <summary>
        /// True while EpicLoot is listed in BepInEx's chainloader.
        /// </summary>
        internal static bool On => Chainloader.PluginInfos.ContainsKey("randyknapp.mods.epicloot");

        internal static void Init(Harmony harmony)
        {
            // Spare becomes a prefix of Character.RPC_Damage; when it returns false, the damage
            // method is skipped.
            harmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"), prefix: new HarmonyMethod(typeof(Bonds), nameof(Bonds.Spare)));
        }

        internal static IEnumerable<string> LocalizationKeys()
        {
            return new[] { "gc_magic_bond", "gc_magic_loki" };
        }

        internal static void RegisterLoot()
        {
            if (On)
            {
                // Each tier with a prefab offers both effects, registered under the item's shared
                // name. Without EpicLoot nothing is registered.
                Register(Plugin.Tiers.Where(t => t.Prefab != null).Select(t => t.Prefab.m_itemData.m_shared.m_name).ToArray());
            }
        }

        // EpicLoot is only reached from here, while it is loaded.
        private static void Register(string[] leashes)
        {
            EpicLoot.MagicEffects.Add(Bond, "$gc_magic_bond", leashes);
            EpicLoot.MagicEffects.Add(Loki, "$gc_magic_loki", leashes);
        }

        internal static bool Has(ItemDrop.ItemData item, string type)
        {
            // On is checked before Carries, so EpicLoot code is reached only while it is loaded; a
            // null item gives false.
            return On && item != null && Carries(item, type);
        }

        private static bool Carries(ItemDrop.ItemData item, string type)
        {
            return EpicLoot.MagicEffects.Has(item, type);
        }
    }

    /// <summary>Lokis Blendwerk: ein Trugbild des Tiers läuft mit; getötet kehrt es nach IllusionCooldown Sekunden zurück.</summary>
    internal static class Illusions
    {
        internal const string KeyCooldown = "gc_leash_loki";

        /// <summary>
        /// Maps each animal to its illusion. A stored value that compares equal to null means the
        /// illusion was destroyed.
        /// </summary>
        private static readonly Dictionary<Character, Character> Shown = new Dictionary<Character, Character>();

        internal static void Tick()
        {
            var links = Links.Active.FindAll(l => l.Tame != null && LeashMagic.Has(l.Item, LeashMagic.Loki));
            foreach (var pair in Shown.ToArray())
            {
                // Illusions of animals no longer on a Loki leash are destroyed and forgotten.
                if (!links.Exists(l => l.Tame == pair.Key))
                {
                    if (pair.Value != null)
                    {
                        ZNetScene.instance.Destroy(pair.Value.gameObject);
                    }

                    Shown.Remove(pair.Key);
                }
            }

            foreach (var link in links)
            {
                Shown.TryGetValue(link.Tame, out var illusion);
                if (illusion != null)
                {
                    // The illusion follows when it is farther than IllusionFollowLength from the
                    // animal and stops when it is near.
                    var near = Vector3.Distance(illusion.transform.position, link.Tame.transform.position) <= Plugin.IllusionFollowLength;
                    (illusion.GetBaseAI() as MonsterAI)?.SetFollowTarget(near ? null : link.Tame.gameObject);
                    continue;
                }

                // Killed: the time left is kept in the leash and runs only while the animal is on it.
                var data = link.Item.m_customData;
                // A destroyed illusion starts the full cooldown. Otherwise the stored time counts
                // down by the frame time, and no stored time means 0, so the first illusion spawns
                // at once. For example, a stored 2.5 with a 0.02 s frame leaves 2.48.
                var left = !ReferenceEquals(illusion, null) ? Plugin.IllusionCooldown.Value : data.TryGetValue(KeyCooldown, out var kept) ? float.Parse(kept, CultureInfo.InvariantCulture) - Time.deltaTime : 0f;
                // The dead entry is dropped, and from here on the countdown lives in the leash's
                // m_customData.
                Shown.Remove(link.Tame);
                if (left > 0f)
                {
                    data[KeyCooldown] = left.ToString(CultureInfo.InvariantCulture);
                    continue;
                }

                data.Remove(KeyCooldown);
                Shown[link.Tame] = Spawn(link.Tame);
            }
        }

        private static Character Spawn(Character animal)
        {
            var prefab = ZNetScene.instance.GetPrefab(animal.m_nview.GetPrefabName());
            // Spawned from the same prefab, IllusionFollowLength to the animal's right.
            var illusion = Object.Instantiate(prefab, animal.transform.position + animal.transform.right * Plugin.IllusionFollowLength, animal.transform.rotation).GetComponent<Character>();
            // An illusion is never saved with the world.
            illusion.m_nview.GetZDO().Persistent = false;
            illusion.SetTamed(true);
            illusion.SetLevel(animal.GetLevel());
            return illusion;
        }
    }

    /// <summary>Das Band der Leine: ein Tier an einer Leine mit Band fällt in Ohnmacht statt zu sterben.</summary>
    internal static class Bonds
    {
        internal sealed class Bond
        {
            public ItemDrop.ItemData Leash;
            public float Until;
        }

        internal const float FaintSeconds = 30f;

        private const string Glow = "GC_LeashGlow";

        /// <summary>
        /// Bond state per animal. An entry stays after its leash is gone, so a running faint can
        /// still end.
        /// </summary>
        internal static readonly Dictionary<Character, Bond> State = new Dictionary<Character, Bond>();

        internal static void Tick()
        {
            // Every bond loses its leash first, and only animals still on a Bond leash get it
            // back, so Leash == null marks an inactive bond.
            foreach (var bond in State.Values)
            {
                bond.Leash = null;
            }

            foreach (var link in Links.Active)
            {
                if (link.Tame != null && LeashMagic.Has(link.Item, LeashMagic.Bond))
                {
                    if (!State.TryGetValue(link.Tame, out var bond))
                    {
                        State[link.Tame] = bond = new Bond();
                    }

                    bond.Leash = link.Item;
                }
            }
        }

        /// <summary>Ein Tier am Band leuchtet.</summary>
        internal static void TickVisuals()
        {
            foreach (var pair in State)
            {
                var glow = pair.Key != null ? pair.Key.transform.Find(Glow) : null;
                // Adds a light child while the animal is bonded and destroys it when the bond
                // ends.
                if (pair.Value.Leash != null && glow == null)
                {
                    var go = new GameObject(Glow);
                    go.transform.SetParent(pair.Key.transform, false);
                    go.AddComponent<Light>().color = new Color(0.6f, 0.4f, 1f);
                }
                else if (pair.Value.Leash == null && glow != null)
                {
                    Object.Destroy(glow.gameObject);
                }
            }
        }

        // After FaintSeconds the animal wakes with half its health.
        internal static void TickFaint()
        {
            foreach (var pair in State)
            {
                if (pair.Key != null && pair.Value.Until > 0f && Time.time >= pair.Value.Until)
                {
                    // A positive Until marks a faint. Once Time.time reaches it, Until goes back
                    // to 0 and the animal wakes at half its maximum health.
                    pair.Value.Until = 0f;
                    pair.Key.SetHealth(pair.Key.GetMaxHealth() * 0.5f);
                    Links.Tell("gcm_awake", pair.Key);
                }
            }
        }

        internal static void Cleanup()
        {
            foreach (var animal in State.Keys.ToArray())
            {
                // Destroyed animals compare equal to null and are dropped.
                if (animal == null)
                {
                    State.Remove(animal);
                }
            }
        }

        // A deadly hit leaves an animal on its bond fainted; a fainted one takes no harm.
        internal static bool Spare(Character __instance, HitData hit)
        {
            // The original damage runs when EpicLoot is absent, when the animal has no state, or
            // when it is awake and either unbonded or the hit is smaller than its health. For
            // example, 50 damage against 40 health on a bonded animal is intercepted.
            if (!LeashMagic.On || !State.TryGetValue(__instance, out var bond) || (bond.Until <= 0f && (bond.Leash == null || hit.GetTotalDamage() < __instance.GetHealth())))
            {
                return true;
            }

            if (bond.Until <= 0f)
            {
                // The deadly hit leaves 1 health and starts a faint of FaintSeconds.
                __instance.SetHealth(1f);
                bond.Until = Time.time + FaintSeconds;
                Links.Tell("gcm_faint", __instance);
            }

            // Returning false skips RPC_Damage, so a fainted animal takes no hits until TickFaint
            // wakes it.
            return false;
        }
    }

    /// <summary>Mittelklick mit der Leine in der Hand zeigt das Tier daran: Name, Stufe, Länge und Haltbarkeit.</summary>
    internal static class LeashMenu
    {
        internal static void Update()
        {
            var player = Player.m_localPlayer;
            // Only a middle-click while the right hand holds a leash that drives a link shows the
            // message.
            var link = player != null && Plugin.On && Input.GetKeyDown(KeyCode.Mouse2) ? Links.ForItem(player.GetRightItem()) : null;
            if (link == null || link.Tame == null)
            {
                return;
            }

            var zdo = link.Zdo;
            // Shows the name, the floored Care.LevelHash value from the animal's ZDO, the set and
            // maximum lengths, and the current and maximum durability rounded up.
            player.Message(MessageHud.MessageType.Center, GcLoc.Get("gcl_menu", link.Tame.GetHoverName(), Mathf.FloorToInt(zdo.GetFloat(Care.LevelHash)), zdo.GetFloat(Plugin.MinLengthHash), zdo.GetFloat(Plugin.MaxLengthHash), Mathf.CeilToInt(link.Item.m_durability), Mathf.CeilToInt(link.Item.GetMaxDurability())));
        }
    }
}
