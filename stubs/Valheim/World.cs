// Stand-in for Valheim's world systems that the animals and the courier reach: weather and music overrides,
// random events and their spawns, carts and containers, graves, ragdolls, guard stones, enemy huds, the
// game's event rate and small helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public string m_debugEnv = "";
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    // The weather that applies instead of the world's own: a forced one, or a running event's.
    public string GetEnvironmentOverride()
    {
        if (!string.IsNullOrEmpty(m_debugEnv)) return m_debugEnv;
        RandomEvent ev = RandEventSystem.instance?.GetCurrentRandomEvent();
        return ev != null && !string.IsNullOrEmpty(ev.m_forceEnvironment) ? ev.m_forceEnvironment : null;
    }
}

public partial class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    [Serializable]
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_volume = 1f, m_fadeInTime = 3f;
        public bool m_alwaysFadeout, m_loop, m_resume, m_enabled = true, m_ambientMusic;
    }
    public List<NamedMusic> m_music = new List<NamedMusic>();
    public Dictionary<int, NamedMusic> m_musicHashes = new Dictionary<int, NamedMusic>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

[Serializable]
public partial class RandomEvent
{
    public string m_name = "";
    public bool m_enabled = true, m_devDisabled, m_random = true, m_nearBaseOnly = true, m_pauseIfNoPlayerInArea = true;
    public float m_duration = 60f, m_eventRange = 60f, m_spawnerDelay;
    public Heightmap.Biome m_biome = Heightmap.Biome.All;
    public List<string> m_requiredGlobalKeys = new List<string>(), m_notRequiredGlobalKeys = new List<string>();
    public string m_startMessage = "", m_endMessage = "", m_forceMusic = "", m_forceEnvironment = "";
    public List<SpawnSystem.SpawnData> m_spawn = new List<SpawnSystem.SpawnData>();
    [NonSerialized] public Vector3 m_pos;
    [NonSerialized] public float m_time;
    public RandomEvent Clone() { RandomEvent copy = (RandomEvent)MemberwiseClone(); copy.m_spawn = new List<SpawnSystem.SpawnData>(m_spawn); return copy; }
}

public partial class SpawnSystem : MonoBehaviour
{
    [Serializable]
    public class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true, m_spawnAtDay = true, m_spawnAtNight = true, m_inForest = true, m_outsideForest = true;
        public bool m_canSpawnCloseToPlayer, m_insidePlayerBase, m_huntPlayer;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_maxSpawned = 1, m_groupSizeMin = 1, m_groupSizeMax = 1, m_minLevel = 1, m_maxLevel = 1;
        public float m_spawnInterval = 4f, m_spawnChance = 100f, m_spawnDistance = 10f, m_spawnRadiusMin, m_spawnRadiusMax;
        public float m_groupRadius = 3f, m_minAltitude = -1000f, m_maxAltitude = 1000f, m_maxTilt = 35f, m_groundOffset = 0.5f;
    }
}

public static partial class Heightmap
{
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
    // The stand-in world has one biome everywhere.
    public static Biome FindBiome(Vector3 point) { return Biome.Meadows; }
}

