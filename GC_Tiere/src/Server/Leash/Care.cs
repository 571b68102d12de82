/*
 * Keeps a care skill for players and a level for tamed animals: the skill through the game's skill
 * system, and levels, experience and cooldown stamps in each animal's ZDO under hashed keys.
 * Patches call Cared, Killed and MayFollow as the game feeds, pets, kills and follows. A birth is
 * tracked in Pending, which is filled while Procreate runs and finished by Born, and young or
 * hatched animals take over state through Young. AnimalExperience turns kill experience into
 * levels, and Young.AddTameable makes the young of tameable adults tameable. Init has to run
 * first, since every config entry is null until then.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GC.Shared;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Tierpflege: die Fertigkeit des Pflegers und die Stufen seiner Tiere.</summary>
    internal static class Care
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Radius;
        internal static ConfigEntry<float> FeedXp;
        internal static ConfigEntry<float> FeedCooldown;
        internal static ConfigEntry<float> PetXp;
        internal static ConfigEntry<float> PetCooldown;
        internal static ConfigEntry<float> TameXp;
        internal static ConfigEntry<float> BreedXp;
        internal static ConfigEntry<float> KillXp;
        internal static ConfigEntry<float> FollowDelay;
        internal static ConfigEntry<int> FollowDelayLevel;
        internal static ConfigEntry<bool> AnimalXp;
        internal static ConfigEntry<float> AnimalXpFactor;
        internal static ConfigEntry<float> AnimalKillXp;

        /// <summary>The care skill; None until Init has registered it.</summary>
        internal static Skills.SkillType Skill = Skills.SkillType.None;

        /// <summary>
        /// Key of the animal's care level in its ZDO, stored as a float.
        /// </summary>
        internal static readonly int LevelHash = "gc_care_level".GetStableHashCode();

        internal static void Init(ConfigFile config)
        {
            const string section = "8 - Care";
            // The slot thresholds named in this description are not applied anywhere in the code
            // shown here.
            Enabled = config.BindSynced(section, "Enabled", true, "Tierpflege: Wer gezähmte Tiere füttert, streichelt, zähmt und züchtet, lernt die Fertigkeit Tierpflege. Sie schaltet die Plätze der Leinenleiste frei (ab Stufe 1, 25, 50, 75 und 90; ist die Tierpflege aus, sind alle offen), gezüchtete Tiere steigen in Stufen auf.");
            Radius = config.BindSynced(section, "Radius", 30f, "Pfleger ist, wer höchstens so viele Meter vom Tier entfernt steht.", new AcceptableValueRange<float>(5f, 100f));
            FeedXp = config.BindSynced(section, "FeedXp", 1f, "Tierpflege für das Füttern eines gezähmten Tiers.", new AcceptableValueRange<float>(0f, 20f));
            FeedCooldown = config.BindSynced(section, "FeedCooldown", 120f, "Sekunden, bis dasselbe Tier beim Füttern wieder Tierpflege gibt.", new AcceptableValueRange<float>(0f, 3600f));
            PetXp = config.BindSynced(section, "PetXp", 0.5f, "Tierpflege für das Streicheln eines gezähmten Tiers.", new AcceptableValueRange<float>(0f, 20f));
            PetCooldown = config.BindSynced(section, "PetCooldown", 600f, "Sekunden, bis dasselbe Tier beim Streicheln wieder Tierpflege gibt.", new AcceptableValueRange<float>(0f, 7200f));
            TameXp = config.BindSynced(section, "TameXp", 10f, "Tierpflege für ein fertig gezähmtes Tier.", new AcceptableValueRange<float>(0f, 100f));
            BreedXp = config.BindSynced(section, "BreedXp", 5f, "Tierpflege für jede Geburt (Junges oder Ei), an den Züchter.", new AcceptableValueRange<float>(0f, 100f));
            KillXp = config.BindSynced(section, "KillXp", 2f, "Tierpflege, wenn eines deiner Tiere einen Gegner tötet.", new AcceptableValueRange<float>(0f, 50f));
            FollowDelay = config.BindSynced(section, "FollowDelay", 2f, "Sekunden, die ein Tier ohne Stufe zögert, bevor es folgt.", new AcceptableValueRange<float>(0f, 10f));
            // A value of 0 is allowed; FollowDelayAt then never waits.
            FollowDelayLevel = config.BindSynced(section, "FollowDelayLevel", 50, "Ab dieser Tier-Stufe folgt das Tier ohne Zögern; darunter wird das Zögern mit jeder Stufe kürzer.", new AcceptableValueRange<int>(0, 150));
            AnimalXp = config.BindSynced(section, "AnimalXp", true, "Tiere sammeln Erfahrung mit ihren Siegen und steigen damit in Stufen auf (höchstens bis zur Grenze ihrer Art).");
            AnimalXpFactor = config.BindSynced(section, "AnimalXpFactor", 1f, "Faktor für die Erfahrung der Tiere.", new AcceptableValueRange<float>(0.1f, 5f));
            AnimalKillXp = config.BindSynced(section, "AnimalKillXp", 5f, "Erfahrung eines Tiers für einen getöteten Gegner (mal AnimalXpFactor).", new AcceptableValueRange<float>(0f, 100f));

            // Jotunn registers the skill and returns its type; Grant passes each xp amount to
            // RaiseSkill.
            Skill = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = "sollavex.gc.tiere.care",
                Name = "$gc_skill_care",
                Description = "$gc_skill_care_desc",
                Icon = LeashIcon.Create(new Color(0.72f, 0.54f, 0.34f)),
                IncreaseStep = 1f
            });
            // The skill's name and description tokens get a translation for every language GcLoc
            // has, so the skill screen shows localized text.
            var localization = LocalizationManager.Instance.GetLocalization();
            foreach (var key in new[] { "gc_skill_care", "gc_skill_care_desc" })
            {
                foreach (KeyValuePair<string, string> translation in GcLoc.AllLanguages(key))
                {
                    localization.AddTranslation(translation.Key, key, translation.Value);
                }
            }
        }

        // The species mod's own default cap.
        internal const float DefaultMaxLevel = 150f;

        /// <summary>
        /// Stamps in ms of the last feeding and petting that gave skill; Young copies them to the
        /// grown form as well.
        /// </summary>
        internal static readonly int FedHash = "gc_care_fed".GetStableHashCode();
        internal static readonly int PetHash = "gc_care_pet".GetStableHashCode();

        /// <summary>
        /// Same text as LevelHash's source, but used as a plain string key in the egg's item custom
        /// data, a string-to-string map.
        /// </summary>
        internal const string EggLevelKey = "gc_care_level";

        /// <summary>Every finished birth is handed on here (e.g. birth stars).</summary>
        internal static event Action<Spawning> Spawned;

        /// <summary>The birth under way while the game's Procreate runs.</summary>
        internal static Spawning Pending;

        /// <summary>
        /// Start time, in Time.time seconds, of each animal's current follow wait; an entry is
        /// removed once the animal may follow at once.
        /// </summary>
        private static readonly Dictionary<BaseAI, float> Waiting = new Dictionary<BaseAI, float>();

        internal static void Tick()
        {
            // Follow waits of animals that are gone.
            foreach (BaseAI ai in Waiting.Keys.Where(ai => ai == null).ToList())
            {
                Waiting.Remove(ai);
            }
        }

        internal static void Grant(Player player, float xp)
        {
            // Nothing is granted without a player, for zero or negative xp, with care switched off
            // or before the skill is registered.
            if (player != null && xp > 0f && Enabled.Value && Skill != Skills.SkillType.None)
            {
                player.RaiseSkill(Skill, xp);
            }
        }

        /// <summary>Der Pfleger: wer das Tier an der Leine hält, sonst der nächste Spieler in Reichweite.</summary>
        internal static Player CaretakerOf(Character character, ZDO zdo, float range)
        {
            if (character == null)
            {
                return null;
            }

            Vector3 at = character.transform.position;
            // The holder is looked up by the id stored under HolderHash on the animal's ZDO.
            Player holder = zdo != null ? Plugin.FindPlayer(zdo.GetLong(Plugin.HolderHash, 0L)) : null;
            // A holder counts only within range; otherwise the nearest player within range is
            // taken, which may be null.
            return holder != null && Vector3.Distance(holder.transform.position, at) <= range ? holder : Player.GetClosestPlayer(at, range);
        }

        internal static float MaxLevel(int prefab)
        {
            // A hook may supply a cap per prefab; without it every species caps at 150.
            return GcHooks.SpeciesMaxLevel != null ? GcHooks.SpeciesMaxLevel(prefab) : DefaultMaxLevel;
        }

        internal static float FollowDelayAt(float level)
        {
            int full = FollowDelayLevel.Value;
            // The delay falls linearly: with 2 s and full level 50, level 0 waits 2 s, level 25
            // waits 1 s, and 50 or more waits 0. With full level 0 every level is at least full,
            // so no division by zero happens.
            return level >= full ? 0f : FollowDelay.Value * (1f - level / full);
        }

        /// <summary>A tamed animal waits its delay before it follows its player.</summary>
        internal static bool MayFollow(BaseAI ai, GameObject target)
        {
            Character animal = ai.GetCharacter();
            // Untamed animals, targets that aren't players and a disabled feature follow at once,
            // as in the game.
            if (!Enabled.Value || target == null || target.GetComponent<Player>() == null || animal == null || !animal.IsTamed())
            {
                return true;
            }

            // Within 3 m (3.1 m, give or take rounding) the game's follow stands still anyway.
            float delay = FollowDelayAt(animal.m_nview.GetZDO().GetFloat(LevelHash, 0f));
            // Reaching the target or having no delay also ends a wait, so an animal that falls
            // behind again waits afresh.
            if (delay <= 0f || Vector3.Distance(target.transform.position, ai.transform.position) <= 3.1f)
            {
                Waiting.Remove(ai);
                return true;
            }

            if (!Waiting.TryGetValue(ai, out float since))
            {
                // The first refused call starts the wait, and later calls measure from that start.
                Waiting[ai] = since = Time.time;
            }

            // With a 1 s delay and a first call at 100 s, a call at 100.5 s returns false and the
            // game's Follow is skipped; from 101 s it returns true.
            return Time.time - since >= delay;
        }

        // The cooldown is kept on the animal, in ms of world time.
        internal static void Cared(Tameable tame, int key, float cooldown, float xp)
        {
            Character animal = tame.GetComponent<Character>();
            if (!Enabled.Value || animal == null || !animal.IsTamed())
            {
                return;
            }

            ZDO zdo = animal.m_nview.GetZDO();
            long now = (long)(ZNet.instance.GetTimeSeconds() * 1000d);
            // A missing stamp reads long.MinValue, and that test comes first because now minus
            // long.MinValue would overflow.
            long last = zdo.GetLong(key, long.MinValue);
            // With a 120 s cooldown and a stamp at 10000 ms, care counts again from 130000 ms; a
            // cooldown of 0 lets every care count.
            if (last == long.MinValue || now - last >= cooldown * 1000f)
            {
                // The stamp is set even when no caretaker is in range, so that care is used up
                // without giving any skill.
                zdo.Set(key, now);
                Grant(CaretakerOf(animal, zdo, Radius.Value), xp);
            }
        }

        /// <summary>A foe killed by a tamed animal: its caretaker learns, the animal gains experience.</summary>
        internal static void Killed(Character dead, Character killer)
        {
            // Only a tamed non-player killer and an untamed non-player victim count; dead itself
            // must not be null.
            if (killer != null && !killer.IsPlayer() && killer.IsTamed() && !dead.IsPlayer() && !dead.IsTamed())
            {
                Grant(CaretakerOf(killer, killer.m_nview.GetZDO(), Radius.Value), KillXp.Value);
                // With default settings the animal gains 5 × 1 = 5 experience per kill.
                AnimalExperience.Gain(killer, AnimalKillXp.Value * AnimalXpFactor.Value);
            }
        }

        /// <summary>Ends a birth in Procreate: a young gets its parents' care level, the breeder learns, the birth is handed on.</summary>
        internal static void Born(Procreation parent)
        {
            // Pending is taken and cleared before any early return, so a failed birth cannot carry
            // over into the next Procreate.
            Spawning birth = Pending;
            Pending = null;
            Character mother = parent.GetComponent<Character>();
            // && binds tighter than ||, so this reads as (neither young nor egg) or no mother.
            if (birth.Born == null && birth.Egg == null || mother == null)
            {
                return;
            }

            ZDO zdo = mother.m_nview.GetZDO();
            Player breeder = CaretakerOf(mother, zdo, Radius.Value);
            // Breeder holds the breeder's session id, or 0 when no caretaker is near.
            birth.Breeder = breeder != null ? Links.Session(breeder) : 0L;
            if (Enabled.Value)
            {
                // Without the husbandry mod's mate level both parents count as the mother. An egg
                // keeps the level in its item data until it hatches.
                float own = zdo.GetFloat(LevelHash, 0f);
                ZDO young = birth.Born?.m_nview.GetZDO();
                // Parents at 10 and 15 give Mathf.Round(12.5) = 12, as halves round to even; the
                // result is at least 1 and capped by the young's prefab, or the mother's for an
                // egg. Two parents at 0 give 1.
                float level = Mathf.Min(Mathf.Max(1f, Mathf.Round((own + (GcHooks.GetMateLevel(parent) ?? own)) / 2f)), MaxLevel((young ?? zdo).GetPrefab()));
                if (young != null)
                {
                    young.Set(LevelHash, level);
                }
                else
                {
                    // Stored as invariant text so Young.Awoke can parse it back with the same
                    // culture when the egg hatches.
                    birth.Egg.m_itemData.m_customData[EggLevelKey] = level.ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
            }

            // Breed xp is passed on even with a null breeder or care switched off; Grant ignores
            // it then.
            Grant(breeder, BreedXp.Value);
            // Done is set before listeners run, so Spawned handlers see a finished birth.
            birth.Done = true;
            Spawned?.Invoke(birth);
        }

        /// <summary>Eine Geburt, ein Junges oder ein Ei, mit ihrem Züchter.</summary>
        internal sealed class Spawning
        {
            public bool Done;
            public Character Born;
            public ItemDrop Egg;
            public long Breeder;
        }
    }

    /// <summary>
    /// Keeps each tamed animal's unspent experience and its level in its ZDO; Care.Killed feeds it.
    /// </summary>
    internal static class AnimalExperience
    {
        internal static readonly int XpHash = "gc_care_xp".GetStableHashCode();

        /// <summary>Each level needs 10 more than the one before: 10, 20, 30 …</summary>
        internal static void Gain(Character animal, float xp)
        {
            if (!Care.Enabled.Value || !Care.AnimalXp.Value)
            {
                return;
            }

            ZDO zdo = animal.m_nview.GetZDO();
            float level = zdo.GetFloat(Care.LevelHash, 0f);
            float total = zdo.GetFloat(XpHash, 0f) + xp;
            float max = Care.MaxLevel(zdo.GetPrefab());
            // Level 0 with 25 in total: 10 buys level 1 and leaves 15, level 2 needs 20, so it
            // stops at level 1 with 15 kept; at the cap the rest stays stored as experience.
            while (level < max && total >= 10f * (level + 1f))
            {
                total -= 10f * (level + 1f);
                level++;
            }

            zdo.Set(XpHash, total);
            zdo.Set(Care.LevelHash, level);
        }
    }

    internal static class Young
    {
        /// <summary>The young whose Growup runs; what wakes inside is its grown form.</summary>
        internal static Character Growing;

        /// <summary>The egg whose EggGrow runs; what wakes inside hatched from it.</summary>
        internal static ItemDrop Hatching;

        /// <summary>
        /// State that belongs to the animal itself and passes to its grown form.
        /// </summary>
        private static readonly int[] CareKeys = { Care.LevelHash, AnimalExperience.XpHash, Care.FedHash, Care.PetHash };

        /// <summary>
        /// Leash state that goes along when the animal's object is replaced.
        /// </summary>
        private static readonly int[] LinkKeys =
        {
            Plugin.HolderHash, Plugin.TierHash, Plugin.TiedHash, Plugin.PostHash, Plugin.DurabilityHash, Plugin.LeashIdHash,
            Plugin.EscapedHash, Plugin.BonusHash, Plugin.MinLengthHash, Plugin.MaxLengthHash
        };

        /// <summary>Jungtiere zahmer Arten bekommen ein Tameable wie ihre Eltern und fressen, was diese fressen.</summary>
        internal static void AddTameable()
        {
            int added = 0;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                GameObject adult = prefab.GetComponent<Growup>()?.m_grownPrefab;
                Tameable template = adult != null ? adult.GetComponent<Tameable>() : null;
                // Only prefabs whose grown form is tameable and that have no Tameable yet change,
                // so a second run changes nothing.
                if (template == null || prefab.GetComponent<Tameable>() != null)
                {
                    continue;
                }

                Tameable tame = prefab.AddComponent<Tameable>();
                tame.m_fedDuration = template.m_fedDuration;
                tame.m_tamingTime = template.m_tamingTime;
                MonsterAI ai = prefab.GetComponent<MonsterAI>();
                // A young's own non-empty food list is kept; an empty one takes the adult's, or
                // stays as it was when the adult has no MonsterAI.
                if (ai != null && (ai.m_consumeItems == null || ai.m_consumeItems.Count == 0))
                {
                    ai.m_consumeItems = adult.GetComponent<MonsterAI>()?.m_consumeItems ?? ai.m_consumeItems;
                }

                added++;
            }

            Plugin.Log.LogInfo("Tierpflege: " + added + " Jungtiere lassen sich zähmen und anleinen.");
        }

        /// <summary>A creature woke: maybe a birth, or a grown young that takes over its young form's state.</summary>
        internal static void Awoke(Character character)
        {
            // The first character that wakes while Pending still has no young is taken as the
            // newborn.
            if (Care.Pending != null && Care.Pending.Born == null)
            {
                Care.Pending.Born = character;
            }

            // Only a hatching egg that carries a stored level passes it on; Hatching is then
            // cleared, so other creatures waking in the same call don't get it.
            if (Hatching != null && Hatching.m_itemData.m_customData.TryGetValue(Care.EggLevelKey, out string level))
            {
                character.m_nview.GetZDO().Set(Care.LevelHash, float.Parse(level, System.Globalization.CultureInfo.InvariantCulture));
                Hatching = null;
            }

            // The young waking itself is skipped; the grown form gets tamed state, care keys and
            // leash, and Growing is cleared so only one creature takes over.
            if (Growing != null && Growing != character)
            {
                CopyState(Growing, character);
                Relink(Growing, character, "gcls_grown");
                Growing = null;
            }
        }

        internal static void CopyState(Character from, Character to)
        {
            to.SetTamed(from.IsTamed());
            Copy(from, to, CareKeys);
        }

        internal static void Relink(Character from, Character to, string messageKey)
        {
            Copy(from, to, LinkKeys);
            // An active leash is pointed at the new creature and its ZDO, and the holder sees a
            // message with both hover names.
            Link link = Links.ForAnimal(from);
            if (link != null)
            {
                link.Tame = to;
                link.Zdo = to.m_nview.GetZDO();
                link.Holder?.Message(MessageHud.MessageType.Center, GcLoc.Get(messageKey, from.GetHoverName(), to.GetHoverName()));
            }
        }

        // Copies each key with whatever type it is stored as.
        private static void Copy(Character source, Character target, int[] keys)
        {
            // Each key is copied under every type it is found with, so a key stored as more than
            // one type keeps all of them.
            ZDO from = source.m_nview.GetZDO(), to = target.m_nview.GetZDO();
            foreach (int key in keys)
            {
                if (from.GetInt(key, out int i))
                {
                    to.Set(key, i);
                }

                if (from.GetFloat(key, out float f))
                {
                    to.Set(key, f);
                }

                if (from.GetLong(key, out long l))
                {
                    to.Set(key, l);
                }

                if (from.GetString(key, out string s))
                {
                    to.Set(key, s);
                }
            }
        }
    }
}
