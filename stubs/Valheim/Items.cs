// Stand-in for Valheim's items, inventories and build pieces: a real grid that adds, removes, counts,
// saves and loads.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_itemData.m_dropPrefab == null && ZNetScene.instance != null) m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(ZNetScene.PrefabName(gameObject));
        if (m_nview != null && m_nview.GetZDO() != null) s_instances.Add(this);
    }
    private void OnDestroy() { s_instances.Remove(this); }
    public static List<ItemDrop> Instances() { return s_instances.Where(i => i).ToList(); }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    public bool Pickup(Humanoid character)
    {
        if (!character.GetInventory().AddItem(m_itemData)) return false;
        ZNetScene.instance.Destroy(gameObject);
        return true;
    }

    [Serializable]
    public partial class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft, AmmoNonEquipable, Trinket }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "", m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_variants, m_toolTier;
            public float m_weight = 1f, m_maxDurability = 100f, m_durabilityPerLevel = 50f, m_useDurabilityDrain = 1f;
            public bool m_useDurability, m_canBeReparied = true, m_destroyBroken = true, m_teleportable = true, m_questItem;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime, m_foodRegen;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public DamageTypes m_damages = new DamageTypes();
            public Skills.SkillType m_skillType;
            public SharedData Clone() { return (SharedData)MemberwiseClone(); }
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1, m_quality = 1, m_variant, m_worldLevel;
        public float m_durability = 100f;
        public long m_crafterID;
        public string m_crafterName = "";
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public float m_lastAttackTime;

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }
        public Sprite GetIcon() { return m_shared.m_icons.Length == 0 ? null : m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)]; }
        public float GetMaxDurability() { return GetMaxDurability(m_quality); }
        public float GetMaxDurability(int quality) { return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel; }
        public float GetDurabilityPercentage() { float max = GetMaxDurability(); return max == 0f ? 1f : Mathf.Clamp01(m_durability / max); }
        /// <summary>
        /// Only the description in this stub; the game's tooltip also lists the item's stats,
        /// quality and durability.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1) { return item.m_shared.m_description; }
    }
}

[Serializable]
public partial class Attack
{
    public AttackType m_attackType;
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }
}

