/*
 * Queues one raid per cargo pickup, starts queued raids one at a time when no other random event
 * runs, and frees the cargo once its raid ends. After adds entries to Queue. ServerTick, driven by
 * the transport clock, checks at most every 2 units, ends Active entries whose event is gone,
 * drops queued raids older than 600 and starts the head of the queue through Start. Start needs a
 * nearby player and a positive event rate, picks the hen raid for easter entries or a random valid
 * vanilla event via Choose, and records the result as Active. Every path that drops a raid calls
 * Transport.Unlock, with true only after a raid actually ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GC.Server.Courier;

/// <summary>Raids nach dem Abholen: kurz nach der Bestätigung tritt ein vorhandener Vanilla-Raid ein, danach lässt sich der Karren rufen.</summary>
internal static class Raids
{
    /// <summary>
    /// A raid waiting to start; Since is when it was queued on the Transport.Now clock.
    /// </summary>
    private sealed class Pending { public Vector3 Position; public bool Easter; public double Since; public ZDOID Cargo; }
    /// <summary>
    /// A started raid, matched against the current event by name and position.
    /// </summary>
    private sealed class Running { public Vector3 Position; public string Name = ""; public ZDOID Cargo; }

    private static readonly List<Pending> Queue = new();
    private static readonly List<Running> Active = new();
    private static double nextCheck;
    /// <summary>
    /// XZ radius used by AnyPlayerNear.
    /// </summary>
    private const float PlayerRange = 96F;

    /// <summary>
    /// Clears both lists and the throttle, so the next tick checks at once.
    /// </summary>
    internal static void Reset() { Queue.Clear(); Active.Clear(); nextCheck = 0D; }

    internal static void After(Vector3 position, bool easter, ZDOID cargo)
        => Queue.Add(new Pending { Position = position, Easter = easter, Since = Transport.Now, Cargo = cargo });

    /// <summary>Im Takt des Servertransports prüfen, ob ein laufender Raid endete, und den nächsten starten, sobald kein Ereignis läuft; der Karren wird freigegeben, wenn der Raid endet oder nicht startet.</summary>
    internal static void ServerTick(double now)
    {
        // Idle when nothing is queued or running, and throttled to one pass every 2.
        if ((Queue.Count == 0 && Active.Count == 0) || now < nextCheck) return;
        nextCheck = now + 2D;
        var events = RandEventSystem.instance;
        if (events == null) return;

        var current = events.GetCurrentRandomEvent();
        // Iterates a copy so entries can be removed inside the loop.
        foreach (var raid in Active.ToArray())
        {
            // A raid counts as ended when no event runs, or when the running one has another name
            // or lies more than 1 unit away in XZ from where it started.
            if (current == null || current.m_name != raid.Name || Utils.DistanceXZ(current.m_pos, raid.Position) > 1F)
            {
                Active.Remove(raid);
                // True marks that the raid really ran.
                Transport.Unlock(raid.Cargo, true);
            }
        }
        if (Queue.Count == 0) return;

        var pending = Queue[0];
        // Only the head is handled per tick; once it has waited more than 600 it is dropped and
        // its cargo is freed.
        if (now - pending.Since > 600D)
        {
            Queue.RemoveAt(0);
            ServerPlugin.Log.LogInfo("Walküren-Transport: Raid nach dem Abholen entfällt, es lief zu lange ein anderer.");
            Transport.Unlock(pending.Cargo, false);
            return;
        }
        // While another event is running, the head stays queued.
        if (events.GetCurrentRandomEvent() != null) return;

        // Removed before starting, so a failing Start never leaves it at the head.
        Queue.RemoveAt(0);
        var started = false;
        try { started = Start(events, pending); }
        catch (Exception exception) { ServerPlugin.Log.LogWarning($"Walküren-Transport: Raid nicht gestartet: {exception}"); }
        // Failure or exception frees the cargo with false.
        if (!started) Transport.Unlock(pending.Cargo, false);
    }

    private static bool Start(RandEventSystem events, Pending raid)
    {
        if (!AnyPlayerNear(raid.Position))
        {
            ServerPlugin.Log.LogInfo("Walküren-Transport: Raid nach dem Abholen entfällt, niemand ist mehr am Karren.");
            return false;
        }
        if (Game.m_eventRate <= 0F)
        {
            ServerPlugin.Log.LogInfo("Walküren-Transport: kein Raid, die Welt-Einstellung schaltet Raids aus.");
            return false;
        }
        // Easter entries use the hen raid, which exists only if RaidHens built its prefab; other
        // entries pick a vanilla event.
        var raidEvent = raid.Easter ? events.GetEvent(RaidHens.EventName) : Choose(events, raid.Position);
        if (raidEvent == null)
        {
            ServerPlugin.Log.LogInfo($"Walküren-Transport: kein Raid möglich ({(raid.Easter ? "Kampfhühner fehlen" : "Weltstand, Einstellungen")}).");
            return false;
        }
        events.SetRandomEvent(raidEvent, raid.Position);
        var started = events.GetCurrentRandomEvent();
        // Pausing is switched off on the running event, overriding the hen raid's own true
        // setting.
        if (started != null) started.m_pauseIfNoPlayerInArea = false;
        Transport.AnnounceRaid(raid.Position, raidEvent.m_name);
        // The name and position recorded here are what ServerTick later compares to detect the
        // end.
        Active.Add(new Running { Name = raidEvent.m_name, Position = raid.Position, Cargo = raid.Cargo });
        ServerPlugin.Log.LogInfo($"Walküren-Transport: Raid „{raidEvent.m_name}“ bei {raid.Position:F0}, der Karren lässt sich danach rufen.");
        return true;
    }

    private static RandomEvent? Choose(RandEventSystem events, Vector3 position)
    {
        // Refreshed so the player data read below is current.
        RandEventSystem.RefreshPlayerEventData();
        var players = RandEventSystem.s_playerEventDatas;
        var playerEvents = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents);
        var candidates = new List<RandomEvent>();
        foreach (var ev in events.m_events)
        {
            // Only enabled random events count; the hen raid is always excluded.
            if (ev == null || !ev.m_enabled || ev.m_devDisabled || !ev.m_random || ev.m_name == RaidHens.EventName) continue;
            if (!events.HaveGlobalKeys(ev, players)) continue;
            // With the PlayerEvents global key set, an event qualifies only if some player within
            // 150 XZ of the position lists it as possible.
            if (playerEvents && !players.Any(p => Utils.DistanceXZ(p.position, position) < 150F && p.possibleEvents != null && p.possibleEvents.Contains(ev.m_name))) continue;
            if (events.InValidBiome(ev, position)) candidates.Add(ev);
        }
        // Uniform random pick, or null when nothing qualifies.
        return candidates.Count > 0 ? candidates[UnityEngine.Random.Range(0, candidates.Count)] : null;
    }

    private static bool AnyPlayerNear(Vector3 position)
    {
        // The host's own player is checked first.
        if (Player.m_localPlayer != null && Utils.DistanceXZ(Player.m_localPlayer.transform.position, position) < PlayerRange) return true;
        foreach (var zdo in ZNet.instance.GetAllCharacterZDOS())
        {
            // Any character ZDO within range counts, except those at a height of 3000 or more.
            if (Utils.DistanceXZ(zdo.GetPosition(), position) < PlayerRange && zdo.GetPosition().y < 3000F) return true;
        }
        return false;
    }
}
