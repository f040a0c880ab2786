// Stand-in for the game's networking (ZPackage, ZRpc, ZNetPeer, ZNet with its player list, ZRoutedRpc): packages serialise for real; ZRpc and ZRoutedRpc deliver them between the peers of one process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same on every run and machine.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // The game's own version of this hash runs two alternating running hashes over the
            // characters and combines them, so a name hashes to other values here than in the
            // game. Handlers still match each other, because Register, Unregister and Invoke all
            // hash through this same method.
            int hash = 17;
            foreach (char c in text)
            {
                hash = hash * 31 + c;
            }
            return hash;
        }
    }
}

public class ZPackage
{
    private MemoryStream _stream = new MemoryStream();
    private BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public void Write(int v) => _writer.Write(v);
    public void Write(uint v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(ulong v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(double v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(byte v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");

    public void Write(byte[] v)
    {
        _writer.Write(v.Length);
        _writer.Write(v);
    }

    public void Write(ZPackage v) => Write(v.GetArray());

    public void Write(Vector3 v)
    {
        _writer.Write(v.x);
        _writer.Write(v.y);
        _writer.Write(v.z);
    }

    public void Write(Quaternion v)
    {
        _writer.Write(v.x);
        _writer.Write(v.y);
        _writer.Write(v.z);
        _writer.Write(v.w);
    }

    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public ulong ReadULong() => _reader.ReadUInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public byte ReadByte() => _reader.ReadByte();
    public string ReadString() => _reader.ReadString();

    public byte[] ReadByteArray()
    {
        int length = _reader.ReadInt32();
        byte[] data = _reader.ReadBytes(length);
        if (data.Length != length) throw new EndOfStreamException();
        return data;
    }

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public void Write(ZDOID v)
    {
        _writer.Write(v.UserID);
        _writer.Write(v.ID);
    }

    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());

    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public Quaternion ReadQuaternion() => new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());

    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    public int GetPos() => (int)_stream.Position;

    public void SetPos(int pos) => _stream.Position = pos;

    public int Size()
    {
        _writer.Flush();
        return (int)_stream.Length;
    }

    public void Clear()
    {
        _stream.SetLength(0);
        _stream.Position = 0;
    }
}

public class ZRpc
{
    public static bool m_DEBUG;

    private readonly Dictionary<int, Action<ZRpc, ZPackage>> m_functions = new Dictionary<int, Action<ZRpc, ZPackage>>();
    private readonly Queue<ZPackage> _inbox = new Queue<ZPackage>();

    /// <summary>Stand-in: the other end of this connection, in the same process.</summary>
    public ZRpc Remote;

    /// <summary>Stand-in: two ends of one connection.</summary>
    public static void Pair(out ZRpc a, out ZRpc b)
    {
        a = new ZRpc();
        b = new ZRpc();
        a.Remote = b;
        b.Remote = a;
    }

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = (rpc, _) => f(rpc);

    public void Register<T>(string name, Action<ZRpc, T> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, package) => f(rpc, (T)Read(package, typeof(T)));

    public void Register<T, U>(string name, Action<ZRpc, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, package) => f(rpc, (T)Read(package, typeof(T)), (U)Read(package, typeof(U)));

    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) =>
        m_functions[name.GetStableHashCode()] = (rpc, package) => f(rpc, (T)Read(package, typeof(T)), (U)Read(package, typeof(U)), (V)Read(package, typeof(V)));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        var package = new ZPackage();
        package.Write(method.GetStableHashCode());
        if (m_DEBUG)
        {
            package.Write(method);
        }
        foreach (object parameter in parameters)
        {
            Write(package, parameter);
        }
        package.SetPos(0);
        Remote?._inbox.Enqueue(package);
    }

