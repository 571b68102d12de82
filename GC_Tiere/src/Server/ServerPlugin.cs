/*
 * Shares the logger and module that Plugin.Awake assigns; before that, Allowed reports true and
 * OnServer false.
 */
using BepInEx.Logging;

namespace GC.Server;

internal static class ServerPlugin
{
    internal static ManualLogSource Log = null!;
    internal static GC.Shared.GcModule Module = null!;
    internal static bool Allowed  => Module == null || Module.Allowed;
    internal static bool OnServer => Module != null && Module.OnServer;
}
