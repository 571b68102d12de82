// Stand-in for Valheim's network layer: packages with real bytes, world objects (ZDO) stored by hash, and
// routed calls delivered in this one process (a host: the server and its local player).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

/// <summary>
/// Calls carry their arguments as bytes. ZPackage.Args writes each value by its runtime type, and
/// the registered handler reads the values back by its declared type arguments in order, so a call
/// must pass exactly the types and order the handler was registered with. World objects live in one
/// ZDOMan keyed by ZDOID. ZNet, ZDOMan and ZRoutedRpc reach one another through their static
/// instance fields.
/// </summary>
public static class StringExtensionMethods
{
    // Valheim's stable string hash, the same on every machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public partial class ZPackage
{
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;
    private BinaryReader reader;

    public ZPackage() { writer = new BinaryWriter(stream, Encoding.UTF8); reader = new BinaryReader(stream, Encoding.UTF8); }
    public ZPackage(byte[] data) : this() { writer.Write(data); stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }

    public void Write(int v) { writer.Write(v); }
    public void Write(uint v) { writer.Write(v); }
    public void Write(long v) { writer.Write(v); }
    public void Write(ulong v) { writer.Write(v); }
    public void Write(float v) { writer.Write(v); }
    public void Write(double v) { writer.Write(v); }
    public void Write(bool v) { writer.Write(v); }
    public void Write(byte v) { writer.Write(v); }
    public void Write(string v) { writer.Write(v ?? ""); }
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Vector2i v) { writer.Write(v.x); writer.Write(v.y); }
    public void Write(Quaternion v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); writer.Write(v.w); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(ZPackage v) { Write(v.GetArray()); }

