/*
 * Tests the per-species rules of the server leash code inside a running game host. Covered are
 * level caps and taming switches read through GcHooks, grazing of optional species, stars gained
 * at birth, bear cubs, the rotten-meat change into an Unbjorn, extra loot from care level,
 * hostility between animals, and saddles. Each test spawns creatures along the x axis near the
 * player and advances simulated time with Frames. It then checks components, ZDO values and shown
 * messages. The constructor moves the player to the origin and Dispose restores every shared
 * switch, link, creature and drop, so each test starts from the same defaults.
 */
using System.Linq;
using GC.Shared;
using UnityEngine;
using Xunit;
using L = GC.Server.Leash;
using S = GC.Server.Leash.Species;

namespace GC.Tests
{
    public class TierartenTests : System.IDisposable
    {
        /// <summary>
        /// Shorthand for the one game player; every spawn position and leash holder in these tests
        /// is relative to it.
        /// </summary>
        private static Player P { get { return Game.Player; } }

        public TierartenTests() { P.transform.position = Vector3.zero; }

        /// <summary>
        /// Spawns the prefab x metres along the world right axis, so tests keep creatures apart by
        /// giving different x values, and sets the tamed flag.
        /// </summary>
        private static Character Spawn(string prefab, float x, bool tamed = false)
        {
            Character c = Host.Spawn(prefab, Vector3.right * x).GetComponent<Character>(); c.SetTamed(tamed); return c;
        }

        private static ZDO Zdo(Character c) { return c.m_nview.GetZDO(); }

        /// <summary>
        /// Counts loose drops in the world by their shared item name, so it also counts drops left
        /// over from earlier steps of the same test.
        /// </summary>
        private static int Count(string name) { return ItemDrop.Instances().Count(i => i.m_itemData.m_shared.m_name == name); }

        /// <summary>
        /// Deals a hit large enough to kill any creature used here; with an attacker set, the kill
        /// is credited to that character, which is how animal experience is earned.
        /// </summary>
        private static void Kill(Character c, Character by = null) { HitData hit = new HitData(1e5f); hit.SetAttacker(by); c.Damage(hit); }

        /// <summary>
        /// Puts a single saddle item of the given name into the player's inventory and returns it,
        /// so it can be handed to Tameable.UseItem.
        /// </summary>
        private static ItemDrop.ItemData Saddle(string name) { return P.GetInventory().AddItem(name, 1, 1, 0, 0L, ""); }

        /// <summary>
        /// Builds a leash link held by the player and registers it in the shared active list;
        /// Dispose clears that list after each test.
        /// </summary>
        private static L.Link Leash(Character c) { L.Link l = new L.Link { Holder = P, Tame = c }; L.Links.Active.Add(l); return l; }

        /// <summary>
        /// Sets update interval, pregnancy duration and pregnancy chance to 1 so a tamed pair
        /// breeds within a few simulated seconds, which is why the birth tests run only 3.5
        /// seconds.
        /// </summary>
        private static Character Breed(string prefab, float x)
        {
            Character c = Spawn(prefab, x, true); Procreation p = c.GetComponent<Procreation>();
            p.m_updateInterval = p.m_pregnancyDuration = p.m_pregnancyChance = 1f;
            return c;
        }

        /// <summary>
        /// xUnit calls this after every test; it undoes all global changes, because the species
        /// switches, star chances and wolf cap are shared config values that would otherwise leak
        /// into the next test.
        /// </summary>
        public void Dispose()
        {
            L.Links.Active.Clear();
            foreach (Character c in Character.GetAllCharacters().Where(c => c != P)) ZNetScene.instance.Destroy(c.gameObject);
            foreach (ItemDrop i in ItemDrop.Instances()) ZNetScene.instance.Destroy(i.gameObject);
            // Only kinds that have a taming switch are reset, and all of them go back to off,
            // which is the state the switch tests expect at their start.
            foreach (S.Kind k in S.All.Where(k => k.Tameable != null)) k.Tameable.Value = false;
            S.StarChance1.Value = 1f; S.StarChance2.Value = 0.5f; S.Wolf.MaxLevel.Value = 200;
            P.GetInventory().RemoveAll(); P.m_hoveringCreature = null;
            Skills.Skill care = P.GetSkills().GetSkill(L.Care.Skill); care.m_level = care.m_accumulator = 0f;
            // One frame step lets the queued destroys take effect before the next test spawns into
            // the world.
            Frames.Step();
        }