public partial class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public struct PlayerEventData { public Vector3 position; public HashSet<string> possibleEvents; public Heightmap.Biome baseBiome; }
    public static List<PlayerEventData> s_playerEventDatas = new List<PlayerEventData>();
    public List<RandomEvent> m_events = new List<RandomEvent>();
    private RandomEvent current;

    public void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void Update()
    {
        if (current == null) return;
        current.m_time += Time.deltaTime;
        if (current.m_time >= current.m_duration) SetRandomEvent(null, Vector3.zero);
    }

    // What each player could meet: the events whose global keys the world has.
    public static void RefreshPlayerEventData()
    {
        s_playerEventDatas.Clear();
        foreach (Player p in Player.GetAllPlayers())
        {
            HashSet<string> possible = new HashSet<string>(instance == null ? new string[0] : instance.m_events.Where(e => instance.HaveGlobalKeys(e)).Select(e => e.m_name));
            s_playerEventDatas.Add(new PlayerEventData { position = p.transform.position, possibleEvents = possible, baseBiome = Heightmap.FindBiome(p.transform.position) });
        }
    }
    public RandomEvent GetCurrentRandomEvent() { return current; }
    public RandomEvent GetEvent(string name) { return m_events.FirstOrDefault(e => e.m_name == name); }
    public void SetRandomEvent(RandomEvent ev, Vector3 pos)
    {
        if (current != null && !string.IsNullOrEmpty(current.m_endMessage)) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, current.m_endMessage);
        current = ev?.Clone();
        if (current == null) return;
        current.m_pos = pos;
        current.m_time = 0f;
        if (!string.IsNullOrEmpty(current.m_startMessage)) MessageHud.instance?.ShowMessage(MessageHud.MessageType.Center, current.m_startMessage);
    }
    public bool HaveGlobalKeys(RandomEvent ev, List<PlayerEventData> players) { return HaveGlobalKeys(ev); }
    private bool HaveGlobalKeys(RandomEvent ev)
    {
        ZoneSystem zs = ZoneSystem.instance;
        if (zs == null) return ev.m_requiredGlobalKeys.Count == 0;
        return ev.m_requiredGlobalKeys.All(zs.GetGlobalKey) && !ev.m_notRequiredGlobalKeys.Any(zs.GetGlobalKey);
    }
    public bool InValidBiome(RandomEvent ev, Vector3 point) { return (ev.m_biome & Heightmap.FindBiome(point)) != 0; }
    public string GetMusicOverride() { return current != null && !string.IsNullOrEmpty(current.m_forceMusic) ? current.m_forceMusic : null; }
}

public partial class Game : MonoBehaviour
{
    public static Game instance;
    // The world setting for raids: 0 switches them off.
    public static float m_eventRate = 1f;
    private void Awake() { instance = this; }
}

public static partial class Utils
{
    public static float DistanceXZ(Vector3 a, Vector3 b) { float dx = a.x - b.x, dz = a.z - b.z; return Mathf.Sqrt(dx * dx + dz * dz); }
}

public static partial class ZDOVars
{
    public static readonly int s_bossCount = "bosscount".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public partial class ZDO
{
    // The game lets a non-owner write with this flag; the stand-in has no owner check to pass.
    public void Set(int hash, int v, bool okForNotOwner) { Set(hash, v); }
}

public partial class ZDOMan
{
    public Dictionary<ZDOID, ZDO> m_objectsByID { get { return objects; } }
}

public partial class ZRoutedRpc
{
    public long GetServerPeerID() { return ZNet.instance != null && !ZNet.instance.IsServer() ? ZNet.instance.GetServerPeer()?.m_uid ?? 0L : ZNet.GetUID(); }
    public void Register<T, U, V, W, X, Y>(string name, Action<long, T, U, V, W, X, Y> f)
    {
        handlers[name.GetStableHashCode()] = (s, p) => f(s, (T)p.Read(typeof(T)), (U)p.Read(typeof(U)), (V)p.Read(typeof(V)), (W)p.Read(typeof(W)), (X)p.Read(typeof(X)), (Y)p.Read(typeof(Y)));
    }
}

public partial class ZNet
{
    // The world objects of the players that are there.
    public List<ZDO> GetAllCharacterZDOS()
    {
        return Player.GetAllPlayers().Select(p => p.m_nview != null ? p.m_nview.GetZDO() : null).Where(z => z != null).ToList();
    }
}

public partial class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public bool m_checkGuardStone;
    public ZNetView m_nview;
    private Inventory m_inventory;
    private static readonly int s_itemsHash = "items".GetStableHashCode();

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        if (m_nview != null && m_nview.GetZDO() != null) Load();
        m_inventory.m_onChanged += Save;
    }
    public Inventory GetInventory() { return m_inventory; }
    // The items live in the container's world object.
    public void Load()
    {
        string data = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(s_itemsHash, "") : "";
        if (data.Length == 0) return;
        Action changed = m_inventory.m_onChanged;
        m_inventory.m_onChanged = null;
        m_inventory.Load(new ZPackage(data));
        m_inventory.m_onChanged = changed;
    }
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(s_itemsHash, pkg.GetBase64());
    }
    public bool CheckAccess(long playerID) { return PrivateArea.CheckAccess(transform.position, 0f, false, false, playerID); }
    /// <summary>
    /// Nothing here ever sets inUse, so IsInUse always gives false and a cart only counts as in use
    /// through m_attachedTo; in the game a container is in use while a player has it open.
    /// </summary>
    private bool inUse;
    public bool IsInUse() { return inUse; }
}

