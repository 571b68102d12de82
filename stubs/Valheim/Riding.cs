// Stand-in for Valheim's riding saddles: a tamed animal's saddle item, put on by using it on the animal,
// kept as a flag on its world object, and dropped again as an item or on its death; and the Lox's saddle.
using UnityEngine;

public static partial class ZDOVars
{
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
}

public partial class Tameable
{
    public ItemDrop m_saddleItem;

    public bool HaveSaddle() { return m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash); }

    // An item used on the tamed animal: its saddle goes on.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_saddleItem == null || !m_character.IsTamed() || HaveSaddle() || item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        user.GetInventory().RemoveItem(item);
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        return true;
    }

    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        SpawnSaddle((userPoint - transform.position).normalized);
        return true;
    }

    // A saddled animal that dies leaves its saddle.
    private void OnDeath() { if (HaveSaddle()) SpawnSaddle(Vector3.zero); }

    private void SpawnSaddle(Vector3 flyDirection)
    {
        Instantiate(m_saddleItem.gameObject, transform.position + Vector3.up + flyDirection, Quaternion.identity);
    }
}

public static partial class Content
{
    internal static void Riding()
    {
        ZNetScene.instance.GetPrefab("Lox").GetComponent<Tameable>().m_saddleItem = Item("SaddleLox", ItemDrop.ItemData.ItemType.Misc, 1).GetComponent<ItemDrop>();
    }
}
