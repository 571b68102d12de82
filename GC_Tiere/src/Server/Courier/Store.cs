/*
 * Courier cargo is kept as persistent world objects (ZDOs) of an empty prefab. Each one holds the
 * player id and name, the inventory bytes, the grid size, fill, state, origin and creation time,
 * in fields keyed by stable string hashes. CreatePrefab registers the prefab through Jotunn. Put
 * creates records far outside the world, and the lookup and state methods read them back. All
 * caches the records: Records scans ZDOMan once after each Reset and drops invalid entries on
 * every call.
 */
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Courier
{
    /// <summary>
    /// Die Fracht in der Luft ist ein Welt-Objekt (ZDO) – so lebt sie den Neustart des
    /// Dediservers über.
    /// </summary>
    internal static class Store
    {
        internal const string Prefab = "GC_CourierCargo";
        /// <summary>
        /// ZDO.GetPrefab is compared against this hash to recognise cargo objects.
        /// </summary>
        internal static readonly int PrefabHash = Prefab.GetStableHashCode();

        /// <summary>
        /// Each key is a stable hash of a string, so saved fields can be found again after a
        /// restart.
        /// </summary>
        private static readonly int PlayerHash = "gc_courier_player".GetStableHashCode();
        private static readonly int NameHash = "gc_courier_name".GetStableHashCode();
        private static readonly int ItemsHash = "gc_courier_items".GetStableHashCode();
        private static readonly int WidthHash = "gc_courier_w".GetStableHashCode();
        private static readonly int HeightHash = "gc_courier_h".GetStableHashCode();
        private static readonly int FillHash = "gc_courier_fill".GetStableHashCode();
        private static readonly int StateHash = "gc_courier_state".GetStableHashCode();
        private static readonly int OriginHash = "gc_courier_origin".GetStableHashCode();
        private static readonly int TimeHash = "gc_courier_time".GetStableHashCode();

        /// <summary>Weit weg von aller Welt – hier parkt die Fracht.</summary>
        private static readonly Vector3 Parking = new Vector3(-12500f, 0f, -12500f);

        private static readonly List<ZDO> All = new List<ZDO>();
        private static bool scanned;

        internal static void CreatePrefab()
        {
            // The handler unsubscribes itself, so the prefab is created only once even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= CreatePrefab;
            GameObject prefab = PrefabManager.Instance.CreateEmptyPrefab(Prefab, true);
            if (prefab == null)
            {
                ServerPlugin.Log.LogError("Walküren-Transport: Welt-Objekt GC_CourierCargo konnte nicht angelegt werden.");
                return;
            }
            // Removing colliders and renderers leaves an invisible object with no physics that
            // only carries its ZDO.
            foreach (Component component in prefab.GetComponents<Component>())
            {
                if (component is Collider || component is Renderer || component is MeshFilter)
                {
                    UnityEngine.Object.DestroyImmediate(component);
                }
            }
            // With m_persistent set, the cargo ZDOs are saved with the world.
            prefab.GetComponent<ZNetView>().m_persistent = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        internal static void Reset()
        {
            All.Clear();
            scanned = false;
        }

        /// <summary>
        /// Beim ersten Zugriff werden alle Fracht-Objekte der Welt eingesammelt; ungültig
        /// gewordene Objekte fallen bei jedem Zugriff aus der Liste.
        /// </summary>
        private static List<ZDO> Records()
        {
            // Before ZDOMan exists an empty list is returned and scanned stays false, so a later
            // call still scans.
            if (!scanned && ZDOMan.instance != null)
            {
                scanned = true;
                All.Clear();
                foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
                {
                    if (zdo != null && zdo.GetPrefab() == PrefabHash)
                    {
                        All.Add(zdo);
                        // Wartende oder gebuchte Fracht aus einer früheren Sitzung gilt als unterwegs.
                        int leftover = zdo.GetInt(StateHash, 0);
                        if (leftover == (int)CargoState.Waiting || leftover == (int)CargoState.Locked)
                        {
                            zdo.Set(StateHash, (int)CargoState.Carried, false);
                        }
                    }
                }
                if (All.Count > 0)
                {
                    ServerPlugin.Log.LogInfo("Walküren-Transport: " + All.Count + " Fracht(en) in der Luft gefunden.");
                }
            }
            All.RemoveAll(z => z == null || !z.IsValid());
            return All;
        }

        internal static ZDO Put(long playerId, string playerName, int width, int height, float fill, byte[] items, Vector3 origin)
        {
            List<ZDO> known = Records();
            // For example, playerId 300 & 255 = 44 gives x = -12500 + 88 = -12412, and 3 known
            // records give z = -12494. The 2 m steps spread the records apart.
            Vector3 parking = Parking + new Vector3((playerId & 255L) * 2f, 0f, known.Count * 2f);
            ZDO zdo = ZDOMan.instance.CreateNewZDO(parking, PrefabHash);
            zdo.SetPrefab(PrefabHash);
            zdo.Persistent = true;
            zdo.Set(PlayerHash, playerId);
            zdo.Set(NameHash, playerName);
            zdo.Set(WidthHash, width, false);
            zdo.Set(HeightHash, height, false);
            zdo.Set(FillHash, fill);
            zdo.Set(ItemsHash, items);
            zdo.Set(StateHash, (int)CargoState.Waiting, false);
            zdo.Set(OriginHash, origin);
            // FirstCarried compares these UTC ticks to find the oldest record.
            zdo.Set(TimeHash, DateTime.UtcNow.Ticks);
            // Adding the record to the cache directly avoids a rescan.
            known.Add(zdo);
            return zdo;
        }

        /// <summary>Der Zustand der Fracht dieses Spielers.</summary>
        internal static CargoState StateOf(long playerId)
        {
            // Carried wins at once. Otherwise the result is Locked if any record is locked,
            // Waiting if any other record exists, and None if there is none. Any other stored
            // state also counts as Waiting.
            CargoState best = CargoState.None;
            foreach (ZDO zdo in Records())
            {
                if (zdo.GetLong(PlayerHash, 0L) == playerId)
                {
                    CargoState state = (CargoState)zdo.GetInt(StateHash, 0);
                    if (state == CargoState.Carried)
                    {
                        return CargoState.Carried;
                    }
                    if (state == CargoState.Locked || best == CargoState.None)
                    {
                        best = state == CargoState.Locked ? CargoState.Locked : CargoState.Waiting;
                    }
                }
            }
            return best;
        }

        /// <summary>Der Zustand eines einzelnen Fracht-Objekts.</summary>
        internal static CargoState StateOfRecord(ZDO zdo)
        {
            return (CargoState)zdo.GetInt(StateHash, 0);
        }

        /// <summary>Die älteste Fracht, die gerade unterwegs ist.</summary>
        internal static ZDO FirstCarried(long playerId)
        {
            ZDO best = null;
            foreach (ZDO zdo in Records())
            {
                // The smallest time wins, so a record without a stored time (read as 0) counts as
                // the oldest.
                if (zdo.GetLong(PlayerHash, 0L) == playerId && zdo.GetInt(StateHash, 0) == (int)CargoState.Carried)
                {
                    if (best == null || zdo.GetLong(TimeHash, 0L) < best.GetLong(TimeHash, 0L))
                    {
                        best = zdo;
                    }
                }
            }
            return best;
        }

        internal static ZDO Find(ZDOID id)
        {
            foreach (ZDO zdo in Records())
            {
                if (zdo.m_uid == id)
                {
                    return zdo;
                }
            }
            return null;
        }

        internal static void SetState(ZDO zdo, CargoState state)
        {
            zdo.Set(StateHash, (int)state, false);
        }

        internal static float Fill(ZDO zdo)
        {
            return zdo.GetFloat(FillHash, 0f);
        }

        internal static long PlayerOf(ZDO zdo)
        {
            return zdo.GetLong(PlayerHash, 0L);
        }

        internal static string NameOf(ZDO zdo)
        {
            return zdo.GetString(NameHash, "");
        }

        internal static ZPackage Package(ZDO zdo)
        {
            ZPackage pkg = new ZPackage();
            // The field order is width, height, fill, items. The defaults are 6×3 and an empty
            // byte array, and the reader must keep the same order.
            pkg.Write(zdo.GetInt(WidthHash, 6));
            pkg.Write(zdo.GetInt(HeightHash, 3));
            pkg.Write(zdo.GetFloat(FillHash, 0f));
            pkg.Write(zdo.GetByteArray(ItemsHash, null) ?? Array.Empty<byte>());
            return pkg;
        }

        internal static void Remove(ZDO zdo)
        {
            // The record leaves the cache first. If this session is not the owner, ownership is
            // moved to it before DestroyZDO.
            Records().Remove(zdo);
            if (!zdo.IsOwner())
            {
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            ZDOMan.instance.DestroyZDO(zdo);
        }

        /// <summary>Kurzbeschreibung der Fracht für das Protokoll.</summary>
        internal static string Describe(ZDO zdo)
        {
            int stacks = 0;
            try
            {
                byte[] bytes = zdo.GetByteArray(ItemsHash, null);
                if (bytes != null)
                {
                    // The probe inventory uses the stored size, at least 1×1. Any exception while
                    // loading leaves the count at 0.
                    Inventory probe = new Inventory("courier", null, Math.Max(1, zdo.GetInt(WidthHash, 6)), Math.Max(1, zdo.GetInt(HeightHash, 3)));
                    probe.Load(new ZPackage(bytes));
                    stacks = probe.NrOfItems();
                }
            }
            catch (Exception)
            {
            }
            // For example: "Name (12345), 4 Stapel".
            return NameOf(zdo) + " (" + PlayerOf(zdo) + "), " + stacks + " Stapel";
        }
    }
}
