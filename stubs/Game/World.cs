// Stand-in for the game's world (Game, ZoneSystem, locations, biomes, spawn lists, wards, demisters, shield generators, Utils, Localization).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// The world has loaded: the discovery RPCs are registered (the server's answer and, on the server, the request).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        ZRoutedRpc.instance.Register<string, int, Vector3, bool>("DiscoverLocationResponse", RPC_DiscoverLocationResponse);
        if (ZNet.instance.IsServer())
        {
            ZRoutedRpc.instance.RegisterAny("DiscoverClosestLocation", new Action<long, string, Vector3, string, int, bool, bool>(RPC_DiscoverClosestLocation));
        }
    }

    /// Asks the server for the closest location of that name; it answers through RPC_DiscoverLocationResponse,
    /// or not at all when the world holds none.
    public void DiscoverClosestLocation(string name, Vector3 point, string pinName, int pinType, bool showMap = true, bool discoverAll = false)
    {
        ZRoutedRpc.instance.InvokeRoutedRPC("DiscoverClosestLocation", name, point, pinName, pinType, showMap, discoverAll);
    }

    private void RPC_DiscoverClosestLocation(long sender, string name, Vector3 point, string pinName, int pinType, bool showMap, bool discoverAll)
    {
        if (discoverAll)
        {
            foreach (ZoneSystem.LocationInstance location in ZoneSystem.instance.m_locationInstances.Values)
            {
                if (location.m_location.m_prefabName == name)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "DiscoverLocationResponse", pinName, pinType, location.m_position, showMap);
                }
            }
            return;
        }
        if (ZoneSystem.instance.FindClosestLocation(name, point, out ZoneSystem.LocationInstance closest))
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, "DiscoverLocationResponse", pinName, pinType, closest.m_position, showMap);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_DiscoverLocationResponse(long sender, string pinName, int pinType, Vector3 pos, bool showMap)
    {
        if (Minimap.instance != null)
        {
            Minimap.instance.DiscoverLocation(pos, (Minimap.PinType)pinType, pinName, showMap);
        }
    }
}

public partial struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;

    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);

    public override int GetHashCode() => x * 73856093 ^ y * 19349663;

    public override string ToString() => "(" + x + ", " + y + ")";
}

/// A reference to an asset by name, loaded on demand in the game.
public partial struct SoftReference<T> where T : UnityEngine.Object
{
    public T Asset;

    public SoftReference(T asset) => Asset = asset;

    public bool IsValid => Asset != null;

    public string Name => Asset != null ? Asset.name : null;
}

/// Zones of 64 m, the world's locations (one per zone) and its global keys.
public partial class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    public partial class ZoneLocation
    {
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public bool m_enable = true;
    }

    public partial struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static Vector2i GetZone(Vector3 point)
        => new Vector2i((int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public bool FindClosestLocation(string name, Vector3 point, out LocationInstance closest)
    {
        closest = default(LocationInstance);
        float best = float.MaxValue;
        bool found = false;
        foreach (LocationInstance location in m_locationInstances.Values)
        {
            float distance = Vector3.Distance(location.m_position, point);
            if (location.m_location.m_prefabName == name && distance < best)
            {
                best = distance;
                closest = location;
                found = true;
            }
        }
        return found;
    }

    /// Zones within two of the local player's zone are loaded; elsewhere the ground is not known.
    public bool IsZoneLoaded(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }
        Vector2i zone = GetZone(point);
        Vector2i center = GetZone(player.transform.position);
        return Math.Abs(zone.x - center.x) <= 2 && Math.Abs(zone.y - center.y) <= 2;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        return IsZoneLoaded(p);
    }

    public bool GetSolidHeight(Vector3 p, out float height) => GetGroundHeight(p, out height);

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());
}

/// A placed location (a tower, a camp): found by zone or by the point it covers.
public partial class Location : MonoBehaviour
{
    private static readonly List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in s_allLocations)
        {
            if (location.IsInside(point, 0f))
            {
                return location;
            }
        }
        return null;
    }

    public static Location GetZoneLocation(Vector3 point)
    {
        Vector2i zone = ZoneSystem.GetZone(point);
        foreach (Location location in s_allLocations)
        {
            if (ZoneSystem.GetZone(location.transform.position).Equals(zone))
            {
                return location;
            }
        }
        return null;
    }

    /// Height does not matter, so a dungeon built above the location counts as inside it.
    public bool IsInside(Vector3 point, float radius, bool buildCheck = false)
        => Utils.DistanceXZ(transform.position, point) < m_exteriorRadius + radius;
}

/// The world's shape: biomes painted as discs (later ones on top), Meadows elsewhere; flat land 2 m above the
/// sea (sea level is 30 m), the sea floor at 10 m in the Ocean.
public partial class WorldGenerator
{
    public static WorldGenerator instance;
    internal readonly List<KeyValuePair<Vector3, KeyValuePair<float, Heightmap.Biome>>> m_biomeAreas = new List<KeyValuePair<Vector3, KeyValuePair<float, Heightmap.Biome>>>();

