using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace GC.Shared
{
    public static class GcKern
    {
        public const string Guid = "sollavex.gc.kern";
        public const string Name = "GC_Kern";
        public const string Version = "1.1.1";
        public const string GuidPrefix = "sollavex.gc.";

        // The packages this one replaces.
        public static readonly string[] OldPackages = new[] { "sollavex.gc_server", "sollavex.gc_client", "sollavex.valheimplusplus" };

        internal static ConfigEntry<int> StufeSetting;

        private static readonly List<GcModule> modules = new List<GcModule>();
        public static IReadOnlyList<GcModule> Modules { get { return modules; } }

        public static GcServerInfo Server { get; internal set; }

        public static GcModule Register(BaseUnityPlugin plugin, ManualLogSource log, GcModInfo info)
        {
            // Must be read before the plugin binds any setting, since binding writes the file and
            // this would then always be false.
            bool freshConfig = !File.Exists(plugin.Config.ConfigFilePath);
            GcModule module = new GcModule(plugin, log, info, freshConfig);
            // Modules stay in registration order; BossScaling and Start walk this list.
            modules.Add(module);
            // Every mod brings its own translations along.
            if (plugin.GetType().Assembly != typeof(GcKern).Assembly)
                GcLoc.AddAssembly(plugin.GetType().Assembly, info.Name, log);
            log.LogInfo(string.Format("{0} {1} angemeldet: Stufe {2}, {3}.",
                info.Name, info.Version, info.Stufe, SeiteText(info.Seite)));
            return module;
        }

        public static bool IsLoaded(string guid)
        {
            return Chainloader.PluginInfos.ContainsKey(guid);
        }

        public static bool ModLoaded(string id)
        {
            return IsLoaded(GuidPrefix + id);
        }

        // The highest level of the running mods. Zero with no mod at all.
        public static int HighestLocalStufe
        {
            // The Kern registers with level 0, so with only the Kern loaded this is 0 as well.
            get { return modules.Count == 0 ? 0 : modules.Max(m => m.Info.Stufe); }
        }

        // The level allowed on the connected server: the own setting if set, else the
        // level the server states (at least 1); 6 (no limit) when hosting or offline.
        public static int ServerStufe
        {
            get
            {
                ZNet net = ZNet.instance;
                // 6 lies above the highest level 5, so nothing is held back. Example: setting 0
                // and a stated level 0, or none, give 1; setting 3 gives 3 whatever the server states.
                if (net == null || net.IsServer()) return 6;
                int stated = StufeSetting?.Value ?? 0;
                return stated > 0 ? stated : Math.Max(1, Server?.Stufe ?? 0);
            }
        }

        // Whether the mod may run: always on all sides or without a level, a
        // server-optional mod when the server runs it, otherwise when the level covers it.
        internal static bool Allowed(GcModInfo info)
        {
            // The Kern registers with level 0 and is therefore admitted on every server.
            if (info.Seite == GcSeite.Alle || info.Stufe <= 0) return true;
            if (info.Seite == GcSeite.ServerOptional && ServerHas(info.Guid)) return true;
            return info.Stufe <= ServerStufe;
        }

        // Whether the server runs the mod: the host checks its own plugins, a client
        // the list the server states.
        internal static bool ServerHas(string guid)
        {
            ZNet net = ZNet.instance;
            // Offline nothing counts as running on the server.
            if (net == null) return false;
            if (net.IsServer()) return IsLoaded(guid);
            return Server != null && Server.Guids.Contains(guid);
        }

        // Menu section per level of the server, so the levels stand next to one
        // another.
        private static readonly Dictionary<int, GcMenuSection> sections = new Dictionary<int, GcMenuSection>();

        public static string StufeName(int stufe)
        {
            return GcLoc.Get("gck_stufe" + stufe);
        }

        public static string SeiteText(GcSeite seite)
        {
            switch (seite)
            {
                case GcSeite.Spieler: return "nur Spieler";
                case GcSeite.ServerOptional: return "Spieler, Server optional";
                default: return "Server und alle Spieler";
            }
        }

        internal static GcMenuSection Section(int stufe)
        {
            GcMenuSection section;
            // Sections are built once per level and kept. Levels 1 to 5 sort at 10 to 50, and
            // level 0, the Kern itself, sorts at 90, after them.
            if (!sections.TryGetValue(stufe, out section))
            {
                string sectionKey = stufe == 0 ? "gc_kern" : "gc_stufe" + stufe;
                int order = stufe == 0 ? 90 : stufe * 10;
                section = KernPlugin.Menu.Section(sectionKey, order,
                    key => GcLoc.Get(stufe == 0 ? "gck_kern_" + key : "gck_stufe" + stufe + "_" + key), "");
                sections[stufe] = section;
            }
            return section;
        }

        internal static GcMenuGroup MenuGroup(GcModule module, Func<string, string> text, string ownTitleKey = null)
        {
            GcModInfo info = module.Info;
            string titleKey = ownTitleKey ?? "gck_mod_" + info.Id;
            // GcLoc.Get gives back the key when no text exists, so the mod name shows instead.
            Func<string> title = () =>
            {
                string t = GcLoc.Get(titleKey);
                return t == titleKey ? info.Name : t;
            };
            // The group follows whether the mod is allowed.
            return Section(info.Stufe).Group(titleKey, title, text, info.Guid, () => module.Allowed);
        }
    }
}
