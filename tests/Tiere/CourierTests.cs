/*
 * Tests the courier that carries a loaded cart away when the player whistles, and returns it on
 * request. Covered are the fee taken from the cargo, the queue of waiting players, the call-back,
 * the raid that can follow a pickup, the guarded easter-egg variant, and every refusal that must
 * leave cart and store unchanged. Each test stands at a fixed point far from the origin with a
 * whistle equipped. Whistle and Run capture only the messages shown during that call. Dispose
 * removes courier records, carts, guards and extra players, re-registers the RPCs and restores
 * every switch, so no test sees another's records.
 */
using System;
using System.Linq;
using GC.Server.Courier;
using GC.Shared;
using UnityEngine;
using Xunit;
using T = GC.Server.Courier.Transport;

namespace GC.Tests
{
    public class CourierTests : IDisposable
    {
        private static readonly Vector3 At = new Vector3(300f, 0f, 0f);
        private static Player P => Game.Player;
        private static long Id => P.GetPlayerID();

        public CourierTests()
        {
            // Tests start at this fixed point, and raid positions are checked against it.
            P.transform.position = At;
            Armed(P);
            // Raids are off by default here, so only the raid tests turn them on.
            T.RaidAfter.Value = false;
        }

        public void Dispose()
        {
            RandEventSystem.instance.SetRandomEvent(null, At);
            Show.Unhush();
            Player.m_localPlayer = P;
            foreach (var z in Records()) ZDOMan.instance.DestroyZDO(z);
            foreach (var c in Vagon.m_instances.ToList<Component>().Concat(Character.GetAllCharacters().Where(c => Guards.Is(c) || c.IsPlayer() && c != P))) ZNetScene.instance.Destroy(c.gameObject);
            T.RegisterRpcs();
            T.RaidAfter.Value = true; T.EasterEgg.Value = false;
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            P.UnequipAllItems(); P.GetInventory().RemoveAll(); P.SetHealth(P.GetMaxHealth()); P.transform.position = Vector3.zero;
        }

        /// <summary>
        /// Courier records are kept as ZDOs of one prefab, so counting them shows whether a send
        /// created or removed a record.
        /// </summary>
        private static ZDO[] Records() => ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetPrefab() == Store.PrefabHash).ToArray();

        private static Player Armed(Player p)
        {
            p.EquipItem(p.GetInventory().AddItem("GC_Whistle_BlackMetal", 1, 1, 0, 0L, ""));
            return p;
        }

        private static void Query(long id) => ZRoutedRpc.instance.InvokeRoutedRPC("GC_Courier_Query", id);

        /// <summary>
        /// Stores a record directly for the given ID with a 6 by 3 grid and an empty item array,
        /// without any cart.
        /// </summary>
        private static ZDO Put(long id) => Store.Put(id, "", 6, 3, 0f, new byte[0], At);

        /// <summary>
        /// Counts lox meat, Ymir remains and wood, in the same order Cart loads them.
        /// </summary>
        private static int[] Cargo(Inventory inv) => new[] { "loxmeat", "ymirremains", "wood" }.Select(i => inv.CountItems("$item_" + i)).ToArray();

        private static Vagon Cart(int meat = 25, float x = 1f)
        {
            var cart = Host.Spawn("Cart", At + Vector3.right * x).GetComponent<Vagon>();
            // By default a cart holds 25 lox meat, 1 Ymir remains and 30 wood, three stacks in
            // all, which is what the refusal check counts.
            foreach (var (item, n) in new[] { ("LoxMeat", meat), ("YmirRemains", 1), ("Wood", 30) }) cart.m_container.GetInventory().AddItem(item, n, 1, 0, 0L, "");
            return cart;
        }

        /// <summary>
        /// Remembers how many messages were shown before the action and returns only the newer ones
        /// joined by a bar, so each check sees just its own step's output.
        /// </summary>
        private static string Shown(Action action)
        {
            var shown = MessageHud.instance.m_shown;
            var n = shown.Count;
            action();
            return string.Join("|", shown.Skip(n));
        }

