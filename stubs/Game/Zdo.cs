// Stand-in for the game's world data (ZDOID, ZDO, ZDOMan, ZDOVars, ZNetView, ZNetScene): objects keep their values in a ZDO of their own.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;

    /// <summary>Forgets the ids handed out so far (the game calls it when a session ends).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Reset()
    {
        ZDOMan.NextId = 1u;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal,
        SyncTransform,
        Spawned
    }
}

/// <summary>The hashes of the value names objects keep in their ZDO.</summary>
public static class ZDOVars
{
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_lovePoints = "lovePoints".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_tagauthor = "tagauthor".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
}

public class ZDO
{
    public ZDOID m_uid;

    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private long _owner;
    private Vector3 _position;

    public ZDO()
    {
    }

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        _position = position;
        _owner = uid.UserID;
    }

    public bool IsValid() => !m_uid.IsNone() && (ZDOMan.instance == null || ZDOMan.instance.GetZDO(m_uid) == this);

    public long GetOwner() => _owner;

    public void SetOwner(long uid) => _owner = uid;

    public bool IsOwner() => _owner == ZDOMan.GetSessionID();

    public bool HasOwner() => _owner != 0L;

    public Vector3 GetPosition() => _position;

    public void SetPosition(Vector3 position) => _position = position;

    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);

    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);

    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public void Set(int hash, int value) => _values[hash] = value;

    public void Set(int hash, float value) => _values[hash] = value;

    public void Set(int hash, long value) => _values[hash] = value;

    public void Set(int hash, string value) => _values[hash] = value;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);

    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        _connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;

    public void UpdateConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) _connections.Remove(type);
        else _connections[type] = target;
    }
}

/// <summary>Every ZDO of the session, by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;

    internal static uint NextId = 1u;

    /// <summary>
    /// Unlike the game's ZDOMan, which shares ZDOs with the other peers of a session over the
    /// network, this stub keeps them only in this dictionary, so CreateNewZDO, AddZDO and
    /// DestroyZDO change nothing outside this process, and GetZDO finds only ZDOs put here.
    /// </summary>
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();

    /// <summary>Stand-in: the ids asked for with RequestZDO, in order.</summary>
    public readonly List<ZDOID> Requested = new List<ZDOID>();

    public ZDOMan()
    {
        instance = this;
    }

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(GetSessionID(), NextId++), position);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>Stand-in: adds a ZDO made elsewhere (another peer's).</summary>
    public void AddZDO(ZDO zdo) => _objects[zdo.m_uid] = zdo;

    public void DestroyZDO(ZDO zdo) => _objects.Remove(zdo.m_uid);

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && _objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void RequestZDO(ZDOID id) => Requested.Add(id);

    /// <summary>The portals of the world: the objects that carry a portal tag.</summary>
    public List<ZDO> GetPortalList() => _objects.Values.Where(zdo => zdo.GetString(ZDOVars.s_tag, null) != null).ToList();
}

/// <summary>An object's link to its ZDO, and its RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    private void Awake()
    {
        m_zdo = ZDOMan.instance != null ? ZDOMan.instance.CreateNewZDO(transform.position) : new ZDO(new ZDOID(ZDOMan.GetSessionID(), ZDOMan.NextId++), transform.position);
        ZNetScene.instance?.AddInstance(this);
    }

    private void OnDestroy()
    {
        ZNetScene.instance?.RemoveInstance(this);
    }

    public bool IsValid() => this != null && m_zdo != null && !m_zdo.m_uid.IsNone();

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();

    public void ClaimOwnership()
    {
        if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, _) => f(sender);

    public void Register<T>(string name, Action<long, T> f) =>
        m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, (T)ZRpc.Read(p, typeof(T)));

    public void Register<T, U>(string name, Action<long, T, U> f) =>
        m_functions[name.GetStableHashCode()] = (sender, p) => f(sender, (T)ZRpc.Read(p, typeof(T)), (U)ZRpc.Read(p, typeof(U)));

    /// <summary>Asks the object's owner to run the RPC (this process, when it owns the object or nobody does).</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        long owner = m_zdo == null || m_zdo.GetOwner() == 0L ? ZDOMan.GetSessionID() : m_zdo.GetOwner();
        if (ZRoutedRpc.instance != null && owner != ZRoutedRpc.instance.m_id)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, m_zdo.m_uid, method, parameters);
            return;
        }
        var body = new ZPackage();
        foreach (object parameter in parameters) ZRpc.Write(body, parameter);
        body.SetPos(0);
        HandleRoutedRPC(ZDOMan.GetSessionID(), method.GetStableHashCode(), body);
    }

    /// <summary>Runs an RPC addressed to this object.</summary>
    public void HandleRoutedRPC(long sender, int method, ZPackage body)
    {
        if (m_functions.TryGetValue(method, out Action<long, ZPackage> function)) function(sender, body);
    }
}

/// <summary>The network prefabs and the objects in the scene, by ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDOID, ZNetView> _instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (ZNetView view in FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) AddInstance(view);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);

    public GameObject GetPrefab(int hash) => m_prefabs.Find(prefab => prefab != null && prefab.name.GetStableHashCode() == hash);

    public ZNetView FindInstance(ZDO zdo) => zdo == null ? null : FindView(zdo.m_uid);

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindView(id);
        return view == null ? null : view.gameObject;
    }

    internal ZNetView FindView(ZDOID id) => _instances.TryGetValue(id, out ZNetView view) && view != null ? view : null;

    internal void AddInstance(ZNetView view)
    {
        if (view.m_zdo != null) _instances[view.m_zdo.m_uid] = view;
    }

    internal void RemoveInstance(ZNetView view)
    {
        if (view.m_zdo != null && FindView(view.m_zdo.m_uid) == view) _instances.Remove(view.m_zdo.m_uid);
    }
}
