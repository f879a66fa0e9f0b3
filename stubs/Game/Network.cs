// Stand-in for the game's networking (ZNet, ZDOs, net views, the net scene, routed RPCs): a listen server holding the local player (or a client of a server peer), values kept in memory.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1)
                {
                    break;
                }
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default(ZDOID);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => UserID + ":" + ID;
}

public static partial class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_despawnInDay = "DespawnInDay".GetStableHashCode();
    public static readonly int s_eventCreature = "EventCreature".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
}

/// A networked object's data: typed values by name hash, and an owner.
public partial class ZDO
{
    public ZDOID m_uid;
    internal long m_owner;
    internal bool m_destroyed;
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();

    public bool Persistent { get; set; }

    public bool IsValid() => !m_destroyed;

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid) => m_owner = uid;

    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => strings[hash] = value;

    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;

    internal bool HasFloat(int hash) => floats.ContainsKey(hash);
}

/// Every ZDO of the world, by id; ids are made from this peer's session id.
public partial class ZDOMan
{
    public static ZDOMan instance;
    private readonly long sessionID;
    private uint nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        this.sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, nextUid++), m_owner = sessionID };
        objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.m_destroyed)
        {
            return;
        }
        zdo.m_destroyed = true;
        objectsByID.Remove(zdo.m_uid);
    }
}

/// Ties a GameObject to its ZDO: an instance made in the world gets a new ZDO owned by this peer.
public partial class ZNetView : MonoBehaviour
{
    /// A ZDO made (and filled) before its object: the next instance adopts it, as when the world loads one.
    internal static ZDO m_initZDO;
    private ZDO m_zdo;

    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        }
        if (m_zdo == null)
        {
            return;
        }
        ZNetScene.instance?.m_instances.Add(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(m_zdo, out ZNetView view) && view == this)
        {
            ZNetScene.instance.m_instances.Remove(m_zdo);
        }
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && m_zdo.IsValid();

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    /// Removes the object and its ZDO from the world.
    public void Destroy() => ZNetScene.instance.Destroy(gameObject);
}

/// The prefabs the world is built from, and the live object of each ZDO.
public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// Objects whose ZDO was destroyed elsewhere (another peer, the server) go away.
    private void Update()
    {
        var gone = new List<ZNetView>();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            if (!pair.Key.IsValid())
            {
                gone.Add(pair.Value);
            }
        }
        foreach (ZNetView view in gone)
        {
            m_instances.Remove(view.GetZDO());
            if (view)
            {
                UnityEngine.Object.Destroy(view.gameObject);
            }
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    internal void AddPrefab(GameObject prefab)
    {
        m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }
}

/// A connected peer: its id, and whether it is the server this peer joined.
public partial class ZNetPeer
{
    public long m_uid;
    public bool m_server;
}

/// The network: a listen server with this peer as its player (or, m_isServer off, a client of one peer), the peers
/// connected to it; world time advances with the frames.
public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// Set before a world loads, as the menu does: host a world, or join a server.
    public static bool m_isServer = true;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// The peer ids the server lists as admins (the game lists their host names).
    public readonly HashSet<long> m_adminList = new HashSet<long>();
    private double m_netTime = 2340.0;
    public long m_worldUID;

    private void Awake()
    {
        instance = this;
        long session = 1000000L + new System.Random().Next(1, int.MaxValue);
        m_worldUID = 2000000L + new System.Random().Next(1, int.MaxValue);
        new ZDOMan(session);
        new ZRoutedRpc(m_isServer).SetUID(session);
        new WorldGenerator();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
            WorldGenerator.instance = null;
        }
    }

    private void Update() => m_netTime += Time.deltaTime;

    public bool IsServer() => m_isServer;

    /// A peer's connection completed (on the server, a client's; on a client, the server's): it is listed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZNetPeer peer) => m_peers.Add(peer);

    public ZNetPeer GetServerPeer() => m_peers.Find(p => p.m_server);

    public double GetTimeSeconds() => m_netTime;

    public long GetWorldUID() => m_worldUID;

    public long GetUID() => ZDOMan.GetSessionID();
}

/// RPCs routed by peer id: 0 (Everybody) reaches every peer including this one, this peer's own id reaches it
/// at once. Every call sent is kept in m_sent.
public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly List<RoutedRPCData> m_sent = new List<RoutedRPCData>();
    private readonly bool m_server;
    private long m_id;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public partial class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public string m_methodName;
        public object[] m_parameters;

        public override string ToString() => m_methodName + "(" + string.Join(", ", m_parameters) + ") from " + m_senderPeerID + " to " + m_targetPeerID;
    }

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    public long GetServerPeerID() => m_server ? m_id : ZNet.instance?.GetServerPeer()?.m_uid ?? 0L;

    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = f;

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = f;

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name] = f;

    internal void RegisterAny(string name, Delegate f) => m_functions[name] = f;

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_senderPeerID = m_id, m_targetPeerID = targetPeerID, m_methodName = methodName, m_parameters = parameters ?? new object[0] };
        m_sent.Add(data);
        if (targetPeerID == Everybody || targetPeerID == m_id)
        {
            HandleRoutedRPC(data);
        }
    }

    /// Runs the handler registered under the call's name, as a call arriving from its sender.
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (!m_functions.TryGetValue(data.m_methodName, out Delegate f))
        {
            return;
        }
        var args = new object[data.m_parameters.Length + 1];
        args[0] = data.m_senderPeerID;
        Array.Copy(data.m_parameters, 0, args, 1, data.m_parameters.Length);
        try
        {
            f.DynamicInvoke(args);
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
        }
        catch (ArgumentException e)
        {
            Debug.LogException(e);
        }
    }
}
