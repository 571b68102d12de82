using System.Collections.Generic;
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

        internal static readonly int LevelHash = "gc_care_level".GetStableHashCode();

        internal static void Init(ConfigFile config)
        {
            const string section = "8 - Care";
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
            FollowDelayLevel = config.BindSynced(section, "FollowDelayLevel", 50, "Ab dieser Tier-Stufe folgt das Tier ohne Zögern; darunter wird das Zögern mit jeder Stufe kürzer.", new AcceptableValueRange<int>(0, 150));
            AnimalXp = config.BindSynced(section, "AnimalXp", true, "Tiere sammeln Erfahrung mit ihren Siegen und steigen damit in Stufen auf (höchstens bis zur Grenze ihrer Art).");
            AnimalXpFactor = config.BindSynced(section, "AnimalXpFactor", 1f, "Faktor für die Erfahrung der Tiere.", new AcceptableValueRange<float>(0.1f, 5f));
            AnimalKillXp = config.BindSynced(section, "AnimalKillXp", 5f, "Erfahrung eines Tiers für einen getöteten Gegner (mal AnimalXpFactor).", new AcceptableValueRange<float>(0f, 100f));

            Skill = SkillManager.Instance.AddSkill(new SkillConfig
            {
                Identifier = "sollavex.gc.tiere.care",
                Name = "$gc_skill_care",
                Description = "$gc_skill_care_desc",
                Icon = LeashIcon.Create(new Color(0.72f, 0.54f, 0.34f)),
                IncreaseStep = 1f
            });
            var localization = LocalizationManager.Instance.GetLocalization();
            foreach (var key in new[] { "gc_skill_care", "gc_skill_care_desc" })
            {
                foreach (KeyValuePair<string, string> translation in GcLoc.AllLanguages(key))
                {
                    localization.AddTranslation(translation.Key, key, translation.Value);
                }
            }
        }

        internal static void Tick()
        {
        }

        internal static void Grant(Player player, float xp)
        {
        }

        internal static Player CaretakerOf(Character character, ZDO zdo, float range)
        {
            return null;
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

    internal static class AnimalExperience
    {
        internal static readonly int XpHash = "gc_care_xp".GetStableHashCode();
    }

    internal static class Young
    {
        internal static void AddTameable()
        {
        }

        internal static void CopyState(Character from, Character to)
        {
        }

        internal static void Relink(Character from, Character to, string messageKey)
        {
        }
    }
}
