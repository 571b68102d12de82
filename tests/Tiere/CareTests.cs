/*
 * Tests the care skill and animal progression in the server leash code. Covered are how the
 * caretaker's skill grows from taming, feeding and petting, how tame animals level from kills up
 * to a species cap, the follow delay that shrinks with care level, births that pass the parents'
 * care level to young and eggs, and young that keep their state and leash when they grow up. Each
 * test spawns animals relative to the player and drives simulated time with Frames. Tests that
 * change shared config, the hook or the event restore them in a finally block, and Clear destroys
 * the spawned animals and sets the skill back to 0.
 */
using System.Collections.Generic;
using System.Linq;
using GC.Shared;
using UnityEngine;
using Xunit;
using Leash = GC.Server.Leash;

namespace GC.Tests
{
    public class TiereCareTests
    {
        /// <summary>
        /// The player's care skill, read fresh on each access, so tests can check the accumulator
        /// right after a gain.
        /// </summary>
        private static Skills.Skill Skill { get { return Game.Player.GetSkills().GetSkill(Leash.Care.Skill); } }

        // At level 50 the accumulator shows every gain.
        private static void ResetCare(float level = 50f) { Skill.m_level = level; Skill.m_accumulator = 0f; }

        /// <summary>
        /// Spawns at an offset from the player rather than from the origin, so radius checks
        /// against the player stay correct wherever the player stands.
        /// </summary>
        private static Character Animal(string prefab, Vector3 offset, bool tamed = true)
        {
            Character animal = Host.Spawn(prefab, Game.Player.transform.position + offset).GetComponent<Character>();
            animal.SetTamed(tamed);
            return animal;
        }

        private static ZDO Zdo(Character c) { return c.m_nview.GetZDO(); }

        /// <summary>
        /// Animals that were destroyed or replaced during a test compare equal to null under
        /// Unity's rules and are skipped here.
        /// </summary>
        private static void Clear(IEnumerable<Character> animals)
        {
            foreach (Character c in animals.Where(c => c != null)) ZNetScene.instance.Destroy(c.gameObject);
            ResetCare(0f);
        }

        [Fact]
        public void CaretakerLearnsFromTamingFeedingAndPettingOncePerCooldownAndOnlyInRange()
        {
            ResetCare();
            // The boar starts wild, so the first gain comes from taming it.
            Character boar = Animal("Boar", Vector3.right * 3f, false);
            Tameable tame = boar.GetComponent<Tameable>();
            // A taming time of 3 seconds fits into the 3.5-second run below.
            tame.m_tamingTime = 3f;
            try
            {
                // Raspberries beside the wild boar: it eats, calms, and is tame at the next taming step.
                Host.Spawn("Raspberry", boar.transform.position);
                Frames.Run(3.5f);
                Assert.True(boar.IsTamed());
                // Taming counted for 10 on an accumulator that ResetCare set to 0.
                Assert.Equal(10f, Skill.m_accumulator);

                // Fed twice within the cooldown, it gives feeding care once.
                tame.m_fedDuration = 0f;
                Host.Spawn("Raspberry", boar.transform.position);
                Host.Spawn("Raspberry", boar.transform.position);
                Frames.Run(0.5f);
                // Two meals inside the cooldown raise the accumulator from 10 to 11, so only one
                // of them counted.
                Assert.Equal(11f, Skill.m_accumulator);

                // Petting, again after a second but within the cooldown.
                Assert.True(tame.Interact(Game.Player, false, false));
                Frames.Run(1.5f);
                Assert.True(tame.Interact(Game.Player, false, false));
                // The second pet, 1.5 seconds after the first, adds nothing: one pet gave 0.5,
                // from 11 to 11.5.
                Assert.Equal(11.5f, Skill.m_accumulator);

                // Out of the radius nobody is the caretaker.
                Leash.Care.FeedCooldown.Value = 0f;
                boar.transform.position += Vector3.right * 40f;
                Host.Spawn("Raspberry", boar.transform.position);
                Frames.Run(0.5f);
                Assert.Equal(11.5f, Skill.m_accumulator);
            }
            finally { Leash.Care.FeedCooldown.Value = 120f; Clear(new[] { boar }); }
        }

