/*
 * Tests drive leash and whistle orders through simulated input. Each test spawns animals, tames
 * them and leashes them by pressing E with a leash equipped, then gives orders with a left click
 * (go to the aimed ground spot) and a right click (attack the hovered creature), stepping frames
 * between inputs. Spawned objects are collected in a list. The constructor keeps the courier hooks
 * so Dispose can release links, destroy spawns, restore the hooks and reset config, inventory, bar
 * and look direction, leaving every test starting from the same defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GC.Shared;
using TMPro;
using UnityEngine;
using Xunit;
using Leash = GC.Server.Leash;
using LP = GC.Server.Leash.Plugin;

namespace GC.Tests
{
    public class WhistleOrderTests : IDisposable
    {
        /// <summary>
        /// Dispose destroys these; the null check skips objects that were already destroyed.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();

        // The courier's hooks as the plug-in set them.
        private readonly (Func<bool>, Func<Player, ItemDrop.ItemData, bool>, Func<string>) hooks;

        /// <summary>
        /// The player sits at the origin, so each spawn's x is its distance from the player.
        /// </summary>
        public WhistleOrderTests() { P.transform.position = Vector3.zero; hooks = (GcHooks.CourierOn, GcHooks.CourierWhistle, GcHooks.CourierTooltip); }

        private static Player P => Game.Player;

        /// <summary>
        /// The press and the release each get their own frame step, so they land in different
        /// frames.
        /// </summary>
        private static void Click(KeyCode k) { Input.Press(k); Frames.Step(); Input.Release(k); Frames.Step(); }

        private static void Level(Leash.Link link, float level, float care)
        {
            // Sets both inputs the order pause depends on: the animal's stored level and the
            // player's care skill.
            link.Zdo.Set(Leash.Care.LevelHash, level); P.GetSkills().GetSkill(Leash.Care.Skill).m_level = care;
        }

        private T Make<T>(string prefab, float x)
        {
            made.Add(Host.Spawn(prefab, new Vector3(x, 0, 0)));
            // Last() is the object just added, so the component comes from this spawn.
            return made.Last().GetComponent<T>();
        }

        // Tamed and leashed with E.
        private Leash.Link Leashed(string prefab, float x, float level)
        {
            var animal = Make<Character>(prefab, x);
            animal.SetTamed(true);
            animal.m_nview.GetZDO().Set(Leash.Care.LevelHash, level);
            // The leash must be equipped and the animal hovered before E is pressed; the link is
            // then found by the animal.
            P.EquipItem(P.GetInventory().AddItem("GC_Leash_DeerHide", 1, 1, 0, 0L, ""));
            P.m_hovering = animal.gameObject;
            Click(KeyCode.E);
            return Leash.Links.ForAnimal(animal);
        }

        public void Dispose()
        {
            // Iterates over a copy so releasing links does not enumerate the live collection.
            foreach (var link in Leash.Links.Active.ToList()) Leash.Links.Release(link, "");
            foreach (var go in made) if (go != null) ZNetScene.instance.Destroy(go);
            (GcHooks.CourierOn, GcHooks.CourierWhistle, GcHooks.CourierTooltip) = hooks;
            LP.CommandCooldown.Value = 60f;
            LP.WhistlesEnabled.Value = Leash.Care.Enabled.Value = true;
            P.UnequipAllItems(); P.GetInventory().RemoveAll(); Leash.LeashBar.Of(P).RemoveAll();
            P.SetLookDir(Vector3.forward); P.m_hoveringCreature = null;
        }

        [Fact]
        public void LeashClicksSendAndSetTheFoe()
        {
            // A zero cooldown lets the later clicks give orders at once.
            LP.CommandCooldown.Value = 0f;
            var link = Leashed("Boar", 2f, 20f);
            // Aiming along negative x sends the boar from x = 2 to past the player, where it stays
            // without a follow target.
            P.SetLookDir(new Vector3(-7f, -1.6f, 0f));
            Click(KeyCode.Mouse0);
            Frames.Run(5f);
            // 3 m short of the spot aimed at; it stays.
            Assert.InRange(link.Tame.transform.position.x, -4.02f, -3.9f);
            var ai = (MonsterAI)link.Tame.GetBaseAI();
            Assert.Null(ai.GetFollowTarget());

            // The attack must start before the right click can pick the hovered greydwarf.
            Assert.True(P.StartAttack(null, true));
            var foe = P.m_hoveringCreature = Make<Character>("Greydwarf", -6f);
            var hook = GcHooks.SpeciesEnemyForOrder;
            // Forcing "not an enemy" makes the first right click fail with a message. The hook is
            // restored so the second click sets both the link's and the AI's target.
            GcHooks.SpeciesEnemyForOrder = (a, b) => false;
            Click(KeyCode.Mouse1);
            GcHooks.SpeciesEnemyForOrder = hook;
            Assert.Equal("$enemy_greydwarf ist für $enemy_boar kein Gegner.", Game.LastMessage);
            Click(KeyCode.Mouse1);
            Assert.True(link.AttackTarget == foe && ai.GetTargetCreature() == foe);
        }

        [Fact]
        public void OrdersNeedLevelAndAShortenedPause()
        {
            var link = Leashed("Boar", 2f, 5f);
            P.SetLookDir(new Vector3(0f, -1.6f, 3f));
            Click(KeyCode.Mouse0);
            // At level 5 the order is refused.
            Assert.Equal("$enemy_boar nimmt Befehle erst ab Stufe 10 an.", Game.LastMessage);

            // Level 20, care 20: 15 % off 60 s; 100 %: none; best whistle: half.
            Level(link, 20f, 20f);
            Click(KeyCode.Mouse0);
            // 60 s less 15 % gives 51 s in the HUD countdown. The next click is refused with the
            // same whole-second remainder.
            Assert.Equal("Befehlspause: 51 s", Hud.instance.m_rootObject.transform.Find("GC_Countdown").GetComponent<TMP_Text>().text);
            Click(KeyCode.Mouse0);
            Assert.Equal("$enemy_boar braucht noch 51 s Pause.", Game.LastMessage);
            Level(link, 150f, 100f);
            // Level 150 with care 100 removes the pause even at whistle tier 0.
            Assert.Equal(0f, Leash.Orders.Pause(P, link.Tame, 0));
            Level(link, 0f, 0f);
            // Tier 4 with no level or care: 60 s halved to 30 s, checked to three decimals.
            Assert.Equal(30f, Leash.Orders.Pause(P, link.Tame, 4), 3);
        }

        [Fact]
        public void WhistlesCommandAllFasterWithoutWearThenLock()
        {
            // With care off and no cooldown, level-0 animals obey the whistle.
            Leash.Care.Enabled.Value = false;
            LP.CommandCooldown.Value = 0f;
            Make<CraftingStation>("forge", 3f).Interact(P, false, false);
            P.GetInventory().AddItem("FlametalNew", 2, 1, 0, 0L, "");
            Frames.Step();
            var gui = InventoryGui.instance;
            gui.SetRecipe(gui.m_availableRecipes.FindIndex(r => r.m_item.name == "GC_Whistle_FlametalNew"));
            gui.OnCraftPressed();
            gui.Hide();
            // Single() also proves the two FlametalNew were used up by the craft.
            var whistle = P.GetInventory().GetAllItems().Single();

            // Leashes in the bar and the hotbar, the whistle in hand.
            var boar = Leashed("Boar", 2f, 0f);
            P.UnequipAllItems();
            // The boar's leash moves to the leash bar while the wolf's stays in the inventory; one
            // whistle click reaches both.
            P.GetInventory().RemoveItem(boar.Item); Leash.LeashBar.Of(P).AddItem(boar.Item, new Vector2i(0, 0));
            var wolf = Leashed("Wolf", -2f, 0f);
            P.EquipItem(whistle);
            P.SetLookDir(new Vector3(-7f, -1.6f, 0f));
            Click(KeyCode.Mouse0);
            Assert.Equal(new[] { 2f, 2f }, new[] { boar.Tame.m_walkSpeed, wolf.Tame.m_walkSpeed });
            Click(KeyCode.Mouse1);
            // A right click during the lock is refused.
            Assert.Equal("Die Pfeife ist noch 5 s gesperrt.", Game.LastMessage);

            // While fast a stretched leash takes no wear.
            for (int i = 0; i < 100; i++) { boar.Tame.transform.position = new Vector3(5.5f, 0, 0); Frames.Step(); }
            Assert.Equal(30f, boar.Item.m_durability);
            // After 3 more seconds the lock has passed, so the right click sets both animals on
            // the greydwarf.
            Frames.Run(3f);

            var foe = P.m_hoveringCreature = Make<Character>("Greydwarf", -3f);
            Click(KeyCode.Mouse1);
            Assert.True(boar.AttackTarget == foe && wolf.AttackTarget == foe);
        }

        [Fact]
        public void ValkyrieWhistleGoesToTheCourierFirst()
        {
            var taken = true;
            // taken decides whether the courier consumes the click: when it does, the whistle is
            // not locked; when it does not, a lock of over 4 s starts.
            GcHooks.CourierOn = () => true; GcHooks.CourierWhistle = (p, i) => taken; GcHooks.CourierTooltip = () => "Karren";
            var whistle = P.GetInventory().AddItem("GC_Whistle_BlackMetal", 1, 1, 0, 0L, "");
            P.EquipItem(whistle);
            Click(KeyCode.Mouse0);
            Assert.Equal(0f, Leash.Whistles.LockLeft(whistle));
            taken = false;
            Click(KeyCode.Mouse0);
            Assert.True(Leash.Whistles.LockLeft(whistle) > 4f);
            Assert.EndsWith("\nKarren", ItemDrop.ItemData.GetTooltip(whistle, 1, false, 0f));
            GcHooks.CourierTooltip = () => "";
            // An empty courier text adds no trailing newline to the tooltip.
            Assert.False(ItemDrop.ItemData.GetTooltip(whistle, 1, false, 0f).EndsWith("\n"));

            // The courier's Enabled calls ApplyRecipes.
            Recipe Of(string prefab) { return ObjectDB.instance.m_recipes.Single(r => r.m_item.name == prefab); }
            LP.WhistlesEnabled.Value = false;
            // With whistles off, only the BlackMetal recipe stays enabled while the courier is on.
            // Turning the courier off and reapplying disables it too.
            Assert.True(Of("GC_Whistle_BlackMetal").m_enabled && !Of("GC_Whistle_Iron").m_enabled);
            GcHooks.CourierOn = () => false;
            Leash.Whistles.ApplyRecipes();
            Assert.False(Of("GC_Whistle_BlackMetal").m_enabled);
        }
    }
}