    public int ReadInt() { return reader.ReadInt32(); }
    public uint ReadUInt() { return reader.ReadUInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public double ReadDouble() { return reader.ReadDouble(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public byte ReadByte() { return reader.ReadByte(); }
    public string ReadString() { return reader.ReadString(); }
    public byte[] ReadByteArray() { return reader.ReadBytes(reader.ReadInt32()); }
    public Vector3 ReadVector3() { return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    public Vector2i ReadVector2i() { return new Vector2i(reader.ReadInt32(), reader.ReadInt32()); }
    public Quaternion ReadQuaternion() { return new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }
    public ZDOID ReadZDOID() { return new ZDOID(reader.ReadInt64(), reader.ReadUInt32()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }

    public byte[] GetArray() { writer.Flush(); return stream.ToArray(); }
    public string GetBase64() { return Convert.ToBase64String(GetArray()); }
    public void SetPos(int pos) { stream.Position = pos; }
    public int Size() { writer.Flush(); return (int)stream.Length; }
    public void Clear() { stream.SetLength(0); }

    // Writes the arguments of a call, as the game does for its RPCs.
    internal static ZPackage Args(object[] args)
    {
        ZPackage pkg = new ZPackage();
        foreach (object a in args)
        {
            switch (a)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case HitData v: ZPackage h = new ZPackage(); v.Serialize(h); pkg.Write(h); break;
                default: throw new ArgumentException("cannot send " + a?.GetType());
            }
        }
        pkg.SetPos(0);
        return pkg;
    }

    internal object Read(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(uint)) return ReadUInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(double)) return ReadDouble();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(Vector3)) return ReadVector3();
        if (t == typeof(Quaternion)) return ReadQuaternion();
        if (t == typeof(ZDOID)) return ReadZDOID();
        if (t == typeof(ZPackage)) return ReadPackage();
        if (t == typeof(HitData)) { HitData h = new HitData(); h.Deserialize(ReadPackage()); return h; }
        throw new ArgumentException("cannot read " + t);
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static Vector2i zero { get { return new Vector2i(0, 0); } }
    public bool Equals(Vector2i o) { return x == o.x && y == o.y; }
    public override bool Equals(object o) { return o is Vector2i v && Equals(v); }
    public override int GetHashCode() { return HashCode.Combine(x, y); }
    public static bool operator ==(Vector2i a, Vector2i b) { return a.Equals(b); }
    public static bool operator !=(Vector2i a, Vector2i b) { return !a.Equals(b); }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() { return UserID == 0L && ID == 0u; }
    public bool Equals(ZDOID o) { return UserID == o.UserID && ID == o.ID; }
    public override bool Equals(object o) { return o is ZDOID z && Equals(z); }
    public override int GetHashCode() { return HashCode.Combine(UserID, ID); }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.Equals(b); }
    public static bool operator !=(ZDOID a, ZDOID b) { return !a.Equals(b); }
    public override string ToString() { return UserID + ":" + ID; }
}

public partial class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> values = new Dictionary<int, object>();
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private int prefab;
    private long owner;
    public bool Persistent, Distant;
    public ZDO.ObjectType Type;
    public uint DataRevision;
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public bool IsValid() { return ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_uid) == this; }
    public int GetPrefab() { return prefab; }
    public void SetPrefab(int hash) { prefab = hash; }
    public Vector3 GetPosition() { return position; }
    public void SetPosition(Vector3 p) { position = p; }
    public Quaternion GetRotation() { return rotation; }
    public void SetRotation(Quaternion r) { rotation = r; }
    public long GetOwner() { return owner; }
    public void SetOwner(long uid) { owner = uid; }
    public bool HasOwner() { return owner != 0L; }
    public bool IsOwner() { return owner == ZDOMan.GetSessionID(); }

    private void Put(int hash, object value) { values[hash] = value; DataRevision++; }
    private T Get<T>(int hash, T fallback) { return values.TryGetValue(hash, out object v) && v is T t ? t : fallback; }

    public void Set(int hash, int v) { Put(hash, v); }
    public void Set(int hash, float v) { Put(hash, v); }
    public void Set(int hash, long v) { Put(hash, v); }
    public void Set(int hash, bool v) { Put(hash, v ? 1 : 0); }
    public void Set(int hash, string v) { Put(hash, v); }
    public void Set(int hash, Vector3 v) { Put(hash, v); }
    public void Set(int hash, Quaternion v) { Put(hash, v); }
    public void Set(int hash, byte[] v) { Put(hash, v); }
    public void Set(int hash, ZDOID v) { Put(hash, v.UserID); values[hash ^ 0x5a5a5a5a] = (long)v.ID; }
    public void Set(string name, int v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, float v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, long v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, bool v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, string v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, Vector3 v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, Quaternion v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, byte[] v) { Set(name.GetStableHashCode(), v); }
    public void Set(string name, ZDOID v) { Set(name.GetStableHashCode(), v); }

    public int GetInt(int hash, int fallback = 0) { return Get(hash, fallback); }
    public float GetFloat(int hash, float fallback = 0f) { return Get(hash, fallback); }
    public long GetLong(int hash, long fallback = 0L) { return Get(hash, fallback); }
    public bool GetBool(int hash, bool fallback = false) { return values.TryGetValue(hash, out object v) && v is int i ? i != 0 : fallback; }
    public string GetString(int hash, string fallback = "") { return Get(hash, fallback); }
    public Vector3 GetVec3(int hash, Vector3 fallback) { return Get(hash, fallback); }
    public Quaternion GetQuaternion(int hash, Quaternion fallback) { return Get(hash, fallback); }
    public byte[] GetByteArray(int hash, byte[] fallback = null) { return Get(hash, fallback); }
    public ZDOID GetZDOID(int hash) { return values.ContainsKey(hash) ? new ZDOID(GetLong(hash), (uint)Get(hash ^ 0x5a5a5a5a, 0L)) : ZDOID.None; }
    public int GetInt(string name, int fallback = 0) { return GetInt(name.GetStableHashCode(), fallback); }
    public float GetFloat(string name, float fallback = 0f) { return GetFloat(name.GetStableHashCode(), fallback); }
    public long GetLong(string name, long fallback = 0L) { return GetLong(name.GetStableHashCode(), fallback); }
    public bool GetBool(string name, bool fallback = false) { return GetBool(name.GetStableHashCode(), fallback); }
    public string GetString(string name, string fallback = "") { return GetString(name.GetStableHashCode(), fallback); }
    public Vector3 GetVec3(string name, Vector3 fallback) { return GetVec3(name.GetStableHashCode(), fallback); }
    public Quaternion GetQuaternion(string name, Quaternion fallback) { return GetQuaternion(name.GetStableHashCode(), fallback); }
    public byte[] GetByteArray(string name, byte[] fallback = null) { return GetByteArray(name.GetStableHashCode(), fallback); }
    public ZDOID GetZDOID(string name) { return GetZDOID(name.GetStableHashCode()); }
    public bool GetInt(int hash, out int v) { bool ok = values.TryGetValue(hash, out object o) && o is int; v = ok ? (int)o : 0; return ok; }
    public bool GetFloat(int hash, out float v) { bool ok = values.TryGetValue(hash, out object o) && o is float; v = ok ? (float)o : 0f; return ok; }
    public bool GetString(int hash, out string v) { bool ok = values.TryGetValue(hash, out object o) && o is string; v = ok ? (string)o : ""; return ok; }

    internal IEnumerable<int> Keys { get { return values.Keys; } }
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint nextId = 1;
    private readonly long session;
    public Action<ZDO> m_onZDODestroyed;

    public ZDOMan(long session) { this.session = session; instance = this; }
    public static long GetSessionID() { return instance?.session ?? 0L; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(session, nextId++) };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(session);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) { return id.IsNone() ? null : objects.TryGetValue(id, out ZDO z) ? z : null; }
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !objects.Remove(zdo.m_uid)) return;
        m_onZDODestroyed?.Invoke(zdo);
    }
    /// <summary>
    /// Unlike the game, which walks the world a few sectors per call and advances index until it is
    /// done, this stub ignores index and appends every matching object in a single call, always
    /// returning true.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        zdos.AddRange(objects.Values.Where(z => z.GetPrefab() == hash));
        return true;
    }
}