public partial class Inventory
{
    private readonly string name;
    private readonly Sprite background;
    public int m_width, m_height;
    private readonly List<ItemDrop.ItemData> inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h) { this.name = name; background = bkg; m_width = w; m_height = h; }

    public string GetName() { return name; }
    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return inventory; }
    public int NrOfItems() { return inventory.Count; }
    public bool ContainsItem(ItemDrop.ItemData item) { return inventory.Contains(item); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y); }
    public int GetEmptySlots() { return m_width * m_height - inventory.Count; }
    public bool HaveEmptySlot() { return GetEmptySlots() > 0; }
    public void Changed() { m_onChanged?.Invoke(); }

    /// <summary>
    /// matchWorldLevel is ignored here, so items of every world level count; the game can leave out
    /// items below the world's level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        return inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);
    }
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        return inventory.FirstOrDefault(i => (isPrefabName ? i.m_dropPrefab?.name : i.m_shared.m_name) == name && (quality < 0 || i.m_quality == quality));
    }

    private Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int left = stack < 0 ? item.m_stack : stack;
        foreach (ItemDrop.ItemData i in inventory)
            if (i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality) left -= i.m_shared.m_maxStackSize - i.m_stack;
        return left <= 0 || GetEmptySlots() * item.m_shared.m_maxStackSize >= left;
    }

    // Fills existing stacks of the same item first, then free places.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData i in inventory.Where(i => i != item && i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize))
        {
            int move = Math.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += move; left -= move;
            if (left == 0) break;
        }
        while (left > 0)
        {
            Vector2i slot = FreeSlot().Value;
            ItemDrop.ItemData placed = left == item.m_stack ? item : item.Clone();
            placed.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
            placed.m_gridPos = slot;
            inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return true;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize) return false;
            at.m_stack += item.m_stack;
        }
        else
        {
            item.m_gridPos = pos;
            inventory.Add(item);
        }
        Changed();
        return true;
    }

    /// <summary>
    /// pickedUp and worldLevel are ignored in this stub, so the item keeps the prefab's world
    /// level; the game stores the given world level on the item.
    /// </summary>
    public ItemDrop.ItemData AddItem(string prefabName, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, int worldLevel = 0)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack; item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafterID; item.m_crafterName = crafterName;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item) ? item : null;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!inventory.Remove(item)) return false;
        Changed();
        return true;
    }
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) inventory.Remove(item);
        Changed();
        return true;
    }
    /// <summary>
    /// worldLevelBased is ignored in this stub, so stacks of any world level are taken.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData i in inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            int take = Math.Min(amount, i.m_stack);
            i.m_stack -= take; amount -= take;
            if (i.m_stack <= 0) inventory.Remove(i);
            if (amount <= 0) break;
        }
        Changed();
    }
    public void RemoveAll() { inventory.Clear(); Changed(); }

    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int amount, int x, int y)
    {
        // A whole stack onto a free place moves as it is.
        if (amount == item.m_stack && x >= 0 && y >= 0 && x < m_width && y < m_height && GetItemAt(x, y) == null)
        {
            from.RemoveItem(item);
            return AddItem(item, new Vector2i(x, y));
        }
        ItemDrop.ItemData moved = item.Clone();
        moved.m_stack = amount;
        if (!AddItem(moved, new Vector2i(x, y))) return false;
        from.RemoveItem(item, amount);
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(106);
        pkg.Write(inventory.Count);
        foreach (ItemDrop.ItemData i in inventory)
        {
            pkg.Write(i.m_dropPrefab != null ? i.m_dropPrefab.name : "");
            pkg.Write(i.m_stack); pkg.Write(i.m_durability); pkg.Write(i.m_gridPos); pkg.Write(i.m_equipped);
            pkg.Write(i.m_quality); pkg.Write(i.m_variant); pkg.Write(i.m_crafterID); pkg.Write(i.m_crafterName);
            pkg.Write(i.m_customData.Count);
            foreach (KeyValuePair<string, string> kv in i.m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(i.m_worldLevel);
        }
    }

    public void Load(ZPackage pkg)
    {
        // The version is read and dropped; the game reads older item layouts by it, so only data
        // in this stub's own layout loads here.
        pkg.ReadInt();
        int count = pkg.ReadInt();
        inventory.Clear();
        for (int n = 0; n < count; n++)
        {
            string prefab = pkg.ReadString();
            int stack = pkg.ReadInt(); float durability = pkg.ReadSingle(); Vector2i pos = pkg.ReadVector2i(); bool equipped = pkg.ReadBool();
            int quality = pkg.ReadInt(); int variant = pkg.ReadInt(); long crafter = pkg.ReadLong(); string crafterName = pkg.ReadString();
            Dictionary<string, string> data = new Dictionary<string, string>();
            int entries = pkg.ReadInt();
            for (int e = 0; e < entries; e++) data[pkg.ReadString()] = pkg.ReadString();
            int worldLevel = pkg.ReadInt();
            GameObject go = ObjectDB.instance?.GetItemPrefab(prefab);
            if (go == null) continue;
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go; item.m_stack = stack; item.m_durability = durability; item.m_gridPos = pos; item.m_equipped = equipped;
            item.m_quality = quality; item.m_variant = variant; item.m_crafterID = crafter; item.m_crafterName = crafterName;
            item.m_customData = data; item.m_worldLevel = worldLevel;
            inventory.Add(item);
        }
        Changed();
    }
}

public partial class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Feasts, Food, Meads, All = 100 }
    [Serializable]
    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1, m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) { return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel; }
    }

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    public string m_name = "", m_description = "";
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundOnly, m_cultivatedGroundOnly, m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public ZNetView m_nview;
    private long creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.GetZDO() != null) { s_allPieces.Add(this); creator = m_nview.GetZDO().GetLong("creator"); }
    }
    private void OnDestroy() { s_allPieces.Remove(this); }
    public static List<Piece> GetAllPiecesInRadius(Vector3 p, float radius) { return s_allPieces.Where(x => x && Vector3.Distance(x.transform.position, p) <= radius).ToList(); }
    public long GetCreator() { return creator; }
    public void SetCreator(long id) { creator = id; m_nview?.GetZDO()?.Set("creator", id); }
}

public partial class Plant : MonoBehaviour
{
    public string m_name = "";
    public float m_growTime = 10f, m_growTimeMax = 20f, m_growRadius = 0.5f, m_growRadiusVines, m_minScale = 1f, m_maxScale = 1f;
    public bool m_needCultivatedGround = true, m_destroyIfCantGrow;
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public static partial class Heightmap
{
    /// <summary>
    /// Heightmap is only a holder for this enum in the stub; in the game it is a component on each
    /// terrain chunk.
    /// </summary>
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
}

public partial class TeleportWorld : MonoBehaviour
{
    public ZNetView m_nview;
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public string GetText() { return m_nview?.GetZDO()?.GetString("tag") ?? ""; }
    /// <summary>
    /// Writes the tag straight into the ZDO; the game sends it through an RPC to the portal's
    /// owner.
    /// </summary>
    public void SetText(string text) { m_nview?.GetZDO()?.Set("tag", text); }
}
