using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace GC.Server.Leash
{
    /// <summary>Alt+1 bis Alt+5 nehmen die Leine eines Platzes der Leiste statt der Hotbar.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
    internal static class LeashBarKeysPatch
    {
        private static bool Prefix(Player __instance, int index)
        {
            if (!Plugin.On || index < 1 || index > LeashBar.Slots || !(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)))
            {
                return true;
            }

            LeashBar.Use(__instance, index - 1);
            return false;
        }
    }

    /// <summary>Anlegen prüft, ob der Rucksack das Stück hält; die Leiste zählt für ihren Besitzer mit.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    internal static class LeashBarEquipPatch
    {
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            MethodInfo contains = AccessTools.Method(typeof(Inventory), nameof(Inventory.ContainsItem));
            MethodInfo forEquip = AccessTools.Method(typeof(LeashBar), nameof(LeashBar.ContainsForEquip));
            foreach (var instruction in code)
            {
                if (instruction.Calls(contains))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = forEquip;
                }

                yield return instruction;
            }
        }
    }

    /// <summary>Das Inventarfenster legt nichts ab, was die Regeln der Leiste verbieten; der Grund steht in der Mitte.</summary>
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class LeashBarDropPatch
    {
        private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
        {
            var refusal = LeashBar.DropRefusal(__instance.GetInventory(), fromInventory, item, pos);
            if (refusal == null)
            {
                return true;
            }

            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, refusal);
            __result = false;
            return false;
        }
    }

    /// <summary>Strg+Klick auf eine Leine der Leiste schiebt sie in den offenen Behälter oder den Rucksack.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class LeashBarQuickMovePatch
    {
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
        {
            if (mod != InventoryGrid.Modifier.Move || item == null || __instance.m_dragItem != null || !LeashBar.IsBar(grid.GetInventory()))
            {
                return true;
            }

            LeashBar.QuickMove(__instance, item);
            return false;
        }
    }

    /// <summary>Vor dem Grab gelten die Todesregeln der Welt auch für die Leiste.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
    internal static class LeashBarDeathPatch
    {
        private static void Prefix(Player __instance)
        {
            LeashBar.BeforeGrave(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveInventoryToGrave))]
    internal static class LeashBarGravePatch
    {
        private static void Postfix(Inventory __instance, Inventory original)
        {
            LeashBar.IntoGrave(__instance, original);
        }
    }

    /// <summary>Das Inventarfenster zeigt die Leiste als eigenes Raster neben der Hotbar.</summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateInventory))]
    internal static class LeashBarGridPatch
    {
        private static void Postfix(InventoryGui __instance, Player player)
        {
            LeashBar.UpdateGrid(__instance, player);
        }
    }

    /// <summary>Geht der Spieler, vergisst die Leiste ihn.</summary>
    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class LeashBarForgetPatch
    {
        private static void Prefix(Player __instance)
        {
            LeashBar.Forget(__instance);
        }
    }
}
