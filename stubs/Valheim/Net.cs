// Stand-in for Valheim's networking (ZNet, ZDO, RPCs): plain working behaviour written from the mod's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

// One TCP connection on the loopback: each ZPackage goes as its length and its bytes; reads are polled from the main thread.
public class ZSocket : ISocket
{
    readonly TcpClient m_tcp;
    readonly List<byte> m_recv = new List<byte>();
    readonly string m_host;
    bool m_closed;

    public ZSocket(TcpClient tcp)
    {
        m_tcp = tcp;
        tcp.NoDelay = true;
        m_host = tcp.Client.RemoteEndPoint?.ToString() ?? "";
    }

    public string GetHostName() => m_host;
    public bool IsConnected() => !m_closed;
    public void Close() { m_closed = true; m_tcp.Close(); }

    public void Send(ZPackage pkg)
    {
        byte[] data = pkg.GetArray();
        try { m_tcp.GetStream().Write(BitConverter.GetBytes(data.Length)); m_tcp.GetStream().Write(data); }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException) { m_closed = true; }
    }

    public ZPackage Recv()
    {
        try
        {
            var buf = new byte[8192];
            while (!m_closed && m_tcp.Available > 0) m_recv.AddRange(new ArraySegment<byte>(buf, 0, m_tcp.GetStream().Read(buf, 0, buf.Length)));
            if (!m_closed && m_tcp.Client.Poll(0, SelectMode.SelectRead) && m_tcp.Available == 0) m_closed = true;
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException || e is InvalidOperationException) { m_closed = true; }
        if (m_recv.Count < 4) return null;
        int length = BitConverter.ToInt32(m_recv.GetRange(0, 4).ToArray(), 0);
        if (m_recv.Count < 4 + length) return null;
        byte[] data = m_recv.GetRange(4, length).ToArray();
        m_recv.RemoveRange(0, 4 + length);
        return new ZPackage(data);
    }
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
    }

    public static ZNet instance;
    static string s_serverHost;
    static int s_serverPort;
    static ConnectionStatus s_connectionStatus;
    public bool m_isServer = true;
    public bool m_publicReferencePosition;
    public double m_netTime = 2040.0;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    TcpListener m_listener;
    bool m_sentPeerInfo;
    float m_nextSend;

    // Set before the world loads: this game joins the one hosted there instead of being its own server.
    public static void SetServerHost(string host, int port) => (s_serverHost, s_serverPort) = (host, port);

    public static ConnectionStatus GetConnectionStatus() => s_connectionStatus;

    public void Awake()
    {
        instance = this;
        m_isServer = s_serverHost == null;
        if (!m_isServer) ZDOMan.s_sessionID = new System.Random().NextInt64(2L, long.MaxValue);   // each game its own peer id
        new ZDOMan();
        new ZRoutedRpc();
        if (m_isServer)
        {
            // The server in this stub keeps a peer with no socket for itself in m_peers, so its
            // own PeerInfo call reaches its local handler; in the game, m_peers holds only remote
            // connections.
            var self = new ZNetPeer(null, ZDOMan.GetSessionID());
            m_peers.Add(self);
            OnNewConnection(self);
            return;
        }
        s_connectionStatus = ConnectionStatus.Connecting;
        try
        {
            var server = new ZNetPeer(new ZSocket(new TcpClient(s_serverHost, s_serverPort)), 0L);
            m_peers.Add(server);
            s_connectionStatus = ConnectionStatus.Connected;
            OnNewConnection(server);
        }
        catch (SocketException e)
        {
            s_connectionStatus = ConnectionStatus.ErrorConnectFailed;
            Debug.LogWarning($"Could not connect to {s_serverHost}:{s_serverPort}: {e.Message}");
        }
    }

    // The server opens to other games on this address (port 0: any free one); returns the port it listens on.
    public int OpenServer(string host, int port)
    {
        m_listener = new TcpListener(System.Net.IPAddress.Parse(host), port);
        m_listener.Start();
        return ((System.Net.IPEndPoint)m_listener.LocalEndpoint).Port;
    }

    // Stops listening and drops every connected game.
    public void CloseServer()
    {
        m_listener?.Stop();
        m_listener = null;
        foreach (ZNetPeer peer in m_peers.ToArray())
            if (peer.m_socket != null) Disconnect(peer);
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        while (m_listener != null && m_listener.Pending())
        {
            var peer = new ZNetPeer(new ZSocket(m_listener.AcceptTcpClient()), 0L);
            m_peers.Add(peer);
            OnNewConnection(peer);
        }
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            if (peer.m_socket == null) continue;
            peer.m_rpc.Update();
            if (!peer.m_socket.IsConnected()) Disconnect(peer);
        }
        Player me = Player.m_localPlayer;
        if (instance != this || me == null || me.GetZDO() == null) return;
        if (!m_isServer && !m_sentPeerInfo && m_peers.Count > 0)
        {
            m_sentPeerInfo = true;
            m_peers[0].m_rpc.Invoke("PeerInfo", PeerInfo());
        }
        if (Time.time < m_nextSend || !m_peers.Exists(p => p.m_socket != null)) return;
        m_nextSend = Time.time + 0.1f;
        // Our player's object and the values published on it go to the other games; the server also sends who is on.
        ZDO zdo = me.GetZDO();
        zdo.Set("playerName", me.GetPlayerName());
        zdo.Set("playerID", me.GetPlayerID());
        var data = new ZPackage();
        data.Write(zdo.m_uid);
        data.Write(me.transform.position);
        data.Write(m_publicReferencePosition);
        zdo.Serialize(data);
        var list = new ZPackage();
        list.Write(GetPlayerList().Count);
        foreach (PlayerInfo info in m_players) { list.Write(info.m_name); list.Write(info.m_characterID); list.Write(info.m_publicPosition); }
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer.m_socket == null) continue;
            peer.m_rpc.Invoke("PlayerData", data);
            if (m_isServer) peer.m_rpc.Invoke("PlayerList", list);
        }
    }

    ZPackage PeerInfo()
    {
        var pkg = new ZPackage();
        pkg.Write(ZDOMan.GetSessionID());
        pkg.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "");
        return pkg;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (peer.m_socket == null) return;
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
        peer.m_rpc.Register<ZPackage>("PlayerData", RPC_PlayerData);
        peer.m_rpc.Register<ZPackage>("PlayerList", RPC_PlayerList);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        if (m_isServer && peer.m_socket != null) rpc.Invoke("PeerInfo", PeerInfo());
    }

    // The server turned this game away: back to the start screen, which tells why.
    void RPC_Error(ZRpc rpc, int error)
    {
        s_connectionStatus = (ConnectionStatus)error;
        Debug.LogWarning("Connection failed: " + s_connectionStatus);
        GetPeer(rpc)?.m_socket.Close();
    }

    // A game the server has not taken in (its PeerInfo turned away) has no say in this world.
    bool Unknown(ZRpc rpc) => m_isServer && GetPeer(rpc)?.m_uid == 0L;

    void RPC_RoutedRPC(ZRpc rpc, ZPackage pkg)
    {
        if (Unknown(rpc)) return;
        long sender = pkg.ReadLong(), target = pkg.ReadLong();
        ZDOID zdo = pkg.ReadZDOID();
        int method = pkg.ReadInt();
        ZPackage parameters = pkg.ReadPackage();
        if (m_isServer) ZRoutedRpc.instance?.RouteRPC(sender, target, zdo, method, parameters);
        else ZRoutedRpc.instance?.HandleRoutedRPC(sender, zdo, method, parameters);
    }

    // Another game's player: its object here mirrors the position and the values published on it there.
    void RPC_PlayerData(ZRpc rpc, ZPackage pkg)
    {
        if (Unknown(rpc)) return;
        ZDOID id = pkg.ReadZDOID();
        Vector3 pos = pkg.ReadVector3();
        bool publicPosition = pkg.ReadBool();
        if (id.UserID == ZDOMan.GetSessionID() || ZDOMan.instance == null) return;
        ZNetPeer from = GetPeer(rpc);
        if (m_isServer)
        {
            (from.m_characterID, from.m_publicRefPos) = (id, publicPosition);
            foreach (ZNetPeer peer in m_peers)
                if (peer.m_socket != null && peer != from) peer.m_rpc.Invoke("PlayerData", pkg);
        }
        ZDO zdo = ZDOMan.instance.GetZDO(id);
        GameObject go = ZNetScene.instance?.FindInstance(id);
        if (go == null && ZNetScene.instance != null && Game.instance != null)
        {
            if (zdo == null) ZDOMan.instance.m_objectsByID[id] = zdo = new ZDO(id, "Player".GetStableHashCode()) { m_owner = id.UserID };
            Player local = Player.m_localPlayer;
            ZNetView.m_initZDO = zdo;
            go = Instantiate(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), pos, Quaternion.identity);
            (ZNetView.m_initZDO, Player.m_localPlayer) = (null, local);
        }
        if (go == null) return;
        zdo.Deserialize(pkg);
        go.transform.position = pos;
        var player = go.GetComponent<Player>();
        (player.m_playerName, player.m_playerID) = (zdo.GetString("playerName"), zdo.GetLong("playerID"));
    }

    void RPC_PlayerList(ZRpc rpc, ZPackage pkg)
    {
        m_players.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
            m_players.Add(new PlayerInfo { m_name = pkg.ReadString(), m_characterID = pkg.ReadZDOID(), m_publicPosition = pkg.ReadBool() });
        foreach (Player p in Player.GetAllPlayers().ToArray())
            if (p != Player.m_localPlayer && !m_players.Exists(i => i.m_characterID == p.GetZDOID())) RemovePlayer(p);
    }

    void RemovePlayer(Player p)
    {
        ZDO zdo = p.GetZDO();
        ZNetScene.instance?.Destroy(p.gameObject);
        if (zdo != null) ZDOMan.instance?.DestroyZDO(zdo);
    }

    void Disconnect(ZNetPeer peer)
    {
        peer.m_socket.Close();
        m_peers.Remove(peer);
        foreach (Player p in Player.GetAllPlayers().ToArray())
            if (p != Player.m_localPlayer && (!m_isServer || p.GetZDOID().UserID == peer.m_uid)) RemovePlayer(p);
        if (m_isServer) return;
        // The connection to the server is gone: this game leaves the world and the start screen tells why.
        if (s_connectionStatus == ConnectionStatus.Connected) s_connectionStatus = ConnectionStatus.ErrorDisconnected;
        Destroy(this);
        FejdStartup.instance?.ShowConnectError();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this) instance = null;
        m_listener?.Stop();
        foreach (ZNetPeer peer in m_peers) peer.m_socket?.Close();
        m_peers.Clear();
        ZRoutedRpc.instance = null;
        ZDOMan.instance = null;
    }

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.Find(p => p.m_rpc == rpc);

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => m_isServer;

    public DateTime GetTime() => new DateTime((long)(m_netTime * 10000000.0));

    public double GetTimeSeconds() => m_netTime;

    // The server's list of who is on (itself and each connected game); a client has the one the server sends.
    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer) return m_players;
        m_players.Clear();
        Player p = Player.m_localPlayer;
        if (p != null)
            m_players.Add(new PlayerInfo { m_name = p.GetPlayerName(), m_characterID = p.GetZDOID(), m_publicPosition = m_publicReferencePosition });
        foreach (ZNetPeer peer in m_peers)
            if (peer.m_socket != null && peer.m_playerName.Length > 0)
                m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_publicPosition = peer.m_publicRefPos });
        return m_players;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool m_publicRefPos;

    public ZNetPeer(ZSocket socket, long uid)
    {
        m_socket = socket;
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

    // The values, for another game's copy of this object.
    public void Serialize(ZPackage pkg)
    {
        foreach (Dictionary<int, object> values in m_values)
        {
            pkg.Write(values.Count);
            foreach (KeyValuePair<int, object> kv in values)
            {
                pkg.Write(kv.Key);
                switch (kv.Value) { case float f: pkg.Write(f); break; case int i: pkg.Write(i); break; case long l: pkg.Write(l); break; default: pkg.Write((string)kv.Value); break; }
            }
        }
    }

    public void Deserialize(ZPackage pkg)
    {
        for (int kind = 0; kind < m_values.Length; kind++)
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                int hash = pkg.ReadInt();
                m_values[kind][hash] = kind == 0 ? pkg.ReadSingle() : kind == 1 ? pkg.ReadInt() : kind == 2 ? pkg.ReadLong() : pkg.ReadString();
            }
    }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