        [Fact]
        public void AnimalsRiseInLevelFromTheirKillsUpToTheSpeciesCap()
        {
            ResetCare();
            Character wolf = Animal("Wolf", Vector3.forward * 3f);
            // Doubling the animal experience factor shows up as a gain of 2 on the caretaker's
            // accumulator after the first kill.
            Leash.Care.AnimalXpFactor.Value = 2f;
            // The current hook is saved because the test replaces this shared static and must put
            // it back in finally.
            System.Func<int, float> hook = GcHooks.SpeciesMaxLevel;
            // Spawns a wild Greydwarf 2 metres past the wolf and hits it for 1000 with the wolf as
            // attacker. It checks the foe is destroyed and returns the wolf's care level
            // afterwards.
            float Kill()
            {
                Character foe = Animal("Greydwarf", Vector3.forward * 5f, false);
                HitData hit = new HitData(1000f);
                hit.SetAttacker(wolf);
                foe.Damage(hit);
                Assert.True(foe == null);
                return Zdo(wolf).GetFloat(Leash.Care.LevelHash);
            }
            try
            {
                Assert.Equal(1f, Kill());
                Assert.Equal(2f, Skill.m_accumulator);
                // The species mod caps the wolf at 1; experience still gathers.
                GcHooks.SpeciesMaxLevel = prefab => 1f;
                Assert.Equal(1f, Kill());
                Assert.Equal(1f, Kill());
                // Two kills under the hook cap leave the level at 1 while stored experience has
                // reached 20.
                Assert.Equal(20f, Zdo(wolf).GetFloat(Leash.AnimalExperience.XpHash));
                // Without the hook the fallback cap lets it rise.
                GcHooks.SpeciesMaxLevel = null;
                Assert.Equal(2f, Kill());
                // With animal experience switched off, the next kill leaves the level at 2 and the
                // stored experience at the 10 it had after the kill on the line above.
                Leash.Care.AnimalXp.Value = false;
                Assert.Equal(2f, Kill());
                Assert.Equal(10f, Zdo(wolf).GetFloat(Leash.AnimalExperience.XpHash));
            }
            finally
            {
                GcHooks.SpeciesMaxLevel = hook;
                Leash.Care.AnimalXp.Value = true;
                Leash.Care.AnimalXpFactor.Value = 1f;
                Clear(new[] { wolf });
            }
        }

        [Fact]
        public void TamedAnimalsWaitTheFollowDelayOfTheirLevel()
        {
            Character boar = Animal("Boar", Vector3.right * 10f);
            // The delay is 2 seconds at care level 0, 1 second at 25 and none from 50.
            Assert.Equal(2f, Leash.Care.FollowDelayAt(0f));
            Assert.Equal(1f, Leash.Care.FollowDelayAt(25f));
            Assert.Equal(0f, Leash.Care.FollowDelayAt(50f));
            Vector3 start = boar.transform.position;
            ((MonsterAI)boar.GetBaseAI()).SetFollowTarget(Game.Player.gameObject);
            try
            {
                Frames.Run(1.5f);
                // After 1.5 seconds it has not moved, and after 2.5 seconds in total it has.
                Assert.Equal(start, boar.transform.position);
                Frames.Run(1f);
                Assert.NotEqual(start, boar.transform.position);

                // Once caught up it waits again.
                Frames.Run(10f);
                // Moving it back after it has caught up shows the delay applies again on each new
                // follow, not only once.
                boar.transform.position = start;
                Frames.Run(1.5f);
                Assert.Equal(start, boar.transform.position);

                // From level 50 it follows at once.
                Zdo(boar).Set(Leash.Care.LevelHash, 50f);
                boar.transform.position = start;
                Frames.Run(0.2f);
                Assert.NotEqual(start, boar.transform.position);
            }
            finally { Clear(new[] { boar }); }
        }

