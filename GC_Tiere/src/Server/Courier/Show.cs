using System;
using System.Collections.Generic;
using GC.Shared;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GC.Server.Courier;

internal enum CargoState { None, Waiting, Locked, Carried }

/// <summary>Die Seite des Clients: Abholen und Abwerfen, wie alle sie sehen.</summary>
internal static class Show
{
    private static CourierRunner? runner;

    // The bird comes from this height above the cart.
    private const float Height = 40f;
    private const float DropSeconds = 4f;
    private const string Weather = "ThunderStorm";

    /// <summary>Ein Vogel und ein Karren, die nur dieser Client sieht: beim Abholen herab und mit dem Karren wieder hoch, beim Abwerfen mit ihm herab.</summary>
    private sealed class Flight
    {
        public long PlayerId;
        public Vector3 Spot;
        public Quaternion Rotation;
        public bool Easter, Drop, Flying;
        // A pickup waits at MaxValue until the server starts it.
        public double Start = double.MaxValue, End = double.MaxValue;
        public GameObject? Bird, Cart;
        public ZDOID Record;
        public ZPackage? Cargo;
    }

    private static readonly List<Flight> Flights = new();
    private static readonly List<Vector3> Fights = new();

    internal static float PickupSeconds(bool easter) => easter ? 20f : 10f;

    // Shows come from the server only; a headless server shows nothing.
    private static bool FromServer(long sender) => sender == Transport.ServerUid() && !Gc.IsHeadless;

    internal static void OnCall(long sender, ZPackage pkg)
    {
        if (!FromServer(sender)) return;
        var playerId = pkg.ReadLong();
        var whistler = pkg.ReadLong();
        var position = pkg.ReadVector3();
        var rotation = pkg.ReadQuaternion();
        pkg.ReadSingle(); // fill
        var easter = pkg.ReadBool();
        var ahead = pkg.ReadInt();
        // Until the bird comes, the cart stands where it was sent from.
        Flights.Add(new Flight { PlayerId = playerId, Spot = position, Rotation = rotation, Easter = easter, Cart = Spawn(Transport.CartPrefab, position, rotation) });
        Noise(position, Sounds.ValheimSummon);
        if (easter)
        {
            Fights.Add(position);
            Noise(position, Sounds.Choir);
        }
        if (whistler != ZNet.GetUID()) return;
        // Only the whistling client spawns the guards, so they come once.
        if (easter) Transport.ReportGuards(playerId, Guards.Spawn(position, playerId));
        // With others ahead, the server tells the place in line.
        if (easter || ahead == 0) Gc.Center(GcLoc.Get(easter ? "gccr_waiting_guards" : "gccr_waiting"));
    }

    internal static void OnPickup(long sender, ZPackage pkg)
    {
        if (!FromServer(sender)) return;
        var playerId = pkg.ReadLong();
        var position = pkg.ReadVector3();
        var rotation = pkg.ReadQuaternion();
        pkg.ReadSingle(); // fill
        var easter = pkg.ReadBool();
        var delay = pkg.ReadSingle();
        var flight = Flights.Find(f => f.PlayerId == playerId && !f.Drop && f.Start == double.MaxValue);
        if (flight == null) Flights.Add(flight = new Flight { PlayerId = playerId, Spot = position, Rotation = rotation, Cart = Spawn(Transport.CartPrefab, position, rotation) });
        flight.Easter = easter;
        flight.Start = Transport.Now + delay;
        flight.End = flight.Start + PickupSeconds(easter);
    }

    internal static void OnDrop(long sender, ZPackage pkg)
    {
        if (!FromServer(sender)) return;
        var playerId = pkg.ReadLong();
        pkg.ReadLong(); // the calling peer: only it receives the cargo (SetCargo)
        var target = pkg.ReadVector3();
        pkg.ReadSingle(); // fill
        Flights.Add(new Flight { PlayerId = playerId, Spot = target, Rotation = Quaternion.identity, Drop = true, Start = Transport.Now, End = Transport.Now + DropSeconds });
    }

    internal static void OnFinale(long sender, ZPackage pkg)
    {
        if (!FromServer(sender)) return;
        pkg.ReadLong(); // player
        var position = pkg.ReadVector3();
        Fights.RemoveAll(spot => Vector3.Distance(spot, position) < 1f);
        Noise(position, Sounds.ValheimRoar, Sounds.BoomBig, Sounds.ValheimGull);
    }

    internal static void OnRaid(long sender, Vector3 position, string name)
    {
        if (FromServer(sender)) Noise(position, Sounds.Heartbeat, name == RaidHens.EventName ? Sounds.ScreamWail : Sounds.ValheimHowl);
    }

    /// <summary>Die Fracht des eigenen Karrens kommt mit dem Abwerfen.</summary>
    internal static void SetCargo(long playerId, ZDOID record, ZPackage cargo)
    {
        var drop = Flights.Find(f => f.Drop && f.PlayerId == playerId && f.Cargo == null);
        if (drop == null) { Transport.DeliveryFailed(playerId); return; }
        drop.Record = record;
        drop.Cargo = cargo;
    }

