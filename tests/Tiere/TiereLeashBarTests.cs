/*
 * Tests the leash bar, a separate per-player inventory that holds only leashes and is used with
 * Alt plus a digit. LeashBar.Of returns a player's bar. Its contents are saved as base64 under the
 * gc_leashbar key of the player's custom data, and that key is removed once the bar is empty. How
 * many places open depends on the Care skill level, which SetCare writes directly. The tests go
 * through the inventory screen, the HUD beside the hotbar, DropRefusal's drop checks and death:
 * BeforeGrave runs before burial, and IntoGrave then moves what is left into the grave.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Leash = GC.Server.Leash;

namespace GC.Tests
{
    public class TiereLeashBarTests
    {
        /// <summary>
        /// Adds one leash of the given material; its prefab name is GC_Leash_ followed by the
        /// material.
        /// </summary>
        private static ItemDrop.ItemData NewLeash(Inventory into, string material = "DeerHide")
        {
            return into.AddItem("GC_Leash_" + material, 1, 1, 0, 0L, "");
        }

        private static void SetCare(Player player, float level)
        {
            player.GetSkills().GetSkill(Leash.Care.Skill).m_level = level;
        }

        /// <summary>
        /// All keys go down in the same frame, so Alt and a digit act as one chord; they are
        /// released and a second frame is stepped so the next call starts with nothing held.
        /// </summary>
        private static void Keys(params KeyCode[] keys)
        {
            foreach (KeyCode key in keys) Input.Press(key);
            Frames.Step();
            foreach (KeyCode key in keys) Input.Release(key);
            Frames.Step();
        }

        private static InventoryGrid BarGrid() { return InventoryGui.instance.m_inventoryRoot.Find("GC_LeashBarGrid").GetComponent<InventoryGrid>(); }

        [Fact]
        public void LeashBarTakesLeashesFromTheInventoryAndEquipsThemWithAlt()
        {
            Player player = Game.Player;
            Inventory backpack = player.GetInventory();
            SetCare(player, 30f);
            ItemDrop.ItemData leash = NewLeash(backpack);
            InventoryGui gui = InventoryGui.instance;
            try
            {
                // Drag the leash from the backpack onto the first place of the bar.
                gui.Show(null);
                Frames.Step();
                // Clicking the item and then a bar place moves it as a drag would, and the bar is
                // written to custom data at once.
                gui.m_playerGrid.OnLeftClick(leash.m_gridPos);
                BarGrid().OnLeftClick(new Vector2i(0, 0));
                Assert.False(backpack.ContainsItem(leash));
                Assert.Same(leash, Leash.LeashBar.Of(player).GetItemAt(0, 0));
                Assert.True(player.m_customData.ContainsKey("gc_leashbar"));
                Frames.Step();
                // At Care 30 the third place is still locked, and its tooltip names level 50.
                Assert.Equal("Frei ab Tierpflege 50.", BarGrid().m_elements[2].m_tooltip.m_text);
                gui.Hide();

                // Alt+1 takes it in hand straight from the bar; the HUD beside the hotbar shows it.
                Keys(KeyCode.LeftAlt, KeyCode.Alpha1);
                Assert.Same(leash, player.GetRightItem());
                Assert.True(leash.m_equipped);
                Transform hud = Hud.instance.m_rootObject.transform.Find("GC_LeashBar");
                Assert.True(hud.gameObject.activeSelf);
                Transform first = hud.Find("GC_LeashSlot1");
                Assert.Equal("Alt+1", first.Find("binding").GetComponent<TMP_Text>().text);
                Assert.True(first.Find("icon").gameObject.activeSelf);
                Assert.True(first.Find("equiped").gameObject.activeSelf);
                Assert.Equal("ab 50", hud.Find("GC_LeashSlot3").Find("amount").GetComponent<TMP_Text>().text);
                // Leashing with it writes its id into the saved bar; E again lets go.
                string saved = player.m_customData["gc_leashbar"];
                Character boar = Host.Spawn("Boar", Vector3.right * 2f).GetComponent<Character>();
                boar.SetTamed(true);
                player.m_hovering = boar.gameObject;
                Keys(KeyCode.E);
                Assert.NotEqual(saved, player.m_customData["gc_leashbar"]);
                Keys(KeyCode.E);
                ZNetScene.instance.Destroy(boar.gameObject);
                // An empty place and a locked place each refuse with their own message, and Alt+1
                // on the equipped leash puts it away.
                Keys(KeyCode.LeftAlt, KeyCode.Alpha2);
                Assert.Equal("Platz 2 der Leinenleiste ist leer.", Game.LastMessage);
                Keys(KeyCode.LeftAlt, KeyCode.Alpha3);
                Assert.Equal("Platz 3 der Leinenleiste ist erst ab Tierpflege 50 frei.", Game.LastMessage);
                Keys(KeyCode.LeftAlt, KeyCode.Alpha1);
                Assert.Null(player.GetRightItem());

                // Ctrl+click moves it back into the backpack.
                Leash.LeashBar.Use(player, 0);
                gui.Show(null);
                Frames.Step();
                // Control is held for a frame before the click so the grid sees the modifier.
                Input.Press(KeyCode.LeftControl);
                Frames.Step();
                BarGrid().OnLeftClick(new Vector2i(0, 0));
                Input.Release(KeyCode.LeftControl);
                Assert.True(backpack.ContainsItem(leash));
                Assert.False(leash.m_equipped);
                Assert.False(player.m_customData.ContainsKey("gc_leashbar"));

                // A save that breaks off partway leaves the bar empty; the old state is kept aside.
                NewLeash(Leash.LeashBar.Of(player));
                NewLeash(Leash.LeashBar.Of(player), "TrollHide");
                byte[] whole = Convert.FromBase64String(player.m_customData["gc_leashbar"]);
                // The last four bytes are cut from the saved data, so it can no longer be read in
                // full.
                player.m_customData["gc_leashbar"] = Convert.ToBase64String(whole, 0, whole.Length - 4);
                Leash.LeashBar.Forget(player);
                Assert.Equal(0, Leash.LeashBar.Of(player).NrOfItems());
                Assert.True(player.m_customData.ContainsKey("gc_leashbar_kaputt"));
            }
            finally
            {
                // The kept-aside copy is removed first, or it would stay in custom data for later
                // tests.
                player.m_customData.Remove("gc_leashbar_kaputt");
                gui.Hide();
                player.UnequipAllItems();
                backpack.RemoveAll();
                Leash.LeashBar.Of(player).RemoveAll();
                SetCare(player, 0f);
                Frames.Step();
            }
        }

        [Fact]
        public void PlacesOpenWithTheCareSkillOrAllWithoutCare()
        {
            Player player = Game.Player;
            try
            {
                // Care level to open places: 0 gives none, 1 and 24 give one, 25 two, 60 three, 75
                // four and 90 five; with Care disabled all five are open even at level 0.
                Assert.Equal(new[] { 0, 1, 1, 2, 3, 4, 5 }, new[] { 0f, 1f, 24f, 25f, 60f, 75f, 90f }.Select(level =>
                {
                    SetCare(player, level);
                    return Leash.LeashBar.Unlocked(player);
                }));
                Leash.Care.Enabled.Value = false;
                SetCare(player, 0f);
                Assert.Equal(5, Leash.LeashBar.Unlocked(player));
            }
            finally { Leash.Care.Enabled.Value = true; SetCare(player, 0f); }
        }

        [Fact]
        public void DropsIntoAndOutOfTheBarFollowItsRules()
        {
            Player player = Game.Player;
            Inventory backpack = player.GetInventory(), bar = Leash.LeashBar.Of(player);
            SetCare(player, 30f);
            // wood, leash and other, a troll hide leash, start in the backpack and railed in the
            // bar; link is built by hand on other and only added to Links.Active later.
            ItemDrop.ItemData wood = backpack.AddItem("Wood", 10, 1, 0, 0L, ""), leash = NewLeash(backpack), railed = NewLeash(bar), other = NewLeash(backpack, "TrollHide");
            InventoryGui gui = InventoryGui.instance;
            Leash.Link link = new Leash.Link { Holder = player, Item = other };
            try
            {
                // Through the inventory screen: wood is refused by the bar and stays where it was.
                gui.Show(null);
                Frames.Step();
                gui.m_playerGrid.OnLeftClick(wood.m_gridPos);
                BarGrid().OnLeftClick(new Vector2i(1, 0));
                Assert.Equal("In die Leinenleiste passen nur Leinen.", Game.LastMessage);
                Assert.True(backpack.ContainsItem(wood));

                // DropRefusal is given the target inventory, the source inventory, the item and
                // the target place, and returns the refusal message or null when the drop is
                // allowed.
                Assert.Equal("Platz 3 der Leinenleiste ist erst ab Tierpflege 50 frei.", Leash.LeashBar.DropRefusal(bar, backpack, leash, new Vector2i(2, 0)));
                Assert.Null(Leash.LeashBar.DropRefusal(bar, backpack, leash, new Vector2i(1, 0)));
                // Putting railed on the wood's backpack place would swap the wood into the bar, so
                // it is refused; a swap with another leash passes, and moves within the bar always
                // pass.
                Assert.Equal("In die Leinenleiste passen nur Leinen.", Leash.LeashBar.DropRefusal(backpack, bar, railed, wood.m_gridPos));
                Assert.Null(Leash.LeashBar.DropRefusal(backpack, bar, railed, leash.m_gridPos));
                Assert.Null(Leash.LeashBar.DropRefusal(bar, bar, railed, railed.m_gridPos));

                // One linked leash at most in the hotbar.
                Leash.Links.Active.Add(link);
                Leash.Link second = new Leash.Link { Holder = player, Item = railed };
                Leash.Links.Active.Add(second);
                Assert.True(Leash.Links.InHotbar(other));
                Assert.Equal("In der Hotbar darf nur eine angeleinte Leine liegen.", Leash.LeashBar.DropRefusal(backpack, bar, railed, new Vector2i(7, 0)));
                Assert.Null(Leash.LeashBar.DropRefusal(backpack, bar, railed, other.m_gridPos));
                Assert.Null(Leash.LeashBar.DropRefusal(backpack, bar, railed, new Vector2i(0, 3)));
                Leash.Links.Active.Remove(second);
            }
            finally
            {
                Leash.Links.Active.Remove(link);
                gui.Hide();
                backpack.RemoveAll();
                bar.RemoveAll();
                SetCare(player, 0f);
            }
        }

        [Fact]
        public void OnDeathTheBarLeashesGoToTheGraveAndThePlayerIsForgotten()
        {
            // A second player with id 2002 becomes the local player, so death and burial run for
            // it, and the shared player is restored in finally.
            Player keeper = Game.Player, player = Host.SpawnPlayer(2002L, "Tote", new Vector3(50f, 0f, 0f));
            Player.m_localPlayer = player;
            try
            {
                SetCare(player, 90f);
                Inventory bar = Leash.LeashBar.Of(player);
                // At Care 90 both leashes have places; after death the wood and both leashes are
                // in the grave, the bar is empty and IsBar no longer accepts it.
                ItemDrop.ItemData held = NewLeash(bar), spare = NewLeash(bar, "TrollHide");
                player.GetInventory().AddItem("Wood", 5, 1, 0, 0L, "");
                Leash.LeashBar.Use(player, 0);
                Assert.True(held.m_equipped);
                player.Damage(new HitData(1000f));
                Assert.True(player == null);
                TombStone grave = UnityEngine.Object.FindObjectsOfType<TombStone>().Single(t => t.GetOwner() == 2002L);
                Inventory buried = grave.GetComponent<Container>().GetInventory();
                Assert.Equal(new[] { "$item_wood", "$gc_leash_item ($item_deerhide)", "$gc_leash_item ($item_trollhide)" }, buried.GetAllItems().Select(i => i.m_shared.m_name));
                Assert.Equal(0, bar.NrOfItems());
                Assert.False(Leash.LeashBar.IsBar(bar));
                ZNetScene.instance.Destroy(grave.gameObject);
            }
            finally { Player.m_localPlayer = keeper; }
        }

        /// <summary>
        /// Each row gives the global keys set for the world, the leashes the bar still holds after
        /// BeforeGrave, and how many IntoGrave then adds to the grave.
        /// </summary>
        [Theory]
        [InlineData("", 2, 2)]
        [InlineData("DeathDeleteItems", 0, 0)]
        [InlineData("DeathDeleteItems,DeathKeepEquip", 1, 1)]
        [InlineData("DeathDeleteUnequipped", 1, 1)]
        [InlineData("NoBuildCost,DeathDeleteItems", 2, 0)]
        public void DeathRulesOfTheWorldApplyToTheBar(string keys, int keptInBar, int intoGrave)
        {
            Player player = Game.Player;
            Inventory bar = Leash.LeashBar.Of(player), backpack = player.GetInventory();
            string[] set = keys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            backpack.AddItem("Wood", 5, 1, 0, 0L, "");
            ItemDrop.ItemData held = NewLeash(bar);
            NewLeash(bar, "TrollHide");
            SetCare(player, 90f);
            Leash.LeashBar.Use(player, 0);
            Assert.True(held.m_equipped);
            foreach (string key in set) ZoneSystem.instance.SetGlobalKey(key);
            try
            {
                Leash.LeashBar.BeforeGrave(player);
                Assert.Equal(keptInBar, bar.NrOfItems());
                // The backpack keeps its one wood stack in every row, so BeforeGrave moves no
                // leash into it.
                Assert.Equal(1, backpack.NrOfItems());
                // A grave that is full grows by a row for each leash left.
                Inventory grave = new Inventory("Grave", null, 1, 1);
                grave.AddItem(backpack.GetAllItems()[0].Clone());
                player.UnequipAllItems();
                Leash.LeashBar.IntoGrave(grave, backpack);
                Assert.Equal(1 + intoGrave, grave.NrOfItems());
                Assert.Equal(1 + intoGrave, grave.GetHeight());
            }
            finally
            {
                // Global keys belong to the whole world, so they are removed even when an
                // assertion fails.
                foreach (string key in set) ZoneSystem.instance.RemoveGlobalKey(key);
                player.UnequipAllItems();
                backpack.RemoveAll();
                bar.RemoveAll();
                SetCare(player, 0f);
            }
        }

        [Fact]
        public void AnEmptyBackpackTakesTheUnequippedLeashesBeforeTheGrave()
        {
            Player player = Game.Player;
            Inventory bar = Leash.LeashBar.Of(player), backpack = player.GetInventory();
            ItemDrop.ItemData leash = NewLeash(bar);
            try
            {
                // With an empty backpack, BeforeGrave moves the unequipped leash out of the bar
                // into the backpack; IntoGrave then runs with an empty bar.
                Leash.LeashBar.BeforeGrave(player);
                Assert.True(backpack.ContainsItem(leash));
                Assert.Equal(0, bar.NrOfItems());
                Leash.LeashBar.IntoGrave(new Inventory("Grave", null, 8, 4), backpack);
            }
            finally { backpack.RemoveAll(); bar.RemoveAll(); }
        }
    }
}
