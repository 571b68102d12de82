using System;
using BepInEx.Configuration;
using UnityEngine;

namespace GC.Shared
{
    // Which side a mod runs on: everywhere, only at the player, at the player with the server's
    // part optional, only on the server, or on both.
    public enum GcSeite { Alle, Spieler, ServerOptional, Server, Beide }

    // Whether a species may be tamed: not at all, only after its own switch, or always.
    public enum GcTaming { Aus, Nach, Ja }

    // Small helpers shared by all GC mods.
    public static class Gc
    {
        // A server without graphics has no local player, menu or screen.
        public static bool IsHeadless { get { return Application.isBatchMode; } }

        /// <summary>
        /// Binds a setting as admin-only, so Jötunn syncs the server's value to its clients and
        /// they cannot change it.
        /// </summary>
        public static ConfigEntry<T> BindSynced<T>(this ConfigFile config, string section, string key, T value,
            string description, AcceptableValueBase range = null)
        {
            return config.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        // A message in the middle of the local player's screen.
        public static void Center(string text)
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
        }
    }
}