        // The whistle's left click.
        private static string Whistle() => Shown(() => Player.m_localPlayer.StartAttack(null, false));

        private static string Run(float seconds) => Shown(() => Frames.Run(seconds, 0.1f));

        /// <summary>
        /// Compares against the localized text with the same arguments, so a message with the wrong
        /// count fails.
        /// </summary>
        private static void Has(string shown, string key, params object[] args) => Assert.Contains(GcLoc.Get(key, args), shown);

        [Fact]
        public void SendStoresCargoLessFee()
        {
            var cart = Cart();
            Has(Whistle(), "gccr_waiting");
            var stored = new Inventory("", null, 6, 3);
            stored.Load(new ZPackage(Records().Single().GetByteArray("gc_courier_items")));
            // The cart is gone, and the stored cargo shows the fee: 25 meat minus 20 leaves 5, the
            // single Ymir remains is taken, and all 30 wood stays.
            Assert.True(cart == null && Cargo(stored).SequenceEqual(new[] { 5, 0, 30 }));
            Has(ItemDrop.ItemData.GetTooltip(P.GetRightItem(), 1, false, 0f), "gccr_tip_waiting");
            Has(Whistle(), "gccr_waiting_place", 1);
            // Queue places count the pickup ahead.
            Player.m_localPlayer = Armed(Host.SpawnPlayer(Id + 1, "Zweiter", At));
            // The second player's ID is queried before its cart is whistled away.
            Query(Id + 1);
            Cart();
            Has(Whistle(), "gccr_queued", 1);
            Has(Whistle(), "gccr_waiting_place", 2);
            Player.m_localPlayer = P;
            Run(8f);
            // Eight seconds in, the pickup shows a thunderstorm and a Valkyrie; the next eight
            // seconds finish the carrying.
            Assert.True(EnvMan.instance.GetEnvironmentOverride() == "ThunderStorm" && GameObject.Find("Valkyrie(Clone)") != null);
            Has(Run(8f), "gccr_carried");
        }

        [Fact]
        public void CallBackDropsCartWithCargo()
        {
            // Sixteen seconds take the cart through pickup to carried, as in the send test.
            Cart(); Whistle(); Run(16f);
            P.transform.position = At + Vector3.forward * 40f;
            Whistle(); Run(2f);
            // Two seconds after the call the record still exists; three seconds later it is gone.
            Assert.Single(Records());
            Run(3f);
            var cart = Vagon.m_instances.Single(v => v.m_nview.IsValid());
            // The cart lands exactly at the player's new position, and the player's state is back
            // to None.
            Assert.True(Records().Length == 0 && T.MyState == CargoState.None && cart.transform.position == P.transform.position);
            Assert.Equal(new[] { 5, 0, 30 }, Cargo(cart.m_container.GetInventory()));
        }

        [Fact]
        public void RaidAfterPickup()
        {
            T.RaidAfter.Value = true;
            // The Eikthyr key is set so a raid is allowed to start after the pickup.
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            Cart(); Whistle();
            Has(Run(18f), "gccr_carried_raid");
            var raid = RandEventSystem.instance.GetCurrentRandomEvent();
            // The raid starts at the cart's spot, one metre right of the test point.
            Assert.Equal(("army_eikthyr", At + Vector3.right), (raid.m_name, raid.m_pos));
            Has(Whistle(), "gccr_locked");
            RandEventSystem.instance.SetRandomEvent(null, At);
            // Clearing the raid unlocks the cart within about two seconds.
            Has(Run(2.1f), "gccr_unlocked");
            // A raid that cannot start frees the cart at once.
            var record = Records().Single();
            Store.SetState(record, CargoState.Locked);
            ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
            // The record is forced back to Locked and the Eikthyr key is removed, so no raid can
            // start; the call must then move the cart to carried within about two seconds.
            Raids.After(At, false, record.m_uid);
            Has(Run(2.1f), "gccr_carried");
        }

