// Stand-in for Valheim's farming: the cultivator's piece table with the piece picked in the build menu,
// pickable plants, what placing a piece costs the player, the host's admin right, and the farming content
// (cultivator, seeds, saplings with a growth rule, a bush, a mushroom and a flower without one).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    private Piece selected;
    public Piece GetSelectedPiece() { return selected; }
    // Host side: the player picks a piece in the build menu.
    public void Select(string prefab) { selected = m_pieces.First(p => p.name == prefab).GetComponent<Piece>(); }
}

public partial class Pickable : MonoBehaviour { }

public partial class Player
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    // Whether the inventory holds what the piece costs.
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        return piece.m_resources.All(r => m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(1));
    }
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement r in requirements) m_inventory.RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(qualityLevel) * multiplier, itemQuality);
    }
}

public partial class ZNet
{
    // The host rules its world; this process joins no other server as an admin.
    public bool LocalPlayerIsAdminOrHost() { return IsServer(); }
}

public static partial class Content
{
    internal static void Farming()
    {
        PieceTable table = Prefab("_CultivatorPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        table.m_pieces.Add(Sapling("sapling_carrot", "CarrotSeeds", 0.5f));
        table.m_pieces.Add(Sapling("sapling_turnip", "TurnipSeeds", 0.75f));
        table.m_pieces.Add(Wild("RaspberryBush", typeof(BoxCollider)));
        table.m_pieces.Add(Wild("Pickable_Mushroom", typeof(SphereCollider)));
        table.m_pieces.Add(Wild("Pickable_Dandelion", typeof(SphereCollider)));
        Item("Cultivator", ItemDrop.ItemData.ItemType.Tool, 1).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
    }

    // A sapling costs one seed and grows when nothing stands within its growth radius.
    private static GameObject Sapling(string name, string seeds, float growRadius)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Plant), typeof(CapsuleCollider));
        go.GetComponent<Piece>().m_name = "$piece_" + name;
        go.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = Item(seeds, ItemDrop.ItemData.ItemType.Material, 100).GetComponent<ItemDrop>() } };
        go.GetComponent<Plant>().m_growRadius = growRadius;
        go.GetComponent<CapsuleCollider>().radius = 0.1f;
        return go;
    }

    // A wild plant the cultivator sets, without a growth rule of its own.
    private static GameObject Wild(string name, Type collider)
    {
        GameObject go = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(Pickable), collider);
        go.GetComponent<Piece>().m_name = "$piece_" + name.ToLowerInvariant();
        return go;
    }
}
