using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;

namespace GC.Server.Leash
{
    internal static class Saddles
    {
        internal static readonly int DataHash = "gc_saddle_data".GetStableHashCode();

        // The data of the saddle being spawned, or null.
        internal static string Dropping;

        internal static void Init(ConfigFile config)
        {
        }
    }

    internal static class LeashMagic
    {
        internal static void Init(Harmony harmony)
        {
        }

        internal static IEnumerable<string> LocalizationKeys()
        {
            return new string[0];
        }

        internal static void RegisterLoot()
        {
        }
    }

    internal static class Illusions
    {
        internal static void Tick()
        {
        }
    }

    internal static class Bonds
    {
        internal static void Tick()
        {
        }

        internal static void TickVisuals()
        {
        }

        internal static void TickFaint()
        {
        }

        internal static void Cleanup()
        {
        }
    }

    internal static class LeashMenu
    {
        internal static void Update()
        {
        }
    }
}
