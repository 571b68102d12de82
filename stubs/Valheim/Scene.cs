// Stand-in for Valheim's scene: network views on world objects, the prefab registry and its instantiation,
// the item database, zones and global keys.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
    /// <summary>
    /// Objects and views are linked through a static hand-off: CreateObject sets
    /// ZNetView.m_useInitZDO around Instantiate so the new view's Awake adopts that ZDO. A view
    /// woken without one creates and registers a fresh ZDO owned by this session.
    /// </summary>
    public bool m_persistent, m_distant, m_syncInitialScale;
    public ZDO.ObjectType m_type;
    internal ZDO m_zdo;
    private readonly Dictionary<int, Action<long, ZPackage>> handlers = new Dictionary<int, Action<long, ZPackage>>();
    // Set while a prefab is being instantiated for a given ZDO.
    internal static ZDO m_useInitZDO;
    // Set while a prefab is instantiated as a local object that gets no world object.
    public static bool m_forceDisableInit;

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null || ZNetScene.instance == null) return;
        m_zdo = m_useInitZDO;
        m_useInitZDO = null;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.PrefabName(gameObject).GetStableHashCode());
            m_zdo.Persistent = m_persistent; m_zdo.Distant = m_distant; m_zdo.Type = m_type;
            m_zdo.SetRotation(transform.rotation);
        }
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }
    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }
    public bool HasOwner() { return m_zdo != null && m_zdo.HasOwner(); }
    public void ClaimOwnership() { m_zdo?.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() { return ZNetScene.PrefabName(gameObject); }
    public void ResetZDO() { m_zdo = null; }
    public void Destroy() { ZNetScene.instance.Destroy(gameObject); }

    public void Register(string name, Action<long> f) { handlers[name.GetStableHashCode()] = (s, p) => f(s); }
    public void Register<T>(string name, Action<long, T> f) { handlers[name.GetStableHashCode()] = (s, p) => f(s, (T)p.Read(typeof(T))); }
    public void Register<T, U>(string name, Action<long, T, U> f) { handlers[name.GetStableHashCode()] = (s, p) => f(s, (T)p.Read(typeof(T)), (U)p.Read(typeof(U))); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { handlers[name.GetStableHashCode()] = (s, p) => f(s, (T)p.Read(typeof(T)), (U)p.Read(typeof(U)), (V)p.Read(typeof(V))); }
    public void Unregister(string name) { handlers.Remove(name.GetStableHashCode()); }

    public void InvokeRPC(string method, params object[] parameters) { InvokeRPC(ZRoutedRpc.Everybody, method, parameters); }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }
    internal void HandleRoutedRPC(long sender, string method, ZPackage pkg)
    {
        if (handlers.TryGetValue(method.GetStableHashCode(), out Action<long, ZPackage> h)) h(sender, pkg);
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    internal static string PrefabName(GameObject go)
    {
        string n = go.name;
        int i = n.IndexOf("(Clone)", StringComparison.Ordinal);
        return i >= 0 ? n.Substring(0, i) : n;
    }

    public void AddPrefab(GameObject prefab)
    {
        int hash = prefab.name.GetStableHashCode();
        if (m_namedPrefabs.ContainsKey(hash)) return;
        m_prefabs.Add(prefab);
        m_namedPrefabs[hash] = prefab;
    }
    public GameObject GetPrefab(string name) { return GetPrefab(name.GetStableHashCode()); }
    public GameObject GetPrefab(int hash) { return m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null; }

    internal void AddInstance(ZDO zdo, ZNetView view) { instances[zdo] = view; }
    public ZNetView FindInstance(ZDO zdo) { return zdo != null && instances.TryGetValue(zdo, out ZNetView v) && v ? v : null; }
    public ZNetView FindInstance(ZDOID id) { return FindInstance(ZDOMan.instance?.GetZDO(id)); }
    public GameObject FindInstance(ZDOID id, bool unused) { return FindInstance(id)?.gameObject; }
    public List<ZNetView> Instances() { return instances.Values.Where(v => v).ToList(); }

    // Brings a world object into the scene from its prefab.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.m_useInitZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = null;
        return go;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(i => i.name == name); }
    public GameObject GetItemPrefab(int hash) { return m_items.FirstOrDefault(i => i.name.GetStableHashCode() == hash); }
    public Recipe GetRecipe(ItemDrop.ItemData item) { return m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name); }
}

public partial class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public partial class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public partial class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public int NameHash() { return name.GetStableHashCode(); }
}

public enum GlobalKeys { NoBuildCost, DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, NoPortals, PlayerEvents, NoMap }

public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool GetGlobalKey(string key) { return globalKeys.Contains(key); }
    public bool GetGlobalKey(GlobalKeys key) { return globalKeys.Contains(key.ToString()); }
    public void SetGlobalKey(string key) { globalKeys.Add(key); }
    public void SetGlobalKey(GlobalKeys key) { globalKeys.Add(key.ToString()); }
    public void RemoveGlobalKey(string key) { globalKeys.Remove(key); }
    /// <summary>
    /// Always 0 here, unlike the game, which samples the terrain height at that point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) { return 0f; }
    /// <summary>
    /// Always succeeds with height 0 here, where the game can report that no ground was found.
    /// </summary>
    public bool GetGroundHeight(Vector3 p, out float height) { height = 0f; return true; }
}

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    // What was shown, newest last, for whoever looks at the screen.
    public readonly List<string> m_shown = new List<string>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// Unlike the game, nothing is drawn: type, amount and icon are ignored, and only the localized
    /// text is kept.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) { m_shown.Add(Localization.instance.Localize(text)); }
}

public partial class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> words = new Dictionary<string, string>();
    public void AddWord(string key, string text) { words[key] = text; }
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$(\w+)", m => words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
    }
    /// <summary>
    /// Fixed here; the game returns the language the player has chosen.
    /// </summary>
    public string GetSelectedLanguage() { return "German"; }
}