        [Fact]
        public void SpeciesSettingsReachGcTiereThroughTheHooks()
        {
            Character wolf = Spawn("Wolf", 3f, true), bear = Spawn("Bjorn", 5f);
            // Gives the tame wolf 100 experience, far more than one level needs, so the cap set
            // next is the only thing holding its level.
            Zdo(wolf).Set(L.AnimalExperience.XpHash, 100f);
            S.Wolf.MaxLevel.Value = 1;
            Kill(Spawn("Greydwarf", 4f), wolf);
            // The kill credited to the wolf must leave its care level at 1, showing the species
            // cap reaches the leveling code.
            Assert.Equal(1f, Zdo(wolf).GetFloat(L.Care.LevelHash));

            Assert.Equal(150f, GcHooks.SpeciesEffectCap());
            // With the bear switch still off, a wild bear reports Aus; the next line shows the
            // same bear moving to Nach once the switch is on, while the tame wolf reports Ja and
            // an Unbjorn stays at Aus.
            Assert.Equal(GcTaming.Aus, GcHooks.SpeciesTaming(bear));
            S.Bear.Tameable.Value = true;
            Assert.Equal(new[] { GcTaming.Nach, GcTaming.Ja, GcTaming.Aus }, new[] { bear, wolf, Spawn("Unbjorn", 6f) }.Select(GcHooks.SpeciesTaming));
        }

        [Fact]
        public void OptionalSpeciesGrazeAndAreTamedOnlyWhileSwitchedOn()
        {
            Character deer = Spawn("Deer", 3f), bear = Spawn("Bjorn", -3f);
            // Six seconds of taming time fits inside the 10-second run below, so the deer would be
            // tamed if its switch allowed it.
            deer.GetComponent<Tameable>().m_tamingTime = 6f;
            GameObject berry = Host.Spawn("Raspberry", Vector3.right * 8f);
            Host.Spawn("Honey", Vector3.left * 4f);
            Frames.Run(10f);
            // After 10 seconds with both switches off, the berry is still there, the deer is wild
            // and the honey is untouched.
            Assert.True(berry != null && !deer.IsTamed() && Count("$item_honey") == 1);

            // The bear loaded while its switch was off takes its foods now.
            S.Deer.Tameable.Value = S.Bear.Tameable.Value = true;
            bear.GetComponent<Tameable>().m_tamingTime = 3f;
            Frames.Run(12f);
            Assert.True(berry == null && deer.IsTamed() && bear.IsTamed());
        }

        [Fact]
        public void BirthsMayGainAStarAndTheBreederIsTold()
        {
            // Both star chances go to 100, far above their defaults of 1 and 0.5, so every birth
            // gains stars.
            S.StarChance1.Value = S.StarChance2.Value = 100f;
            Breed("Boar", 6f); Breed("Boar", 7f);
            Breed("Hen", -6f).SetLevel(2); Breed("Hen", -7f).SetLevel(2);
            Frames.Run(3.5f);
            Assert.Contains("$enemy_boar_piggy ist mit einem Stern geboren!", MessageHud.instance.m_shown);
            Assert.Contains("$item_chickenegg hat zwei Sterne bekommen!", MessageHud.instance.m_shown);
            // Boar pairs start at level 1 and each piglet is expected at level 2; hen pairs set to
            // level 2 lay eggs expected at quality 3, one above the parents.
            Assert.All(Character.GetAllCharacters().Where(c => c.m_name == "$enemy_boar_piggy"), c => Assert.Equal(2, c.GetLevel()));
            Assert.All(ItemDrop.Instances(), i => Assert.Equal(3, i.m_itemData.m_quality));
        }

        [Fact]
        public void BearsBreedCubsThatGrowIntoTameBears()
        {
            S.Bear.Tameable.Value = true;
            Breed("Bjorn", 6f); Breed("Bjorn", 7f);
            Frames.Run(3.5f);
            // The cub is found by prefab name, because it is born tamed under a name that differs
            // from the adult bear.
            Character cub = Character.GetAllCharacters().First(c => c.m_nview.GetPrefabName() == S.CubPrefab);
            Assert.True(cub.IsTamed() && cub.GetHoverName() == "Bärenjunges");
            L.Link link = Leash(cub);
            // A grow time of 0 makes the cub grow up on the next Growup update; the test then
            // expects the cub object gone and the same link now pointing at a tame adult Bjorn.
            cub.GetComponent<Growup>().m_growTime = 0f;
            Frames.Run(1.5f);
            Assert.True(cub == null && link.Tame.m_nview.GetPrefabName() == "Bjorn" && link.Tame.IsTamed());
        }

