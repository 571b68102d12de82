/*
 * Registers the module, binds species and saddle config, and links Care.Spawned to Species.Mutate.
 * It then installs the GcHooks delegates that shared code calls, applies Harmony patches and
 * builds the settings menu. Outside headless runs, Species.Tick runs each frame. Awake's order
 * matters: later steps read the registered Module and the bound config entries.
 */
using BepInEx;
using BepInEx.Configuration;
using GC.Server.Leash;
using GC.Shared;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Collections.Generic;

namespace GC.Server.ModTierarten
{
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(GcKern.Guid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(ModTiere.GcMod.Guid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        private void Awake()
        {
            // Runs first because ServerPlugin, TakeOverOldSettings, IsOn and MenuGroup below all
            // use the returned module.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            ServerPlugin.Log = Logger;
            ServerPlugin.Module = Module;
            Harmony harmony = new Harmony(GcMod.Guid);

            // Binds the config entries that the hooks and menu entries below read, so it must run
            // before them.
            Species.Init(Config);
            BearSaddles.Init(Config);
            Care.Spawned += Species.Mutate;
            Module.TakeOverOldSettings();
            Module.IsOn = () => Leash.Plugin.On || Care.Enabled.Value;   // on a leash or kept as a pet

            AddLocalization();

            GcHooks.SpeciesMaxLevel = prefab => Species.MaxLevel(prefab);
            GcHooks.SpeciesEffectCap = () => Species.EffectCap.Value;
            GcHooks.SpeciesEnemyForOrder = Species.EnemyForOrder;
            // Example: an optional kind gives Aus while its switch is off and Nach once it is on,
            // and a non-optional kind gives Ja.
            GcHooks.SpeciesTaming = animal =>
            {
                Species.Kind kind = Species.Of(animal);
                if (kind == Species.Unbjorn || (kind.Optional && !Species.Enabled(kind)))
                    return GcTaming.Aus;     // never the unbjørn, nor an opt-in kind whose switch is off: it would visibly do nothing
                return kind.Optional ? GcTaming.Nach : GcTaming.Ja;
            };

            // Applied after every hook above is set.
            harmony.PatchAll(typeof(Plugin).Assembly);

            GcMenuGroup group = Module.MenuGroup(key => GcLoc.Get("gcsv_" + key), null)
                .Main("species_cap", Species.EffectCap, null, "", null, 10d)
                .Main("species_star1", Species.StarChance1, null, "", null, 0.1, " %")
                .Main("species_star2", Species.StarChance2, null, "", null, 0.1, " %");
            // Tameable kinds get a tame entry with the max-level entry nested under it, while the
            // rest get only a top-level max-level entry; a Key of Boar yields species_tame_boar
            // and species_max_boar.
            foreach (Species.Kind kind in Species.All)
            {
                string key = kind.Key.ToLowerInvariant();
                if (kind.Tameable != null) group.Main("species_tame_" + key, kind.Tameable, null, "", null, 0d).Sub("species_max_" + key, kind.MaxLevel, 10d);
                else group.Main("species_max_" + key, kind.MaxLevel, null, "", null, 10d);
            }
        }

        private static void AddLocalization()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            // Registers each of these keys in every language that GcLoc.AllLanguages returns.
            foreach (string key in new[] { "gc_saddle_bjorn", "gc_saddle_bjorn_desc", "gc_saddle_unbjorn", "gc_saddle_unbjorn_desc", "gc_bjorn_cub" })
                foreach (KeyValuePair<string, string> kv in GcLoc.AllLanguages(key)) loc.AddTranslation(kv.Key, key, kv.Value);
        }

        private void Update()
        {
            if (Gc.IsHeadless) return;
            // Guard runs Tick under the label Tierarten.
            Module.Guard("Tierarten", Species.Tick);
        }
    }
}
