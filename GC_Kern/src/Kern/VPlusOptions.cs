/*
 * Adds a menu section for another plugin's settings, but only when the chainloader has that plugin
 * loaded with a live instance; otherwise Register returns without touching the menu. Each of the
 * plugin's bound config keys becomes one entry, grouped by its config section and keyed as
 * section, dot, key.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GC.Shared;

namespace GC.Kern
{
    // ValheimPlus's settings in the GC Option menu while ValheimPlus is loaded; nothing without it.
    internal static class VPlusOptions
    {
        internal const string Guid = "org.bepinex.plugins.valheim_plus";

        internal static void Register(GcMenu menu)
        {
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out info) || info.Instance == null) return;
            GcMenuSection section = menu.Section("gc_vplus", 95, key => GcLoc.Get("gck_vplus_" + key), "");
            foreach (IGrouping<string, ConfigDefinition> part in info.Instance.Config.Keys.GroupBy(d => d.Section))
            {
                GcMenuGroup group = section.Group(part.Key, () => part.Key, key => key, Guid);
                foreach (ConfigDefinition definition in part)
                    group.Main(part.Key + "." + definition.Key, info.Instance.Config[definition]);
            }
        }
    }
}
