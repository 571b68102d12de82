/*
 * Static slots filled by Plugin.Awake; until then Allowed is true and OnServer false.
 */
using BepInEx.Logging;
using GC.Shared;

namespace GC.Server
{
    internal static class ServerPlugin
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;

        internal static bool Allowed => Module == null || Module.Allowed;

        internal static bool OnServer => Module != null && Module.OnServer;
    }
}
