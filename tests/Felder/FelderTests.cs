// GC_Felder's fields as a player makes them with the cultivator: drawn, shown, planted in rows and
// removed, under the rules the server publishes.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GC.Server.Fields;
using GC.Shared;
using UnityEngine;
using Xunit;
using Fields = GC.Client.Fields.Plugin;
using Rules = GC.Server.Fields.Plugin;

namespace GC.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor arms the shared player for
    /// planting and Dispose puts the player, the world near Ground and every changed setting back
    /// before the next test.
    /// </summary>
    public class FelderTests : IDisposable
    {
        // Far from the other tests; whatever stands here is removed after each test.
        private static readonly Vector3 Ground = new Vector3(500f, 0f, 500f);
        private readonly Player player = Game.Player;
        private readonly Vector3 home;
        private readonly ItemDrop.ItemData cultivator;

        public FelderTests()
        {
            // Remembered so that Dispose can bring the player back from wherever a test walked.
            home = player.transform.position;
            cultivator = player.GetInventory().AddItem("Cultivator", 1, 1, 0, player.GetPlayerID(), player.GetPlayerName());
            player.EquipItem(cultivator);
            player.GetInventory().AddItem("CarrotSeeds", 100, 1, 0, 0L, "");
            // Makes the carrot sapling the piece that planting in a field uses.
            cultivator.m_shared.m_buildPieces.Select("sapling_carrot");
        }

        public void Dispose()
        {
            // Delete away from any field drops an unfinished drawing.
            player.transform.position = Ground - new Vector3(20f, 0f, 20f);
            Tap(KeyCode.Delete);
            player.transform.position = home;
            // A null prefab matches every object, so all fields, views and saplings within 50 m of
            // Ground go.
            foreach (ZNetView view in Near(null)) ZNetScene.instance.Destroy(view.gameObject);
            // Each listed setting goes back to its default through its boxed value, whatever its
            // type.
            foreach (ConfigEntryBase e in new ConfigEntryBase[] { Rules.MaxPoints, Rules.MaxEdge, Rules.Interval, Rules.RemoveBy, Rules.SpacingBush, Fields.Tint, Fields.FillOpacity })
                e.BoxedValue = e.DefaultValue;
            // Undoes the client role and the stated server that the removal test switches to.
            ZNet.instance.m_isServer = true;
            GcKern.Server = null;
            player.UnequipItem(cultivator);
            player.GetInventory().RemoveItem(cultivator);
            player.GetInventory().RemoveItem("$item_carrotseeds", 100);
            // Lets the planting interval run out before the next test.
            Frames.Run(0.6f);
        }

        /// <summary>
        /// The press and the release each get their own frame, so the key is seen going down and
        /// then up.
        /// </summary>
        private static void Tap(KeyCode key)
        {
            Input.Press(key);
            Frames.Step();
            Input.Release(key);
            Frames.Step();
        }

        // The player walks to each corner and presses G there.
        private void Walk(params Vector3[] corners)
        {
            foreach (Vector3 c in corners)
            {
                player.transform.position = Ground + c;
                Tap(KeyCode.G);
            }
        }

        // A 2 m square, closed at its first corner.
        private ZDO Square()
        {
            // Five presses but four corners: the last press lands on the first corner and closes
            // the drawing.
            Walk(Vector3.zero, new Vector3(2f, 0f, 0f), new Vector3(2f, 0f, 2f), new Vector3(0f, 0f, 2f), Vector3.zero);
            // Single fails the test unless exactly one field stands here.
            return Near("GC_Field").Single().GetZDO();
        }

        private static List<ZNetView> Near(string prefab)
        {
            return ZNetScene.instance.Instances().Where(v => (prefab == null || v.GetPrefabName() == prefab)
                && Vector3.Distance(v.transform.position, Ground) < 50f).ToList();
        }

        [Fact]
        public void RulesArePublishedAndTheFieldObjectIsRegisteredOnce()
        {
            // The startup log shows the field object was added, and Single proves the scene holds
            // only one such prefab.
            Assert.Contains("Felder: Welt-Objekt GC_Field angelegt.", Game.Log.ToString());
            ZNetView view = ZNetScene.instance.m_prefabs.Single(p => p.name == "GC_Field").GetComponent<ZNetView>();
            Assert.True(view.m_persistent && view.m_distant);
            Rules.MaxPoints.Value = 7;
            Rules.RemoveBy.Value = Removers.AdminOnly;
            // A setting changed on the server is read back at once from the published rules under
            // its key, the remover as a number.
            Assert.Equal(7, GcFields.Get("maxPoints", 0));
            Assert.Equal(3, GcFields.Get("removeBy", 0));
        }

        [Fact]
        public void ADrawnFieldIsKeptWithItsCreatorAndShownInThePlayersColours()
        {
            ZDO field = Square();
            Assert.Equal("Feld mit 4 Eckpunkten angelegt.", Game.LastMessage);
            Assert.Equal(player.GetPlayerID(), field.GetLong("creator"));
            Assert.True(field.Persistent && field.Distant);
            GameObject view = GameObject.Find("GC_FieldView " + field.m_uid);
            LineRenderer line = view.GetComponent<LineRenderer>();
            // Four corners give a line of four points, and the square's fill is two triangles, six
            // indices.
            Assert.Equal(4, line.positionCount);
            Assert.Equal(6, view.GetComponentInChildren<MeshFilter>().mesh.triangles.Length);
            Fields.Tint.Value = Color.red;
            Fields.FillOpacity.Value = 50;
            // One frame lets the view pick up the changed colour settings.
            Frames.Step();
            // The outline keeps alpha 0.8, while the fill takes its alpha from the opacity, 50
            // giving 0.5.
            Assert.Equal(new Color(1f, 0f, 0f, 0.8f), line.startColor);
            Assert.Equal(new Color(1f, 0f, 0f, 0.5f), view.GetComponentInChildren<MeshRenderer>().material.color);
        }

        [Fact]
        public void HoldingEPlantsTheFreePlacesInRowsOneEachInterval()
        {
            Square();
            // Standing in the middle of the square puts all of it in reach.
            player.transform.position = Ground + new Vector3(1f, 0f, 1f);
            Input.Press(KeyCode.E);
            Frames.Run(0.9f);
            // With the default interval only two places are planted in 0.9 s; the shorter interval
            // lets the rest follow within 3 s.
            Assert.Equal(2, Near("sapling_carrot").Count);
            Rules.Interval.Value = 0.1f;
            Frames.Run(3f);
            Input.Release(KeyCode.E);
            Frames.Step();
            List<Vector3> plants = Near("sapling_carrot").Select(v => v.transform.position).ToList();
            // Growth radius 0.5 m and body 0.1 m: rows 0.6 m apart, 4 x 4 places in the square.
            Assert.Equal(16, plants.Count);
            // The smallest distance between any two plants is the row step, 0.6 m, to three
            // decimals.
            Assert.Equal(0.6f, plants.Min(p => plants.Where(q => q != p).Min(q => Vector3.Distance(p, q))), 3);
            // Each sapling took one seed: 100 - 16 = 84.
            Assert.Equal(84, player.GetInventory().CountItems("$item_carrotseeds"));
            // Once every place is taken, holding E only reports that none is free.
            Assert.Equal("Kein freier Platz in Reichweite.", Game.LastMessage);
        }

        [Fact]
        public void RemovingAFieldNeedsTheRightAndLeavesItsPlants()
        {
            ZDO field = Square();
            player.transform.position = Ground + new Vector3(1f, 0f, 1f);
            // Plants one sapling, to show later that removing the field leaves it standing.
            Tap(KeyCode.E);
            // A plain client who did not draw the field, on a server that admits level 3.
            field.Set("creator", 999L);
            ZNet.instance.m_isServer = false;
            GcKern.Server = new GcServerInfo { Stufe = 3 };
            Rules.RemoveBy.Value = Removers.CreatorOrAdmin;
            // The player is neither the creator 999 nor an admin, so the rule refuses and the
            // field stays valid.
            Tap(KeyCode.Delete);
            Assert.Equal("Dieses Feld darfst du nicht aufheben.", Game.LastMessage);
            Assert.True(field.IsValid());
            Rules.RemoveBy.Value = Removers.Everyone;
            Tap(KeyCode.Delete);
            Assert.Equal("Feld aufgehoben, die Pflanzen bleiben stehen.", Game.LastMessage);
            Assert.False(field.IsValid());
            Assert.Null(GameObject.Find("GC_FieldView " + field.m_uid));
            Assert.Single(Near("sapling_carrot"));
        }

        [Fact]
        public void CornersAndEdgesKeepTheServersLimits()
        {
            Rules.MaxPoints.Value = 3;
            Rules.MaxEdge.Value = 5f;
            // An edge of 6 m against a limit of 5 is refused, and the drawing keeps only its first
            // corner.
            Walk(Vector3.zero, new Vector3(6f, 0f, 0f));
            Assert.Equal("Kante zu lang: 6.0 m, erlaubt sind 5 m.", Game.LastMessage);
            // A press beside the first corner is taken as closing, and one corner is too few.
            Walk(new Vector3(0.5f, 0f, 0f));
            Assert.Equal("Ein Feld braucht mindestens drei Eckpunkte.", Game.LastMessage);
            // Edges of 4 m and 4 m pass; the corner at (-1, 5) would be a fourth, which the limit
            // of 3 refuses.
            Walk(new Vector3(4f, 0f, 0f), new Vector3(4f, 0f, 4f), new Vector3(-1f, 0f, 5f));
            Assert.Equal("Mehr als 3 Eckpunkte je Feld erlaubt der Server nicht.", Game.LastMessage);
            // The closing edge back to the first corner counts as well.
            Walk(Vector3.zero);
            // The closing edge runs from (4, 4) back to (0, 0): sqrt(32) is about 5.66, shown as
            // 5.7.
            Assert.Equal("Kante zu lang: 5.7 m, erlaubt sind 5 m.", Game.LastMessage);
            Rules.MaxEdge.Value = 0f;
            // With the edge limit at 0 the same 5.7 m edge is accepted and the field closes with
            // three corners.
            Walk(Vector3.zero);
            Assert.Equal("Feld mit 3 Eckpunkten angelegt.", Game.LastMessage);
            // Starts a new drawing, which Delete then discards without touching the finished
            // field.
            Walk(new Vector3(10f, 0f, 10f));
            Tap(KeyCode.Delete);
            Assert.Equal("Zeichnung verworfen.", Game.LastMessage);
            Assert.Single(Near("GC_Field"));
        }

        [Fact]
        public void SpacingFollowsTheGrowthRuleElseTheServersSpacing()
        {
            Rules.SpacingBush.Value = 2.5f;
            // The step is read from the spacing spec built for each prefab's Piece.
            Func<string, float> step = name => Fields.SpecFor(ZNetScene.instance.GetPrefab(name).GetComponent<Piece>()).Step;
            Assert.Equal(0.6f, step("sapling_carrot"), 3);
            Assert.Equal(0.85f, step("sapling_turnip"), 3);
            // The bush takes the server's SpacingBush setting, 2.5 m here.
            Assert.Equal(2.5f, step("RaspberryBush"), 3);
            Assert.Equal(0.5f, step("Pickable_Mushroom"), 3);
            Assert.Equal(1f, step("Pickable_Dandelion"), 3);
        }

        [Fact]
        public void WhoMayRemoveAField()
        {
            // The two ids are compared with each other, and the last flag stands for admin rights.
            Assert.True(Fields.MayRemove(Removers.Everyone, 2L, 1L, false));
            Assert.True(Fields.MayRemove(Removers.CreatorOrAdmin, 1L, 1L, false));
            Assert.True(Fields.MayRemove(Removers.CreatorOrAdmin, 2L, 1L, true));
            Assert.False(Fields.MayRemove(Removers.CreatorOrAdmin, 2L, 1L, false));
            // No guild mod here: the guild's leaders are unknown.
            Assert.True(Fields.MayRemove(Removers.CreatorGuildLeadersOrAdmin, 1L, 1L, false));
            Assert.False(Fields.MayRemove(Removers.CreatorGuildLeadersOrAdmin, 2L, 1L, false));
            Assert.False(Fields.MayRemove(Removers.AdminOnly, 1L, 1L, false));
            Assert.True(Fields.MayRemove(Removers.AdminOnly, 2L, 1L, true));
        }
    }
}
