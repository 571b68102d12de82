/*
 * Runs the cart courier on both server and client. A client whistles near a cart holding the fee,
 * the server reserves the cart and asks the peer that owns the cart's ZDO to take the fee, pack
 * the remaining items and destroy the cart, and the server then stores that cargo as a record and
 * queues a pickup show. Pickups run one at a time from a server queue; in easter-egg mode a guard
 * fight comes first, and only its end queues the pickup. After the pickup the record is Carried,
 * or Locked until Unlock ends the raid, and the next whistle asks the server to drop the cargo at
 * the player's position. Clients keep a mirror of their cargo state, filled by state RPCs, while
 * server dictionaries keyed by player ID track pending claims and drops.
 */
using BepInEx;
using BepInEx.Configuration;
using GC.Shared;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GC.Server.Courier
{
    /// <summary>Walkuerenpfeife fuer Karren mit Fracht: eine Walkuere holt den Karren ab, der naechste Pfiff laesst ihn wieder fallen.</summary>
    internal static class Transport
    {
        /// <summary>
        /// Item prefab name looked up for the fee; also used as the config key of the meat amount.
        /// </summary>
        internal const string LoxMeat = "LoxMeat";

        /// <summary>Ymirfleisch gehoert zur Fracht.</summary>
        internal const string YmirFlesh = "YmirRemains";
        /// <summary>
        /// Only ZDOs of this prefab count as carts, both in the client search and in the server
        /// check in RPC_Send.
        /// </summary>
        internal const string CartPrefab = "Cart";
        /// <summary>
        /// NearCart adds 0.5 to this, so a cart qualifies when its nearest solid box collider is
        /// within 1.5 units of the player's eye point.
        /// </summary>
        internal const float CartReach = 1f;

        internal const float ShowRange = 150f;

        /// <summary>
        /// Server-side limit between the whistler's position and the cart ZDO's pivot; it is looser
        /// than the client search, which measures to the collider surface.
        /// </summary>
        private const float SendReach = 4f;

        // ---- RPCs ----
        private const string RpcSend = "GC_Courier_Send";
        private const string RpcDeliver = "GC_Courier_Deliver";
        private const string RpcDelivered = "GC_Courier_Delivered";
        private const string RpcQuery = "GC_Courier_Query";
        private const string RpcStored = "GC_Courier_Stored";
        private const string RpcClaimFailed = "GC_Courier_ClaimFailed";
        private const string RpcDeliverFailed = "GC_Courier_DeliverFailed";
        /// <summary>
        /// The claim request is addressed to the cart's own object and is not registered in
        /// RegisterRpcs; Claim below carries it out on the owning peer.
        /// </summary>
        internal const string RpcClaim = "GC_Courier_Claim";
        private const string RpcState = "GC_Courier_State";
        private const string RpcMessage = "GC_Courier_Msg";
        private const string RpcCargo = "GC_Courier_Cargo";
        private const string RpcCall = "GC_Courier_Call";
        private const string RpcPickup = "GC_Courier_Pickup";
        private const string RpcDrop = "GC_Courier_Drop";
        private const string RpcRaid = "GC_Courier_Raid";
        private const string RpcFinale = "GC_Courier_Finale";
        private const string RpcGuards = "GC_Courier_Guards";

        /// <summary>
        /// Compared against ZDO.GetPrefab(), which holds the stable hash of the prefab name.
        /// </summary>
        internal static readonly int CartHash = CartPrefab.GetStableHashCode();

        // ---- Konfiguration ----
        internal static ConfigEntry<bool> Enabled = null!;
        internal static ConfigEntry<int> MeatAmount = null!;
        internal static ConfigEntry<int> YmirAmount = null!;
        internal static ConfigEntry<bool> RaidAfter = null!;
        internal static ConfigEntry<bool> EasterEgg = null!;

        /// <summary>
        /// Reads false before Init has bound the entry, so calls that arrive early do nothing.
        /// </summary>
        internal static bool On => Enabled != null && Enabled.Value;

        internal const string DescriptionKey = "gc_whistle_valkyrie_desc";

        /// <summary>
        /// Binds the courier settings as server-synced entries, reapplies the whistle recipes
        /// whenever Enabled changes, defers creating the store prefab until vanilla prefabs exist,
        /// and registers the raid hens and the translations.
        /// </summary>
        internal static void Init(ConfigFile config)
        {
            Enabled = Gc.BindSynced(config, "12 - Courier", "Enabled", true,
                "Walküren-Transport: Walkürenpfeife (Schwarzmetall + Donnerstein, Schmiede) neben einem Karren mit Loxfleisch und "
                + "Ymir-Fleisch: eine Walküre holt ihn ab (auch mit Fracht, die nicht durchs Portal darf). Der nächste Pfiff mit einer "
                + "Walkürenpfeife ruft den Karren dorthin, wo man steht.");
            // Range 0 to 100; with 0 the fee check passes and Claim removes no meat, since it only
            // removes a positive amount.
            MeatAmount = Gc.BindSynced(config, "12 - Courier", LoxMeat, 20,
                "So viel rohes Loxfleisch muss im Karren liegen. Die Walküre nimmt es sich, der Rest der Fracht kommt an.",
                new AcceptableValueRange<int>(0, 100));
            // Range 0 to 20; the same zero rule applies as for the meat.
            YmirAmount = Gc.BindSynced(config, "12 - Courier", "YmirFlesh", 1,
                "So viel Ymir-Fleisch muss zusätzlich im Karren liegen. Die Walküre nimmt es mit dem Loxfleisch "
                + "(Ole, 25.10.2026: statt dass die Pfeife beim Abliefern zerbricht).", new AcceptableValueRange<int>(0, 20));
            RaidAfter = Gc.BindSynced(config, "12 - Courier", "RaidAfterPickup", true,
                "Nach dem Abholen beginnt am Karren ein Raid, der in der Welt gerade möglich ist "
                + "(wie Valheims eigene Raids, aber auch ohne Gebäude in der Nähe). Mit Easteregg: Kampfhühner.");
            EasterEgg = Gc.BindSynced(config, "12 - Courier", "EasterEgg", false,
                "Easteregg: Das Abholen wird völlig übertrieben (Lärm, Blitze, Beben, Feuer am Himmel …, kein zusätzlicher Schaden), "
                + "statt der Walküre kommt eine Möwe, und der Raid danach besteht aus Kampfhühnern. Das Abliefern bleibt gleich.");
            Enabled.SettingChanged += (_, _) => Leash.Whistles.ApplyRecipes();
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Store.CreatePrefab;
            RaidHens.Init();
            AddLocalization();
        }

        private static void AddLocalization()
        {
            var localization = Jotunn.Managers.LocalizationManager.Instance.GetLocalization();
            foreach (var key in new[] { "gc_whistle_valkyrie", DescriptionKey, "gc_raidhen", "gc_henraid_start", "gc_henraid_end" })
            {
                foreach (var pair in GcLoc.AllLanguages(key))
                {
                    // Only the description carries placeholders: $1 becomes the meat amount and $2
                    // the Ymir amount as configured when this runs, for example 20 and 1. Later
                    // config changes do not reach these translations, whereas Description()
                    // formats with the current values.
                    var text = key == DescriptionKey
                        ? pair.Value.Replace("$1", MeatAmount.Value.ToString()).Replace("$2", YmirAmount.Value.ToString())
                        : pair.Value;
                    localization.AddTranslation(pair.Key, key, text);
                }
            }
        }

        internal static string Description() => GcLoc.Get(DescriptionKey, MeatAmount.Value, YmirAmount.Value);

        /// <summary>Server-Zustand und die Anzeige im Spiel.</summary>
        internal static void Tick()
        {
            // The server part runs on every machine, but ServerTick returns at once unless this is
            // the server; the player and effect parts are skipped on a headless server. Each part
            // is guarded on its own, so one that throws does not stop the others.
            Guard("Server", ServerTick);
            if (!Gc.IsHeadless) { Guard("Spieler", ClientTick); Guard("Effekte", Show.Tick); }
        }

        /// <summary>
        /// Names of the parts that have already logged an exception; since the set is never
        /// cleared, each part logs only its first failure and later ones are swallowed.
        /// </summary>
        private static readonly HashSet<string> Reported = new();

        /// <summary>
        /// Runs one tick part and catches any exception so the tick continues with the next part.
        /// </summary>
        private static void Guard(string part, Action action)
        {
            try { action(); }
            catch (Exception e)
            {
                if (Reported.Add(part))
                {
                    ServerPlugin.Log.LogWarning($"Walküren-Transport ({part}): {e}");
                }
            }
        }

        // ---- gemeinsamer Zustand ----
        internal static CargoState MyState => state;
        /// <summary>
        /// Client mirror of this player's cargo state; only RPC_State changes it, apart from the
        /// reset in RegisterRpcs.
        /// </summary>
        private static CargoState state = CargoState.None;
        /// <summary>
        /// Queue place sent along with the state: positive is the place in line, -1 means guards
        /// must fall first, 0 means no place.
        /// </summary>
        private static int place;
        /// <summary>
        /// False until the first RPC_State arrives; while false, whistling and ClientTick send
        /// queries.
        /// </summary>
        private static bool known;
        /// <summary>
        /// Whistles before this time are swallowed; it is set 8 s ahead after a send and 6 s ahead
        /// after a drop request, and any state or message reply clears it.
        /// </summary>
        private static float waitUntil;
        /// <summary>
        /// Earliest time of the next query, keeping queries at least 4 s apart.
        /// </summary>
        private static float nextQuery;
        /// <summary>
        /// Counts the automatic queries from ClientTick, which stops after four.
        /// </summary>
        private static int queries;
        /// <summary>
        /// Cached display names of the fee items; they stay null while the lookup fails, so it is
        /// retried on the next call.
        /// </summary>
        private static string? meatName;
        private static string? ymirName;

        /// <summary>
        /// The ??= stores only a found name; when ObjectDB is missing or has no such item, the
        /// localization token is returned without being cached.
        /// </summary>
        internal static string MeatName() => (meatName ??= ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(LoxMeat)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null) ?? "$item_loxmeat";

        internal static string YmirName() => (ymirName ??= ObjectDB.instance != null
            ? ObjectDB.instance.GetItemPrefab(YmirFlesh)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name : null) ?? "$item_ymirremains";

        /// <summary>Kann die Fracht zahlen?</summary>
        internal static bool HasCargoFee(Inventory inventory, int meat, int ymir)
            => inventory.CountItems(MeatName(), -1, true) >= meat && inventory.CountItems(YmirName(), -1, true) >= ymir;

        // =====================================================================================
        // Spieler
        // =====================================================================================

        /// <summary>Die Pfeife wurde geblasen. Ergebnis: <c>true</c> heisst, dass Transport darueber entscheidet.</summary>
        internal static bool OnWhistle(Player player, ItemDrop.ItemData item)
        {
            // Returns false when the feature is off or networking is not up, so the caller is not
            // told that Transport handled the whistle.
            if (!On || ZRoutedRpc.instance == null || ZNet.instance == null) return false;
            // While a request is pending, repeated whistles are claimed but do nothing until the
            // server answers or the wait runs out.
            if (Time.time < waitUntil) return true;
            // Starts a throttled state query; this whistle still acts on the last known state,
            // which is None before any reply.
            if (!known) Query();

            // With cargo in the air the whistle requests a drop at the player's position; inside
            // an interior it is refused and left to others.
            if (state == CargoState.Carried)
            {
                if (player.InInterior()) { Gc.Center(GcLoc.Get("gccr_interior")); return false; }
                waitUntil = Time.time + 6f;
                ZRoutedRpc.instance.InvokeRoutedRPC(RpcDeliver, player.GetPlayerID(), player.transform.position);
                return true;
            }
            if (state == CargoState.Locked) { Gc.Center(GcLoc.Get("gccr_locked")); return false; }
            // Waiting shows the queue place, or a guards notice when place is -1, otherwise a
            // plain waiting notice.
            if (state == CargoState.Waiting)
            {
                Gc.Center(place > 0 ? GcLoc.Get("gccr_waiting_place", place)
                    : place < 0 ? GcLoc.Get("gccr_waiting_guards")
                    : GcLoc.Get("gccr_waiting"));
                return false;
            }

            // keine Fracht bei mir
            var cart = NearCart(player);
            // Without a cart nearby the whistle is not claimed.
            if (cart == null) return false;

            var meat = MeatAmount.Value;
            var ymir = YmirAmount.Value;
            var container = cart.m_container;
            // Client-side precheck only; Claim checks the fee again on the peer that owns the
            // cart.
            if (container == null || !HasCargoFee(container.GetInventory(), meat, ymir))
            {
                Gc.Center(GcLoc.Get("gccr_need_cargo", meat, ymir));
                return false;
            }
            if (cart.InUse())
            {
                Gc.Center(GcLoc.Get("gccr_cart_busy"));
                return true;
            }
            // Mirrors the container's ward check, and a denied player gets no message.
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(cart.transform.position, 0f, true, false))
            {
                // kein Zugriff: still, denn Valheim hat den Karren dann auch nicht aufgemacht
                return true;
            }
            // The longer wait covers the round trip from the server to the cart's owner and back.
            waitUntil = Time.time + 8f;
            // The request carries the player ID and the cart's ZDOID; the server checks the player
            // ID against the sending peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcSend, player.GetPlayerID(), cart.m_nview.GetZDO().m_uid);
            return true;
        }

        /// <summary>
        /// Picks the closest cart of the cart prefab within reach of a point 0.9 above the player's
        /// feet. Carts whose pivot is over 6 units away are skipped before the collider walk.
        /// Distance is measured to the closest point of any enabled non-trigger BoxCollider; with
        /// none, the pivot distance minus the reach is used, so a pivot 2.5 away gives 1.0 and
        /// still qualifies against the reach of 1.5.
        /// </summary>
        private static Vagon? NearCart(Player player)
        {
            var eye = player.transform.position + Vector3.up * 0.9f;
            const float reach = CartReach + 0.5f;
            Vagon? best = null;
            var bestDistance = float.MaxValue;
            foreach (var cart in Vagon.m_instances)
            {
                if (cart == null || cart.m_nview == null || !cart.m_nview.IsValid()) continue;
                if (cart.m_nview.GetZDO().GetPrefab() != CartHash) continue;
                if (Vector3.Distance(eye, cart.transform.position) > 6f) continue;
                var distance = float.MaxValue;
                foreach (var collider in cart.GetComponentsInChildren<BoxCollider>())
                {
                    if (collider.isTrigger || !collider.enabled) continue;
                    distance = Mathf.Min(distance, Vector3.Distance(eye, collider.ClosestPoint(eye)));
                }
                if (distance == float.MaxValue)
                {
                    distance = Vector3.Distance(eye, cart.transform.position) - reach;
                }
                if (distance <= reach && distance < bestDistance)
                {
                    best = cart;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Sends at most one query every 4 s, and only with the feature on and a local player
        /// present; the server answers through RPC_State.
        /// </summary>
        internal static void Query()
        {
            var player = Player.m_localPlayer;
            if (!On || player == null || ZRoutedRpc.instance == null || Time.time < nextQuery) return;
            nextQuery = Time.time + 4f;
            ZRoutedRpc.instance.InvokeRoutedRPC(RpcQuery, player.GetPlayerID());
        }

        internal static void ClientTick()
        {
            // Polls up to four times until the first state reply marks the state known; after
            // that, queries come only from whistling.
            if (!known && queries < 4 && Player.m_localPlayer != null && Time.time >= nextQuery)
            {
                queries++;
                Query();
            }
        }

        /// <summary>
        /// Line for the whistle tooltip; the None state gives an empty string.
        /// </summary>
        internal static string TooltipStatus()
        {
            if (!On) return GcLoc.Get("gccr_tip_off");
            return state switch
            {
                CargoState.Carried => GcLoc.Get("gccr_tip_carried"),
                CargoState.Locked => GcLoc.Get("gccr_tip_locked"),
                CargoState.Waiting => GcLoc.Get("gccr_tip_waiting"),
                _ => "",
            };
        }

        // =====================================================================================
        // Client: Meldungen
        // =====================================================================================

        private static void RPC_State(long sender, int newState, int newPlace)
        {
            // Only the server's peer may set the state; replies from other peers are ignored.
            if (sender != ServerUid()) return;
            state = (CargoState)newState;
            place = newPlace;
            known = true;
            // Clearing the wait lets the next whistle act on the new state at once.
            waitUntil = 0f;
        }

        private static void RPC_Message(long sender, string key, int value)
        {
            if (sender != ServerUid() || Player.m_localPlayer == null) return;
            waitUntil = 0f;
            // The value fills the first placeholder and the local Ymir setting the second, so
            // gccr_need_cargo can show both amounts.
            Gc.Center(GcLoc.Get(key, value, YmirAmount.Value));
        }

        private static void RPC_Cargo(long sender, long playerId, ZDOID record, ZPackage cargo)
        {
            if (sender != ServerUid() || Player.m_localPlayer == null) return;
            Show.SetCargo(playerId, record, cargo);
        }

        /// <summary>Dass die Fracht zum Absender unterwegs ist, muss der Server wissen, bevor er sie loescht.</summary>
        internal static void ConfirmDelivered(long playerId, ZDOID record)
            => ZRoutedRpc.instance?.InvokeRoutedRPC(RpcDelivered, playerId, record);

        /// <summary>
        /// Tells the server that a drop could not be made, so it releases the pending drop while
        /// the record stays stored.
        /// </summary>
        internal static void DeliveryFailed(long playerId)
            => ZRoutedRpc.instance?.InvokeRoutedRPC(RpcDeliverFailed, playerId);

        /// <summary>Fordert den Owner des Karrens auf, ihn abzutreten und seinen Inhalt herauszugeben.</summary>
        internal static void Claim(Vagon vagon, long sender, long playerId, long whistler, int meat)
        {
            // Runs on the peer that owns the cart; the request must come from the server, and
            // every answer goes back to the server with the player, whistler peer and cart ID,
            // which RPC_Stored and RPC_ClaimFailed match against the reservation.
            var authority = ServerUid();
            if (sender != authority || ZRoutedRpc.instance == null) return;
            var nv = vagon.m_nview;
            var container = vagon.m_container;
            var cart = nv != null && nv.IsValid() ? nv.GetZDO().m_uid : ZDOID.None;

            // Only the owner may change the cart, so lost ownership or a missing container is
            // reported as no cart.
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || container == null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(authority, RpcClaimFailed, playerId, whistler, cart, "gccr_no_cart");
                return;
            }
            // Loads the inventory from the ZDO so the checks below see its current contents.
            container.Load();
            if (vagon.InUse())
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(authority, RpcClaimFailed, playerId, whistler, cart, "gccr_cart_busy");
                return;
            }
            // Applies the container's own access rule to the requesting player ID.
            if (!container.CheckAccess(playerId))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(authority, RpcClaimFailed, playerId, whistler, cart, "gccr_no_access");
                return;
            }
            var inventory = container.GetInventory();
            var ymir = YmirAmount.Value;
            if (!HasCargoFee(inventory, meat, ymir))
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(authority, RpcClaimFailed, playerId, whistler, cart, "gccr_need_cargo");
                return;
            }

            // The fee is taken before saving, so the package holds only what is to arrive; with 20
            // meat and 1 Ymir flesh, those 21 items are gone for good.
            if (meat > 0) inventory.RemoveItem(MeatName(), meat, -1, true);
            if (ymir > 0) inventory.RemoveItem(YmirName(), ymir, -1, true);
            // Fill is measured after the fee is taken and travels along to the server and the
            // effects.
            var fill = inventory.SlotsUsedPercentage();
            var cargo = new ZPackage();
            inventory.Save(cargo);
            // Layout read back by RPC_Stored in the same order: width, height, fill, then the
            // saved inventory bytes.
            var meta = new ZPackage();
            meta.Write(inventory.GetWidth());
            meta.Write(inventory.GetHeight());
            meta.Write(fill);
            meta.Write(cargo.GetArray());

            // Emptying and saving before the destroy leaves the items only in the package.
            inventory.RemoveAll();
            container.Save();

            var position = vagon.transform.position;
            var rotation = vagon.transform.rotation;
            ZNetScene.instance.Destroy(vagon.gameObject);
            // Position and rotation travel along so the show and the pickup happen where the cart
            // stood.
            ZRoutedRpc.instance.InvokeRoutedRPC(authority, RpcStored, playerId, whistler, cart, position, rotation, meta);
        }

        /// <summary>
        /// Returns 0 before routing exists.
        /// </summary>
        internal static long ServerUid()
            => ZRoutedRpc.instance?.GetServerPeerID() ?? 0;

        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// Server timestamps for reservations, the queue and fights all use this double clock.
        /// </summary>
        internal static double Now => Time.timeAsDouble;

        /// <summary>
        /// Gets a peer's position: the local player when the uid is this machine's session,
        /// otherwise the position of the peer's character ZDO; false when neither exists.
        /// </summary>
        private static bool PositionOf(long peerUid, out Vector3 position)
        {
            position = Vector3.zero;
            if (peerUid == ZDOMan.GetSessionID())
            {
                if (Player.m_localPlayer == null) return false;
                position = Player.m_localPlayer.transform.position;
                return true;
            }
            var peer = ZNet.instance.GetPeer(peerUid);
            if (peer == null) return false;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            if (zdo == null) return false;
            position = zdo.GetPosition();
            return true;
        }

        /// <summary>
        /// Resolves a peer uid to its player ID and name, locally for this machine's session and
        /// otherwise from the player ID stored on the peer's character ZDO; 0 means unknown.
        /// </summary>
        private static long PlayerIdOf(long peerUid, out string name)
        {
            name = "";
            if (ZNet.instance == null || ZDOMan.instance == null) return 0;
            if (peerUid == ZDOMan.GetSessionID())
            {
                var local = Player.m_localPlayer;
                if (local == null) return 0;
                name = local.GetPlayerName();
                return local.GetPlayerID();
            }
            var peer = ZNet.instance.GetPeer(peerUid);
            if (peer == null) return 0;
            name = peer.m_playerName;
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            return zdo == null ? 0 : zdo.GetLong(ZDOVars.s_playerID, 0L);
        }

        /// <summary>
        /// Reverse lookup by scanning all peers; 0 means the player is not online, which SendState
        /// and Message treat as nobody to tell.
        /// </summary>
        private static long PeerOfPlayer(long playerId)
        {
            if (ZNet.instance == null) return 0;
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == playerId) return ZDOMan.GetSessionID();
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (PlayerIdOf(peer.m_uid, out _) == playerId) return peer.m_uid;
            }
            return 0;
        }

        /// <summary>
        /// Sends the player's stored state and place. Place is -1 while an easter-egg fight runs
        /// for them, otherwise their 1-based position counting a running pickup: queue index 0
        /// behind an active pickup gives place 2.
        /// </summary>
        private static void SendState(long peer, long playerId)
        {
            if (peer == 0 || ZRoutedRpc.instance == null) return;
            var carried = Store.StateOf(playerId);
            var place = 0;
            if (carried == CargoState.Waiting && Fights.Exists(f => f.PlayerId == playerId))
            {
                place = -1;
            }
            else if (carried == CargoState.Waiting)
            {
                for (var i = 0; i < Queue.Count; i++)
                {
                    if (Queue[i].PlayerId == playerId) { place = i + 1 + (current != null ? 1 : 0); break; }
                }
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcState, (int)carried, place);
        }

        private static void Message(long peer, string key, int value = 0)
        {
            // A peer of 0 is dropped without sending.
            if (peer != 0) ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RpcMessage, key, value);
        }

        /// <summary>Kein geänderter Absender ist der aus dem RPC: eine abgeschickte Anfrage muss von ihrem Spieler kommen.</summary>
        private static long Verified(long sender, long claimed, bool strict, out string name)
        {
            // Accepts the claimed player ID only when the sender's peer resolves to it. Strict
            // callers get 0 otherwise. Non-strict callers also keep the claim when the sender
            // cannot be resolved at all: an unknown sender claiming 42 gives 42, while a sender
            // resolving to 7 and claiming 42 gives 0.
            var actual = PlayerIdOf(sender, out name);
            if (actual == claimed && actual != 0) return actual;
            return strict || actual != 0 ? 0 : claimed;
        }

        // =====================================================================================
        // Server
        // =====================================================================================

        private static void RPC_Query(long sender, long playerId)
        {
            if (!IsServer) return;
            // Queries use the non-strict check, so they are answered even while the sender's
            // character cannot be resolved.
            var verified = Verified(sender, playerId, false, out _);
            if (verified != 0) SendState(sender, verified);
        }

        private static void RPC_Send(long sender, long playerId, ZDOID cart)
        {
            if (!IsServer) return;
            if (!On) { Message(sender, "gccr_off"); return; }
            var verified = Verified(sender, playerId, true, out _);
            if (verified == 0) { Message(sender, "gccr_unknown"); return; }
            // One cargo per player: any state other than None gets the current state and a
            // refusal.
            if (Store.StateOf(verified) != CargoState.None) { SendState(sender, verified); Message(sender, "gccr_already"); return; }
            var now = Now;
            if (Reserved.TryGetValue(verified, out var reservation) && reservation.Until > now)
            {
                // der Owner fragt gerade noch
                return;
            }
            // A cart promised to another player's unexpired reservation is refused.
            foreach (var other in Reserved.Values)
            {
                if (other.Cart == cart && other.Until > now) { Message(sender, "gccr_cart_taken"); return; }
            }
            var zdo = ZDOMan.instance.GetZDO(cart);
            // The cart must exist, be the cart prefab and have an owner, because the claim is
            // routed to that owner.
            if (zdo == null || zdo.GetPrefab() != CartHash || zdo.GetOwner() == 0) { Message(sender, "gccr_no_cart"); return; }
            // Distance is taken from the server's view of the whistler's position to the cart
            // ZDO's stored position.
            if (!PositionOf(sender, out var pos) || Vector3.Distance(pos, zdo.GetPosition()) > SendReach) { Message(sender, "gccr_too_far"); return; }
            var owner = zdo.GetOwner();
            // The reservation lasts 60 s; a claim answer ends it early, and ServerTick purges it
            // after expiry.
            Reserved[verified] = new Reservation { Peer = sender, Owner = owner, Cart = cart, Until = now + 60 };
            // Routed to the owner peer and addressed to the cart's object, with the player ID, the
            // whistler peer and the meat amount to take.
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, cart, RpcClaim, verified, sender, MeatAmount.Value);
        }

        private static Reservation? Expected(long sender, long playerId, long whistler, ZDOID cart)
        {
            // Matches an answer only if the answering peer is the owner that was asked and the
            // whistler and cart match as well; anything else gives null.
            return Reserved.TryGetValue(playerId, out var reservation)
                    && reservation.Owner == sender && reservation.Peer == whistler && reservation.Cart == cart
                ? reservation : null;
        }

        private static void RPC_ClaimFailed(long sender, long playerId, long whistler, ZDOID cart, string reason)
        {
            if (!IsServer || Expected(sender, playerId, whistler, cart) == null) return;
            Reserved.Remove(playerId);
            // The owner's reason key goes to the whistler, with the meat amount for the need-cargo
            // message.
            Message(whistler, reason, MeatAmount.Value);
        }

        private static void RPC_Stored(long sender, long playerId, long whistler, ZDOID cart, Vector3 position, Quaternion rotation, ZPackage cargo)
        {
            if (!IsServer) return;
            if (Expected(sender, playerId, whistler, cart) == null)
            {
                ServerPlugin.Log.LogWarning($"Walküren-Transport: Fracht für {playerId} von {sender} ohne passende Anfrage abgelehnt.");
                return;
            }
            // The reservation is consumed, so a second stored answer for the same claim is
            // rejected.
            Reserved.Remove(playerId);

            // Reads the header written by Claim in the same order.
            var width = cargo.ReadInt();
            var height = cargo.ReadInt();
            var fill = cargo.ReadSingle();
            var items = cargo.ReadByteArray();

            PlayerIdOf(whistler, out var name);
            // The record keeps the cargo on the server until delivery; its ID ties the queue
            // entry, the fight and the raid to it.
            var record = Store.Put(playerId, name, width, height, fill, items, position);
            var easter = EasterEgg.Value;
            var ahead = 0;
            // Easter-egg carts fight guards first and reach the queue only through Finale; other
            // carts queue at once, starting no earlier than 5.5 s from now.
            if (easter)
            {
                Fights.Add(new Fight
                {
                    PlayerId = playerId, Whistler = whistler, Cargo = record.m_uid,
                    Position = position, Rotation = rotation, Fill = fill, CallTime = Now,
                });
            }
            else
            {
                Queue.Add(new Pickup
                {
                    PlayerId = playerId, Cargo = record.m_uid, Position = position, Rotation = rotation,
                    Fill = fill, Easter = false, CallTime = Now, NotBefore = Now + 5.5,
                });
                // Counts the pickups before this one, the running one included: two already queued
                // plus a running one give 3 - 1 + 1 = 3.
                ahead = Queue.Count - 1 + (current != null ? 1 : 0);
            }
            ServerPlugin.Log.LogInfo($"Walküren-Transport: Karren von {Store.Describe(record)} bei {position:F0} abgeschickt{(easter ? " (Easteregg)" : "")}, {ahead} vor ihm in der Reihe.");

            // Everyone receives the call with position, rotation, fill, easter flag and the count
            // ahead.
            var call = new ZPackage();
            call.Write(playerId);
            call.Write(whistler);
            call.Write(position);
            call.Write(rotation);
            call.Write(fill);
            call.Write(easter);
            call.Write(ahead);
            ZRoutedRpc.instance!.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcCall, call);

            SendState(whistler, playerId);
            if (ahead > 0) Message(whistler, "gccr_queued", ahead);
        }

        private static void RPC_Deliver(long sender, long playerId, Vector3 target)
        {
            if (!IsServer) return;
            var verified = Verified(sender, playerId, true, out _);
            if (verified == 0) { Message(sender, "gccr_unknown"); return; }
            // One drop at a time per player; repeats are dropped while a lend is open.
            if (Delivering.ContainsKey(verified)) return;
            var record = Store.FirstCarried(verified);
            if (record == null)
            {
                SendState(sender, verified);
                var state = Store.StateOf(verified);
                // With nothing to drop, the sender gets its state and a message naming the reason:
                // locked, waiting or none.
                Message(sender, state switch { CargoState.Locked => "gccr_locked", CargoState.Waiting => "gccr_waiting", _ => "gccr_none" });
                return;
            }
            // The lend records who drops what; it is cleared by the delivered or failed reply, or
            // by ServerTick when that peer leaves.
            Delivering[verified] = new Lend { Peer = sender, Cargo = record.m_uid };
            ServerPlugin.Log.LogInfo($"Walküren-Transport: Karren von {Store.Describe(record)} fällt bei {target:F0}.");
            var drop = new ZPackage();
            drop.Write(verified);
            drop.Write(sender);
            drop.Write(target);
            drop.Write(Store.Fill(record));
            // All clients play the drop at the target; only the whistler receives the cargo
            // package itself.
            ZRoutedRpc.instance!.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcDrop, drop);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcCargo, verified, record.m_uid, Store.Package(record));
        }

        private static void RPC_Delivered(long sender, long playerId, ZDOID recordId)
        {
            if (!IsServer) return;
            var verified = Verified(sender, playerId, true, out _);
            if (verified == 0) return;
            // The lend is released when either its peer or its record matches.
            if (Delivering.TryGetValue(verified, out var lend) && (lend.Peer == sender || lend.Cargo == recordId))
            {
                Delivering.Remove(verified);
            }
            var record = Store.Find(recordId);
            // The record is deleted only if it belongs to the verified player; the new state is
            // sent back either way.
            if (record != null && Store.PlayerOf(record) == verified)
            {
                ServerPlugin.Log.LogInfo($"Walküren-Transport: Fracht von {Store.Describe(record)} abgeliefert.");
                Store.Remove(record);
            }
            SendState(sender, verified);
        }

        private static void RPC_DeliverFailed(long sender, long playerId)
        {
            // Only the peer holding the lend may cancel it; the record stays on the server for a
            // later whistle.
            if (!IsServer || !Delivering.TryGetValue(playerId, out var lend) || lend.Peer != sender) return;
            Delivering.Remove(playerId);
            ServerPlugin.Log.LogWarning($"Walküren-Transport: Abwerfen bei Spieler {playerId} gescheitert, die Fracht bleibt in der Luft.");
            SendState(sender, playerId);
            Message(sender, "gccr_drop_failed");
        }

        // ---- Reihenfolge und Kampf ----

        private sealed class Reservation
        {
            /// <summary>
            /// Peer uid of the whistler, compared with the whistler the owner sends back.
            /// </summary>
            public long Peer;
            /// <summary>
            /// Peer uid that owned the cart ZDO when the claim went out; only this peer may answer.
            /// </summary>
            public long Owner;
            public ZDOID Cart;
            /// <summary>
            /// Expiry time on the Now clock.
            /// </summary>
            public double Until;
        }

        private sealed class Pickup
        {
            public long PlayerId;
            public ZDOID Cargo;
            public Vector3 Position;
            public Quaternion Rotation;
            public float Fill;
            /// <summary>
            /// Marks pickups queued by Finale, which play the easter-egg show.
            /// </summary>
            public bool Easter;
            public double CallTime;
            /// <summary>
            /// Earliest start; StartPickup holds the pickup until then even when the queue is free.
            /// </summary>
            public double NotBefore;
            /// <summary>
            /// Set by StartPickup; End is Start plus the show length, after which ServerTick
            /// completes the pickup.
            /// </summary>
            public double Start;
            public double End;
        }

        private sealed class Fight
        {
            public long PlayerId;
            /// <summary>
            /// Peer uid of the whistler; only this peer may report the guards.
            /// </summary>
            public long Whistler;
            public ZDOID Cargo;
            public Vector3 Position;
            public Quaternion Rotation;
            public float Fill;
            public double CallTime;
            /// <summary>
            /// Set once RPC_Guards arrives; before that, the fight only waits for the report
            /// timeout.
            /// </summary>
            public bool Reported;
            public double ReportedAt;
            public double NextCheck;
            /// <summary>
            /// Guard ZDO IDs reported by the whistler's client.
            /// </summary>
            public readonly List<ZDOID> Guards = new();
            /// <summary>
            /// Guards whose ZDO has been seen at least once; a seen guard whose ZDO is gone counts
            /// as dead.
            /// </summary>
            public readonly HashSet<ZDOID> Seen = new();
        }

        private sealed class Lend
        {
            /// <summary>
            /// Peer that was sent the cargo and must confirm the drop or report its failure.
            /// </summary>
            public long Peer;
            public ZDOID Cargo;
        }

        /// <summary>
        /// Pending claims keyed by player ID, at most one per player.
        /// </summary>
        private static readonly Dictionary<long, Reservation> Reserved = new();
        /// <summary>
        /// Open drops keyed by player ID.
        /// </summary>
        private static readonly Dictionary<long, Lend> Delivering = new();
        /// <summary>
        /// Pickups waiting in arrival order; index 0 starts next.
        /// </summary>
        private static readonly List<Pickup> Queue = new();
        private static readonly List<Fight> Fights = new();
        /// <summary>
        /// Pickup being shown now; at most one runs at a time.
        /// </summary>
        private static Pickup? current;

        /// <summary>
        /// Runs only on the server. Order matters: expired reservations and lends of departed peers
        /// are purged first, fights may then queue pickups, and the running pickup is completed
        /// before the next one starts, so one tick can finish a pickup and start its successor.
        /// </summary>
        internal static void ServerTick()
        {
            if (!IsServer || ZDOMan.instance == null || ZRoutedRpc.instance == null) return;
            var now = Now;
            if (Reserved.Count > 0)
            {
                List<long>? gone = null;
                foreach (var pair in Reserved)
                    if (pair.Value.Until < now) (gone ??= new()).Add(pair.Key);
                gone?.ForEach(key => Reserved.Remove(key));
            }
            if (Delivering.Count > 0)
            {
                List<long>? gone = null;
                foreach (var pair in Delivering)
                {
                    // A lend survives while its peer is this machine or still connected.
                    var alive = pair.Value.Peer == ZDOMan.GetSessionID() || ZNet.instance.GetPeer(pair.Value.Peer) != null;
                    if (!alive) (gone ??= new()).Add(pair.Key);
                }
                gone?.ForEach(key => Delivering.Remove(key));
            }

            if (Fights.Count > 0) TickFights(now);

            if (current != null && now >= current.End)
            {
                Complete(current);
                current = null;
            }
            if (current == null && Queue.Count > 0) StartPickup(Queue[0], now);

            Raids.ServerTick(now);
        }

        /// <summary>
        /// Takes the head of the queue, sets its timing, makes it current and announces it to
        /// everyone.
        /// </summary>
        private static void StartPickup(Pickup pickup, double now)
        {
            Queue.RemoveAt(0);
            // A pickup queued 5.5 s ahead and reached 0.1 s later still waits, so clients get a
            // delay of 5.4 s; a pickup already due starts now with 0.
            var start = Math.Max(now, pickup.NotBefore);
            pickup.Start = start;
            pickup.End = start + Show.PickupSeconds(pickup.Easter);
            current = pickup;

            var show = new ZPackage();
            show.Write(pickup.PlayerId);
            show.Write(pickup.Position);
            show.Write(pickup.Rotation);
            show.Write(pickup.Fill);
            show.Write(pickup.Easter);
            show.Write((float)(start - now));
            ZRoutedRpc.instance!.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcPickup, show);

            // Die Wartenden erfahren ihren neuen Platz in der Reihe
            foreach (var waiting in Queue) SendState(PeerOfPlayer(waiting.PlayerId), waiting.PlayerId);
        }

        private static void Complete(Pickup pickup)
        {
            // A missing record still completes the pickup, so the queue moves on.
            var record = Store.Find(pickup.Cargo);
            var raid = RaidAfter.Value;
            // With raids on, the record is Locked until Unlock; otherwise it can be called at
            // once.
            if (record != null) Store.SetState(record, raid ? CargoState.Locked : CargoState.Carried);
            var peer = PeerOfPlayer(pickup.PlayerId);
            SendState(peer, pickup.PlayerId);
            Message(peer, raid ? "gccr_carried_raid" : "gccr_carried");
            if (raid) Raids.After(pickup.Position, pickup.Easter, pickup.Cargo);
        }

        /// <summary>Der Raid am Vagon ist vorbei: die Fracht laesst sich wieder rufen.</summary>
        internal static void Unlock(ZDOID cargo, bool raidOver)
        {
            // Does nothing unless the record exists and is still Locked, so a second call changes
            // nothing.
            var record = Store.Find(cargo);
            if (record == null || Store.StateOfRecord(record) != CargoState.Locked) return;
            Store.SetState(record, CargoState.Carried);
            var pid = Store.PlayerOf(record);
            var peer = PeerOfPlayer(pid);
            SendState(peer, pid);
            // raidOver chooses between the raid-ended message and the plain carried message.
            Message(peer, raidOver ? "gccr_unlocked" : "gccr_carried");
            ServerPlugin.Log.LogInfo($"Walküren-Transport: Raid vorbei, Karren von {Store.Describe(record)} lässt sich rufen.");
        }

        private static void TickFights(double now)
        {
            // Iterates a copy because Finale removes fights from the list.
            foreach (var fight in Fights.ToArray())
            {
                if (!fight.Reported)
                {
                    // Meldet niemand Wächter, kommt die Möwe nach einer Weile trotzdem.
                    const float reportWait = 45;
                    // Without a guard report the pickup is forced 89 s after the call: 44 plus the
                    // 45 s wait.
                    if (now > fight.CallTime + 44 + reportWait)
                    {
                        ServerPlugin.Log.LogInfo("Walküren-Transport: keine Wächter gemeldet (Spieler fort?), die Möwe kommt so.");
                        Finale(fight);
                    }
                    continue;
                }
                // Guard checks run every 1.5 s, the first one 3 s after the report.
                if (now < fight.NextCheck) continue;
                fight.NextCheck = now + 1.5;
                var alive = false;
                // A guard counts as alive while its ZDO exists; one never seen counts as alive
                // only until 60 s after the report.
                foreach (var guard in fight.Guards)
                {
                    // Einer, der schon einmal da war und jetzt wieder weg ist, ist tot.
                    if (ZDOMan.instance.GetZDO(guard) != null) { fight.Seen.Add(guard); alive = true; }
                    else if (!fight.Seen.Contains(guard) && now < fight.ReportedAt + 60) alive = true;
                }
                if (!alive)
                {
                    ServerPlugin.Log.LogInfo("Walküren-Transport: alle Wächter gefallen.");
                    Finale(fight);
                }
            }
        }

        private static void Finale(Fight fight)
        {
            // Removing the fight first keeps it from reaching Finale twice.
            Fights.Remove(fight);
            var end = new ZPackage();
            end.Write(fight.PlayerId);
            end.Write(fight.Position);
            ZRoutedRpc.instance!.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcFinale, end);
            // The pickup joins the back of the queue as an easter-egg show no earlier than 4.5 s
            // from now, keeping the original call time.
            Queue.Add(new Pickup
            {
                PlayerId = fight.PlayerId, Cargo = fight.Cargo, Position = fight.Position, Rotation = fight.Rotation,
                Fill = fight.Fill, Easter = true, CallTime = fight.CallTime, NotBefore = Now + 4.5,
            });
            SendState(PeerOfPlayer(fight.PlayerId), fight.PlayerId);
        }

        private static void RPC_Guards(long sender, long playerId, ZPackage ids)
        {
            if (!IsServer) return;
            // Only the whistler's peer may report, and only once per fight.
            var fight = Fights.Find(f => f.PlayerId == playerId && f.Whistler == sender && !f.Reported);
            if (fight == null) return;
            var count = ids.ReadInt();
            for (var i = 0; i < count; i++) fight.Guards.Add(ids.ReadZDOID());
            fight.Reported = true;
            fight.ReportedAt = Now;
            fight.NextCheck = Now + 3;
            ServerPlugin.Log.LogInfo($"Walküren-Transport: {count} Wächter für Spieler {playerId} gemeldet.");
            // With no guards there is nothing to fight, so the pickup is queued at once.
            if (count == 0) Finale(fight);
        }

        internal static void ReportGuards(long playerId, List<ZDOID> ids)
        {
            // Writes the count first, then each ZDOID, as RPC_Guards reads them.
            var pkg = new ZPackage();
            pkg.Write(ids.Count);
            foreach (var id in ids) pkg.Write(id);
            // Sent without a target peer, so it goes to the server.
            ZRoutedRpc.instance?.InvokeRoutedRPC(RpcGuards, playerId, pkg);
        }

        internal static void ResetServer()
        {
            // Clears all server-side courier state, including the stored records and the raids.
            Reserved.Clear();
            Delivering.Clear();
            Queue.Clear();
            Fights.Clear();
            current = null;
            Store.Reset();
            Raids.Reset();
        }

        internal static void RegisterRpcs()
        {
            // Registers every courier handler except the claim, which is addressed to the cart's
            // object, then resets client and server state so each registration starts empty.
            var routed = ZRoutedRpc.instance;
            if (routed == null) return;
            routed.Register<long>(RpcQuery, RPC_Query);
            routed.Register<long, ZDOID>(RpcSend, RPC_Send);
            routed.Register<long, long, ZDOID, string>(RpcClaimFailed, RPC_ClaimFailed);
            routed.Register<long, long, ZDOID, Vector3, Quaternion, ZPackage>(RpcStored, RPC_Stored);
            routed.Register<long, Vector3>(RpcDeliver, RPC_Deliver);
            routed.Register<long, ZDOID>(RpcDelivered, RPC_Delivered);
            routed.Register<long>(RpcDeliverFailed, RPC_DeliverFailed);
            routed.Register<int, int>(RpcState, RPC_State);
            routed.Register<string, int>(RpcMessage, RPC_Message);
            routed.Register<long, ZDOID, ZPackage>(RpcCargo, RPC_Cargo);
            routed.Register<ZPackage>(RpcCall, (sender, pkg) => Show.OnCall(sender, pkg));
            routed.Register<ZPackage>(RpcPickup, (sender, pkg) => Show.OnPickup(sender, pkg));
            routed.Register<ZPackage>(RpcDrop, (sender, pkg) => Show.OnDrop(sender, pkg));
            routed.Register<ZPackage>(RpcFinale, (sender, pkg) => Show.OnFinale(sender, pkg));
            routed.Register<long, ZPackage>(RpcGuards, RPC_Guards);
            routed.Register<Vector3, string>(RpcRaid, (sender, position, name) => Show.OnRaid(sender, position, name));

            state = CargoState.None; place = 0; known = false; queries = 0; nextQuery = 0; waitUntil = 0;
            ResetServer();
        }

        // ---- Raid am Vagon ----

        internal static void AnnounceRaid(Vector3 position, string name)
            => ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, RpcRaid, position, name);
    }
}
