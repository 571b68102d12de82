using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>E mit der Leine in der Hand: am Tier anleinen oder lösen, am Pfosten anbinden; E am Knoten nimmt die Leine zurück.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.Interact))]
    internal static class LeashInteractPatch
    {
        private static bool Prefix(Player __instance, GameObject go, bool hold, ref bool __result)
        {
            if (!Plugin.On || hold || go == null || __instance != Player.m_localPlayer)
            {
                return true;
            }

            __result = true;
            var piece = go.GetComponentInParent<Piece>();
            if (piece != null && piece.m_name == Posts.KnotName)
            {
                Posts.Untie(__instance, piece);
                return false;
            }

            var item = __instance.GetRightItem();
            if (!Plugin.IsLeash(item, out var tier))
            {
                return true;
            }

            var animal = go.GetComponentInParent<Character>();
            if (animal != null && animal.IsTamed())
            {
                Links.Interact(__instance, animal, item, tier);
                return false;
            }

            var link = Links.ForItem(item);
            if (link != null && link.Holder == __instance && piece != null && piece.GetComponent<PostMark>() != null)
            {
                Posts.Tie(__instance, piece, link);
                return false;
            }

            return true;
        }
    }

    /// <summary>Portale und Dungeon-Eingänge bringen den Spieler hin; seine Tiere an der Leine kommen mit.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    internal static class LeashTeleportPatch
    {
        private static void Postfix(Player __instance, Vector3 pos, Quaternion rot, bool __result)
        {
            if (__result && Plugin.PortalTravel.Value)
            {
                Links.Travel(__instance, pos, rot);
            }
        }
    }

    /// <summary>Ein geladenes Bauteil wird nach den PostPieces-Regeln als Pfosten markiert.</summary>
    [HarmonyPatch(typeof(Piece), "Awake")]
    internal static class LeashPostPatch
    {
        private static void Postfix(Piece __instance)
        {
            Posts.Mark(__instance);
        }
    }

    /// <summary>Gespeicherte Leinen alter Prefab-Namen laden als ihre heutige Stufe.</summary>
    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.GetItemPrefab), typeof(string))]
    internal static class LeashRetiredPatch
    {
        private static void Postfix(ObjectDB __instance, string name, ref GameObject __result)
        {
            if (__result == null && Plugin.RetiredPrefabs.TryGetValue(name, out var current))
            {
                __result = __instance.GetItemPrefab(current);
            }
        }
    }
}