    public WorldGenerator() => instance = this;

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        Heightmap.Biome biome = Heightmap.Biome.Meadows;
        foreach (KeyValuePair<Vector3, KeyValuePair<float, Heightmap.Biome>> area in m_biomeAreas)
        {
            if (Utils.DistanceXZ(area.Key, point) <= area.Value.Key)
            {
                biome = area.Value.Value;
            }
        }
        return biome;
    }

    public float GetHeight(float wx, float wy) => GetBiome(new Vector3(wx, 0f, wy)) == Heightmap.Biome.Ocean ? 10f : 32f;
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

/// What may spawn where; the lists are read, nothing spawns by itself here.
public partial class SpawnSystem : MonoBehaviour
{
    public static List<SpawnSystem> m_instances = new List<SpawnSystem>();
    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();

    public partial class SpawnData
    {
        public string m_name = "";
        public bool m_enabled = true;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    private void Awake() => m_instances.Add(this);

    private void OnDestroy() => m_instances.Remove(this);
}

public partial class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

/// A building piece; its creator is the player who built it (0 for one the world generated).
public partial class Piece : MonoBehaviour
{
    public Sprite m_icon;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;
}

/// A ward: only its creator and permitted players may build within its radius. A Dvergr ward (owned by a
/// faction) turns that faction against a player who damages anything inside it.
public partial class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public Character.Faction m_ownerFaction = Character.Faction.Players;
    public List<long> m_permitted = new List<long>();
    private ZNetView m_nview;
    private Piece m_piece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            return;
        }
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveLocalAccess()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return false;
        }
        long id = player.GetPlayerID();
        return (m_piece != null && m_piece.GetCreator() == id && id != 0L) || m_permitted.Contains(id);
    }

    /// Whether the local player may build or use things at the point (false inside a ward they have no access to).
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (area.IsInside(point, radius) && !area.HaveLocalAccess())
            {
                return false;
            }
        }
        return true;
    }

    /// Something was damaged at the point: each faction ward around it turns its faction against the attacker.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnObjectDamaged(Vector3 point, Character attacker, bool destroyed)
    {
        foreach (PrivateArea area in m_allAreas.ToArray())
        {
            if (area.IsInside(point, 0f))
            {
                area.OnObjectDamaged(attacker, destroyed);
            }
        }
    }

    private void OnObjectDamaged(Character attacker, bool destroyed)
    {
        if (attacker == null || !attacker.IsPlayer() || m_ownerFaction == Character.Faction.Players)
        {
            return;
        }
        foreach (BaseAI ai in BaseAI.BaseAIInstances)
        {
            if (ai.m_character != null && ai.m_character.m_faction == m_ownerFaction && IsInside(ai.transform.position, 0f))
            {
                ai.SetAggravated(true, BaseAI.AggravatedReason.Building);
            }
        }
    }
}

/// A shield generator: its fuel is kept in the ZDO.
public partial class ShieldGenerator : MonoBehaviour
{
    public float m_maxFuel = 10f;
    public float m_defaultFuel;
    public float m_fuelPerDamage = 0.01f;
    public bool m_offWhenNoFuel = true;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (m_nview != null && m_nview.IsOwner() && !m_nview.GetZDO().HasFloat(ZDOVars.s_fuel))
        {
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_defaultFuel);
        }
    }

    public float GetFuel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) : 0f;
}

/// A mist-clearing light: its force field's end range is the cleared radius.
public partial class Demister : MonoBehaviour
{
    private static readonly List<Demister> m_instances = new List<Demister>();

    public ParticleSystemForceField m_forceField;
    public float m_disableForcefieldDelay;

    private void Awake() => m_forceField = GetComponentInChildren<ParticleSystemForceField>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        m_instances.Add(this);
        if (m_forceField != null)
        {
            m_forceField.enabled = true;
        }
    }

    private void OnDisable() => m_instances.Remove(this);

    public static List<Demister> GetDemisters() => m_instances;

    public void DisableForcefield()
    {
        if (m_forceField != null)
        {
            m_forceField.enabled = false;
        }
    }
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }
}

/// $tokens in a text are replaced with their words; an unknown token shows as [token].
public partial class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["KEY_Use"] = "E",
        ["item_coins"] = "Coins",
        ["npc_haldor"] = "Haldor",
        ["inventory_activeeffects"] = "Active effects",
    };
    private static readonly Regex s_word = new Regex(@"\$([A-Za-z0-9_]+)");

    public static Localization instance => m_instance ??= new Localization();

    public void AddWord(string key, string value) => m_translations[key] = value;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return s_word.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : "[" + m.Groups[1].Value + "]");
    }
}
