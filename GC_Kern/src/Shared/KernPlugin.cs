/*
 * BepInEx entry point of GC_Kern. Awake registers the kern as a module, binds its settings, takes
 * over old values, applies the assembly's Harmony patches and builds the menu group for its
 * settings. Start logs blocked menu entries, adds the ValheimPlus options when not headless, and
 * reports missing partner mods. Update drives the menu hotkey, the menu and the boss scaling tick
 * every frame, except on a headless server.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Kern;
using GC.Kern.ModCheck;
using GC.Kern.Progression;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Shared
{
    [BepInPlugin(GcKern.Guid, GcKern.Name, GcKern.Version)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInIncompatibility("sollavex.gc_server")]
    [BepInIncompatibility("sollavex.gc_client")]
    [BepInIncompatibility("sollavex.valheimplusplus")]
    [NetworkCompatibility(CompatibilityLevel.VersionCheckOnly, VersionStrictness.Minor)]
    public class KernPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;
        internal static GcMenu Menu;
        internal static ConfigEntry<KeyboardShortcut> MenuKey;

        private void Awake()
        {
            Log = Logger;
            // Registering comes before any Bind, so FreshConfig records whether the file existed
            // before this start; Stufe 0 puts the kern among the always-allowed mods.
            Module = GcKern.Register(this, Logger, new GcModInfo
            {
                Id = "kern", Guid = GcKern.Guid, Name = GcKern.Name, Version = GcKern.Version,
                Stufe = 0, Seite = GcSeite.Spieler,
                AlteConfig = "sollavex.gc_server.cfg"
            });
            GcLoc.Init(GcKern.Name, Logger);
            GcKern.StufeSetting = Gc.BindSynced(Config, "1 - Server", "SpielerStufe", 0,
                "Bis zu welcher Stufe Mods, die nur beim Spieler laufen, auf diesem Server wirken dürfen (1 Sehr Vanilla, 2 Vanilla, 3 Vanilla+, 4 GC leicht, 5 GC). 0 = automatisch: die höchste Stufe der GC-Mods auf dem Server.",
                new AcceptableValueRange<int>(0, 5));
            GC.Kern.ModCheck.Plugin.Init(Config);
            BossScaling.Init(Config);
            MenuKey = Config.Bind("2 - Menue", "Taste", KeyboardShortcut.Empty,
                "Taste für das Menü GC Option, im Hauptmenü und im Spiel (nicht im Chat oder in der Konsole). Leer = nur über den Knopf.");
            // Runs after every Bind above, since only bound keys are copied from
            // sollavex.gc_server.cfg.
            Module.TakeOverOldSettings();
            // Patches this whole assembly, including the two boss scaling prefixes.
            new Harmony(GcKern.Guid).PatchAll(typeof(KernPlugin).Assembly);
            Menu = new GcMenu(Log, GcMenu.UiText(""), true);

            // The chained calls nest: the percent entry sits under the boss scaling switch, and
            // the two modcheck options sit under modcheck. StufeNote and BossScaling.Note supply
            // the texts for the current values.
            Module.MenuGroup(KernText).Main("stufe", GcKern.StufeSetting, null, "", StufeNote, 1)
                .Main("bossscale", BossScaling.Automatic, null, "", BossScaling.Note)
                .Sub("bossscale_percent", BossScaling.PercentPerBoss, 1, " %")
                .Main("modcheck", GC.Kern.ModCheck.Plugin.Enabled,
                    () => GC.Kern.ModCheck.Plugin.Blocked, "GC_ModCheck")
                .Sub("modcheck_failure", GC.Kern.ModCheck.Plugin.ShowOnFailure)
                .Sub("modcheck_join", GC.Kern.ModCheck.Plugin.ShowOnJoinIfMissing)
                .Main("menukey", MenuKey);
            Log.LogInfo(GcKern.Name + " " + GcKern.Version + " geladen.");
        }

        // GC_Kern owns the texts of its own settings; missing ones fall back to the
        // gcsv_ keys.
        private static string KernText(string key)
        {
            string gck = GcLoc.Get("gck_" + key);
            // A lookup that returns its own key counts as missing.
            return gck != "gck_" + key ? gck : GcLoc.Get("gcsv_" + key);
        }

        private static string StufeNote()
        {
            ZNet net = ZNet.instance;
            int effective;
            // A client shows the level GcKern.ServerStufe gives. Host or offline shows the
            // setting, or else the highest local level but at least 1: setting 0 with modules up
            // to level 4 shows 4. Level 6 means no limit.
            if (net != null && !net.IsServer()) effective = GcKern.ServerStufe;
            else
            {
                int stated = GcKern.StufeSetting?.Value ?? 0;
                effective = stated > 0 ? stated : Math.Max(1, GcKern.HighestLocalStufe);
            }
            return effective < 6
                ? GcLoc.Get("gck_stufe_now", effective, GcKern.StufeName(effective))
                : GcLoc.Get("gck_stufe_now_free");
        }

        private void Start()
        {
            Menu.LogBlocked();
            if (!Gc.IsHeadless)
                Module.Guard("ValheimPlus im Menü", () => VPlusOptions.Register(Menu));
            // A mod whose partner is not loaded says so in the log and works on
            // without it.
            foreach (GcModule module in GcKern.Modules)
                foreach (string partner in module.Info.Partner)
                    if (!GcKern.ModLoaded(partner))
                        Log.LogInfo(module.Info.Name + ": Partner sollavex.gc." + partner + " fehlt, die Mod läuft ohne dessen Teil.");
        }

        private void Update()
        {
            if (Gc.IsHeadless) return;
            // Each step has its own Guard name, so one failing step neither stops the others nor
            // repeats its warning.
            Module.Guard("Menü-Taste", () => Menu.CheckHotkey());
            Module.Guard("Menü", () => Menu.Update());
            Module.Guard("Boss-Fortschritt", () => BossScaling.Tick());
        }
    }
}
