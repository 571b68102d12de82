// Stand-in for what a player does with his gear: the hotbar keys, the equip queue, crafting at a station
// and its extensions, death with the world's item rules and the grave; and the content that needs.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Player
{
    public GameObject m_tombstone;
    public CraftingStation m_currentStation;
    private readonly List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();

    // Keys 1 to 8 use the hotbar while no screen takes the input.
    private void Update()
    {
        if (this != m_localPlayer || InventoryGui.IsVisible()) return;
        for (int i = 1; i <= 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha0 + i)) UseHotbarItem(i);
        if (Input.GetKeyDown(KeyCode.E)) Interact(m_hovering, false, false);
    }

    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(null, item, false);
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item) { return item != null && m_equipQueue.Contains(item); }
    public void RemoveEquipAction(ItemDrop.ItemData item) { m_equipQueue.Remove(item); }

    public bool InInterior() { return transform.position.y > 3000f; }
    /// <summary>
    /// Always false in this stub, whereas the game's player reports true while the intro sequence
    /// plays.
    /// </summary>
    public bool InIntro() { return false; }

    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    public CraftingStation GetCurrentCraftingStation() { return m_currentStation != null ? m_currentStation : null; }

    // Enabled recipes made by hand or at the station in use.
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        CraftingStation station = GetCurrentCraftingStation();
        // Every enabled recipe counts as known here; the game lists only the recipes the player
        // has learned.
        foreach (Recipe r in ObjectDB.instance.m_recipes)
            if (r.m_enabled && r.m_item != null && (r.m_craftingStation == null || (station != null && station.m_name == r.m_craftingStation.m_name))) available.Add(r);
    }

    /// <summary>
    /// The discover flag is ignored in this stub; in the game it turns the check into whether the
    /// player has ever come across the materials.
    /// </summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        if (recipe.m_craftingStation != null)
        {
            CraftingStation station = GetCurrentCraftingStation();
            if (station == null || station.m_name != recipe.m_craftingStation.m_name || station.GetLevel() < recipe.m_minStationLevel + qualityLevel - 1) return false;
        }
        return recipe.m_resources.All(r => r.m_resItem == null || m_inventory.CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(qualityLevel));
    }

    // The world's rules for the backpack, then the grave.
    public override void OnDeath()
    {
        ZoneSystem world = ZoneSystem.instance;
        if (m_nview != null && m_nview.IsOwner() && world != null)
        {
            bool keep = world.GetGlobalKey(GlobalKeys.DeathKeepEquip), deleteUnequipped = world.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped);
            if (world.GetGlobalKey(GlobalKeys.DeathDeleteItems) || deleteUnequipped)
                foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
                    if (!item.m_shared.m_questItem && !((keep || deleteUnequipped) && item.m_equipped)) { UnequipItem(item, false); m_inventory.RemoveItem(item); }
            CreateTombStone();
        }
        base.OnDeath();
    }

    // Making the grave unequips all, unless the world keeps the equipment.
    public void CreateTombStone()
    {
        if (!ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip)) UnequipAllItems();
        if (m_inventory.NrOfItems() == 0 || m_tombstone == null) return;
        GameObject grave = Object.Instantiate(m_tombstone, GetCenterPoint(), transform.rotation);
        grave.GetComponent<Container>().GetInventory().MoveInventoryToGrave(m_inventory);
        grave.GetComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
    }
}

public partial class Inventory
{
    // Takes what the player loses on death: all but quest items and what stays equipped.
    public void MoveInventoryToGrave(Inventory original)
    {
        inventory.Clear();
        m_width = original.m_width;
        m_height = original.m_height;
        foreach (ItemDrop.ItemData item in original.inventory.Where(i => !i.m_shared.m_questItem && !i.m_equipped).ToList())
        {
            original.inventory.Remove(item);
            inventory.Add(item);
        }
        original.Changed();
        Changed();
    }

    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return;
        fromInventory.RemoveItem(item);
        AddItem(item);
    }

    public float SlotsUsedPercentage() { return (float)inventory.Count / (m_width * m_height) * 100f; }
}

public partial class CraftingStation : Interactable
{
    // One level, and one more for each extension of this station close by.
    public int GetLevel()
    {
        return 1 + Object.FindObjectsOfType<StationExtension>().Count(e => e.m_craftingStation != null && e.m_craftingStation.m_name == m_name
            && Vector3.Distance(e.transform.position, transform.position) <= e.m_maxStationDistance);
    }
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player) || player != Player.m_localPlayer) return false;
        player.SetCraftingStation(this);
        InventoryGui.instance?.Show(null);
        return true;
    }
}

public partial class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;
}

public static partial class Content
{
    internal static void Gear()
    {
        GameObject grave = Prefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
        grave.GetComponent<Container>().m_width = 8;
        grave.GetComponent<Container>().m_height = 4;
        ZNetScene.instance.GetPrefab("Player").GetComponent<Player>().m_tombstone = grave;
        GameObject ext = Prefab("piece_workbench_ext1", typeof(ZNetView), typeof(Piece), typeof(StationExtension), typeof(BoxCollider));
        ext.GetComponent<StationExtension>().m_craftingStation = ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
    }
}
