/*
 * Holds the logger and module handle that the server-side field code reads. Plugin.Awake in
 * GC.Mods.Felder sets both at startup.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;

namespace GC.Server
{
    /// <summary>
    /// Gemeinsame Laufzeitdaten aller Server-Teile dieser Mod.
    /// </summary>
    internal static class ServerPlugin
    {
        internal static ManualLogSource Log;
        internal static GcModule Module;
        /// <summary>
        /// Before a module is assigned, Allowed reports true and OnServer reports false.
        /// </summary>
        internal static bool Allowed { get { return Module == null || Module.Allowed; } }
        internal static bool OnServer { get { return Module != null && Module.OnServer; } }
    }
}