    /// <summary>Handles every package that has arrived.</summary>
    public void Update()
    {
        while (_inbox.Count > 0)
        {
            HandlePackage(_inbox.Dequeue());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandlePackage(ZPackage package)
    {
        int hash = package.ReadInt();
        if (m_DEBUG)
        {
            package.ReadString();
        }
        if (m_functions.TryGetValue(hash, out Action<ZRpc, ZPackage> function))
        {
            function(this, package);
        }
    }

    internal static void Write(ZPackage package, object value)
    {
        switch (value)
        {
            case int v: package.Write(v); break;
            case long v: package.Write(v); break;
            case uint v: package.Write(v); break;
            case ulong v: package.Write(v); break;
            case byte v: package.Write(v); break;
            case ZDOID v: package.Write(v); break;
            case float v: package.Write(v); break;
            case double v: package.Write(v); break;
            case bool v: package.Write(v); break;
            case string v: package.Write(v); break;
            case ZPackage v: package.Write(v); break;
            case byte[] v: package.Write(v); break;
            case Vector3 v: package.Write(v); break;
            case Quaternion v: package.Write(v); break;
            default: throw new ArgumentException("cannot send " + value?.GetType());
        }
    }

    internal static object Read(ZPackage package, Type type)
    {
        if (type == typeof(int)) return package.ReadInt();
        if (type == typeof(long)) return package.ReadLong();
        if (type == typeof(uint)) return package.ReadUInt();
        if (type == typeof(ulong)) return package.ReadULong();
        if (type == typeof(byte)) return package.ReadByte();
        if (type == typeof(ZDOID)) return package.ReadZDOID();
        if (type == typeof(float)) return package.ReadSingle();
        if (type == typeof(double)) return package.ReadDouble();
        if (type == typeof(bool)) return package.ReadBool();
        if (type == typeof(string)) return package.ReadString();
        if (type == typeof(ZPackage)) return package.ReadPackage();
        if (type == typeof(byte[])) return package.ReadByteArray();
        if (type == typeof(Vector3)) return package.ReadVector3();
        if (type == typeof(Quaternion)) return package.ReadQuaternion();
        throw new ArgumentException("cannot read " + type);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";

    public ZNetPeer(ZRpc rpc, long uid, string playerName)
    {
        m_rpc = rpc;
        m_uid = uid;
        m_playerName = playerName;
    }
}

public class ZNet : MonoBehaviour
{
    public struct CrossNetworkUserInfo
    {
        public Splatform.PlatformUserID m_id;
        public string m_displayName;
    }

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    public static ZNet instance;

    private static long _uid = 1;

    public bool m_isServer;
    public bool m_isDedicated;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    /// <summary>Stand-in: the world this session plays.</summary>
    public string m_worldName = "";

    /// <summary>Stand-in: the network time in seconds; it runs on with the frames.</summary>
    public double m_netTime;

    private ZDOID _localCharacterID;
    private ZRoutedRpc _routedRpc;
    private ZDOMan _zdoMan;

    private void Awake()
    {
        instance = this;
        _routedRpc = new ZRoutedRpc(this);
        ZRoutedRpc.instance = _routedRpc;
        _zdoMan = new ZDOMan();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (ZRoutedRpc.instance == _routedRpc) ZRoutedRpc.instance = null;
        if (ZDOMan.instance == _zdoMan) ZDOMan.instance = null;
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;

    /// <summary>Whether this is a server without a player of its own.</summary>
    public bool IsDedicated() => m_isDedicated;

    public List<ZNetPeer> GetPeers() => m_peers;

    public List<PlayerInfo> GetPlayerList() => m_players;

    public string GetWorldName() => m_worldName;

    public double GetTimeSeconds() => m_netTime;

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public static long GetUID() => _uid;

    /// <summary>Stand-in: this machine's own id.</summary>
    public static void SetUID(long uid) => _uid = uid;

    /// <summary>The id of the local player's character; its UserID is this machine's id unless set otherwise.</summary>
    public ZDOID LocalPlayerCharacterID
    {
        get => _localCharacterID.IsNone() ? new ZDOID(GetUID(), 1) : _localCharacterID;
        set => _localCharacterID = value;
    }

    /// <summary>Stand-in: opens a connection to another peer in this process; the returned far end is the other peer's.
    /// The peer joins the player list under its name, with a character id of its own uid.</summary>
    public ZRpc Connect(long uid, string playerName)
    {
        ZRpc.Pair(out ZRpc near, out ZRpc far);
        var peer = new ZNetPeer(near, uid, playerName);
        m_peers.Add(peer);
        if (!m_players.Exists(info => info.m_characterID.UserID == uid))
        {
            m_players.Add(new PlayerInfo
            {
                m_name = playerName,
                m_characterID = new ZDOID(uid, 1),
                m_userInfo = new CrossNetworkUserInfo { m_id = new Splatform.PlatformUserID(Splatform.Platform.None, uid.ToString()), m_displayName = playerName }
            });
        }
        _routedRpc.AddPeer(peer);
        OnNewConnection(peer);
        return far;
    }

    /// <summary>Stand-in: the peer leaves; it drops out of the peers and the player list.</summary>
    public void Disconnect(long uid)
    {
        m_peers.RemoveAll(peer => peer.m_uid == uid);
        m_players.RemoveAll(info => info.m_characterID.UserID == uid);
        _routedRpc.RemovePeer(uid);
    }

    /// <summary>
    /// The body is empty here, so Connect sets up nothing more for the new peer. In the game this
    /// method prepares the new connection and registers its RPC handlers.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
    }

    /// <summary>Starts hosting: this machine becomes the server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenServer()
    {
        m_isServer = true;
    }

    /// <summary>Ends the session: every connection is dropped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAll()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            Disconnect(peer.m_uid);
        }
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
        }
    }
}

