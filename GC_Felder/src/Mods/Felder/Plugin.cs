/*
 * Registers the mod with the core and passes the returned module and the logger to the shared
 * client and server holders. It then initialises the client and server field parts, applies
 * Harmony patches and builds two settings menu groups. Update forwards each frame to the client
 * field logic, except on headless instances.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;
using Jotunn.Utils;

namespace GC.Mods.Felder
{
    /// <summary>
    /// Einstieg der Mod: meldet sie beim Kern an, startet Client- und
    /// Server-Teil und legt die Menügruppen an.
    /// </summary>
    [BepInPlugin(GcMod.Guid, GcMod.Name, GcMod.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(GcKern.Guid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.ClientMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        internal static GcModule Module;

        void Awake()
        {
            // This step has to come before both Init calls, because server Init copies its logger
            // from ServerPlugin.Log, which is assigned here.
            Module = GcKern.Register(this, Logger, GcMod.Info);
            GC.Client.ClientPlugin.Log = Logger;
            GC.Client.ClientPlugin.Module = Module;
            GC.Server.ServerPlugin.Log = Logger;
            GC.Server.ServerPlugin.Module = Module;
            // The Harmony instance is named after the mod's Guid. The client part receives it
            // before PatchAll applies every patch attribute found in this assembly.
            Harmony Patcher = new Harmony(GcMod.Guid);
            GC.Client.Fields.Plugin.Init(Config, Patcher);
            GC.Server.Fields.Plugin.Init(Config);
            // This runs after both Init calls, by which point every config entry of the mod has
            // been bound.
            Module.TakeOverOldSettings();
            Patcher.PatchAll(typeof(Plugin).Assembly);

            // The first group shows the synced server settings and builds each label from a gcsv_
            // key prefix. The strings passed as the last argument are unit suffixes such as
            // metres, seconds or percent.
            Module.MenuGroup(key => GcLoc.Get("gcsv_" + key), null)
                .Main("fields", GC.Server.Fields.Plugin.Enabled)
                .Sub("fields_remove",   GC.Server.Fields.Plugin.RemoveBy, 0)
                .Sub("fields_points",   GC.Server.Fields.Plugin.MaxPoints, 1)
                .Sub("fields_edge",     GC.Server.Fields.Plugin.MaxEdge, 5, " m")
                .Sub("fields_reach",    GC.Server.Fields.Plugin.Reach, 1, " m")
                .Sub("fields_interval", GC.Server.Fields.Plugin.Interval, 0.1, " s")
                .Sub("fields_bush",     GC.Server.Fields.Plugin.SpacingBush, 0.1, " m")
                .Sub("fields_mushroom", GC.Server.Fields.Plugin.SpacingMushroom, 0.1, " m")
                .Sub("fields_other",    GC.Server.Fields.Plugin.SpacingOther, 0.1, " m");

            // The second group uses the gccm_ key prefix and its own group key. It covers the
            // client display settings for colour and opacity.
            Module.MenuGroup(key => GcLoc.Get("gccm_" + key), "gck_mod_felder_anzeige")
                .Main("fields", GC.Client.Fields.Plugin.Enabled)
                .Sub("fields_color", GC.Client.Fields.Plugin.Tint, 0)
                .Sub("fields_fill",  GC.Client.Fields.Plugin.FillOpacity, 5, " %")
                .Sub("fields_line",  GC.Client.Fields.Plugin.LineOpacity, 5, " %");
        }

        void Update()
        {
            // Headless instances draw nothing, so the client update is skipped there. Otherwise
            // Guard runs it under the label Felder.
            if (Gc.IsHeadless) return;
            Module.Guard("Felder", GC.Client.Fields.Plugin.Update);
        }
    }
}