    internal static void Tick()
    {
        var now = Transport.Now;
        foreach (var flight in Flights.ToArray())
        {
            if (now < flight.Start) continue;
            if (!flight.Flying)
            {
                flight.Flying = true;
                flight.Bird = Spawn(flight.Easter ? "Seagal" : "Valkyrie", flight.Spot + (Vector3.up * Height), flight.Rotation);
                if (flight.Drop) flight.Cart = Spawn(Transport.CartPrefab, flight.Spot + (Vector3.up * Height), flight.Rotation);
                if (flight.Easter) Noise(flight.Spot, Sounds.ScreamWail, Sounds.Quake, Sounds.BoomBig, Sounds.ValheimThunder, Sounds.ValheimThunderMist, Sounds.ValheimGull);
                else Noise(flight.Spot, Sounds.ValkyrieScreech, Sounds.ValheimThunderFar);
            }
            var t = Mathf.Clamp01((float)((now - flight.Start) / (flight.End - flight.Start)));
            // The pickup comes down and rises with the cart; the drop only comes down.
            var at = flight.Spot + (Vector3.up * (Height * (flight.Drop ? 1f - t : Mathf.Abs(1f - (2f * t)))));
            if (flight.Bird != null) flight.Bird.transform.position = at;
            if (flight.Cart != null && (flight.Drop || t >= 0.5f)) flight.Cart.transform.position = at;
            if (t < 1f) continue;
            Flights.Remove(flight);
            Clear(flight);
            if (flight.Cargo != null) Deliver(flight);
        }
    }

    /// <summary>Beim Rufer steht der Karren mit seiner Fracht am Ziel; erst dann löscht der Server sie.</summary>
    private static void Deliver(Flight drop)
    {
        GameObject? cart = null;
        try
        {
            var cargo = drop.Cargo!;
            // Width, height and fill come first; the cart's own container has the grid.
            cargo.ReadInt();
            cargo.ReadInt();
            cargo.ReadSingle();
            var items = cargo.ReadByteArray();
            cart = Object.Instantiate(ZNetScene.instance.GetPrefab(Transport.CartPrefab), drop.Spot, drop.Rotation);
            var container = cart.GetComponentInChildren<Container>();
            container.GetInventory().Load(new ZPackage(items));
            container.Save();
            Transport.ConfirmDelivered(drop.PlayerId, drop.Record);
        }
        catch (Exception e)
        {
            ServerPlugin.Log.LogWarning($"Walküren-Transport: Karren nicht abgesetzt: {e.Message}");
            if (cart != null) ZNetScene.instance.Destroy(cart);
            Transport.DeliveryFailed(drop.PlayerId);
        }
    }

    private static void Clear(Flight flight)
    {
        if (flight.Bird != null) Object.Destroy(flight.Bird);
        if (flight.Cart != null) Object.Destroy(flight.Cart);
    }

    /// <summary>Ein Objekt nur für diesen Client, ohne Welt-Objekt; ohne Prefab keins.</summary>
    private static GameObject? Spawn(string name, Vector3 position, Quaternion rotation, Transform? parent = null)
    {
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
        if (prefab == null) return null;
        ZNetView.m_forceDisableInit = true;
        try { return Object.Instantiate(prefab, position, rotation, parent); }
        finally { ZNetView.m_forceDisableInit = false; }
    }

    /// <summary>Valheims eigene Geräusche kommen als Effekt, die mitgebrachten aus Sounds.</summary>
    private static void Noise(Vector3 position, params string[] names)
    {
        foreach (var name in names)
        {
            if (name.StartsWith("sfx_", StringComparison.Ordinal) || name.StartsWith("fx_", StringComparison.Ordinal)) Local(name, position, Quaternion.identity, 1f, null, Transport.ShowRange);
            else Sounds.Play(name, position, 1f, Transport.ShowRange, true);
        }
    }

    /// <summary>Ein Objekt, das Szenenwechsel überlebt und die Coroutinen des Kuriers trägt.</summary>
    internal static CourierRunner Runner()
    {
        if (runner == null)
        {
            var go = new GameObject("GC_CourierRunner");
            Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<CourierRunner>();
        }
        return runner;
    }

    internal static void Local(string name, Vector3 position, Quaternion rotation, float scale, Transform? parent, float range)
    {
        // Only within range of the local player; it lives 30 s at most.
        var player = Player.m_localPlayer;
        if (Gc.IsHeadless || (player != null && Vector3.Distance(player.transform.position, position) > range)) return;
        var effect = Spawn(name, position, rotation, parent);
        if (effect == null) return;
        effect.transform.localScale *= scale;
        Object.Destroy(effect, 30f);
    }

    // A show counts within ShowRange of the local player; without one, every show counts.
    private static bool Near(Vector3 spot)
        => Player.m_localPlayer == null || Vector3.Distance(Player.m_localPlayer.transform.position, spot) < Transport.ShowRange;

    private static Flight? Running() => Flights.Find(f => Transport.Now >= f.Start && Near(f.Spot));

    internal static string? CurrentEnv() => Running() != null ? Weather : null;

    internal static string? CurrentMusic()
    {
        var flight = Running();
        var music = flight != null ? (flight.Easter ? Sounds.MusicEaster : Sounds.MusicValkyrie) : Fights.Exists(Near) ? Sounds.MusicBattle : null;
        return music != null && Sounds.HasMusic(music) ? music : null;
    }

    /// <summary>Die Show endet: Vögel und Karren verschwinden, Wetter und Musik gehören wieder der Welt.</summary>
    internal static void Unhush()
    {
        foreach (var flight in Flights)
        {
            Clear(flight);
            // A drop this client was to make goes back, so the cargo stays in the air.
            if (flight.Cargo != null) Transport.DeliveryFailed(flight.PlayerId);
        }
        Flights.Clear();
        Fights.Clear();
    }
}
