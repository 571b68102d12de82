/*
 * Binds the server-synced field settings and publishes their current values under short keys. Once
 * vanilla prefabs are available, it also registers an empty, persistent networked prefab named
 * GC_Field. Init must run after ServerPlugin.Log has been assigned, because it copies that logger
 * for later messages. CreatePrefab is triggered by a Jotunn event and unsubscribes itself on its
 * first run.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Fields
{
    /// <summary>
    /// Felder auf dem Server: synchronisierte Einstellungen und das dauerhafte
    /// Welt-Objekt, in dem ein Feld gespeichert wird.
    /// </summary>
    internal static class Plugin
    {
        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Removers> RemoveBy;
        internal static ConfigEntry<int> MaxPoints;
        internal static ConfigEntry<float> MaxEdge;
        internal static ConfigEntry<float> Reach;
        internal static ConfigEntry<float> Interval;
        internal static ConfigEntry<float> SpacingBush;
        internal static ConfigEntry<float> SpacingMushroom;
        internal static ConfigEntry<float> SpacingOther;

        internal static void Init(ConfigFile Config)
        {
            Log = ServerPlugin.Log;
            Enabled    = Gc.BindSynced(Config, "11 - Fields", "Enabled", true, "Felder mit dem Kultivator markieren und automatisch in Reihen bepflanzen (Zeichnen und Pflanzen in GC_Client, wird vom Server vorgegeben).");
            RemoveBy   = Gc.BindSynced(Config, "11 - Fields", "RemoveBy", Removers.Everyone, "Wer ein Feld aufheben darf: Everyone (alle), CreatorOrAdmin (Ersteller und Admins), CreatorGuildLeadersOrAdmin (Ersteller, Leiter und Co-Leiter seiner Gilde, Admins; ohne Gilden-Mod wie CreatorOrAdmin), AdminOnly (nur Admins). Die Pflanzen bleiben immer stehen.");
            // The range validators keep MaxPoints and MaxEdge between 0 and 1000, where 0 stands
            // for no limit. They keep Reach between 2 and 100 metres and Interval between 0.1 and
            // 10 seconds.
            MaxPoints  = Gc.BindSynced(Config, "11 - Fields", "MaxPoints", 32, "Höchstzahl Eckpunkte je Feld, 0 = unbegrenzt.", new AcceptableValueRange<int>(0, 1000));
            MaxEdge    = Gc.BindSynced(Config, "11 - Fields", "MaxEdgeLength", 50f, "Höchstlänge einer Feldkante in Metern, 0 = unbegrenzt.", new AcceptableValueRange<float>(0f, 1000f));
            Reach      = Gc.BindSynced(Config, "11 - Fields", "Reach", 10f, "So weit vom Spieler werden Plätze im Feld bepflanzt (Meter). Man kann sich dabei bewegen.", new AcceptableValueRange<float>(2f, 100f));
            Interval   = Gc.BindSynced(Config, "11 - Fields", "PlantInterval", 0.5f, "Sekunden zwischen zwei Pflanzen beim Halten von E (Valheim selbst braucht mindestens 0,4 s).", new AcceptableValueRange<float>(0.1f, 10f));
            // The three spacing values each accept 0.1 to 50 metres, so a spacing can never be
            // zero.
            SpacingBush    = Gc.BindSynced(Config, "11 - Fields", "SpacingBush", 1.5f, "Abstand für Sträucher ohne eigene Wachstumsregel (z. B. Beerensträucher aus PlantEverything), in Metern.", new AcceptableValueRange<float>(0.1f, 50f));
            SpacingMushroom = Gc.BindSynced(Config, "11 - Fields", "SpacingMushroom", 0.5f, "Abstand für Pilze ohne eigene Wachstumsregel, in Metern.", new AcceptableValueRange<float>(0.1f, 50f));
            SpacingOther    = Gc.BindSynced(Config, "11 - Fields", "SpacingOther", 1f, "Abstand für alles andere ohne eigene Wachstumsregel (Blumen, Disteln usw.), in Metern.", new AcceptableValueRange<float>(0.1f, 50f));
            // Getters are published instead of fixed values, so every lookup reads the entry's
            // value at that moment. RemoveBy is exposed as the integer of its enum value.
            GcFields.Publish(new Dictionary<string, Func<object>>
            {
                { "enabled",       () => Enabled.Value },
                { "removeBy",      () => (int)RemoveBy.Value },
                { "maxPoints",     () => MaxPoints.Value },
                { "maxEdge",       () => MaxEdge.Value },
                { "reach",         () => Reach.Value },
                { "interval",      () => Interval.Value },
                { "spacingBush",   () => SpacingBush.Value },
                { "spacingMushroom", () => SpacingMushroom.Value },
                { "spacingOther",  () => SpacingOther.Value }
            });
            // The prefab cannot be built during Init. It is created later, when Jotunn raises this
            // event.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += CreatePrefab;
        }

        static void CreatePrefab()
        {
            // Unsubscribing first means that a later firing of the event does not create a second
            // GC_Field prefab.
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefab;
            GameObject Go = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab("GC_Field", true);
            // If creation fails, only an error is logged and no GC_Field prefab is registered.
            if (Go == null)
            {
                Log.LogError("Felder: Welt-Objekt GC_Field konnte nicht angelegt werden.");
                return;
            }
            // Colliders, renderers and mesh filters are destroyed at once, so the object has no
            // visible or physical presence.
            foreach (Component C in Go.GetComponents<Component>())
            {
                if (C is Collider || C is Renderer || C is MeshFilter) UnityEngine.Object.DestroyImmediate(C);
            }
            // The ZNetView exists because true was passed to CreateEmptyPrefab. m_persistent keeps
            // the object saved with the world, and m_distant sets the ZNetView's distant flag.
            ZNetView View = Go.GetComponent<ZNetView>();
            View.m_persistent = true;
            View.m_distant = true;
            // The prefab is added with false as the second argument, so Jotunn does not fix
            // references on it.
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(Go, false));
            Log.LogInfo("Felder: Welt-Objekt GC_Field angelegt.");
        }
    }
}