public class ZDOMan
{
    public static ZDOMan instance;
    /// <summary>
    /// The server keeps this fixed session ID in this stub, while the game's ZDOMan generates a
    /// random one.
    /// </summary>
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

    /// <summary>
    /// This stub only drops the entry from this game's table; the game's ZDOMan also sends the
    /// destruction to the other peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static ZDO m_initZDO;   // another game's object: the view takes this ZDO instead of a new one
    [NonSerialized]
    public ZDO m_zdo;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_initZDO = null;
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

    /// <summary>
    /// A name registered twice keeps its first handler in this stub, while the game's
    /// Dictionary.Add throws on the duplicate.
    /// </summary>
    private void Add(string name, Delegate f) => m_functions.TryAdd(name.GetStableHashCode(), f);
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);

    /// <summary>
    /// This overload targets this game's own ID in this stub; the game's overload sends the call to
    /// the server's peer ID.
    /// </summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(ZNet.GetUID(), ZDOID.None, methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        RouteRPC(ZNet.GetUID(), targetPeerID, targetZDO, methodName.GetStableHashCode(), ZRpc.Serialize(parameters));
    }

    // Here when it is for us or everybody; on to the other games (a client sends all to the server, which passes it on).
    public void RouteRPC(long sender, long target, ZDOID targetZDO, int methodHash, ZPackage parameters)
    {
        if (target == Everybody || target == ZNet.GetUID()) HandleRoutedRPC(sender, targetZDO, methodHash, parameters);
        if (target == ZNet.GetUID() || ZNet.instance == null || parameters.m_refs.Count > 0) return;   // objects by reference stay in this game
        var pkg = new ZPackage();
        pkg.Write(sender); pkg.Write(target); pkg.Write(targetZDO); pkg.Write(methodHash); pkg.Write(parameters);
        bool server = ZNet.instance.IsServer();
        foreach (ZNetPeer peer in ZNet.instance.m_peers)
            if (peer.m_socket != null && peer.m_uid != sender && (!server || target == Everybody || target == peer.m_uid))
                peer.m_rpc.Invoke("RoutedRPC", pkg);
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
    public ZSocket m_socket;
    public readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRpc(ZSocket socket) => m_socket = socket;

    public ISocket GetSocket() => m_socket;

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;

    // Over the connection when there is one (else to this game's own handlers).
    public void Invoke(string method, params object[] parameters)
    {
        int hash = method.GetStableHashCode();
        if (m_socket != null)
        {
            var pkg = new ZPackage();
            pkg.Write(hash);
            pkg.Write(Serialize(parameters));
            m_socket.Send(pkg);
        }
        else if (m_functions.TryGetValue(hash, out Delegate f)) Call(f, this, Serialize(parameters));
    }

    // What the other game sent, handled on the main thread.
    public void Update()
    {
        for (ZPackage pkg; (pkg = m_socket?.Recv()) != null;)
        {
            int hash = pkg.ReadInt();
            ZPackage parameters = pkg.ReadPackage();
            if (m_functions.TryGetValue(hash, out Delegate f)) Call(f, this, parameters);
        }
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
