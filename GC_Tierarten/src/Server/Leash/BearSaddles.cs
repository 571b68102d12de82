using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace GC.Server.Leash;

/// <summary>
/// Saddles for tamed bears and unbjørns, made like the lox's saddle. Their data rides along through
/// Saddles; they go on only while TameableBjorn is on.
/// </summary>
internal static class BearSaddles
{
    internal const string BearSaddle = "GC_SaddleBjorn";
    internal const string UnbjornSaddle = "GC_SaddleUnbjorn";
    internal static readonly HashSet<ItemDrop> Items = new();

    internal static void Init(ConfigFile config) => PrefabManager.OnVanillaPrefabsAvailable += CreateItems;

    // Runs after Species.SetupPrefabs, so bear and unbjørn already have their Tameable.
    private static void CreateItems()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= CreateItems;
        Create(BearSaddle, "Bjorn", "$gc_saddle_bjorn", new RequirementConfig("BjornHide", 10), new RequirementConfig("LeatherScraps", 5));
        Create(UnbjornSaddle, "Unbjorn", "$gc_saddle_unbjorn", new RequirementConfig("BjornHide", 20), new RequirementConfig("Iron", 5));
    }

    private static void Create(string name, string animal, string title, params RequirementConfig[] needs)
    {
        var tame = PrefabManager.Instance.GetPrefab(animal)?.GetComponent<Tameable>();
        var item = tame != null ? new CustomItem(name, "SaddleLox", new ItemConfig
        {
            Name = title, Description = title + "_desc", CraftingStation = CraftingStations.Workbench, Requirements = needs,
        }) : null;
        if (item == null || !item.IsValid() || !ItemManager.Instance.AddItem(item))
        {
            ServerPlugin.Log.LogWarning("Tierarten: Sattel " + name + " nicht angelegt.");
            return;
        }
        tame.m_saddleItem = item.ItemDrop;
        Items.Add(item.ItemDrop);
    }
}

/// <summary>While bears cannot be tamed, no bear or unbjørn saddle goes on.</summary>
[HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
internal static class BearSaddleOnPatch
{
    private static bool Prefix(Tameable __instance, ref bool __result)
    {
        if (Species.Enabled(Species.Bear) || !BearSaddles.Items.Contains(__instance.m_saddleItem)) return true;
        __result = false;
        return false;
    }
}