        [Fact]
        public void ABearThatAteRottenMeatBecomesAnUnbjornKeepingItsState()
        {
            S.Bear.Tameable.Value = true;
            Character bear = Spawn("Bjorn", 3f, true);
            bear.SetLevel(3); Zdo(bear).Set(L.Care.LevelHash, 12f);
            L.Link link = Leash(bear);
            ItemDrop.ItemData saddle = Saddle(L.BearSaddles.BearSaddle);
            // Custom data on the saddle must survive the change, so the test marks it with a value
            // to find on the dropped saddle later.
            saddle.m_customData["magic"] = "glow";
            Assert.True(bear.GetComponent<Tameable>().UseItem(P, saddle));
            Host.Spawn("RottenMeat", Vector3.right * 4f);
            // The first long run lets the bear eat the rotten meat while it stays a bear; only the
            // further 110 seconds below bring the change.
            Frames.Run(1700f, 5f);
            Assert.True(bear != null && Count("$item_rottenmeat") == 0);
            Frames.Run(110f, 5f);

            Character unbjorn = link.Tame;
            // The Unbjorn replaces the bear on the same link and keeps its tamed flag, level 3 and
            // care level 12.
            Assert.True(bear == null && unbjorn.m_name == S.UnbjornName && unbjorn.IsTamed() && unbjorn.GetLevel() == 3 && Zdo(unbjorn).GetFloat(L.Care.LevelHash) == 12f);
            // The bear saddle comes off as a single drop and still carries the custom data added
            // before the change.
            Assert.Equal("glow", ItemDrop.Instances().Single(i => i.m_itemData.m_shared.m_name == "$gc_saddle_bjorn").m_itemData.m_customData["magic"]);
            Assert.Equal("$enemy_bjorn hat sich in einen Unbjørn verwandelt!", Game.LastMessage);
        }

        [Fact]
        public void AnimalsWithACareLevelDropMoreLoot()
        {
            Kill(Spawn("Bjorn", 5f));
            // A bear with no care level drops 2 hides.
            Assert.Equal(2, Count("$item_bjornhide"));
            for (int i = 0; i < 20; i++) { Character bear = Spawn("Bjorn", 5f); Zdo(bear).Set(L.Care.LevelHash, 100f); Kill(bear); }
            // The total includes the 2 hides above, so the 20 bears with care level 100 must drop
            // between 46 and 120 hides, that is 2.3 to 6 hides each on average.
            Assert.InRange(Count("$item_bjornhide"), 48, 122);
        }

        [Fact]
        public void ATameUnbjornFightsAllWildAndBearsKeepPeaceUnlessOrdered()
        {
            Character unbjorn = Spawn("Unbjorn", 2f, true), boar = Spawn("Boar", 4f), bear = Spawn("Bjorn", 6f, true), wild = Spawn("Bjorn", 8f);
            Assert.True(BaseAI.IsEnemy(unbjorn, boar) && BaseAI.IsEnemy(unbjorn, wild));
            // A tame bear and a wild bear are not enemies in either direction, and the tame
            // Unbjorn leaves the tame bear alone.
            Assert.False(BaseAI.IsEnemy(unbjorn, bear) || BaseAI.IsEnemy(bear, wild) || BaseAI.IsEnemy(wild, bear));

            L.Link link = Leash(bear);
            Zdo(bear).Set(L.Care.LevelHash, 10f);
            // The order's target is taken from the creature the player is hovering over, so the
            // wild bear is set there before the command.
            P.m_hoveringCreature = wild;
            L.Orders.Command(P, new() { link }, true, 0);
            // After the attack order, the link keeps the wild bear as its target and the two bears
            // become enemies in both directions.
            Assert.True(link.AttackTarget == wild && BaseAI.IsEnemy(bear, wild) && BaseAI.IsEnemy(wild, bear));
        }

        [Fact]
        public void TameBearsAndUnbjornsTakeTheirSaddlesWhileBearsAreTameable()
        {
            Tameable bear = Spawn("Bjorn", 2f, true).GetComponent<Tameable>(), unbjorn = Spawn("Unbjorn", 4f, true).GetComponent<Tameable>();
            ItemDrop.ItemData saddle = Saddle(L.BearSaddles.BearSaddle);
            // While bears cannot be tamed, even a tame bear refuses its saddle.
            Assert.False(bear.UseItem(P, saddle));
            S.Bear.Tameable.Value = true;
            // An Unbjorn does not accept the plain bear saddle; it takes only the Unbjorn saddle
            // used on the next line.
            Assert.False(unbjorn.UseItem(P, saddle));
            Assert.True(bear.UseItem(P, saddle) && unbjorn.UseItem(P, Saddle(L.BearSaddles.UnbjornSaddle)));
            Assert.True(unbjorn.DropSaddle(P.transform.position) && Count("$gc_saddle_unbjorn") == 1);
            Assert.Equal("Unbjørnsattel", Localization.instance.Localize("$gc_saddle_unbjorn"));
        }
    }
}
