/*
 * Plugin is the BepInEx entry point for the animals mod. Awake registers with GcKern and shares
 * the returned module and logger through ServerPlugin. It then initialises care, saddle, leash and
 * transport settings, wires the courier callbacks into GcHooks, patches this assembly with Harmony
 * and builds the settings menu. Update ticks the transport every frame and runs the leash update
 * only when not headless.
 */
using System;
using BepInEx; using BepInEx.Configuration; using GC.Server.Leash;
using GC.Server.Courier;
using GC.Shared;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.Server.ModTiere;

/// <summary>
/// Jotunn and GcKern must load first, while epicloot is optional; every client must have the mod
/// with a matching minor version.
/// </summary>
[BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency(GcKern.Guid)]
[BepInDependency("randyknapp.mods.epicloot", BepInDependency.DependencyFlags.SoftDependency)]
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Assigned in Awake; until then it is null despite the null-forgiving initialiser.
    /// </summary>
    internal static GcModule Module = null!;

    void Awake()
    {
        // Runs first because ServerPlugin and the menu below both use the returned module.
        Module = GcKern.Register(this, Logger, GcMod.Info);
        ServerPlugin.Log = Logger;
        ServerPlugin.Module = Module;
        // The leash code receives the same instance that later applies the assembly patches.
        var harmony = new Harmony(GcMod.Guid);
        // The menu below reads entries such as Care.Enabled, so these Init calls come before it.
        Care.Init(Config);
        Saddles.Init(Config);
        Leash.Plugin.Init(Config, harmony);
        Transport.Init(Config);
        // A lambda, so each call reads the current Transport.On instead of a value captured now.
        GcHooks.CourierOn = () => Transport.On;
        GcHooks.CourierWhistle = Transport.OnWhistle;
        GcHooks.CourierTooltip = Transport.TooltipStatus;
        if (!Gc.IsHeadless) Sounds.Load();

        Module.TakeOverOldSettings();
        // Reports the module as on while either the leash or care feature is enabled, evaluated at
        // each call.
        Module.IsOn = () => Leash.Plugin.On || Care.Enabled.Value;
        harmony.PatchAll(typeof(Plugin).Assembly);

        // Each key gets the gcsv_ prefix for lookup, so leash becomes gcsv_leash; the trailing
        // number and unit string go with each entry.
        Module.MenuGroup(key => GcLoc.Get("gcsv_" + key), null)
            .Main("leash",          Leash.Plugin.Enabled)
            .Sub ("leash_slip",     Leash.Plugin.SlipDistance,    1,    " m")
            .Sub ("leash_interval", Leash.Plugin.CheckInterval,   0.25, " s")
            .Sub ("leash_durability", Leash.Plugin.DurabilityStep,  5)
            .Sub ("leash_portal",   Leash.Plugin.PortalTravel)
            .Sub ("leash_chase",    Leash.Plugin.ChaseDistance,    1,    " m")
            .Sub ("leash_cmd_level", Leash.Plugin.CommandMinLevel,  1)
            .Sub ("leash_cmd_cooldown", Leash.Plugin.CommandCooldown, 5, " s")
            .Sub ("leash_loki",     Leash.Plugin.IllusionCooldown,  10,   " s")
            .Sub ("leash_whistles", Leash.Plugin.WhistlesEnabled)
            .Main("care",           Care.Enabled)
            .Sub ("care_radius",    Care.Radius,            5,    " m")
            .Sub ("care_feed",      Care.FeedXp,            0.5)
            .Sub ("care_feed_cd",   Care.FeedCooldown,      10,   " s")
            .Sub ("care_pet",       Care.PetXp,             0.5)
            .Sub ("care_pet_cd",    Care.PetCooldown,       60,   " s")
            .Sub ("care_tame",      Care.TameXp,            2.5)
            .Sub ("care_breed",     Care.BreedXp,           2.5)
            .Sub ("care_kill",      Care.KillXp,            1)
            .Sub ("care_delay",     Care.FollowDelay,       0.5,  " s")
            .Sub ("care_delay_level", Care.FollowDelayLevel, 5)
            .Sub ("care_xp",        Care.AnimalXp        )
            .Sub ("care_xp_factor", Care.AnimalXpFactor,    0.1,  " ×")
            .Sub ("care_xp_kill",   Care.AnimalKillXp,      1);
    }

    void Update()
    {
        // Ticks in headless mode as well, because it sits before the early return.
        Transport.Tick();
        if (Gc.IsHeadless) return;
        Module.Guard("Tierleinen", Leash.Plugin.Update);
    }
}
