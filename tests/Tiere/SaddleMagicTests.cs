/*
 * Tests saddles and the leash enchantments that only work while the EpicLootMod plug-in is loaded.
 * EpicLoot(true) loads the plug-in through the BepInEx chainloader and then registers the leash
 * loot, so registration follows loading. EpicLoot(false) removes the plug-in's entry and destroys
 * its instance, which lets tests watch the features switch off. Leashed spawns a tamed boar at x =
 * 1, enchants a deer hide leash with each given effect and leashes the boar with E. Dispose
 * removes the plug-in, releases every link, destroys every character but the player and restores
 * the illusion cooldown.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using Leash = GC.Server.Leash;
using LP = GC.Server.Leash.Plugin;

namespace GC.Tests
{
    // EpicLoot as a plug-in, loaded only by the tests that need it.
    [BepInPlugin(Guid, "EpicLoot", "0.9.0")]
    public class EpicLootMod : BaseUnityPlugin
    {
        /// <summary>
        /// The key under which Chainloader.PluginInfos lists this plug-in, used to remove it again.
        /// </summary>
        internal const string Guid = "randyknapp.mods.epicloot";
    }

    public class SaddleMagicTests : IDisposable
    {
        private Character boar;

        private static Player P { get { return Game.Player; } }

        /// <summary>
        /// Each test starts with the player at the origin, 1 m from where Leashed spawns the boar.
        /// </summary>
        public SaddleMagicTests() { P.transform.position = Vector3.zero; }

        private static void Click(KeyCode key) { Input.Press(key); Frames.Step(); Input.Release(key); }

        private void E() { P.m_hovering = boar.gameObject; Click(KeyCode.E); }

        // As at a start with EpicLoot, the leash's loot is registered.
        private static void EpicLoot(bool on)
        {
            if (on)
            {
                Chainloader.Load(typeof(EpicLootMod).Assembly);
                Leash.LeashMagic.RegisterLoot();
            }
            else if (Chainloader.PluginInfos.Remove(EpicLootMod.Guid, out PluginInfo info)) UnityEngine.Object.Destroy(info.Instance);
        }

        // A tamed boar leashed with E, the leash enchanted so.
        private ItemDrop.ItemData Leashed(params string[] magic)
        {
            boar = Host.Spawn("Boar", Vector3.right).GetComponent<Character>();
            boar.SetTamed(true);
            ItemDrop.ItemData leash = P.GetInventory().AddItem("GC_Leash_DeerHide", 1, 1, 0, 0L, "");
            // Every effect must be applied successfully, or the test fails before any leashing.
            foreach (string m in magic) Assert.True(global::EpicLoot.MagicEffects.Enchant(leash, m));
            P.EquipItem(leash);
            E();
            return leash;
        }

        /// <summary>
        /// The illusion is taken to be any other character with the boar's name besides the leashed
        /// boar itself.
        /// </summary>
        private Character Illusion() { return Character.GetAllCharacters().FirstOrDefault(c => c.m_name == "$enemy_boar" && c != boar); }

        /// <summary>
        /// The leash item stores the remaining cooldown as text; it is parsed with the invariant
        /// culture so the decimal point reads the same in every locale.
        /// </summary>
        private static float Left(ItemDrop.ItemData leash) { return float.Parse(leash.m_customData[Leash.Illusions.KeyCooldown], NumberFormatInfo.InvariantInfo); }

        public void Dispose()
        {
            EpicLoot(false);
            foreach (Leash.Link link in Leash.Links.Active.ToList()) Leash.Links.Release(link, "");
            // Removes every character but the player, including illusions and foes the tests do
            // not track.
            foreach (Character c in Character.GetAllCharacters().Where(c => c != P)) ZNetScene.instance.Destroy(c.gameObject);
            LP.IllusionCooldown.Value = (float)LP.IllusionCooldown.DefaultValue;
            P.UnequipAllItems();
            P.GetInventory().RemoveAll();
            Frames.Step();
        }

        [Fact]
        public void ASaddleKeepsItsDataOnTheAnimalAndTakesItBack()
        {
            Tameable lox = Host.Spawn("Lox", Vector3.one).GetComponent<Tameable>();
            lox.GetComponent<Character>().SetTamed(true);
            ItemDrop.ItemData saddle = P.GetInventory().AddItem("SaddleLox", 1, 1, 0, 0L, "");
            // A custom value on the saddle shows whether its item data survives being put on the
            // animal.
            saddle.m_customData["magic"] = "glow";
            Assert.True(lox.UseItem(P, saddle));
            Assert.Equal(0, P.GetInventory().NrOfItems());

            // Dropping the saddle gives back an item carrying the same custom data and clears the
            // data string the animal kept under Saddles.DataHash.
            Assert.True(lox.DropSaddle(P.transform.position));
            ItemDrop dropped = ItemDrop.Instances().Single(i => i.m_itemData.m_shared.m_name == "$item_saddlelox");
            ZNetScene.instance.Destroy(dropped.gameObject);
            Assert.Equal("glow", dropped.m_itemData.m_customData["magic"]);
            Assert.Equal("", lox.GetComponent<ZNetView>().GetZDO().GetString(Leash.Saddles.DataHash));
        }

        [Fact]
        public void TheBondLetsAnAnimalFaintInsteadOfDyingOnlyWithEpicLoot()
        {
            EpicLoot(true);
            Leashed(Leash.LeashMagic.Bond);
            Frames.Step();
            Assert.NotNull(boar.transform.Find("GC_LeashGlow"));
            // With the bond, a hit of 100 makes the boar faint instead of dying, and a second hit
            // while it is fainted leaves it at 1 health.
            boar.Damage(new HitData(100f));
            Assert.Equal("$enemy_boar ist ohnmächtig.", Game.LastMessage);
            boar.Damage(new HitData(100f));
            Assert.Equal(1f, boar.GetHealth());
            // After FaintSeconds it wakes with 5 health.
            Frames.Run(Leash.Bonds.FaintSeconds + 0.1f);
            Assert.Equal(5f, boar.GetHealth());
            Assert.Equal("$enemy_boar ist wieder wach.", Game.LastMessage);

            // Without EpicLoot the glow goes and the hit kills.
            EpicLoot(false);
            Frames.Step();
            Assert.Null(boar.transform.Find("GC_LeashGlow"));
            boar.Damage(new HitData(100f));
            Assert.True(boar == null);
        }

        [Fact]
        public void AKilledIllusionComesBackAfterTheCooldownKeptInTheLeash()
        {
            EpicLoot(true);
            // With a 10 s cooldown, 4 s after the illusion dies the leash holds 6 s left.
            LP.IllusionCooldown.Value = 10f;
            ItemDrop.ItemData leash = Leashed(Leash.LeashMagic.Loki);
            Frames.Step();
            Illusion().Damage(new HitData(1000f));
            Frames.Run(4f);
            Assert.Equal(6f, Left(leash), 1);

            // Off the leash the time stands, leashed again it runs on.
            E();
            Frames.Run(4f);
            Assert.Equal(6f, Left(leash), 1);
            E();
            Frames.Run(5.5f);
            Assert.Null(Illusion());
            Frames.Run(1f);
            Assert.NotNull(Illusion());
        }

        [Fact]
        public void MiddleClickWithTheLeashInHandShowsTheLeashedAnimal()
        {
            Leashed();
            // Mouse2 is the middle button; for a fresh deer hide leash the message lists the 2.0
            // to 5.0 m range and 30 of 30 durability.
            Click(KeyCode.Mouse2);
            Assert.Equal("$enemy_boar: Stufe 0, Leine 2.0 bis 5.0 m, Haltbarkeit 30/30", Game.LastMessage);
        }

        [Fact]
        public void TheStateOfAGoneAnimalIsDropped()
        {
            EpicLoot(true);
            Leashed(Leash.LeashMagic.Bond);
            Frames.Step();
            // Bonds.State holds an entry for the bonded boar; destroying the boar drops that entry
            // within one frame.
            Assert.Single(Leash.Bonds.State);
            ZNetScene.instance.Destroy(boar.gameObject);
            Frames.Step();
            Assert.Empty(Leash.Bonds.State);
        }
    }
}
