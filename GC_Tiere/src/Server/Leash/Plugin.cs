/*
 * Holds the leash feature's shared settings and arithmetic: seven leash tiers, the formulas that
 * derive length, wear, bonus and durability from a tier and an item quality, and the synchronized
 * config entries. Init binds the config, wires the change handlers and subscribes CreateItems.
 * CreateItems later clones each tier's material prefab into a craftable leash item and records it
 * in the name lookup that IsLeash reads. Update runs each subsystem's tick through Guard on
 * non-headless instances. Changing Enabled or DurabilityPerLeashTier reapplies recipe state or
 * durability to already created prefabs and to the local player's leashes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GC.Shared;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash
{
    internal static class Plugin
    {
        internal const string KeyHolder = "gc_leash_holder";

        internal const string KeyTier = "gc_leash_tier";

        internal const string KeyItemId = "gc_leash_id";
        internal const float IllusionFollowLength = 2f;

        internal const float MinLengthPerQuality = 0.2f; //Meter längere Mindestlänge je Qualitätsstufe (Stufe 1 = Grundwert der Tierleine)

        internal const float MaxLengthPerQuality = 0.5f; //Meter längere Höchstlänge je Qualitätsstufe (Stufe 1 = Grundwert der Tierleine)

        /// <summary>
        /// Share of the maximum length up to which FreeUntil reaches, so a 5 m leash gives 4.5 m.
        /// WearFactorAt also uses this value as the wear factor at full set length.
        /// </summary>
        internal const float FreePart = 0.9f;

        /// <summary>
        /// DragFrom scales the maximum length by this factor, so 5 m gives 5.75 m. SlipFrom adds
        /// SlipDistance on top of that.
        /// </summary>
        internal const float StretchPart = 1.15f;

        internal static bool On => Enabled.Value;

        /// <summary>
        /// Maps a leash's shared m_name to its tier. Only CreateItems fills it, and only for tiers
        /// that registered, so IsLeash finds nothing before then.
        /// </summary>
        private static readonly Dictionary<string, Tier> ByItemName = new Dictionary<string, Tier>();

        /// <summary>
        /// Largest DragFrom distance any leash can reach plus 2 m: 20 × 1.15 + 2 = 25 m.
        /// </summary>
        internal static float KnotCheckRadius => DragFrom(LongestMaxLength) + 2f;

        /// <summary>
        /// Stable hashes of the key strings, computed once when the type loads.
        /// </summary>
        internal static readonly int HolderHash = KeyHolder.GetStableHashCode();

        internal static readonly int TierHash = KeyTier.GetStableHashCode();

        internal static readonly int TiedHash = "gc_leash_tied".GetStableHashCode();

        internal static readonly int PostHash = "gc_leash_post".GetStableHashCode();

        internal static readonly int DurabilityHash = "gc_leash_dura".GetStableHashCode();

        internal static readonly int LeashIdHash = "gc_leash_lid".GetStableHashCode();

        internal static readonly int EscapedHash = "gc_leash_escaped".GetStableHashCode();

        internal static readonly int BonusHash = "gc_leash_bonus".GetStableHashCode();
        /// <summary>
        /// Custom-data key under which an item keeps its chosen length as an invariant-culture
        /// number; SetLength reads it.
        /// </summary>
        internal const string KeyLength = "gc_leash_len";

        /// <summary>
        /// Lower bound for a set length, and the zero point of the length share used by the wear
        /// and knot formulas.
        /// </summary>
        internal const float ShortestLength = 1f;

        internal const float LengthStep = 0.5f;

        internal static float FreeUntil(float maxLength)
        {
            return maxLength * FreePart;
        }

        internal static float DragFrom(float maxLength)
        {
            return maxLength * StretchPart;
        }
        /// <summary>
        /// The minimum length grows by 0.2 m per quality step above 1, with quality clamped to 1–4.
        /// The deer hide tier (2 m) at quality 3 gives 2.4 m.
        /// </summary>
        internal static float MinLength(Tier tier, int quality)
        {
            return tier.MinLength + MinLengthPerQuality * (ClampQuality(quality) - 1);
        }

        /// <summary>
        /// The maximum length grows by 0.5 m per quality step but is kept at least 1 m above the
        /// minimum. Deer hide at quality 3 gives max(3.4, 6) = 6 m, and the top tier at quality 4
        /// reaches 18.5 + 1.5 = 20 m.
        /// </summary>
        internal static float MaxLength(Tier tier, int quality)
        {
            return Mathf.Max(MinLength(tier, quality) + 1f, tier.MaxLength + MaxLengthPerQuality * (ClampQuality(quality) - 1));
        }
        /// <summary>
        /// Returns the length stored on the item, clamped between ShortestLength and the tier
        /// minimum for this quality, so a set length can only shorten the leash. A null item,
        /// missing custom data, a missing key or an unparsable value all fall back to the tier
        /// minimum.
        /// </summary>
        internal static float SetLength(Tier tier, ItemDrop.ItemData item, int quality)
        {
            float tierMin = MinLength(tier, quality);
            // Parsing uses the invariant culture, so a stored "2.5" reads the same under every
            // system locale.
            if (item?.m_customData == null || !item.m_customData.TryGetValue(KeyLength, out var value) || !float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var length))
            {
                return tierMin;
            }

            // On a 2.4 m minimum, a stored 7 reads as 2.4 and a stored 0.3 reads as 1.
            return Mathf.Clamp(length, ShortestLength, tierMin);
        }
        /// <summary>
        /// Set length as a fraction of the tier minimum, never above 1. For example, 1.7 m on a 2.4
        /// m minimum gives about 0.71.
        /// </summary>
        internal static float LengthRatio(Tier tier, ItemDrop.ItemData item, int quality)
        {
            return SetLength(tier, item, quality) / MinLength(tier, quality);
        }

        /// <summary>
        /// Places the set length between ShortestLength (share 0) and the tier minimum (share 1).
        /// For example, 1.7 m on a 2.4 m minimum gives 0.7 / 1.4 = 0.5.
        /// </summary>
        private static float LengthShare(Tier tier, ItemDrop.ItemData item, int quality)
        {
            float tierMin = MinLength(tier, quality);
            // Avoids dividing by zero or a negative span when the minimum is not above
            // ShortestLength; the share then counts as full.
            if (tierMin <= ShortestLength)
            {
                return 1f;
            }

            return Mathf.Clamp01((SetLength(tier, item, quality) - ShortestLength) / (tierMin - ShortestLength));
        }
        internal static float WearFactor(Tier tier, ItemDrop.ItemData item, int quality)
        {
            return WearFactorAt(tier, SetLength(tier, item, quality), quality);
        }

        /// <summary>
        /// Takes the length as a parameter instead of reading the item. Its share maps linearly
        /// from 1.5 at ShortestLength down to FreePart (0.9) at the tier minimum, so a shorter
        /// leash gets the larger factor; share 0.5 gives 1.2.
        /// </summary>
        internal static float WearFactorAt(Tier tier, float minLength, int quality)
        {
            float tierMin = MinLength(tier, quality);
            float share = tierMin > ShortestLength ? Mathf.Clamp01((minLength - ShortestLength) / (tierMin - ShortestLength)) : 1f;
            return Mathf.Lerp(1.5f, FreePart, share);
        }
        /// <summary>
        /// Runs from 0.5 at the shortest length to 1 at the tier minimum; share 0.5 gives 0.75.
        /// </summary>
        internal static float KnotDamageFactor(Tier tier, ItemDrop.ItemData item, int quality)
        {
            return Mathf.Lerp(0.5f, 1f, LengthShare(tier, item, quality));
        }
        /// <summary>
        /// Stable hashes of the minimum and maximum length keys.
        /// </summary>
        internal static readonly int MinLengthHash = "gc_leash_min".GetStableHashCode();

        internal static readonly int MaxLengthHash = "gc_leash_max".GetStableHashCode();

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;

        /// <summary>
        /// SlipFrom reads this on every call, so a changed value takes effect at once.
        /// </summary>
        internal static ConfigEntry<float> SlipDistance;

        internal static ConfigEntry<float> CheckInterval;

        internal static ConfigEntry<int> DurabilityStep;

        internal static ConfigEntry<bool> PortalTravel;

        internal static ConfigEntry<float> ChaseDistance;

        internal static ConfigEntry<int> CommandMinLevel;

        internal static ConfigEntry<float> CommandCooldown;

        internal static ConfigEntry<float> IllusionCooldown;

        internal static ConfigEntry<string> AnimalRules;

        internal static ConfigEntry<string> PostPieces;

        internal static ConfigEntry<bool> WhistlesEnabled;

        /// <summary>
        /// Seven tiers with Rank 1–7. Rank drives durability and LeashBonus, Level is the value
        /// TierAt searches for, and Station is the workbench level for crafting. Only from the
        /// third tier on is a bar named.
        /// </summary>
        internal static readonly Tier[] Tiers = new Tier[]
        {
            new Tier
                {
                    Level = 2,
                    Rank = 1,
                    Material = "DeerHide",
                    Amount = 5,
                    Station = 1,
                    MinLength = 2f,
                    MaxLength = 5f,
                    Color = new Color(0.72f, 0.54f, 0.34f)
                },
            new Tier
                {
                    Level = 3,
                    Rank = 2,
                    Material = "TrollHide",
                    Amount = 4,
                    Station = 2,
                    MinLength = 3.2f,
                    MaxLength = 7.25f,
                    Color = new Color(0.4f, 0.5f, 0.62f)
                },
            new Tier
                {
                    Level = 5,
                    Rank = 3,
                    Material = "WolfPelt",
                    Amount = 4,
                    Bar = "Iron",
                    BarAmount = 2,
                    Station = 3,
                    MinLength = 4.5f,
                    MaxLength = 9.5f,
                    Color = new Color(0.86f, 0.86f, 0.9f)
                },
            new Tier
                {
                    Level = 6,
                    Rank = 4,
                    Material = "LoxPelt",
                    Amount = 3,
                    Bar = "BlackMetal",
                    BarAmount = 2,
                    Station = 3,
                    MinLength = 5.7f,
                    MaxLength = 11.75f,
                    Color = new Color(0.64f, 0.5f, 0.32f)
                },
            new Tier
                {
                    Level = 7,
                    Rank = 5,
                    Material = "ScaleHide",
                    Amount = 4,
                    Bar = "BlackMetal",
                    BarAmount = 2,
                    Station = 4,
                    MinLength = 6.9f,
                    MaxLength = 14f,
                    Color = new Color(0.45f, 0.64f, 0.56f)
                },
            new Tier
                {
                    Level = 8,
                    Rank = 6,
                    Material = "AskHide",
                    Amount = 4,
                    Bar = "FlametalNew",
                    BarAmount = 2,
                    Station = 4,
                    MinLength = 8.2f,
                    MaxLength = 16.25f,
                    Color = new Color(0.66f, 0.3f, 0.24f)
                },
            new Tier
                {
                    Level = 10,
                    Rank = 7,
                    Material = "MooseHide",
                    Amount = 4,
                    Bar = "Gold",
                    BarAmount = 2,
                    Station = 4,
                    MinLength = 9.4f,
                    MaxLength = 18.5f,
                    Color = new Color(0.5f, 0.38f, 0.26f)
                }
        };

        /// <summary>
        /// Maps retired tier levels to the current level that replaces them; TierAt applies it
        /// before its search.
        /// </summary>
        private static readonly Dictionary<int, int> RetiredLevels = new Dictionary<int, int>
        {
            [1] = 2,
            [4] = 3,
            [9] = 10
        };

        /// <summary>
        /// Maps retired prefab names to the prefab of the tier that replaced them.
        /// </summary>
        internal static readonly Dictionary<string, string> RetiredPrefabs = new Dictionary<string, string>
        {
            ["GC_Leash_LeatherScraps"] = "GC_Leash_DeerHide",
            ["GC_Leash_BjornHide"] = "GC_Leash_TrollHide",
            ["GC_Leash_SealHide"] = "GC_Leash_MooseHide"
        };

        /// <summary>
        /// Names of Update parts that have already logged an exception. The set is never cleared
        /// here, so each part warns at most once.
        /// </summary>
        private static readonly HashSet<string> ReportedErrors = new HashSet<string>();
        private static int ClampQuality(int quality)
        {
            return Mathf.Clamp(quality, 1, MaxQuality);
        }
        /// <summary>
        /// Spreads a bonus from 0.1 to 1.0 over rank and quality. Each rank adds 0.9 / 7 ≈ 0.129
        /// and each quality step adds a third of that, so quality 4 of one rank equals quality 1 of
        /// the next. Rank 3 at quality 2 gives 0.1 + 0.257 + 0.043 = 0.4, and rank 7 at quality 4
        /// gives exactly 1.0.
        /// </summary>
        internal static float LeashBonus(Tier tier, int quality)
        {
            float perStage = FreePart / Tiers.Length;
            return 0.1f + perStage * (Mathf.Clamp(tier.Rank, 1, Tiers.Length) - 1) + perStage / (MaxQuality - 1) * (ClampQuality(quality) - 1);
        }
        /// <summary>
        /// Equals the largest MaxLength result, the top tier at quality 4 (18.5 + 3 × 0.5).
        /// KnotCheckRadius and the ChaseDistance default derive from it.
        /// </summary>
        internal const float LongestMaxLength = 20f;

        /// <summary>
        /// Quality cap for ClampQuality, LeashBonus and the created items. LeashBonus divides by
        /// MaxQuality − 1, so this value has to stay above 1.
        /// </summary>
        internal const int MaxQuality = 4;

        internal const int MaxWorkbenchLevel = 5;

        /// <summary>
        /// Drag distance plus SlipDistance. A 5 m maximum with the default 12 gives 5.75 + 12 =
        /// 17.75 m.
        /// </summary>
        internal static float SlipFrom(float maxLength)
        {
            return DragFrom(maxLength) + SlipDistance.Value;
        }

        /// <summary>
        /// Binds the config entries first, so Ranks.Reload, the change handlers and the later
        /// CreateItems can read their values. Item creation itself is deferred to the
        /// vanilla-prefabs event.
        /// </summary>
        internal static void Init(ConfigFile Config, Harmony harmony)
        {
            Log = ServerPlugin.Log;
            Enabled = Config.BindSynced("7 - Leash", "Enabled", true, "Tierleinen: Leine mit 1–8 in die Hand nehmen, E am gezähmten Tier leint an oder löst, E am Pfosten bindet an; Linksklick schickt das Tier hin, Rechtsklick lässt es angreifen (wird vom Server vorgegeben, auch im Menü GC Option).");
            SlipDistance = Config.BindSynced("7 - Leash", "SlipDistance", 12f, "Sicherung: So viele Meter hinter der Zuggrenze (Höchstlänge + 15 %) rutscht die Leine aus der Hand, das Tier ist frei (wie in Minecraft). Das passiert nur, wenn die Leine das Tier nicht nachziehen kann, etwa über eine tiefe Kante.", new AcceptableValueRange<float>(5f, 50f));
            CheckInterval = Config.BindSynced("7 - Leash", "CheckInterval", 1f, "Je so viele Sekunden, die die Leine über ihre Höchstlänge gedehnt ist, verliert sie so viel Haltbarkeit, wie das Tier Leinenlast hat (gezählt wird die Zeit, nicht einzelne Stichproben). Kämpfen in Reichweite kostet nichts.", new AcceptableValueRange<float>(0.25f, 10f));
            DurabilityStep = Config.BindSynced("7 - Leash", "DurabilityPerLeashTier", 30, "Haltbarkeit pro Leinenstufe: Hirschleder 30, Trollleder 60, Wolfspelz 90 … Elchhaut 210 (Ole, 19.10.2026: eine Leine je Biom, die stärkste etwa doppelt so haltbar wie vorher). Löst DurabilityPerTier ab.", new AcceptableValueRange<int>(1, 100));
            PortalTravel = Config.BindSynced("7 - Leash", "PortalTravel", true, "Angeleinte Tiere kommen bei Teleports mit: durch Portale und in Dungeons (hinein und hinaus).");
            ChaseDistance = Config.BindSynced("7 - Leash", "ChaseDistance", LongestMaxLength, "Angeleinte Tiere kämpfen, bis der Gegner tot oder weiter als so viele Meter von ihnen weg ist; dann folgen sie wieder dem Spieler.", new AcceptableValueRange<float>(5f, 60f));
            CommandMinLevel = Config.BindSynced("7 - Leash", "CommandMinLevel", 10, "Befehle mit der Leine in der Hand (Linksklick hinschicken, Rechtsklick angreifen) nimmt ein Tier erst ab dieser Stufe an (Stufe gezüchteter Tiere, Tierpflege; gezähmte Tiere haben Stufe 0). Gilt nur, wenn die Tierpflege an ist.", new AcceptableValueRange<int>(0, 150));
            CommandCooldown = Config.BindSynced("7 - Leash", "CommandCooldown", 60f, "Pause in Sekunden nach einem Befehl, je Tier. Sie wird um den Durchschnitt aus Tier-Stufe und halber Tierpflege-Stufe des Spielers in Prozent kürzer (Ole, 19.10.2026: Tierpflege zählt halb; 20 und 20: 15 % kürzer; ab 100 %: keine Pause).", new AcceptableValueRange<float>(0f, 600f));
            IllusionCooldown = Config.BindSynced("7 - Leash", "IllusionCooldown", 300f, "Lokis Blendwerk (EpicLoot): Ein getötetes Trugbild kehrt nach so vielen Sekunden von selbst zurück, solange das Tier an der Leine hängt. Die Zeit läuft in der Leine weiter, auch wenn man neu anleint.", new AcceptableValueRange<float>(10f, 3600f));
            AnimalRules = Config.BindSynced("7 - Leash", "AnimalRules", "", "Eigene Leinenlast (0,5 bis 10, Kommazahl mit Punkt) für Tiere, z. B. aus anderen Mods: Prefab=Leinenlast, durch Komma getrennt, * als Platzhalter. Beispiel: MyBear=2.5, MyMod_*=3. Gilt vor allen eingebauten Regeln und vor Regeln anderer Mods.");
            PostPieces = Config.BindSynced("7 - Leash", "PostPieces", "*pole*, *fence*, *pillar*, *wall*", "Bauteile, an die man Tiere anbinden kann: Pfosten, Zäune, Mauern (Prefab-Namen, durch Komma getrennt, * als Platzhalter). Bauteile mit eigener Benutzen-Funktion (Tore, Fackeln) werden ausgelassen. Gilt für Bauteile, die danach geladen werden.");
            // These handlers reapply state to items that already exist. Enabled toggles the leash
            // recipes and the whistle recipes.
            Enabled.SettingChanged += delegate { ApplyRecipes(); Whistles.ApplyRecipes(); };
            DurabilityStep.SettingChanged += delegate { ApplyDurability(); };
            AnimalRules.SettingChanged += delegate { Ranks.Reload(); };
            PostPieces.SettingChanged += delegate { Posts.RulesChanged(); };
            WhistlesEnabled = Config.BindSynced("7 - Leash", "Whistles", true, "Tierpfeifen (vier: Edelholz an der Werkbank, Eisen, Walkürenpfeife und Flammenmetall an der Schmiede): Linksklick schickt alle Tiere an deinen Leinen hin, Rechtsklick lässt alle angreifen. Bessere Pfeifen verkürzen die Befehlspause (bis −50 %), nach jedem Pfiff ist die Pfeife 5 s gesperrt, jeder Pfiff gibt den gehorchenden Tieren 5 s mehr Tempo (bis +25 %) und ihre Leinen nehmen so lange keinen Schaden; EpicLoot-Verzauberungen der Pfeife wirken dann mit.");
            WhistlesEnabled.SettingChanged += delegate { Whistles.ApplyRecipes(); };
            // Loads the animal rules once at start; later edits arrive through the AnimalRules
            // handler.
            Ranks.Reload();
            AddLocalization();
            // Item creation waits for the vanilla prefabs because each tier clones its material
            // prefab.
            PrefabManager.OnVanillaPrefabsAvailable += CreateItems;
            PrefabManager.OnPrefabsRegistered += Young.AddTameable;
            PrefabManager.OnPrefabsRegistered += Ranks.LogTameable;
            LeashMagic.Init(harmony);
        }

        /// <summary>
        /// Does nothing on a headless instance. Each part runs through Guard in the listed order,
        /// so an exception skips only that part and the cleanup calls at the end still run.
        /// </summary>
        internal static void Update()
        {
            if (Gc.IsHeadless)
            {
                return;
            }

            Guard("Leinenlänge", Control.TickWheel);

            Guard("Leinen", Links.Tick);

            Guard("Tierpflege", Care.Tick);

            Guard("Countdown", Countdown.Tick);

            Guard("Trugbilder", Illusions.Tick);

            Guard("Verzauberungen", Bonds.Tick);

            Guard("Anzeigen", Bonds.TickVisuals);

            Guard("Ohnmacht", Bonds.TickFaint);

            Guard("Seile", Rope.Tick);

            Guard("Menü", LeashMenu.Update);

            Guard("Leinenleiste", LeashBar.Tick);

            Guard("Aufräumen", Bonds.Cleanup);

            Guard("Verhalten", Behaviour.Cleanup);
        }
        /// <summary>
        /// Swallows any exception from the action. Only the first failure per part name is logged,
        /// with the full exception text.
        /// </summary>
        private static void Guard(string part, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                if (ReportedErrors.Add(part))
                {
                    Log.LogWarning("Tierleinen (" + part + "): " + ex);
                }
            }
        }

        /// <summary>
        /// Rank times the configured step, with the step kept at least 1; rank 7 at the default 30
        /// gives 210.
        /// </summary>
        internal static int MaxDurability(Tier tier)
        {
            return tier.Rank * Math.Max(1, DurabilityStep.Value);
        }

        /// <summary>
        /// Half the base durability per quality level; rank 7 at the default 30 gives 105.
        /// </summary>
        internal static float DurabilityPerQuality(Tier tier)
        {
            return MaxDurability(tier) * 0.5f;
        }

        /// <summary>
        /// Half the base material amount, rounded up and at least 1: 5 gives 3, 4 gives 2, and 3
        /// gives 2.
        /// </summary>
        internal static int MaterialPerQuality(Tier tier)
        {
            return Math.Max(1, (tier.Amount + 1) / 2);
        }

        /// <summary>
        /// Matches by the shared name token, the same string CreateItems stored as the key. A null
        /// item or missing shared data returns false with a null tier.
        /// </summary>
        internal static bool IsLeash(ItemDrop.ItemData item, out Tier tier)
        {
            tier = null;
            return item?.m_shared != null && ByItemName.TryGetValue(item.m_shared.m_name, out tier);
        }

        /// <summary>
        /// Resolves retired levels first, so level 4 finds the Level 3 troll hide tier. Returns
        /// null for a level that no tier has.
        /// </summary>
        internal static Tier TierAt(int level)
        {
            if (RetiredLevels.TryGetValue(level, out var current))
            {
                level = current;
            }

            foreach (Tier tier in Tiers)
            {
                if (tier.Level == level)
                {
                    return tier;
                }
            }

            return null;
        }

        /// <summary>
        /// Player ID 0 returns null without searching; any other ID is found by a linear scan of
        /// all players.
        /// </summary>
        internal static Player FindPlayer(long playerId)
        {
            if (playerId == 0L)
            {
                return null;
            }

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == playerId)
                {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Registers every translation GcLoc supplies for the seven fixed keys and for the keys
        /// LeashMagic lists.
        /// </summary>
        private static void AddLocalization()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            foreach (string key in new[] { "gc_leash_item", "gc_leash_desc", "gc_leash_knot", "gc_leash_knot_desc", "gc_whistle_item", "gc_whistle_desc", "gc_whistle_valkyrie" }.Concat(LeashMagic.LocalizationKeys()))
            {
                foreach (KeyValuePair<string, string> translation in GcLoc.AllLanguages(key))
                {
                    localization.AddTranslation(translation.Key, key, translation.Value);
                }
            }
        }

        /// <summary>
        /// Unsubscribes itself before any work, so it runs once. A failed knot prefab is logged and
        /// item creation continues. A tier is skipped if its material or named bar prefab is
        /// missing, or if it fails to register; only registered tiers get Prefab, Item and a
        /// ByItemName entry. Recipe state, loot and whistles are applied after the loop.
        /// </summary>
        private static void CreateItems()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= CreateItems;
            try
            {
                Posts.CreateKnotPrefab();
            }
            catch (Exception ex)
            {
                Log.LogWarning("Tierleinen: Knoten-Bauteil nicht erstellt, Anbinden ist aus: " + ex.Message);
            }
            int created = 0;
            foreach (Tier tier in Tiers)
            {
                ItemDrop source = PrefabManager.Instance.GetPrefab(tier.Material)?.GetComponent<ItemDrop>();
                if (source == null)
                {
                    Log.LogInfo("Leine Stufe " + tier.Rank + ": Material " + tier.Material + " gibt es im Spiel nicht, Stufe entfällt.");
                    continue;
                }

                if (tier.Bar.Length > 0 && PrefabManager.Instance.GetPrefab(tier.Bar) == null)
                {
                    Log.LogInfo("Leine Stufe " + tier.Rank + ": Barren " + tier.Bar + " gibt es im Spiel nicht, Stufe entfällt.");
                    continue;
                }

                // The localization token plus the material's name token. This string is both the
                // item name and the ByItemName key that IsLeash matches.
                string itemName = "$gc_leash_item (" + source.m_itemData.m_shared.m_name + ")";

                // The material's cost per added quality level follows MaterialPerQuality; a bar
                // costs BarAmount up front and 1 per added level.
                List<RequirementConfig> requirements = new List<RequirementConfig>
                {
                    new RequirementConfig(tier.Material, tier.Amount, MaterialPerQuality(tier), true)
                };
                if (tier.Bar.Length > 0)
                {
                    requirements.Add(new RequirementConfig(tier.Bar, tier.BarAmount, 1, true));
                }

                ItemConfig config = new ItemConfig
                {
                    Name = itemName,
                    Description = "$gc_leash_desc",
                    CraftingStation = CraftingStations.Workbench,
                    RepairStation = CraftingStations.Workbench,
                    MinStationLevel = tier.Station,
                    Weight = 0.5f,
                    Icons = new Sprite[] { LeashIcon.Create(tier.Color) },
                    Requirements = requirements.ToArray()
                };
                config.StackSize = 1;
                // Clones the material prefab under the tier's prefab name.
                CustomItem customItem = new CustomItem(tier.PrefabName, tier.Material, config);

                ItemDrop.ItemData.SharedData shared = customItem.ItemDrop.m_itemData.m_shared;
                shared.m_name = itemName;
                try
                {
                    // If dressing throws or returns no icon, the colored icon from the config
                    // stays in place.
                    Sprite icon = RopeLook.DressLeash(customItem.ItemDrop.gameObject, tier);
                    if (icon != null)
                    {
                        shared.m_icons = new Sprite[] { icon };
                    }
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Leine Stufe " + tier.Rank + ": Seilrolle nicht angelegt, es bleibt das alte Aussehen: " + ex.Message);
                }
                Control.MakeHandItem(customItem.ItemDrop.gameObject, shared, tier);
                // Single-item stacks, repairable, four qualities, and durability taken from the
                // tier's rank.
                shared.m_maxStackSize = 1;
                shared.m_useDurability = true;
                shared.m_canBeReparied = true;
                shared.m_maxQuality = MaxQuality;
                shared.m_durabilityPerLevel = DurabilityPerQuality(tier);
                shared.m_maxDurability = MaxDurability(tier);
                shared.m_teleportable = true;
                shared.m_value = 0;
                // The prefab's own item starts at full durability.
                customItem.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;

                if (!ItemManager.Instance.AddItem(customItem))
                {
                    Log.LogWarning("Leine Stufe " + tier.Rank + " (" + tier.PrefabName + ") konnte nicht registriert werden.");
                    continue;
                }

                tier.Prefab = customItem.ItemDrop;
                tier.Item = customItem;
                ByItemName[itemName] = tier;
                created++;
            }

            // Applies the current Enabled value to the recipes just created.
            ApplyRecipes();
            Log.LogInfo("Tierleinen: " + created + " Stufen erstellt (Haltbarkeit " + DurabilityStep.Value + " pro Stufe).");
            LeashMagic.RegisterLoot();
            try
            {
                Whistles.CreateItems();
            }
            catch (Exception ex)
            {
                Log.LogWarning("Tierpfeifen nicht erstellt: " + ex);
            }
        }

        /// <summary>
        /// Tiers that never registered, or whose item has no recipe, are skipped.
        /// </summary>
        private static void ApplyRecipes()
        {
            foreach (Tier tier in Tiers)
            {
                if (tier.Item?.Recipe?.Recipe != null)
                {
                    tier.Item.Recipe.Recipe.m_enabled = On;
                }
            }
        }

        /// <summary>
        /// Updates each created prefab's maximum and per-quality durability and refills the prefab
        /// item. Leashes the local player holds, in the inventory and in the LeashBar rail, are
        /// only lowered to their new maximum, never raised.
        /// </summary>
        private static void ApplyDurability()
        {
            foreach (Tier tier in Tiers)
            {
                if (tier.Prefab != null)
                {
                    ItemDrop.ItemData.SharedData shared = tier.Prefab.m_itemData.m_shared;
                    shared.m_maxDurability = MaxDurability(tier);
                    shared.m_durabilityPerLevel = DurabilityPerQuality(tier);
                    tier.Prefab.m_itemData.m_durability = shared.m_maxDurability;
                }
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // A copy, so adding the rail items leaves the inventory's own list untouched.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(player.GetInventory().GetAllItems());
            Inventory rail = LeashBar.Of(player);
            if (rail != null)
            {
                items.AddRange(rail.GetAllItems());
            }
            foreach (ItemDrop.ItemData item in items)
            {
                if (IsLeash(item, out _))
                {
                    item.m_durability = Mathf.Min(item.m_durability, item.GetMaxDurability());
                }
            }
        }
    }
}