/// <summary>RPCs addressed to a peer (or everybody) rather than to a connection: they go over the peers' ZRpc
/// under one name, "RoutedRPC", and the far end dispatches them to its own handlers; a server passes on what is
/// meant for someone else.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    private const string RpcName = "RoutedRPC";

    public static ZRoutedRpc instance;

    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ZNet _net;
    private readonly long _id;
    private readonly bool _server;

    /// <summary>The router of a ZNet: its id and server role are the ZNet's.</summary>
    public ZRoutedRpc(ZNet net)
    {
        _net = net;
    }

    /// <summary>Stand-in: a router of its own, for a peer played by a test (link it to a ZRpc with AddPeer).</summary>
    public ZRoutedRpc(long id, bool server)
    {
        _id = id;
        _server = server;
    }

    public long m_id => _net != null ? ZNet.GetUID() : _id;

    private bool IsServer => _net != null ? _net.IsServer() : _server;

    /// <summary>Stand-in: what the router last handled: sender, method name (when registered) and the handling.</summary>
    public readonly List<(long Sender, string Method)> Handled = new List<(long, string)>();

    private readonly Dictionary<int, string> _names = new Dictionary<int, string>();

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.RemoveAll(p => p.m_uid == peer.m_uid);
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>(RpcName, (rpc, package) => Receive(peer, package));
    }

    public void RemovePeer(long uid) => m_peers.RemoveAll(p => p.m_uid == uid);

    public void Register(string name, Action<long> f) => Add(name, (sender, _) => f(sender));

    public void Register<T>(string name, Action<long, T> f) =>
        Add(name, (sender, p) => f(sender, (T)ZRpc.Read(p, typeof(T))));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        Add(name, (sender, p) => f(sender, (T)ZRpc.Read(p, typeof(T)), (U)ZRpc.Read(p, typeof(U))));

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
        Add(name, (sender, p) => f(sender, (T)ZRpc.Read(p, typeof(T)), (U)ZRpc.Read(p, typeof(U)), (V)ZRpc.Read(p, typeof(V))));

    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) =>
        Add(name, (sender, p) => f(sender, (T)ZRpc.Read(p, typeof(T)), (U)ZRpc.Read(p, typeof(U)), (V)ZRpc.Read(p, typeof(V)), (W)ZRpc.Read(p, typeof(W))));

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    private void Add(string name, Action<long, ZPackage> f)
    {
        m_functions[name.GetStableHashCode()] = f;
        _names[name.GetStableHashCode()] = name;
    }

    /// <summary>Sends to a peer, or to everybody with Everybody; this process's own handlers run when it is addressed.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>Sends to a peer about one object (the object's own RPCs are ZNetView's).</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var body = new ZPackage();
        foreach (object parameter in parameters)
        {
            ZRpc.Write(body, parameter);
        }
        var routed = new ZPackage();
        routed.Write(m_id);
        routed.Write(targetPeerID);
        routed.Write(targetZDO);
        routed.Write(methodName.GetStableHashCode());
        routed.Write(body);
        Route(routed.GetArray(), null);
    }

    private void Receive(ZNetPeer from, ZPackage package) => Route(package.GetArray(), from);

    private void Route(byte[] data, ZNetPeer from)
    {
        var package = new ZPackage(data);
        long sender = package.ReadLong();
        long target = package.ReadLong();
        ZDOID targetZDO = package.ReadZDOID();
        int method = package.ReadInt();
        ZPackage body = package.ReadPackage();

        // Passed on: a client hands everything it sends to its server (its peers); a server hands it to the addressee.
        bool mine = target == Everybody || target == m_id;
        if (target != m_id)
        {
            foreach (ZNetPeer peer in m_peers.ToArray())
            {
                if (peer == from || peer.m_uid == sender) continue;
                if (from == null && !IsServer || target == Everybody || peer.m_uid == target)
                {
                    peer.m_rpc.Invoke(RpcName, new ZPackage(data));
                }
            }
        }
        if (mine)
        {
            Handle(sender, targetZDO, method, body);
        }
    }

    private void Handle(long sender, ZDOID targetZDO, int method, ZPackage body)
    {
        if (!targetZDO.IsNone())
        {
            ZNetView view = ZNetScene.instance == null ? null : ZNetScene.instance.FindView(targetZDO);
            if (view != null) view.HandleRoutedRPC(sender, method, body);
            return;
        }
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> function))
        {
            Handled.Add((sender, _names[method]));
            function(sender, body);
        }
    }
}
