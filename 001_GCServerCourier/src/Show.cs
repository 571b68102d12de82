using UnityEngine;

namespace GC.Server.Courier;

internal enum CargoState { None, Waiting, Locked, Carried }

/// <summary>Die Seite des Clients: Abholen und Abwerfen, wie alle sie sehen.</summary>
internal static class Show
{
    private static CourierRunner? runner;

    internal static float PickupSeconds(bool easter) => 0f;

    internal static void OnCall(long sender, ZPackage pkg) { }

    internal static void OnPickup(long sender, ZPackage pkg) { }

    internal static void OnDrop(long sender, ZPackage pkg) { }

    internal static void OnFinale(long sender, ZPackage pkg) { }

    internal static void OnRaid(long sender, Vector3 position, string name) { }

    internal static void SetCargo(long playerId, ZDOID record, ZPackage cargo) { }

    internal static void Tick() { }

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

    internal static void Local(string name, Vector3 position, Quaternion rotation, float scale, Transform? parent, float range) { }

    internal static string? CurrentEnv() => null;

    internal static string? CurrentMusic() => null;

    internal static void Unhush() { }
}