        [Fact]
        public void EasterEggGuardsGullAndHens()
        {
            T.EasterEgg.Value = T.RaidAfter.Value = true;
            Cart();
            Has(Whistle(), "gccr_waiting_guards");
            var guards = Character.GetAllCharacters().Where(Guards.Is).ToList();
            // Three boss guards are spawned, each scaled 2.6 and at six times its base health.
            Assert.True(guards.Count == 3 && guards.All(g => g.IsBoss() && g.transform.localScale.x == 2.6f && g.GetHealth() == g.GetMaxHealthBase() * 6f));
            var health = P.GetHealth();
            var hit = new HitData(5f); hit.SetAttacker(guards[0]);
            P.Damage(hit);
            // A guard's hit of 5 takes 10 from the player.
            Assert.Equal(health - 10f, P.GetHealth());
            Run(3.5f);
            // Killing the guards lets the pickup go on; a Seagal appears later, and the delivery
            // ends with the hens raid.
            guards.ForEach(g => g.Damage(new HitData(5000f)));
            Run(8f);
            Assert.NotNull(GameObject.Find("Seagal(Clone)"));
            Has(Run(22f), "gccr_carried_raid");
            Assert.Equal(RaidHens.EventName, RandEventSystem.instance.GetCurrentRandomEvent().m_name);
        }

        [Fact]
        public void RefusalsChangeNothing()
        {
            // A refused whistle must show the given message while the cart keeps its three stacks
            // and the record count stays the same; the cart is then destroyed so the next case can
            // spawn its own.
            void Refused(Vagon cart, string key, params object[] args)
            {
                var records = Records().Length;
                Has(Whistle(), key, args);
                Assert.True(cart != null && cart.m_container.GetInventory().NrOfItems() == 3 && Records().Length == records);
                ZNetScene.instance.Destroy(cart.gameObject);
            }
            // Five meat is too little; the message names the 20 meat and 1 remains the fee needs.
            Refused(Cart(5), "gccr_need_cargo", 20, 1);
            var cart = Cart(); cart.m_attachedTo = P;
            Refused(cart, "gccr_cart_busy");
            // A ward at the test point denies access.
            var ward = new GameObject("ward", typeof(PrivateArea)); ward.transform.position = At;
            Refused(Cart(), "gccr_no_access");
            GameObject.Destroy(ward);
            // The near end of a long cart whose centre is 5 m away.
            cart = Cart(25, 5f);
            // A child collider one metre from the player is added to a cart whose centre is 5
            // metres away, and the whistle is still expected to refuse with too far.
            var end = new GameObject("end", typeof(BoxCollider)).transform;
            end.position = At + Vector3.right; end.SetParent(cart.transform);
            Refused(cart, "gccr_too_far");
            // A send naming an ID that has no session is answered with unknown.
            Has(Shown(() => ZRoutedRpc.instance.InvokeRoutedRPC("GC_Courier_Send", Id + 1, ZDOID.None)), "gccr_unknown");
            var record = Put(Id);
            // An existing record for the player makes a new send refuse with already.
            Refused(Cart(), "gccr_already");
            // Store: Carried beats Locked beats Waiting.
            Store.SetState(Put(Id), CargoState.Locked);
            Assert.Equal(CargoState.Locked, Store.StateOf(Id));
            Store.SetState(record, CargoState.Carried);
            Assert.Equal((CargoState.Carried, record), (Store.StateOf(Id), Store.FirstCarried(Id)));
            Query(Id);
            // Lifting the player 4000 metres up makes the next whistle refuse with interior.
            P.transform.position = At + Vector3.up * 4000f;
            Refused(Cart(), "gccr_interior");
        }
    }
}
