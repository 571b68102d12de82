// Stand-in for Valheim's HUD and inventory screen: the hotbar whose element prefab mods copy, the inventory
// grids with their elements, clicks, drag and drop and quick moves, the crafting panel, durability bars,
// tooltips and UI groups; the chat and the console, only whether they take the keys. Plain data on the Unity
// UI stand-in, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class GuiBar : MonoBehaviour
{
    public float m_value = 1f;
    public Color m_color = Color.white, m_originalColor = Color.white;
    public void SetValue(float value) { m_value = Mathf.Clamp01(value); }
    public void SetColor(Color color) { m_color = color; }
    public void ResetColor() { m_color = m_originalColor; }
}

public partial class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

public partial class UIGroupHandler : MonoBehaviour
{
    public int m_groupPriority;
    private bool active = true;
    public void SetActive(bool value) { active = value; }
}

public partial class EffectList
{
    public GameObject[] m_effectPrefabs = new GameObject[0];
    /// <summary>
    /// Scale and variant are ignored here, so every listed prefab is instantiated unscaled; the
    /// game's effect list skips entries made for another variant and scales the ones that allow it.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return m_effectPrefabs.Where(p => p != null).Select(p => UnityEngine.Object.Instantiate(p, basePos, baseRot, baseParent)).ToArray();
    }
}

// The slot of a bar or grid as the game's prefabs build it.
internal static class GuiParts
{
    private static GameObject holder;

    internal static GameObject Slot(string name, params Type[] components)
    {
        if (holder == null) { holder = new GameObject("_GuiPrefabs"); holder.SetActive(false); }
        GameObject slot = new GameObject(name, typeof(RectTransform));
        slot.transform.SetParent(holder.transform, false);
        foreach (Type t in components) slot.AddComponent(t);
        Part(slot, "bkg", typeof(Image));
        Part(slot, "icon", typeof(Image));
        Part(slot, "durability", typeof(GuiBar));
        Part(slot, "amount", typeof(TextMeshProUGUI));
        Part(slot, "binding", typeof(TextMeshProUGUI));
        foreach (string mark in new[] { "equiped", "queued", "selected" }) Part(slot, mark, typeof(Image)).SetActive(false);
        return slot;
    }

    private static GameObject Part(GameObject slot, string name, Type component)
    {
        GameObject part = new GameObject(name, typeof(RectTransform), component);
        part.transform.SetParent(slot.transform, false);
        return part;
    }

    internal static RectTransform Child(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    private void Awake()
    {
        instance = this;
        m_rootObject = GuiParts.Child(transform, "hudroot").gameObject;
        RectTransform bar = GuiParts.Child(m_rootObject.transform, "HotKeyBar");
        bar.anchoredPosition = new Vector2(20f, -20f);
        bar.sizeDelta = new Vector2(560f, 70f);
        bar.gameObject.AddComponent<HotkeyBar>();
    }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() { instance = this; }
    /// <summary>
    /// Focus is only this flag in the stub; the game's chat has it while its input field is
    /// focused.
    /// </summary>
    public bool HasFocus() { return m_focused; }
}

public partial class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public partial class HotkeyBar : MonoBehaviour
{
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    private void Awake() { if (m_elementPrefab == null) m_elementPrefab = GuiParts.Slot("HotkeyElement", typeof(Button)); }
}

public partial class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public GuiBar m_durability;
        public GameObject m_equiped, m_queued;
        public UITooltip m_tooltip;
        public Button m_button;
        public bool m_used;
        public Vector2i Position { get { return m_pos; } }
        public Transform transform { get { return m_go.transform; } }
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public UIGroupHandler m_uiGroup;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onReleased, m_onRightClick;
    public Action<InventoryGrid, Vector2i> m_onEnter;
    public Action<Vector2i> OnMoveToLowerInventoryGrid, OnMoveToUpperInventoryGrid;
    public Action<InventoryGrid> OnSetTouchSelection;
    public Func<InventoryGrid, ItemDrop.ItemData, bool> CanDropDragOntoItem;
    public readonly List<Element> m_elements = new List<Element>();
    private Inventory m_inventory;

    private void Awake()
    {
        if (m_elementPrefab == null) m_elementPrefab = GuiParts.Slot("InventoryElement", typeof(Button), typeof(UITooltip));
        if (m_gridRoot == null) m_gridRoot = GuiParts.Child(transform, "GridRoot");
    }

    public Inventory GetInventory() { return m_inventory; }

