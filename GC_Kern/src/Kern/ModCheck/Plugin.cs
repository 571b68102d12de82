using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;

namespace GC.Kern.ModCheck
{
    // Mod check: the server states its level and the GC mods it runs to each client that joins;
    // the client compares them with its own modules.
    internal static class Plugin
    {
        internal const string OldGuid = "sollavex.gc_modcheck";
        internal const string Rpc = "GC_ModCheck";

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> ShowOnFailure;
        internal static ConfigEntry<bool> ShowOnJoinIfMissing;

        // The old GC_ModCheck plug-in does the same work while it is loaded.
        internal static bool Blocked { get { return GcKern.IsLoaded(OldGuid); } }

        internal static bool On { get { return Enabled.Value && !Blocked; } }

        internal static void Init(ConfigFile config)
        {
            Enabled = config.Bind("3 - ModCheck", "Enabled", true,
                "Abgleich der GC-Mods mit dem Server: Der Server nennt beim Beitritt seine Stufe und seine GC-Mods.");
            ShowOnFailure = config.Bind("3 - ModCheck", "ShowOnFailure", true,
                "Scheitert die Verbindung, die abweichenden GC-Mods anzeigen.");
            ShowOnJoinIfMissing = config.Bind("3 - ModCheck", "ShowOnJoinIfMissing", true,
                "Beim Beitritt anzeigen, welche GC-Mods des Servers dir fehlen.");
        }

        // The level the server states: its own setting, or with 0 the highest of its GC mods.
        internal static int StatedStufe()
        {
            int own = GcKern.StufeSetting?.Value ?? 0;
            return own > 0 ? own : GcKern.HighestLocalStufe;
        }

        internal static ZPackage Statement()
        {
            List<string> guids = Chainloader.PluginInfos.Keys.Where(g => g.StartsWith(GcKern.GuidPrefix, StringComparison.Ordinal)).ToList();
            ZPackage pkg = new ZPackage();
            pkg.Write(StatedStufe());
            pkg.Write(guids.Count);
            foreach (string guid in guids) pkg.Write(guid);
            return pkg;
        }

        internal static void RPC_Statement(ZRpc rpc, ZPackage pkg)
        {
            GcServerInfo info = new GcServerInfo { Stufe = pkg.ReadInt() };
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++) info.Guids.Add(pkg.ReadString());
            GcKern.Server = info;
            KernPlugin.Log.LogInfo(string.Format("Mod-Abgleich: Der Server nennt Stufe {0} und {1} GC-Mods.", info.Stufe, count));
            List<string> missing = Missing(info);
            if (On && ShowOnJoinIfMissing.Value && missing.Count > 0)
                Show(GcLoc.Get("gck_modcheck_missing", string.Join(", ", missing)));
        }

        // The server's GC mods this client does not run.
        internal static List<string> Missing(GcServerInfo info)
        {
            return info.Guids.Where(g => !GcKern.Modules.Any(m => m.Info.Guid == g)).OrderBy(g => g, StringComparer.Ordinal).ToList();
        }

        // This client's GC mods that need the server and that it does not run.
        internal static List<string> Extra(GcServerInfo info)
        {
            return GcKern.Modules.Where(m => (m.Info.Seite == GcSeite.Server || m.Info.Seite == GcSeite.Beide) && !info.Guids.Contains(m.Info.Guid))
                .Select(m => m.Info.Guid).OrderBy(g => g, StringComparer.Ordinal).ToList();
        }

        internal static void Failed()
        {
            GcServerInfo info = GcKern.Server;
            if (!On || !ShowOnFailure.Value || info == null) return;
            List<string> missing = Missing(info), extra = Extra(info);
            if (missing.Count + extra.Count == 0) return;
            Show(GcLoc.Get("gck_modcheck_failure", missing.Count > 0 ? string.Join(", ", missing) : "-",
                extra.Count > 0 ? string.Join(", ", extra) : "-"));
        }

        private static void Show(string text)
        {
            KernPlugin.Log.LogWarning(text);
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, text);
        }
    }

    // A new connection: the server sends its statement, a client waits for it.
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class ModCheckConnectionPatch
    {
        private static void Postfix(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer()) peer.m_rpc.Invoke(Plugin.Rpc, Plugin.Statement());
            else
            {
                // A new server states anew; until then nothing counts as stated.
                GcKern.Server = null;
                peer.m_rpc.Register<ZPackage>(Plugin.Rpc, Plugin.RPC_Statement);
            }
        }
    }

    // The connection was refused: the mismatch is shown.
    [HarmonyPatch(typeof(ZNet), "RPC_Error")]
    internal static class ModCheckErrorPatch
    {
        private static void Postfix()
        {
            Plugin.Failed();
        }
    }
}
