/*
 * Holds the data each GC mod registers with, and the per-module object that wraps its plugin.
 * GcModule asks GcKern whether its GcModInfo is admitted and combines that with its own IsOn
 * switch in On. It copies settings from older config files on a first start, and runs code through
 * Guard so each failing part is logged once. GcServerInfo carries the level and mod list a server
 * states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace GC.Shared
{
    public sealed class GcModInfo
    {
        public string Id = "";
        public string Guid = "";
        public string Name = "";
        public string Version = "";
        /// <summary>
        /// Defaults to 1; zero or less lets GcKern.Allowed admit the mod whatever the server level.
        /// </summary>
        public int Stufe = 1;
        public GcSeite Seite;
        public string[] Braucht = new string[0];
        public string[] Partner = new string[0];
        public string[] Fremd = new string[0];
        /// <summary>
        /// The percentage this module offers to automatic boss scaling.
        /// </summary>
        public float Ausgleich;
        /// <summary>
        /// Old config file names, separated by ';' or ','.
        /// </summary>
        public string AlteConfig = "";
    }

    // The level and mods a connected server states.
    public sealed class GcServerInfo
    {
        public int Stufe;
        public HashSet<string> Guids = new HashSet<string>(StringComparer.Ordinal);
    }

    public sealed class GcModule
    {
        public BaseUnityPlugin Plugin { get; }
        public ManualLogSource Log { get; }
        public GcModInfo Info { get; }
        public ConfigFile Config { get { return Plugin.Config; } }
        public bool FreshConfig { get; }

        private readonly HashSet<string> reported = new HashSet<string>();

        // Whether the level and the server admit this mod.
        public bool Allowed { get { return GcKern.Allowed(Info); } }

        // Whether this mod runs on the server right now.
        public bool OnServer { get { return GcKern.ServerHas(Info.Guid); } }

        // Whether the mod's effect is in play: level and server admit it and its own
        // switch is on.
        public Func<bool> IsOn;
        /// <summary>
        /// An exception from IsOn makes the mod count as off; a null IsOn leaves the decision to
        /// Allowed alone.
        /// </summary>
        public bool On { get { try { return Allowed && (IsOn == null || IsOn()); } catch { return false; } } }

        internal GcModule(BaseUnityPlugin plugin, ManualLogSource log, GcModInfo info, bool freshConfig)
        {
            Plugin = plugin; Log = log; Info = info; FreshConfig = freshConfig;
        }

        public GcMenuGroup MenuGroup(Func<string, string> text, string titleKey = null)
        {
            return GcKern.MenuGroup(this, text, titleKey);
        }

        // Takes over values from the old configuration files: a first start without a
        // file takes them once. Keys missing in the old file keep their values, and the
        // file stays where it is.
        public void TakeOverOldSettings()
        {
            // Acts only on a first start, when there was no config file at registration, and only
            // if old files are named.
            if (!FreshConfig || Info.AlteConfig.Length == 0) return;
            string[] names = Info.AlteConfig.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string name in names)
            {
                string old = name.Trim();
                string path = Path.Combine(Paths.ConfigPath, old);
                if (!File.Exists(path)) continue;
                bool saving = Config.SaveOnConfigSet;
                try
                {
                    Dictionary<string, string> values = GcCfgFile.Read(path);
                    int changed = 0;
                    // Saving is paused so each SetSerializedValue does not write the file, and a
                    // single Save follows. Only keys already bound are copied, so this has to run
                    // after the mod's Bind calls.
                    Config.SaveOnConfigSet = false;
                    foreach (ConfigDefinition definition in Config.Keys.ToList())
                    {
                        string value;
                        if (!values.TryGetValue(GcCfgFile.Key(definition.Section, definition.Key), out value)) continue;
                        ConfigEntryBase entry = Config[definition];
                        string before = entry.GetSerializedValue();
                        entry.SetSerializedValue(value);
                        // On a fresh file the value before is the default, so changed counts the
                        // values that now differ from it.
                        if (entry.GetSerializedValue() != before) changed++;
                    }
                    Config.SaveOnConfigSet = saving;
                    Config.Save();
                    Log.LogInfo(string.Format("Einstellungen aus {0} übernommen: {1} Werte weichen vom Standard ab.", old, changed));
                }
                catch (Exception ex)
                {
                    // On failure the save flag is restored but nothing is saved, and the next old
                    // file is still tried.
                    Config.SaveOnConfigSet = saving;
                    Log.LogWarning("Einstellungen aus " + old + " konnten nicht übernommen werden: " + ex.Message);
                }
            }
        }

        public void Guard(string part, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                // reported keeps part names, so a part that fails every frame warns only once.
                if (reported.Add(part)) Log.LogWarning(string.Format("{0}: {1}", part, ex));
            }
        }

        public bool Has(string id)
        {
            // Takes the id without the sollavex.gc. prefix.
            return GcKern.ModLoaded(id);
        }
    }
}
