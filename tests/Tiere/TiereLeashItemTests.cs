/*
 * Tests how leash items are defined: crafting at the workbench, recipe costs per tier and quality,
 * the length, wear and bonus formulas of Leash.Plugin, tier lookup by level and retired prefab
 * name, and the load rules per animal. Only the first test goes through the crafting screen. The
 * others call the Plugin formulas directly with tiers from TierAt after asserting that Game.Player
 * exists, and their expected figures are traced from those formulas.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Leash = GC.Server.Leash;

namespace GC.Tests
{
    public class TiereLeashItemTests
    {
        /// <summary>
        /// Steps a frame so the list of available recipes is current, selects the recipe whose item
        /// prefab has this name and crafts it; returns the first inventory item of that prefab, or
        /// null when nothing was crafted.
        /// </summary>
        private static ItemDrop.ItemData Craft(Player player, string prefab)
        {
            Frames.Step();
            InventoryGui gui = InventoryGui.instance;
            gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.m_item.gameObject.name == prefab));
            gui.OnCraftPressed();
            return player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == prefab);
        }

        [Fact]
        public void LeashesAreCraftedAtTheWorkbenchAndFollowTheirSettings()
        {
            Player player = Game.Player;
            Inventory inventory = player.GetInventory();
            Assert.Contains("Tierleinen: 7 Stufen erstellt (Haltbarkeit 30 pro Stufe).", Game.Log.ToString());
            GameObject bench = Host.Spawn("piece_workbench", player.transform.position + Vector3.forward * 2f), extension = null;
            try
            {
                // Interacting opens crafting at this bench, and five deer hide are used up exactly
                // by one leash.
                bench.GetComponent<CraftingStation>().Interact(player, false, false);
                inventory.AddItem("DeerHide", 5, 1, 0, 0L, "");
                ItemDrop.ItemData leash = Craft(player, "GC_Leash_DeerHide");
                Assert.NotNull(leash);
                Assert.Equal(0, inventory.CountItems("$item_deerhide"));
                // IsLeash also yields the tier: a deer hide leash is rank 1, has 30 durability and
                // does not stack.
                Assert.True(Leash.Plugin.IsLeash(leash, out Leash.Tier tier));
                Assert.Equal(1, tier.Rank);
                Assert.Equal(30f, leash.m_durability);
                Assert.Equal(1, leash.m_shared.m_maxStackSize);
                Assert.StartsWith("Tierleine (", Localization.instance.Localize(leash.m_shared.m_name));

                // Troll hide needs a workbench of level 2.
                inventory.AddItem("TrollHide", 4, 1, 0, 0L, "");
                // The troll hide recipe needs bench level 2, so it fails until
                // piece_workbench_ext1 is spawned beside the bench.
                Assert.Null(Craft(player, "GC_Leash_TrollHide"));
                extension = Host.Spawn("piece_workbench_ext1", bench.transform.position + Vector3.right * 2f);
                Assert.NotNull(Craft(player, "GC_Leash_TrollHide"));

                // Switched off, the recipes leave the workbench.
                Leash.Plugin.Enabled.Value = false;
                Frames.Step();
                Assert.DoesNotContain(InventoryGui.instance.m_availableRecipes, r => r.m_item.gameObject.name.StartsWith("GC_Leash_"));
                Leash.Plugin.Enabled.Value = true;
                Frames.Step();
                Assert.Equal(7, InventoryGui.instance.m_availableRecipes.Count(r => r.m_item.gameObject.name.StartsWith("GC_Leash_")));

                // A lower durability caps the leashes carried, in the backpack and in the leash bar.
                ItemDrop.ItemData railed = leash.Clone();
                Inventory bar = Leash.LeashBar.Of(player);
                bar.AddItem(railed, new Vector2i(4, 0));
                Leash.Plugin.DurabilityStep.Value = 10;
                Assert.Equal(10f, leash.m_durability);
                Assert.Equal(10f, railed.m_durability);
                Leash.Plugin.DurabilityStep.Value = 30;
                Assert.Equal(10f, leash.m_durability);
                Assert.Equal(30f, leash.GetMaxDurability());
                bar.RemoveItem(railed);
            }
            finally
            {
                InventoryGui.instance.Hide();
                inventory.RemoveAll();
                ZNetScene.instance.Destroy(bench);
                if (extension != null) ZNetScene.instance.Destroy(extension);
            }
        }

        [Fact]
        public void RecipesTakeMaterialsPerQualityAndBars()
        {
            Assert.NotNull(Game.Player);
            Recipe deer = Leash.Plugin.TierAt(2).Item.Recipe.Recipe, wolf = Leash.Plugin.TierAt(5).Item.Recipe.Recipe;
            Assert.Equal("$piece_workbench", deer.m_craftingStation.m_name);
            // The extra per quality level is half the base amount, rounded up in these cases: 5
            // gives 3, 4 gives 2, 3 gives 2.
            Assert.Equal(new[] { 5, 3 }, new[] { deer.m_resources[0].m_amount, deer.m_resources[0].m_amountPerLevel });
            Assert.Equal(3, wolf.m_minStationLevel);
            Assert.Equal(new[] { "$item_wolfpelt:4:2", "$item_iron:2:1" }, wolf.m_resources.Select(r => r.m_resItem.m_itemData.m_shared.m_name + ":" + r.m_amount + ":" + r.m_amountPerLevel));
            Assert.Equal(new[] { 3, 2, 2 }, new[] { 5, 4, 3 }.Select(a => Leash.Plugin.MaterialPerQuality(new Leash.Tier { Amount = a })));
            // TierAt(10) reaches 210 durability and gains 105, half of that, per quality level.
            Assert.Equal(210, Leash.Plugin.MaxDurability(Leash.Plugin.TierAt(10)));
            Assert.Equal(105f, Leash.Plugin.DurabilityPerQuality(Leash.Plugin.TierAt(10)));
        }

        [Fact]
        public void LengthsAndWearFollowTierQualityAndSetLength()
        {
            Assert.NotNull(Game.Player);
            Leash.Tier first = Leash.Plugin.TierAt(2), last = Leash.Plugin.TierAt(10);
            // Both ranges keep maximum = 2.5 × minimum: 2.6 to 6.5 m here, like 2 to 5 m for a
            // plain leash.
            Assert.Equal(2.6f, Leash.Plugin.MinLength(first, 4), 3);
            Assert.Equal(6.5f, Leash.Plugin.MaxLength(first, 4), 3);
            Assert.Equal(2f, Leash.Plugin.MinLength(first, 0), 3);
            Assert.Equal(20f, Leash.Plugin.MaxLength(last, 4), 3);
            // For a 5 m maximum, slack ends at 0.9 × 5 = 4.5 m, dragging starts at 1.15 × 5 = 5.75
            // m and slipping at 17.75 m.
            Assert.Equal(new[] { 4.5f, 5.75f, 17.75f }, new[] { Leash.Plugin.FreeUntil(5f), Leash.Plugin.DragFrom(5f), Leash.Plugin.SlipFrom(5f) });
            Assert.Equal(25f, Leash.Plugin.KnotCheckRadius, 3);

            // Without KeyLength the tier's 2 m applies. At 1.5 m the ratio is 0.75, knot damage
            // 0.75 and wear 1.2; "0.2" is raised to 1 m, ratio 0.5, wear 1.5; "9" is cut to 2 m.
            // Wear grows by 0.3 for each 0.25 the ratio falls.
            ItemDrop.ItemData item = new ItemDrop.ItemData();
            Assert.Equal(2f, Leash.Plugin.SetLength(first, item, 1));
            Assert.Equal(0.9f, Leash.Plugin.WearFactor(first, item, 1), 3);
            Assert.Equal(1f, Leash.Plugin.KnotDamageFactor(first, item, 1), 3);
            item.m_customData[Leash.Plugin.KeyLength] = "1.5";
            Assert.Equal(1.5f, Leash.Plugin.SetLength(first, item, 1));
            Assert.Equal(1.2f, Leash.Plugin.WearFactor(first, item, 1), 3);
            Assert.Equal(0.75f, Leash.Plugin.KnotDamageFactor(first, item, 1), 3);
            item.m_customData[Leash.Plugin.KeyLength] = "0.2";
            Assert.Equal(0.5f, Leash.Plugin.LengthRatio(first, item, 1), 3);
            Assert.Equal(1.5f, Leash.Plugin.WearFactor(first, item, 1), 3);
            item.m_customData[Leash.Plugin.KeyLength] = "9";
            Assert.Equal(2f, Leash.Plugin.SetLength(first, item, 1));

            // The bonus rises from 0.1 for the first tier at quality 1 to 1 for the last tier at
            // quality 4.
            Assert.Equal(0.1f, Leash.Plugin.LeashBonus(first, 1), 3);
            Assert.Equal(1f, Leash.Plugin.LeashBonus(last, 4), 3);
        }

        [Fact]
        public void TiersResolveRetiredLevelsAndPrefabs()
        {
            Assert.NotNull(Game.Player);
            // Several levels share a tier: 1 and 2 give deer hide, 9 and 10 moose hide, and level
            // 11 gives none; every retired prefab name must lead to a tier with a loaded prefab.
            Assert.Equal(new[] { "DeerHide", "DeerHide", "TrollHide", "WolfPelt", "MooseHide", "MooseHide" },
                new[] { 1, 2, 4, 5, 9, 10 }.Select(level => Leash.Plugin.TierAt(level).Material));
            Assert.Null(Leash.Plugin.TierAt(11));
            Assert.All(Leash.Plugin.RetiredPrefabs.Values, name => Assert.Contains(Leash.Plugin.Tiers, t => t.PrefabName == name && t.Prefab != null));
        }

        [Fact]
        public void LeashLoadTakesOwnRulesBeforeTheBuiltInOnes()
        {
            Assert.NotNull(Game.Player);
            Assert.Contains("Leinenlast der zähmbaren Tiere: Boar 1, Wolf 2, Lox 4, Hen 0.5, Chicken 0.5, Boar_piggy 0.5, Wolf_cub 1, Lox_Calf 2", Game.Log.ToString());
            // Own rules come before the built-in loads. A * pattern matches regardless of case
            // (mymod_elk), and Wolf=20 yields 10 and Lox=0.1 yields 0.5, so values stay between
            // 0.5 and 10. An animal without any rule loads 1, and the unreadable rule is logged
            // and skipped.
            Leash.Plugin.AnimalRules.Value = "MyBear=2.5, MyMod_*=3, Wolf=20, Lox=0.1, kaputt";
            try
            {
                Assert.Equal(new[] { 2.5f, 3f, 10f, 0.5f, 1f, 0.5f, 1f },
                    new[] { "MyBear", "mymod_elk", "Wolf", "Lox", "Boar", "Hen", "Unbekannt" }.Select(Leash.Ranks.Of));
                Assert.Contains("Leinenlast: Regel „kaputt“ nicht verstanden", Game.Log.ToString());
            }
            finally { Leash.Plugin.AnimalRules.Value = ""; }
            // Once the rules are cleared, the built-in Wolf load of 2 applies again.
            Assert.Equal(2f, Leash.Ranks.Of("Wolf"));
        }
    }
}