        [Fact]
        public void BirthsOfYoungAndEggsCarryTheParentsLevelAndAreHandedOn()
        {
            ResetCare();
            List<Leash.Care.Spawning> births = new List<Leash.Care.Spawning>();
            List<Character> animals = new List<Character>();
            // Every birth reported through Care.Spawned is collected, and the handler is removed
            // in finally so later tests do not keep adding to this list.
            Leash.Care.Spawned += births.Add;
            try
            {
                foreach (string kind in new[] { "Boar", "Hen" })
                {
                    for (int i = 0; i < 2; i++)
                    {
                        // Boars are placed at x 6 and hens at x -6, one metre apart in z, so each
                        // species forms its own pair.
                        Character parent = Animal(kind, new Vector3(kind == "Hen" ? -6f : 6f, 0f, i));
                        Zdo(parent).Set(Leash.Care.LevelHash, 4f);
                        Procreation procreation = parent.GetComponent<Procreation>();
                        procreation.m_updateInterval = procreation.m_pregnancyDuration = 1f;
                        procreation.m_pregnancyChance = 1f;
                        animals.Add(parent);
                    }
                }
                Frames.Run(3.5f);
                Assert.Equal(4, births.Count);
                // Each of the four births is finished and credited to the player's leash session
                // as breeder.
                Assert.All(births, b => Assert.True(b.Done && b.Breeder == Leash.Links.Session(Game.Player)));
                // The accumulator counts gains from 0, so the four births together gave 20.
                Assert.Equal(20f, Skill.m_accumulator);

                // Births that produced a living creature are added to the cleanup list; egg births
                // have no creature yet.
                animals.AddRange(births.Select(b => b.Born).Where(b => b != null));
                // Both piglets are born tame and carry the parents' care level of 4.
                Assert.Equal(2, animals.Count(c => c.m_nview.GetPrefabName() == "Boar_piggy" && c.IsTamed() && Zdo(c).GetFloat(Leash.Care.LevelHash) == 4f));
                Assert.Equal(2, births.Count(b => b.Egg != null));
                // A chick hatched from an egg has the level the egg kept.
                ItemDrop egg = births.First(b => b.Egg != null).Egg;
                // A grow time of 0 lets the egg hatch on its next update; the chick is then found
                // within a metre of where the egg lay.
                egg.GetComponent<EggGrow>().m_growTime = 0f;
                Vector3 nest = egg.transform.position;
                Frames.Run(1.5f);
                Character chick = Character.GetAllCharacters().First(c => c.m_nview.GetPrefabName() == "Chicken" && Vector3.Distance(c.transform.position, nest) < 1f);
                animals.Add(chick);
                Assert.True(chick.IsTamed() && Zdo(chick).GetFloat(Leash.Care.LevelHash) == 4f);
            }
            finally
            {
                Leash.Care.Spawned -= births.Add;
                // The Where test uses Unity's object-to-bool check, so eggs that were already
                // hatched and destroyed are skipped.
                foreach (Leash.Care.Spawning b in births.Where(b => b.Egg)) ZNetScene.instance.Destroy(b.Egg.gameObject);
                Clear(animals);
            }
        }

        [Fact]
        public void YoungCanBeTamedAndGrowUpWithTheirStateAndLeash()
        {
            Character piglet = Animal("Boar_piggy", Vector3.back * 3f), boar = null;
            // The piglet prefab itself must carry a Tameable and a non-empty food list, so young
            // can be tamed and fed.
            Assert.NotNull(ZNetScene.instance.GetPrefab("Boar_piggy").GetComponent<Tameable>());
            Assert.NotEmpty(ZNetScene.instance.GetPrefab("Boar_piggy").GetComponent<MonsterAI>().m_consumeItems);
            Zdo(piglet).Set(Leash.Care.LevelHash, 7f);
            Zdo(piglet).Set(Leash.AnimalExperience.XpHash, 3f);
            // Care level, experience and holder ID are written to the piglet's ZDO so the test can
            // check that all three carry over to the adult.
            Zdo(piglet).Set(Leash.Plugin.HolderHash, Game.Player.GetPlayerID());
            Leash.Link link = new Leash.Link { Holder = Game.Player, Tame = piglet };
            Leash.Links.Active.Add(link);
            piglet.GetComponent<Growup>().m_growTime = 0f;
            try
            {
                Frames.Run(1.5f);
                // The grown animal is a new object, reached through the same link, which now
                // points at it.
                boar = link.Tame;
                Assert.True(piglet == null);
                Assert.Equal("Boar", boar.m_nview.GetPrefabName());
                Assert.True(boar.IsTamed());
                Assert.Equal(7f, Zdo(boar).GetFloat(Leash.Care.LevelHash));
                Assert.Equal(3f, Zdo(boar).GetFloat(Leash.AnimalExperience.XpHash));
                Assert.Equal(Game.Player.GetPlayerID(), Zdo(boar).GetLong(Leash.Plugin.HolderHash));
                Assert.EndsWith("herangewachsen, die Leine hält es weiter.", Game.LastMessage);
            }
            finally { Leash.Links.Active.Remove(link); Clear(new[] { piglet, boar }); }
        }
    }
}
