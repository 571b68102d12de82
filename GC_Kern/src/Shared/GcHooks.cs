using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace GC.Shared
{
    // Connection points between the GC mods; a mod that is not running is missing.
    public static class GcHooks
    {
        // Dungeon map: open as large map (GC_Dungeonmap).
        public static Func<bool> DungeonMapLargeOpen;

        // Portal: portal guard active (GC_PortalGuard).
        public static Func<bool> PortalGuardActive;

        // Portal: rename the local exit through the guard (GC_PortalGuard).
        public static Action<TeleportWorld, string> PortalRename;

        // Animals: level cap of a species (GC_Species); null if not running.
        public static Func<int, float> SpeciesMaxLevel;

        // Animals: level effect cap (GC_Species).
        public static Func<float> SpeciesEffectCap;

        // Animals: whether a character counts as an enemy for an order (GC_Species).
        public static Func<Character, Character, bool> SpeciesEnemyForOrder;

        // Animals: training and diet data of a species (GC_Species, GC_Husbandry).
        public static Func<Character, GcTaming> SpeciesTaming;

        // Delivery Tablet: drones active every session (GC_Delivery).
        public static Func<bool> CourierOn;

        // Delivery Tablet: call the drone with the shipping whistle (GC_Delivery).
        public static Func<Player, ItemDrop.ItemData, bool> CourierWhistle;

        // Delivery Tablet: course line of the drone tooltip (GC_Delivery).
        public static Func<string> CourierTooltip;

        // Husbandry: level of the mating animal (GC_Husbandry).
        public static Func<Procreation, float?> MateLevel;

        /// <summary>
        /// Each of these wrappers answers false when the hook is not set or throws, so callers need
        /// no check of their own.
        /// </summary>
        public static bool IsDungeonMapLargeOpen()
        {
            try { return DungeonMapLargeOpen != null && DungeonMapLargeOpen(); }
            catch { return false; }
        }

        public static bool IsPortalGuardActive()
        {
            try { return PortalGuardActive != null && PortalGuardActive(); }
            catch { return false; }
        }

        public static bool IsCourierOn()
        {
            try { return CourierOn != null && CourierOn(); }
            catch { return false; }
        }

        /// <summary>
        /// Null when the hook is missing, when it throws, or when it gives null itself.
        /// </summary>
        public static float? GetMateLevel(Procreation parent)
        {
            try { return MateLevel?.Invoke(parent); }
            catch { return null; }
        }

        // Nesting depth of CountUsable calls in progress.
        public static int RedCraft;

        /// <summary>
        /// Clamps at zero, so an extra Leave cannot drive the depth negative.
        /// </summary>
        public static void Leave(ref int depth) { depth = Math.Max(0, depth - 1); }

        /// <summary>
        /// RedCraft stays above zero while CountItems runs, and nested calls raise it further. The
        /// finally lowers it even when CountItems throws.
        /// </summary>
        public static int CountUsable(Inventory inventory, string name)
        {
            RedCraft++;
            try { return inventory.CountItems(name); }
            finally { Leave(ref RedCraft); }
        }
    }
}
