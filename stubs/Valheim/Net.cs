// Stand-in for Valheim's networking (ZNet, ZDO, RPCs): plain working behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
    }

    public static ZNet instance;
    public bool m_isServer = true;
    public bool m_publicReferencePosition;
    public double m_netTime = 2040.0;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    public void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc();
        var self = new ZNetPeer(null, ZDOMan.GetSessionID());
        m_peers.Add(self);
        OnNewConnection(self);
    }

    public void Update() => m_netTime += Time.deltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
        m_peers.Clear();
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => m_isServer;

    public DateTime GetTime() => new DateTime((long)(m_netTime * 10000000.0));

    public double GetTimeSeconds() => m_netTime;

    public List<PlayerInfo> GetPlayerList()
    {
        m_players.Clear();
        Player p = Player.m_localPlayer;
        if (p != null)
            m_players.Add(new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.GetZDOID(), m_publicPosition = m_publicReferencePosition });
        return m_players;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public string m_playerName = "";

    public ZNetPeer(ISocket socket, long uid)
    {
        m_rpc = new ZRpc(socket);
        m_uid = uid;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    public int m_prefab;
    public long m_owner;
    private readonly Dictionary<int, object>[] m_values = { new Dictionary<int, object>(), new Dictionary<int, object>(), new Dictionary<int, object>(), new Dictionary<int, object>(), new Dictionary<int, object>() };

    public ZDO(ZDOID id, int prefab)
    {
        m_uid = id;
        m_prefab = prefab;
    }

    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => m_owner = uid;

    private void Put(int kind, int hash, object value) => m_values[kind][hash] = value;
    private T Take<T>(int kind, int hash, T defaultValue) => m_values[kind].TryGetValue(hash, out object v) ? (T)v : defaultValue;

    public void Set(int hash, float value) => Put(0, hash, value);
    public void Set(int hash, int value) => Put(1, hash, value);
    public void Set(int hash, long value) => Put(2, hash, value);
    public void Set(int hash, bool value) => Put(1, hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(3, hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public float GetFloat(int hash, float defaultValue = 0f) => Take(0, hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(1, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(2, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(1, hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Take(3, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    public static long s_sessionID = 1L;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public uint m_nextUid = 1U;

    public ZDOMan() => instance = this;

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    [NonSerialized]
    public ZDO m_zdo;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(Utils.GetPrefabName(gameObject).GetStableHashCode());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.GetSessionID());
    public void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo != null) ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (m_zdo != null) InvokeRPC(m_zdo.GetOwner(), method, parameters);
    }

    public void HandleRoutedRPC(long sender, int methodHash, ZPackage parameters)
    {
        if (m_functions.TryGetValue(methodHash, out Delegate f)) ZRpc.Call(f, sender, parameters);
    }
}

public class ZSyncTransform : MonoBehaviour
{
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            if (prefab != null) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    internal readonly List<object> m_refs = new List<object>();

    public ZPackage() : this(Array.Empty<byte>()) {}

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();
    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(ZPackage pkg) { byte[] data = pkg.GetArray(); m_writer.Write(data.Length); m_writer.Write(data); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc() => instance = this;

    private void Add(string name, Delegate f) => m_functions.TryAdd(name.GetStableHashCode(), f);
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.GetUID(), ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RouteRPC(ZNet.GetUID(), targetPeerID, targetZDO, methodName.GetStableHashCode(), ZRpc.Serialize(parameters));
    }

    public void RouteRPC(long sender, long target, ZDOID targetZDO, int methodHash, ZPackage parameters)
    {
        if (target == Everybody || target == ZNet.GetUID()) HandleRoutedRPC(sender, targetZDO, methodHash, parameters);
    }

    public void HandleRoutedRPC(long sender, ZDOID targetZDO, int methodHash, ZPackage parameters)
    {
        if (targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(methodHash, out Delegate f)) ZRpc.Call(f, sender, parameters);
            return;
        }
        ZNetView view = ZNetScene.instance?.FindInstance(ZDOMan.instance?.GetZDO(targetZDO));
        if (view != null) view.HandleRoutedRPC(sender, methodHash, parameters);
    }
}

public class ZRpc
{
    public ISocket m_socket;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRpc(ISocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;

    public void Invoke(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) Call(f, this, Serialize(parameters));
    }

    internal static ZPackage Serialize(object[] parameters)
    {
        var pkg = new ZPackage();
        foreach (object p in parameters)
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                default:
                    pkg.Write(pkg.m_refs.Count);
                    pkg.m_refs.Add(p?.GetType().GetMethod("Clone", Type.EmptyTypes)?.Invoke(p, null) ?? p);
                    break;
            }
        return pkg;
    }

    internal static void Call(Delegate f, object sender, ZPackage pkg)
    {
        var pars = f.GetType().GetMethod("Invoke").GetParameters();
        var args = new object[pars.Length];
        args[0] = sender;
        pkg.SetPos(0);
        for (int i = 1; i < pars.Length; i++)
        {
            Type t = pars[i].ParameterType;
            args[i] = t == typeof(int) ? pkg.ReadInt() : t == typeof(long) ? pkg.ReadLong() : t == typeof(float) ? pkg.ReadSingle()
                : t == typeof(bool) ? pkg.ReadBool() : t == typeof(string) ? pkg.ReadString() : t == typeof(Vector3) ? pkg.ReadVector3()
                : t == typeof(ZDOID) ? pkg.ReadZDOID() : t == typeof(ZPackage) ? pkg.ReadPackage() : pkg.m_refs[pkg.ReadInt()];
        }
        try
        {
            f.DynamicInvoke(args);
        }
        catch (System.Reflection.TargetInvocationException e)
        {
            System.Console.Error.WriteLine("RPC " + f.Method.Name + ": " + e.InnerException);
        }
    }
}
