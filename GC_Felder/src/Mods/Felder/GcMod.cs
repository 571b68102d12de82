/*
 * Keeps the mod's identity constants in one place and builds the descriptor that is handed to the
 * core when the mod registers.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using HarmonyLib;

namespace GC.Mods.Felder
{
    /// <summary>
    /// Versionsnummer, Kennung und Name der Mod an einer Stelle.
    /// </summary>
    internal static class GcMod
    {
        public const string Id = "felder";
        public const string Guid = "sollavex.gc.felder";
        public const string Name = "GC_Felder";
        public const string Version = "1.8.1";
        public const int Stufe = 3;

        /// <summary>
        /// Each read builds a new descriptor. It marks the mod for both sides, leaves Braucht,
        /// Partner and Fremd empty, sets Ausgleich to zero, and lists two config file names in
        /// AlteConfig, joined by a semicolon.
        /// </summary>
        public static GcModInfo Info
        {
            get { return new GcModInfo {
                Id = Id, Guid = Guid, Name = Name, Version = Version, Stufe = Stufe,
                Seite = GcSeite.Beide,
                Braucht = new string[0], Partner = new string[0], Fremd = new string[0],
                AlteConfig = "sollavex.gc_client.cfg;sollavex.gc_server.cfg", Ausgleich = 0f
            }; }
        }
    }
}