public partial class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    private void Awake() { s_allAreas.Add(this); }
    private void OnDestroy() { s_allAreas.Remove(this); }

    // False inside an active ward whose owner did not permit the player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        return CheckAccess(point, radius, flash, wardCheck, Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
    }
    /// <summary>
    /// The flash and wardCheck arguments change nothing here; in the game a denied check with flash
    /// set makes the ward flash.
    /// </summary>
    internal static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck, long playerID)
    {
        foreach (PrivateArea area in s_allAreas)
        {
            if (!area || !area.m_enabled || Vector3.Distance(area.transform.position, point) > area.m_radius + radius) continue;
            Piece piece = area.GetComponent<Piece>();
            if ((piece == null || piece.GetCreator() != playerID) && !area.m_permitted.Contains(playerID)) return false;
        }
        return true;
    }
}

public partial class Vagon : MonoBehaviour
{
    public static readonly List<Vagon> m_instances = new List<Vagon>();
    public ZNetView m_nview;
    public Container m_container;
    // Who pulls the cart, if anyone.
    public Character m_attachedTo;
    private void Awake() { m_nview = GetComponent<ZNetView>(); m_container = GetComponentInChildren<Container>(); m_instances.Add(this); }
    private void OnDestroy() { m_instances.Remove(this); }
    public bool InUse() { return m_attachedTo != null || (m_container != null && m_container.IsInUse()); }
}

public partial class TombStone : MonoBehaviour
{
    public ZNetView m_nview;
    private static readonly int s_ownerHash = "owner".GetStableHashCode(), s_ownerNameHash = "ownerName".GetStableHashCode();
    private void Awake() { m_nview = GetComponent<ZNetView>(); }
    public void Setup(string ownerName, long ownerUID)
    {
        m_nview.GetZDO().Set(s_ownerHash, ownerUID);
        m_nview.GetZDO().Set(s_ownerNameHash, ownerName);
    }
    public long GetOwner() { return m_nview.GetZDO().GetLong(s_ownerHash); }
}

// Young that grow up and eggs that hatch, each into its grown prefab.
public partial class Growup : MonoBehaviour { public float m_growTime = 60f; public GameObject m_grownPrefab; }
public partial class EggGrow : MonoBehaviour { public float m_growTime = 60f; public GameObject m_grownPrefab; }

public partial class Ragdoll : MonoBehaviour
{
    public ZNetView m_nview;
    public void Awake() { m_nview = GetComponent<ZNetView>(); }
}

public partial class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public class HudData { public Character m_character; public GameObject m_gui; }
    public GameObject m_baseHud, m_baseHudBoss;
    public float m_maxShowDistance = 10f;
    public Dictionary<Character, HudData> m_huds = new Dictionary<Character, HudData>();

    private void Awake()
    {
        instance = this;
        m_baseHud = new GameObject("BaseHud", typeof(RectTransform));
        m_baseHud.transform.SetParent(transform, false);
        m_baseHudBoss = new GameObject("BaseHudBoss", typeof(RectTransform));
        m_baseHudBoss.transform.SetParent(transform, false);
        ((RectTransform)m_baseHudBoss.transform).sizeDelta = new Vector2(600f, 50f);
    }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate() { if (Player.m_localPlayer != null) UpdateHuds(Player.m_localPlayer, Time.deltaTime); }

    // Bosses always get a bar, others while near the player; the bars of the gone are dropped.
    public void UpdateHuds(Player player, float dt)
    {
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == player || c.IsDead() || m_huds.ContainsKey(c)) continue;
            if (!c.IsBoss() && Vector3.Distance(c.transform.position, player.transform.position) > m_maxShowDistance) continue;
            // Each bar is a new empty object placed beside the templates; the game instead makes
            // every bar as a copy of the matching template, with name and health.
            GameObject gui = new GameObject("hud_" + c.m_name, typeof(RectTransform));
            gui.transform.SetParent((c.IsBoss() ? m_baseHudBoss : m_baseHud).transform.parent, false);
            m_huds[c] = new HudData { m_character = c, m_gui = gui };
        }
        foreach (KeyValuePair<Character, HudData> hud in m_huds.ToList())
        {
            if (hud.Key != null && !hud.Key.IsDead()) continue;
            UnityEngine.Object.Destroy(hud.Value.m_gui);
            m_huds.Remove(hud.Key);
        }
    }
}