public partial class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    // The other end of this connection; calls made here run its handlers.
    public ZRpc m_remote;

    public static void Connect(ZRpc a, ZRpc b) { a.m_remote = b; b.m_remote = a; }
    public void Register(string name, Action<ZRpc> f) { handlers[name] = (r, p) => f(r); }
    public void Register<T>(string name, Action<ZRpc, T> f) { handlers[name] = (r, p) => f(r, (T)p.Read(typeof(T))); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { handlers[name] = (r, p) => f(r, (T)p.Read(typeof(T)), (U)p.Read(typeof(U))); }
    public void Unregister(string name) { handlers.Remove(name); }
    /// <summary>
    /// With no remote set, the call runs this end's own handlers, and a name with no handler is
    /// dropped without notice. Unlike the game, nothing is sent over a connection.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        ZRpc target = m_remote ?? this;
        if (target.handlers.TryGetValue(method, out Action<ZRpc, ZPackage> h)) h(target, ZPackage.Args(parameters));
    }
}

public partial class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public bool m_server;
    public ZNetPeer(ZRpc rpc, long uid) { m_rpc = rpc; m_uid = uid; }
}

public partial class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<int, Action<long, ZPackage>> handlers = new Dictionary<int, Action<long, ZPackage>>();
    public Action<long> m_onNewPeer;

    /// <summary>
    /// The server flag is ignored here, unlike the game, which keeps it to decide how calls are
    /// routed.
    /// </summary>
    public ZRoutedRpc(bool server) { instance = this; }

    public void Register(string name, Action<long> f) { handlers[name.GetStableHashCode()] = (s, p) => f(s); }
    public void Register<T>(string name, Action<long, T> f) { handlers[name.GetStableHashCode()] = (s, p) => f(s, (T)p.Read(typeof(T))); }
    public void Register<T, U>(string name, Action<long, T, U> f) { handlers[name.GetStableHashCode()] = (s, p) => f(s, (T)p.Read(typeof(T)), (U)p.Read(typeof(U))); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { handlers[name.GetStableHashCode()] = (s, p) => f(s, (T)p.Read(typeof(T)), (U)p.Read(typeof(U)), (V)p.Read(typeof(V))); }
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) { handlers[name.GetStableHashCode()] = (s, p) => f(s, (T)p.Read(typeof(T)), (U)p.Read(typeof(U)), (V)p.Read(typeof(V)), (W)p.Read(typeof(W))); }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) { InvokeRoutedRPC(ZNet.GetUID(), methodName, parameters); }
    // Everyone in this process is one peer: the call reaches its handler whatever the target.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (handlers.TryGetValue(methodName.GetStableHashCode(), out Action<long, ZPackage> h)) h(ZNet.GetUID(), ZPackage.Args(parameters));
    }
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        if (targetZDO.IsNone()) { InvokeRoutedRPC(targetPeerID, methodName, parameters); return; }
        ZNetView view = ZNetScene.instance?.FindInstance(targetZDO);
        view?.HandleRoutedRPC(ZNet.GetUID(), methodName, ZPackage.Args(parameters));
    }
    // A peer came up; the game tells its listeners.
    public void AddPeer(ZNetPeer peer) { m_onNewPeer?.Invoke(peer.m_uid); }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static long m_sessionUid = 1L;
    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.Connected;
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() { return m_isServer; }
    public static long GetUID() { return ZDOMan.GetSessionID(); }
    public List<ZNetPeer> GetPeers() { return m_peers.ToList(); }
    public ZNetPeer GetPeer(long uid) { return m_peers.FirstOrDefault(p => p.m_uid == uid); }
    public ZNetPeer GetServerPeer() { return m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server); }
    public double GetTimeSeconds() { return Time.timeAsDouble; }

    // A connection came in (on the server) or was made (on a client).
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        ZRoutedRpc.instance?.AddPeer(peer);
    }
    // The connection was refused with this error.
    public void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
    }
}