    // One element per place of the inventory, filled with what lies there.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        if (m_elements.Count != width * height)
        {
            foreach (Transform child in m_gridRoot) UnityEngine.Object.Destroy(child.gameObject);
            m_elements.Clear();
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    GameObject go = UnityEngine.Object.Instantiate(m_elementPrefab, m_gridRoot);
                    go.transform.localPosition = new Vector3(x * m_elementSpace, -y * m_elementSpace, 0f);
                    m_elements.Add(new Element
                    {
                        m_pos = new Vector2i(x, y), m_go = go, m_icon = go.transform.Find("icon").GetComponent<Image>(),
                        m_amount = go.transform.Find("amount").GetComponent<TMP_Text>(), m_durability = go.transform.Find("durability").GetComponent<GuiBar>(),
                        m_equiped = go.transform.Find("equiped").gameObject, m_queued = go.transform.Find("queued").gameObject,
                        m_tooltip = go.GetComponent<UITooltip>(), m_button = go.GetComponent<Button>()
                    });
                }
        }
        foreach (Element e in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            e.m_used = item != null;
            e.m_icon.enabled = item != null;
            e.m_icon.sprite = item?.GetIcon();
            e.m_icon.color = item != null && item == dragItem ? Color.grey : Color.white;
            e.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
            e.m_equiped.SetActive(item != null && item.m_equipped);
            e.m_queued.SetActive(item != null && player != null && player.IsEquipActionQueued(item));
            e.m_durability.gameObject.SetActive(item != null && item.m_shared.m_useDurability && item.m_durability < item.GetMaxDurability());
            if (item != null) e.m_durability.SetValue(item.GetDurabilityPercentage());
            if (e.m_tooltip != null) e.m_tooltip.Set(item != null ? item.m_shared.m_name : "", item != null ? ItemDrop.ItemData.GetTooltip(item, item.m_quality, false, item.m_worldLevel) : "");
        }
    }

    // A left click on a place, with Shift to split a stack and Ctrl to move it at once.
    public void OnLeftClick(Vector2i pos)
    {
        Modifier mod = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? Modifier.Split
            : Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? Modifier.Move : Modifier.Select;
        m_onSelected?.Invoke(this, m_inventory?.GetItemAt(pos.x, pos.y), pos, mod);
    }

    // Puts what is dragged onto a place: stacks onto the same item, swaps a whole stack with another one.
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData at = m_inventory.GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        if (at != null && amount == item.m_stack && (at.m_shared.m_name != item.m_shared.m_name || at.m_quality != item.m_quality || at.m_shared.m_maxStackSize == 1))
        {
            Vector2i from = item.m_gridPos;
            fromInventory.RemoveItem(item);
            m_inventory.RemoveItem(at);
            fromInventory.AddItem(at, from);
            return m_inventory.AddItem(item, pos);
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public EffectList m_moveItemEffects = new EffectList();
    public List<Recipe> m_availableRecipes = new List<Recipe>();
    public Recipe m_craftRecipe;
    private bool visible;

    private void Awake()
    {
        instance = this;
        m_inventoryRoot = GuiParts.Child(transform, "root");
        m_playerGrid = GuiParts.Child(m_inventoryRoot, "PlayerGrid").gameObject.AddComponent<InventoryGrid>();
        m_containerGrid = GuiParts.Child(m_inventoryRoot, "ContainerGrid").gameObject.AddComponent<InventoryGrid>();
        foreach (InventoryGrid grid in new[] { m_playerGrid, m_containerGrid })
        {
            grid.m_onSelected = OnSelectedItem;
            grid.m_onRightClick = OnRightClickItem;
            grid.CanDropDragOntoItem = CanDropDragOntoItem;
        }
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() { return instance != null && instance.visible; }
    public void Show(Container container) { visible = true; m_currentContainer = container; }
    public void Hide()
    {
        visible = false;
        m_currentContainer = null;
        SetupDragItem(null, null, 1);
        if (Player.m_localPlayer != null) Player.m_localPlayer.SetCraftingStation(null);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!visible || player == null) return;
        UpdateInventory(player);
        if (m_currentContainer != null) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        m_availableRecipes.Clear();
        player.GetAvailableRecipes(ref m_availableRecipes);
    }

    public void UpdateInventory(Player player) { m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem); }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount) { m_dragItem = item; m_dragInventory = inventory; m_dragAmount = amount; }

    // A split stack cannot swap into another inventory's occupied place.
    public bool CanDropDragOntoItem(InventoryGrid grid, ItemDrop.ItemData item)
    {
        return m_dragItem == null || item == null || item == m_dragItem || grid.GetInventory() == m_dragInventory || m_dragAmount == m_dragItem.m_stack;
    }

    // A click on a place: drops what is dragged, moves a stack at once with Ctrl, or picks it up.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (m_dragItem != null)
        {
            if (!m_dragInventory.ContainsItem(m_dragItem)) { SetupDragItem(null, null, 1); return; }
            if ((grid.CanDropDragOntoItem == null || grid.CanDropDragOntoItem(grid, item)) && grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 1);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory from = grid.GetInventory();
            Inventory to = from == player.GetInventory() ? m_currentContainer?.GetInventory() : player.GetInventory();
            if (to == null || to == from) return;
            player.RemoveEquipAction(item);
            player.UnequipItem(item, true);
            to.MoveItemToThis(from, item);
            m_moveItemEffects.Create(transform.position, Quaternion.identity);
            return;
        }
        SetupDragItem(item, grid.GetInventory(), mod == InventoryGrid.Modifier.Split ? Mathf.Max(1, item.m_stack / 2) : item.m_stack);
    }

    public void OnReleasedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (m_dragItem != null && item != m_dragItem) OnSelectedItem(grid, item, pos, InventoryGrid.Modifier.Select);
    }

    private void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (item != null && Player.m_localPlayer != null) Player.m_localPlayer.UseItem(grid.GetInventory(), item, true);
    }

    // The crafting panel: a click on a listed recipe, then on the craft button.
    public void SetRecipe(int index) { m_craftRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : null; }
    /// <summary>
    /// Crafts at once, always at quality 1; the game starts a crafting timer and adds the item only
    /// when it runs out.
    /// </summary>
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (player == null || m_craftRecipe == null || !m_availableRecipes.Contains(m_craftRecipe) || !player.HaveRequirements(m_craftRecipe, false, 1)) return;
        if (!player.GetInventory().CanAddItem(m_craftRecipe.m_item.m_itemData, m_craftRecipe.m_amount)) return;
        player.ConsumeResources(m_craftRecipe.m_resources, 1);
        player.GetInventory().AddItem(m_craftRecipe.m_item.gameObject.name, m_craftRecipe.m_amount, 1, 0, player.GetPlayerID(), player.GetPlayerName());
    }
}
