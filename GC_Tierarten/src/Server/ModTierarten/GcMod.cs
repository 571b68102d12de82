/*
 * Defines the plugin's identity constants and builds from them the GcModInfo that Plugin.Awake
 * passes to GcKern.Register, which requires module tiere.
 */
using GC.Shared;
using System;

namespace GC.Server.ModTierarten
{
    internal static class GcMod
    {
        public const string Id = "tierarten";
        public const string Guid = "sollavex.gc.tierarten";
        public const string Name = "GC_Tierarten";
        public const string Version = "1.8.1";
        public const int Stufe = 5;

        /// <summary>
        /// Expression-bodied getter: each read builds a new GcModInfo, so callers never share one
        /// instance.
        /// </summary>
        public static GcModInfo Info => new GcModInfo
        {
            Id = Id,
            Guid = Guid,
            Name = Name,
            Version = Version,
            Stufe = Stufe,
            Seite = GcSeite.Server,
            Braucht = new[] { "tiere" },
            Partner = Array.Empty<string>(),
            Fremd = Array.Empty<string>(),

            AlteConfig = "sollavex.gc_server.cfg",
            Ausgleich = 5f,
        };
    }
}
