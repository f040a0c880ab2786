// Stand-in for the game's networking (ZPackage, ZRpc, ZNet, ZNetPeer): packages serialise for real and ZRpc delivers them between the peers of one process.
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
        public string m_displayName;
    }

    public static ZNet instance;

    private static long _uid = 1;

    public bool m_isServer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => m_peers;

    public static long GetUID() => _uid;

    /// <summary>Stand-in: this machine's own id.</summary>
    public static void SetUID(long uid) => _uid = uid;

    /// <summary>Stand-in: opens a connection to another peer in this process; the returned far end is the other peer's.</summary>
    public ZRpc Connect(long uid, string playerName)
    {
        ZRpc.Pair(out ZRpc near, out ZRpc far);
        var peer = new ZNetPeer(near, uid, playerName);
        m_peers.Add(peer);
        OnNewConnection(peer);
        return far;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
    }

    private void Update()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            peer.m_rpc.Update();
        }
    }
}
