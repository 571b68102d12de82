/*
 * Carries out orders to leashed animals. Command either sends each animal to the ground point the
 * player looks at, or makes the hovered creature its attack target. It refuses an animal with a
 * centred message when its care level is too low, its pause has not run out or it does not count
 * the foe as an enemy. Each accepted order stores the end of the animal's pause in its ZDO, and a
 * whistle order (rank above 0) also speeds the animal up for a while. Tick, called from
 * Countdown.Tick, ends sends once they are done and undoes expired speed boosts. The Harmony
 * patches route clicks with a leash or whistle in hand into these orders and extend the valkyrie
 * whistle's tooltip.
 */
using System.Collections.Generic;
using GC.Shared;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Befehle an angeleinte Tiere und die Pause danach.</summary>
    internal static class Orders
    {
        // World time in ms until which the animal takes no command.
        internal static readonly int PauseHash = "gc_leash_pause".GetStableHashCode();

        /// <summary>
        /// One temporary GameObject per sent link, placed at the aimed point and used as the
        /// animal's follow target; EndSend destroys it and removes the entry, so a link never has
        /// two.
        /// </summary>
        private static readonly Dictionary<Link, GameObject> Spots = new Dictionary<Link, GameObject>();

        // Per hurried animal: until when, and by which factor.
        private static readonly Dictionary<Character, Vector2> Boosts = new Dictionary<Character, Vector2>();

        /// <summary>Hinschicken oder angreifen lassen; whistle ist der Rang der Pfeife, 0 die Leine.</summary>
        internal static void Command(Player player, List<Link> links, bool attack, int whistle)
        {
            // Both targets are found once per call and shared by all links; only the one matching
            // the order kind is set, and the other stays null.
            var foe = attack ? player.GetHoverCreature() : null;
            var spot = attack ? null : Aim(player);
            foreach (var link in links)
            {
                var animal = link.Tame;
                var ai = animal.GetBaseAI() as MonsterAI;
                // With no hovered living foe, or no ground point within 50 m, every animal is
                // skipped here without a message.
                if (ai == null || (attack ? foe == null || foe.IsDead() : spot == null))
                {
                    continue;
                }

                var left = PauseLeft(link.Zdo);
                // Refusals are checked in this order: care level (only when Care is enabled), then
                // the running pause, then for attacks whether the animal counts the foe as an
                // enemy. The species hook decides when it is set and gives a value; otherwise
                // BaseAI.IsEnemy does.
                var refusal = Care.Enabled.Value && link.Zdo.GetFloat(Care.LevelHash, 0f) < Plugin.CommandMinLevel.Value ? GcLoc.Get("gcl_cmd_level", animal.GetHoverName(), Plugin.CommandMinLevel.Value)
                    : left > 0f ? GcLoc.Get("gcl_cmd_pause", animal.GetHoverName(), Mathf.CeilToInt(left))
                    : attack && !(GcHooks.SpeciesEnemyForOrder?.Invoke(animal, foe) ?? BaseAI.IsEnemy(animal, foe)) ? GcLoc.Get("gcl_cmd_no_foe", animal.GetHoverName(), foe.GetHoverName()) : null;
                if (refusal != null)
                {
                    player.Message(MessageHud.MessageType.Center, refusal);
                    continue;
                }

                // The pause end is kept as world time in milliseconds, e.g. 1000.5 s now plus a
                // 9.75 s pause stores 1010250.
                link.Zdo.Set(PauseHash, (long)((ZNet.instance.GetTimeSeconds() + Pause(player, animal, whistle)) * 1000d));
                // Any earlier send spot is dropped first; a send order also clears an attack
                // target, since foe is null then.
                EndSend(link);
                link.AttackTarget = foe;
                ai.SetTarget(foe);
                if (!attack)
                {
                    ai.SetFollowTarget(Spots[link] = new GameObject("GC_LeashSpot"));
                    Spots[link].transform.position = spot.Value;
                }

                if (whistle > 0)
                {
                    // A new whistle replaces a running boost rather than stacking on it. At rank 4
                    // the factor is 1.25; if a rank 2 boost of 1.125 is active, speeds are
                    // multiplied by 1.25 / 1.125 ≈ 1.111, so the total stays 1.25. The five
                    // seconds restart.
                    var factor = 1f + Whistles.SpeedGain * whistle;
                    Speed(animal, factor / (Boosts.TryGetValue(animal, out var boost) ? boost.y : 1f));
                    Boosts[animal] = new Vector2(Time.time + Whistles.Seconds, factor);
                }
            }
        }

        /// <summary>Wo der Blick bis 50 m weit den Boden trifft.</summary>
        private static Vector3? Aim(Player player)
        {
            var look = player.GetLookDir();
            // The look ray is sampled every 0.5 m from the eye out to 50 m, and the first sample
            // at or below the terrain height wins.
            for (var along = 0f; along <= 50f; along += 0.5f)
            {
                var point = player.GetEyePoint() + look * along;
                var ground = ZoneSystem.instance.GetGroundHeight(point);
                // Example: a sample at y 10 with ground 10.3 and look.y −0.5 is moved 0.3 / −0.5 =
                // −0.6 m along the look, back up to y 10.3; with look.y not below 0 the sample
                // itself is used.
                if (point.y <= ground)
                {
                    // Back along the look to where it meets the ground.
                    return look.y < 0f ? point + look * ((ground - point.y) / look.y) : point;
                }
            }

            // Null when the terrain is not reached within 50 m, for example when looking level or
            // upward.
            return null;
        }

        /// <summary>Die Pause nach einem Befehl (siehe CommandCooldown), dazu die Pfeife.</summary>
        internal static float Pause(Player player, Character animal, int whistle)
        {
            // Example: care level 40 and skill 60 give (40 + 30) / 200 = 0.35. With a 20 s
            // cooldown that leaves 13 s, and a rank 2 whistle cuts it by 25 % to 9.75 s. Level
            // plus half the skill at 200 or more gives no pause at all.
            var share = (animal.m_nview.GetZDO().GetFloat(Care.LevelHash, 0f) + player.GetSkillLevel(Care.Skill) / 2f) / 200f;
            return Plugin.CommandCooldown.Value * Mathf.Clamp01(1f - share) * (1f - Whistles.PauseCut * whistle);
        }

        internal static float PauseLeft(ZDO zdo)
        {
            // Negative once the pause is over, and also when none was ever set, since the stored 0
            // reads as time zero; callers only test for more than 0.
            return (float)(zdo.GetLong(PauseHash, 0L) / 1000d - ZNet.instance.GetTimeSeconds());
        }

        private static void Speed(Character animal, float factor)
        {
            // Scales the character's own speed fields in place, so a boost is undone only by
            // multiplying with the reciprocal, which Tick does from the factor kept in Boosts.
            animal.m_walkSpeed *= factor;
            animal.m_runSpeed *= factor;
            animal.m_speed *= factor;
        }

        // A leash takes no wear while its animal is hurried by a whistle.
        internal static bool Hurried(Character animal)
        {
            return Boosts.ContainsKey(animal);
        }

        /// <summary>Geschickte Tiere laufen, bis sie da sind oder die Leine sie hält.</summary>
        internal static void Tick()
        {
            // Iterates over a copy because EndSend removes entries from Spots.
            foreach (var pair in new List<KeyValuePair<Link, GameObject>>(Spots))
            {
                var link = pair.Key;
                // A send ends on arrival within 3.1 m, or when the animal is as far from the
                // holder as the leash starts to drag (less 0.01 m), or when the tame, holder or
                // active link is gone.
                if (link.Tame == null || link.Holder == null || !Links.Active.Contains(link) || Vector3.Distance(link.Tame.transform.position, pair.Value.transform.position) <= 3.1f
                    || Vector3.Distance(link.Tame.transform.position, link.Holder.transform.position) >= Plugin.DragFrom(link.Zdo.GetFloat(Plugin.MaxLengthHash)) - 0.01f)
                {
                    EndSend(link);
                }
                else
                {
                    // The game's follow stops 3 m short; until then the spot is kept against the leash's follow.
                    (link.Tame.GetBaseAI() as MonsterAI)?.SetFollowTarget(pair.Value);
                }
            }

            // Also iterates over a copy, since expired boosts are removed in the loop; a destroyed
            // animal is only dropped, as there is nothing left to slow down.
            foreach (var pair in new List<KeyValuePair<Character, Vector2>>(Boosts))
            {
                if (pair.Key == null || Time.time >= pair.Value.x)
                {
                    Boosts.Remove(pair.Key);
                    if (pair.Key != null)
                    {
                        Speed(pair.Key, 1f / pair.Value.y);
                    }
                }
            }
        }

        private static void EndSend(Link link)
        {
            if (Spots.TryGetValue(link, out var spot))
            {
                Spots.Remove(link);
                var ai = link.Tame != null ? link.Tame.GetBaseAI() as MonsterAI : null;
                // The follow target is cleared only if it is still this spot, so a follow target
                // set since then is kept.
                if (ai != null && ai.GetFollowTarget() == spot)
                {
                    ai.SetFollowTarget(null);
                }

                Object.Destroy(spot);
            }
        }
    }

    /// <summary>Links- und Rechtsklick mit Leine oder Pfeife in der Hand.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class OrderClickPatch
    {
        /// <summary>
        /// Right click (secondary) orders an attack and left click sends. A handled click sets
        /// __result true and returns false so the game's own attack does not run; any other item
        /// passes on. Only the local player's right-hand item counts.
        /// </summary>
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            var player = __instance as Player;
            var item = player != null && player == Player.m_localPlayer ? player.GetRightItem() : null;
            var link = Plugin.On && Plugin.IsLeash(item, out _) ? Links.ForItem(item) : null;
            // A whistle is checked first and always takes the click, even when Blow then does
            // nothing because the mod or whistles are switched off.
            if (Whistles.IsWhistle(item, out var rank))
            {
                Whistles.Blow(player, item, rank, secondaryAttack);
            }
            else if (link != null && link.Holder == player && link.Tame != null)
            {
                // Rank 0 means no whistle: the normal pause and no speed boost.
                Orders.Command(player, new List<Link> { link }, secondaryAttack, 0);
            }
            else
            {
                return true;
            }

            __result = true;
            return false;
        }
    }

    /// <summary>Der Tooltip der Walkürenpfeife zeigt den Stand des Walküren-Transports.</summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int))]
    internal static class WhistleTooltipPatch
    {
        private static void Postfix(ItemDrop.ItemData item, ref string __result)
        {
            // Only the valkyrie rank gets the extra line, and only while the courier is on and
            // returns a non-empty text.
            if (Whistles.IsWhistle(item, out var rank) && rank == Whistles.Valkyrie && GcHooks.IsCourierOn() && GcHooks.CourierTooltip?.Invoke() is string text && text.Length > 0)
            {
                __result += "\n" + text;
            }
        }
    }
}
