using HarmonyLib;

namespace GC.Server.Courier;

/// <summary>Stehen die Rufe des Spiels (ZRoutedRpc), meldet der Transport seine an; jede Welt beginnt damit frisch.</summary>
[HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
internal static class CourierRpcPatch
{
    private static void Postfix() => Transport.RegisterRpcs();
}

/// <summary>Der Owner eines Karrens gibt ihn auf Anfrage des Servers her (Transport.Claim).</summary>
[HarmonyPatch(typeof(Vagon), "Awake")]
internal static class CourierClaimPatch
{
    private static void Postfix(Vagon __instance)
    {
        var nview = __instance.m_nview;
        // A local copy without a world object answers nothing.
        if (nview == null || nview.GetZDO() == null) return;
        nview.Register<long, long, int>(Transport.RpcClaim, (sender, playerId, whistler, meat) => Transport.Claim(__instance, sender, playerId, whistler, meat));
    }
}
