/*
 * Drives the leash feature end to end through simulated input. Each test uses Leashed to spawn a
 * tamed boar near the player, equip a deer hide leash and press E on the boar, then moves the
 * player or the boar and steps frames. It then checks the resulting link, the values written to
 * the boar's ZDO, the leash item's custom data and the last on-screen message. Everything spawned
 * is collected in made and destroyed in Dispose together with boar. Dispose also releases every
 * active link, restores the settings tests change, and clears the player's inventory, leash bar
 * and position so each test starts from the same state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Leash = GC.Server.Leash;
using Links = GC.Server.Leash.Links;
using LP = GC.Server.Leash.Plugin;

namespace GC.Tests
{
    public class LeashingTests : IDisposable
    {
        /// <summary>
        /// Everything Make spawns, kept so Dispose can destroy it; boar is held apart because the
        /// save/load test replaces it with a recreated object.
        /// </summary>
        private readonly List<Component> made = new List<Component>();
        private Character boar;

        private static Player P { get { return Game.Player; } }

        /// <summary>
        /// The hover target is set first, and the key is held across exactly one stepped frame so
        /// that frame sees the press; releasing it afterwards keeps later steps from repeating it.
        /// </summary>
        private static void E(Component target)
        {
            P.m_hovering = target.gameObject;
            Input.Press(KeyCode.E);
            Frames.Step();
            Input.Release(KeyCode.E);
        }

        private static void Scroll(float delta) { Input.Scroll(delta); Frames.Step(); }

        /// <summary>
        /// Spawns prefab at (x, 0, z), takes its T component and records it for Dispose; the local
        /// shares the field's name, hence this.made.
        /// </summary>
        private T Make<T>(string prefab, float x, float z = 0f) where T : Component
        {
            T made = Host.Spawn(prefab, new Vector3(x, 0, z)).GetComponent<T>();
            this.made.Add(made);
            return made;
        }

        // A tamed boar 2 m away, leashed with E and a deer hide leash.
        private Leash.Link Leashed()
        {
            // Player at the origin and boar at x = 2 leaves a 2 m gap, inside the 4.5 m slack of a
            // 5 m leash, so nothing pulls right after leashing.
            P.transform.position = Vector3.zero;
            boar = Make<Character>("Boar", 2f);
            boar.SetTamed(true);
            P.EquipItem(P.GetInventory().AddItem("GC_Leash_DeerHide", 1, 1, 0, 0L, ""));
            E(boar);
            return Links.ForAnimal(boar);
        }

        // Keeps b 5.5 m from a, past the 5 m maximum.
        private static void Stretch(Component a, Component b, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // Set again every frame because the leash would otherwise pull b back toward a;
                // for the default 5 m leash, 5.5 m lies past the 5 m maximum but well short of the
                // 17.75 m slip distance, so the link stays under load without slipping.
                b.transform.position = a.transform.position - new Vector3(5.5f, 0, 0);
                Frames.Step();
            }
        }

        private float Away() { return Vector3.Distance(P.transform.position, boar.transform.position); }

        public void Dispose()
        {
            // Copied with ToList because Release removes links from Links.Active while the loop
            // runs.
            foreach (Leash.Link link in Links.Active.ToList()) Links.Release(link, "");
            // boar is appended since it is not in made; the null check uses Unity's overloaded
            // equality, so objects a test already destroyed are skipped.
            foreach (Component c in made.Append(boar)) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            // Settings some tests change are put back to their defaults so their effect does not
            // reach other tests.
            LP.PostPieces.Value = (string)LP.PostPieces.DefaultValue;
            LP.PortalTravel.Value = true;
            P.UnequipAllItems();
            P.GetInventory().RemoveAll();
            Leash.LeashBar.Of(P).RemoveAll();
            P.transform.position = Vector3.zero;
            // One frame lets Unity carry out the destroys and releases before the next test
            // starts.
            Frames.Step();
        }

        [Fact]
        public void LeashWithEKeepsTheLinkOnAnimalAndItemAndFindsItAfterLoading()
        {
            Leash.Link link = Leashed();
            ZDO zdo = boar.m_nview.GetZDO();
            Assert.Equal("$enemy_boar ist angeleint.", Game.LastMessage);
            // The link is kept on the boar's ZDO: the holder's player id, the same id the leash
            // item carries under KeyItemId, and the 5 m maximum of a fresh deer hide leash.
            Assert.Equal(P.GetPlayerID(), zdo.GetLong(LP.HolderHash));
            string id = link.Item.m_customData[LP.KeyItemId];
            Assert.Equal(id, zdo.GetString(LP.LeashIdHash));
            Assert.Equal(5f, zdo.GetFloat(LP.MaxLengthHash));

            // Save and load; the leash saved under its retired prefab name.
            P.UnequipAllItems();
            // The item gets a drop prefab with a retired name before saving, so loading must map
            // it back to GC_Leash_DeerHide, as checked after the reload.
            link.Item.m_dropPrefab = new GameObject("GC_Leash_LeatherScraps");
            ZPackage saved = new ZPackage();
            P.GetInventory().Save(saved);
            UnityEngine.Object.Destroy(link.Item.m_dropPrefab);
            // Destroying the boar alone empties Links.Active, so the link found after loading is
            // rebuilt from the saved item and the ZDO rather than kept in memory.
            UnityEngine.Object.Destroy(boar.gameObject);
            Frames.Step();
            Assert.Empty(Links.Active);
            P.GetInventory().Load(new ZPackage(saved.GetArray()));
            // The boar is recreated from the same ZDO, so its holder and leash id survive; after
            // 1.1 s the link is back, and its item still carries the saved id.
            boar = ZNetScene.instance.CreateObject(zdo).GetComponent<Character>();
            Frames.Run(1.1f);
            link = Links.ForAnimal(boar);
            Assert.Equal(id, link.Item.m_customData[LP.KeyItemId]);
            Assert.Equal("GC_Leash_DeerHide", link.Item.m_dropPrefab.name);

            // E again lets it go.
            P.EquipItem(link.Item);
            E(boar);
            Assert.Empty(Links.Active);
            // Letting go also clears the leash id stored on the boar's ZDO.
            Assert.Equal("", zdo.GetString(LP.LeashIdHash));
            Assert.Equal("$enemy_boar ist wieder frei.", Game.LastMessage);
        }

        [Fact]
        public void ALeashedAnimalHasSlackIsPulledAndSlipsFarAway()
        {
            Leashed();
            MonsterAI ai = (MonsterAI)boar.GetBaseAI();
            // Max 5 m: slack to 4.5 m, follows beyond it, dragged from 5.75 m, slips from 17.75 m.
            Frames.Step();
            Assert.Null(ai.GetFollowTarget());
            // With the boar at x = 2, moving to x = -2.8 makes the gap 4.8 m, beyond the 4.5 m
            // slack, so the boar takes the player as its follow target.
            P.transform.position = new Vector3(-2.8f, 0, 0);
            Frames.Step();
            Assert.Same(P.gameObject, ai.GetFollowTarget());
            // A 10 m gap is past the 5.75 m drag distance, so within one frame the boar is pulled
            // back to between 5.5 and 5.76 m.
            P.transform.position = new Vector3(-8f, 0, 0);
            Frames.Step();
            Assert.InRange(Away(), 5.5f, 5.76f);
            // The boar is now near x = -2.5, so the gap to x = 20 is well over 17.75 m; the leash
            // slips, the link ends and EscapedHash marks the boar on its ZDO.
            P.transform.position = new Vector3(20f, 0, 0);
            Frames.Step();
            Assert.Empty(Links.Active);
            Assert.True(boar.m_nview.GetZDO().GetBool(LP.EscapedHash));
            Assert.Equal("Die Leine ist dir aus der Hand gerutscht, $enemy_boar ist frei.", Game.LastMessage);
        }

        [Fact]
        public void AStretchedLeashWearsByLoadAndLetsGoWhenWornOut()
        {
            Leash.Link link = Leashed();
            // Three seconds 5.5 m apart: 3 × load 1 × wear 0.9; then it wears out.
            Stretch(boar, P, 160);
            Assert.Equal(30f - 2.7f, link.Item.m_durability, 3);
            // With only 0.5 durability left, 60 stretched frames use it up; durability ends at
            // exactly 0, and the link is released with its own message.
            link.Item.m_durability = 0.5f;
            Stretch(boar, P, 60);
            Assert.Equal(0f, link.Item.m_durability);
            Assert.Empty(Links.Active);
            Assert.Equal("Die Leine ist verschlissen, $enemy_boar ist frei.", Game.LastMessage);
        }

        [Fact]
        public void TheMouseWheelSetsTheLengthInSteps()
        {
            Leash.Link link = Leashed();
            // One step down takes the set length from 2 to 1.5; the ZDO maximum follows as 2.5
            // times the set length, 5 m before and 3.75 m now.
            Scroll(-1f);
            Assert.Equal("1.5", link.Item.m_customData[LP.KeyLength]);
            Assert.Equal(3.75f, boar.m_nview.GetZDO().GetFloat(LP.MaxLengthHash));
            Assert.Equal("Leinenlänge: 1.5 m", Game.LastMessage);
            // A further two steps would reach 0.5, but the length stays at 1, its floor; four
            // steps up from 1 stop at 2, its ceiling.
            Scroll(-1f);
            Scroll(-1f);
            Assert.Equal("1", link.Item.m_customData[LP.KeyLength]);
            for (int i = 0; i < 4; i++) Scroll(1f);
            Assert.Equal("2", link.Item.m_customData[LP.KeyLength]);
        }

        [Fact]
        public void EOnAPostTiesWithAKnotAndEOnTheKnotTakesTheLeashBack()
        {
            Leash.Link link = Leashed();
            Piece pole = Make<Piece>("wood_pole", 0f, 3f);
            Door gate = Make<Door>("wood_fence_gate", 0f, -3f);
            // A gate has its own use: it opens, nothing is tied.
            E(gate);
            // Door state 1 shows the gate opened, and the leash is still in the player's hand.
            Assert.Equal(1, gate.m_nview.GetZDO().GetInt("state"));
            Assert.Same(P, link.Holder);

            // Two steps down set the length to 1 m, so the knot's maximum is 2.5 m.
            Scroll(-1f);
            Scroll(-1f);
            // Tying takes the leash out of the player's inventory onto a knot piece and marks the
            // boar as tied on its ZDO.
            E(pole);
            Piece knot = link.Knot;
            Assert.NotNull(knot);
            Assert.Equal("$enemy_boar ist angebunden.", Game.LastMessage);
            Assert.Equal(0, P.GetInventory().NrOfItems());
            Assert.True(boar.m_nview.GetZDO().GetBool(LP.TiedHash));
            // Pulling at a 1 m knot (max 2.5 m) costs half: load 1 × 0.5.
            Stretch(knot, boar, 60);
            // The knot keeps its own durability in its ZDO: 30 less 60 frames of wear leaves 29.5.
            Assert.Equal(29.5f, knot.m_nview.GetZDO().GetFloat(LP.DurabilityHash), 3);

            // E on the knot destroys it and returns the leash to the hotbar, carrying the knot's
            // remaining durability.
            E(knot);
            Assert.True(knot == null);
            Assert.Same(P, link.Holder);
            Assert.True(Links.InHotbar(link.Item) && P.GetInventory().ContainsItem(link.Item));
            Assert.Equal(29.5f, link.Item.m_durability, 3);

            // New rules apply to pieces loaded after them.
            LP.PostPieces.Value = "*fence*";
            Assert.NotNull(pole.GetComponent<Leash.PostMark>());
            Assert.Null(Make<Piece>("wood_pole", 0f, 5f).GetComponent<Leash.PostMark>());
        }

        [Fact]
        public void LeashedAnimalsComeAlongThroughPortalsAndIntoDungeons()
        {
            Leashed();
            TeleportWorld from = Make<TeleportWorld>("portal_wood", 0f), to = Make<TeleportWorld>("portal_wood", 500f);
            // Both portals carry the same tag, so Teleport on from sends the player to the portal
            // at x = 500, and the boar arrives within 3 m.
            from.SetText("stall");
            to.SetText("stall");
            from.Teleport(P);
            Frames.Step();
            Assert.InRange(Away(), 0f, 3f);
            // A plain TeleportTo, here 5000 m up, takes the boar along too.
            Assert.True(P.TeleportTo(new Vector3(0, 5000f, 0), Quaternion.identity, false));
            Assert.InRange(Away(), 0f, 3f);

            // With PortalTravel off, the next teleport leaves the boar at y = 5000 and ends the
            // link.
            LP.PortalTravel.Value = false;
            P.TeleportTo(Vector3.zero, Quaternion.identity, false);
            Frames.Step();
            Assert.Equal(5000f, boar.transform.position.y);
            Assert.Empty(Links.Active);
        }

        [Fact]
        public void AFightingAnimalChasesUntilItsFoeIsDeadThenFollows()
        {
            Leash.Link link = Leashed();
            Character foe = Make<Character>("Greydwarf", 3f, 1f);
            HitData hit = new HitData(1f);
            // The greydwarf's hit makes it the boar's attack target.
            hit.SetAttacker(foe);
            boar.Damage(hit);
            // Player at x = -7 and foe near x = 3: after 1.5 s the boar is still about 9 m away,
            // past the 5.75 m drag distance, yet the leash shows no wear, so neither pulling nor
            // wear happens while it fights.
            P.transform.position = new Vector3(-7f, 0, 0);
            Frames.Run(1.5f);
            Assert.Same(foe, link.AttackTarget);
            Assert.InRange(Away(), 8.9f, 9.1f);
            Assert.Equal(30f, link.Item.m_durability);

            // Once the foe dies, the target clears and the next frame drags the boar back within
            // 5.76 m and restores the player as its follow target.
            foe.Damage(new HitData(1000f));
            Frames.Step();
            Assert.True(link.AttackTarget == null);
            Assert.InRange(Away(), 5.5f, 5.76f);
            Assert.Same(P.gameObject, ((MonsterAI)boar.GetBaseAI()).GetFollowTarget());
        }

        [Fact]
        public void TheRopeRunsFromTheHandToTheAnimal()
        {
            Leash.Link link = Leashed();
            Frames.Step();
            // The rope is a LineRenderer under the boar. It runs from 1.2 m above the player to
            // 0.6 m above the boar in the tier's colour, and releasing the leash removes it.
            LineRenderer rope = boar.GetComponentInChildren<LineRenderer>();
            Assert.True(rope.enabled);
            Assert.Equal(P.transform.position + Vector3.up * 1.2f, rope.GetPosition(0));
            Assert.Equal(boar.transform.position + Vector3.up * 0.6f, rope.GetPosition(1));
            Assert.Equal(link.Tier.Color, rope.startColor);
            E(boar);
            Assert.Null(boar.GetComponentInChildren<LineRenderer>());
        }
    }
}
