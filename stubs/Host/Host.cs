// Stand-in for what BepInEx and the engine do around the game: start its managers, load plug-ins, run frames, stop; plus small world building with the game's own types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace StandIn
{
    public static partial class Host
    {
        public const long LocalPlayerId = 1001L;
        public const string LocalPlayerName = "Player";

        private static GameObject prefabRoot;
        private static SpawnSystemList spawnList;
        private static readonly HashSet<KeyCode> pendingKeys = new HashSet<KeyCode>();
        private static readonly HashSet<string> pendingButtons = new HashSet<string>();
        private static readonly List<GameObject> prefabs = new List<GameObject>();
        private static readonly List<GameObject> items = new List<GameObject>();
        private static Dictionary<string, string> profile = new Dictionary<string, string>();

        public static Player Player => Player.m_localPlayer;

        /// Messages shown to the local player, oldest first.
        public static List<MessageHud.MsgData> Messages => MessageHud.instance.m_log;

        public static List<Minimap.PinData> Pins => Minimap.instance.m_pins;

        public static List<string> ConsoleOutput => Console.instance.m_chatBuffer;

        /// Every routed RPC sent from this peer, oldest first.
        public static List<ZRoutedRpc.RoutedRPCData> SentRpcs => ZRoutedRpc.instance.m_sent;

        /// Sets the config folder and builds the game's managers, its screens and the local player (at the origin).
        public static void Start(string configPath)
        {
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            prefabRoot = new GameObject("_Prefabs");
            prefabRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefabRoot);
            BuildWorld();
        }

        private static void BuildWorld()
        {
            new GameObject("_NetworkManager", typeof(ZNet), typeof(ZNetScene), typeof(ZoneSystem), typeof(ObjectDB));
            foreach (GameObject prefab in prefabs)
            {
                ZNetScene.instance.AddPrefab(prefab);
            }
            ObjectDB.instance.m_items.AddRange(items);
            var spawner = new GameObject("_SpawnSystem", typeof(SpawnSystem), typeof(SpawnSystemList));
            spawnList = spawner.GetComponent<SpawnSystemList>();
            spawner.GetComponent<SpawnSystem>().m_spawnLists.Add(spawnList);
            var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            foreach (Type screen in new[] { typeof(Hud), typeof(MessageHud), typeof(EnemyHud), typeof(Minimap), typeof(StoreGui), typeof(InventoryGui), typeof(Console) })
            {
                new GameObject(screen.Name, typeof(RectTransform), screen).transform.SetParent(gui.transform, false);
            }
            var player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerID, LocalPlayerId);
            player.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_playerName, LocalPlayerName);
            player.m_customData = profile;
            Player.m_localPlayer = player;
        }

        /// The player logs out to the main menu: the world and everything in it go, the plug-ins (kept by
        /// DontDestroyOnLoad) and the character's profile (its customData) stay. The main menu shows for a while.
        public static void LeaveWorld()
        {
            StandInLoop.UnloadScene();
            Terminal.m_cheat = false;
            Run(1.5f);
        }

        /// The player enters a world: worldUid 0 is a new one; a new character starts with an empty profile.
        /// Its managers and the player are built again and the game starts. With a serverPeerId the player joins
        /// that peer's server as a client (ZNet.IsServer() false); otherwise it hosts the world.
        public static void EnterWorld(long worldUid = 0L, bool newCharacter = false, long serverPeerId = 0L)
        {
            if (newCharacter)
            {
                profile = new Dictionary<string, string>();
            }
            ZNet.m_isServer = serverPeerId == 0L;
            BuildWorld();
            if (serverPeerId != 0L)
            {
                ZNet.instance.RPC_PeerInfo(new ZNetPeer { m_uid = serverPeerId, m_server = true });
            }
            if (worldUid != 0L)
            {
                ZNet.instance.m_worldUID = worldUid;
            }
            StartGame();
        }

        /// A new character in a new world, as each test begins.
        public static void NewWorld()
        {
            LeaveWorld();
            EnterWorld(0L, true);
        }

        /// Loads plug-ins in the chainloader's order: each one's dependencies first (soft ones among those given,
        /// hard ones found among loaded assemblies), otherwise by GUID compared without case; not in the order given.
        public static void LoadPlugins(params Type[] pluginTypes)
        {
            var installed = PluginTypes().Concat(pluginTypes).GroupBy(Guid).ToDictionary(g => g.Key, g => g.First());
            var given = new HashSet<string>(pluginTypes.Select(Guid));
            var visited = new HashSet<string>();
            void Visit(Type type)
            {
                if (!visited.Add(Guid(type)))
                {
                    return;
                }
                foreach (BepInDependency dependency in type.GetCustomAttributes<BepInDependency>().OrderBy(d => d.DependencyGUID, StringComparer.OrdinalIgnoreCase))
                {
                    bool hard = (dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0;
                    if ((hard || given.Contains(dependency.DependencyGUID)) && installed.TryGetValue(dependency.DependencyGUID, out Type found))
                    {
                        Visit(found);
                    }
                }
                Chainloader.LoadPlugin(type);
            }
            foreach (Type type in pluginTypes.OrderBy(Guid, StringComparer.OrdinalIgnoreCase))
            {
                Visit(type);
            }
        }

        private static string Guid(Type pluginType) => pluginType.GetCustomAttribute<BepInPlugin>().GUID;

        private static IEnumerable<Type> PluginTypes()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    yield return type;
                }
            }
        }

        /// The world has loaded: Game is created and one frame runs, so its Start runs.
        public static void StartGame()
        {
            new GameObject("_GameMain", typeof(Game));
            Frame(0f);
        }

        /// One frame: the keys and buttons pressed since the last frame are down during it.
        public static void Frame(float dt = 0.02f)
        {
            ZInput.s_keysDown.UnionWith(pendingKeys);
            ZInput.s_buttonsDown.UnionWith(pendingButtons);
            pendingKeys.Clear();
            pendingButtons.Clear();
            StandInLoop.RunFrame(dt);
            ZInput.s_keysDown.Clear();
            ZInput.s_buttonsDown.Clear();
        }

        /// Frames for the given seconds of game time.
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds; t += dt)
            {
                Frame(dt);
            }
        }

        /// Destroys every object (OnDisable, OnDestroy) and forgets the plug-ins that went with them.
        public static void Stop()
        {
            StandInLoop.Shutdown();
            foreach (string guid in Chainloader.PluginInfos.Where(p => !p.Value.Instance).Select(p => p.Key).ToList())
            {
                Chainloader.PluginInfos.Remove(guid);
            }
            Terminal.m_cheat = false;
            pendingKeys.Clear();
            pendingButtons.Clear();
        }

        /// Presses a key for the next frame.
        public static void Press(KeyCode key) => pendingKeys.Add(key);

        /// Presses a game button ("Use", "Inventory") for the next frame.
        public static void Press(string button) => pendingButtons.Add(button);

        /// The player looks at the object, presses Use, and one frame runs.
        public static void Interact(GameObject go)
        {
            Player.m_hovering = go;
            Press("Use");
            Frame();
        }

        /// A line typed into the console.
        public static bool Command(string line) => Console.instance.TryRunCommand(line);

        /// Another peer connects to this server: the game lists it, and what runs on a connection runs.
        public static void ConnectPeer(long peerId) => ZNet.instance.RPC_PeerInfo(new ZNetPeer { m_uid = peerId });

        /// An RPC arriving from another peer.
        public static void ReceiveRpc(long sender, string method, params object[] args)
            => ZRoutedRpc.instance.HandleRoutedRPC(new ZRoutedRpc.RoutedRPCData { m_senderPeerID = sender, m_targetPeerID = ZNet.instance.GetUID(), m_methodName = method, m_parameters = args });

        /// A hit on a creature; the attacker (if any) is who it learns hit it.
        public static void Damage(Character target, float damage, Character attacker = null) => target.ApplyDamage(damage, attacker);

        public static void Kill(Character target, Character attacker = null) => target.ApplyDamage(target.GetHealth(), attacker);

        /// A hit on a building piece at the point, as a piece reports it to the wards around it.
        public static void DamageBuilding(Vector3 point, Character attacker) => PrivateArea.OnObjectDamaged(point, attacker, false);

        /// Registers a prefab with ZNetScene: an inactive template with a ZNetView and the given components. One
        /// already registered under the name is returned as it is.
        public static GameObject AddPrefab(string name, params Type[] components)
        {
            if (ZNetScene.instance.GetPrefab(name) is GameObject known)
            {
                return known;
            }
            GameObject prefab = Template(name, new[] { typeof(ZNetView) }.Concat(components).ToArray());
            ZNetScene.instance.AddPrefab(prefab);
            prefabs.Add(prefab);
            return prefab;
        }

        /// Components are added under the inactive root, so no Awake runs on a template.
        private static GameObject Template(string name, params Type[] components)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(prefabRoot.transform, false);
            foreach (Type type in components)
            {
                prefab.AddComponent(type);
            }
            return prefab;
        }

        /// A creature prefab: a Humanoid with a MonsterAI. Dvergr can be aggravated. Its creatures keep to where they
        /// spawned (or their patrol point) until m_randomMoveRange is raised on the prefab's MonsterAI.
        public static GameObject AddCreaturePrefab(string name, string displayName, Character.Faction faction, float health = 100f, bool boss = false)
        {
            GameObject prefab = AddPrefab(name, typeof(Humanoid), typeof(MonsterAI));
            Humanoid character = prefab.GetComponent<Humanoid>();
            character.m_name = displayName;
            character.m_faction = faction;
            character.m_health = health;
            character.m_boss = boss;
            prefab.GetComponent<MonsterAI>().m_aggravatable = faction == Character.Faction.Dverger;
            prefab.GetComponent<MonsterAI>().m_randomMoveRange = 0f;
            return prefab;
        }

        /// An instance of a registered prefab, as the world creates one.
        public static GameObject Spawn(string prefabName, Vector3 position)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                throw new ArgumentException("No prefab named " + prefabName);
            }
            return UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
        }

        /// Lists a creature prefab as spawning in the biome.
        public static void AddSpawn(string prefabName, Heightmap.Biome biome)
            => spawnList.m_spawners.Add(new SpawnSystem.SpawnData { m_name = prefabName, m_prefab = ZNetScene.instance.GetPrefab(prefabName), m_biome = biome });

        /// A placed location: the world's record of it (which DiscoverClosestLocation searches) and its object.
        public static Location AddLocation(string prefabName, Vector3 position, float radius = 20f)
        {
            ZoneSystem zones = ZoneSystem.instance;
            ZoneSystem.ZoneLocation location = zones.m_locations.FirstOrDefault(l => l.m_prefabName == prefabName);
            if (location == null)
            {
                GameObject prefab = Template(prefabName, typeof(Location));
                location = new ZoneSystem.ZoneLocation { m_prefabName = prefabName, m_prefab = new SoftReference<GameObject>(prefab) };
                zones.m_locations.Add(location);
            }
            zones.m_locationInstances[ZoneSystem.GetZone(position)] = new ZoneSystem.LocationInstance { m_location = location, m_position = position, m_placed = true };
            Location placed = UnityEngine.Object.Instantiate(location.m_prefab.Asset, position, Quaternion.identity).GetComponent<Location>();
            placed.m_exteriorRadius = radius;
            return placed;
        }

        /// Paints a biome on a disc of the world (later discs on top; Meadows elsewhere).
        public static void SetBiome(Vector3 center, float radius, Heightmap.Biome biome)
            => WorldGenerator.instance.m_biomeAreas.Add(new KeyValuePair<Vector3, KeyValuePair<float, Heightmap.Biome>>(center, new KeyValuePair<float, Heightmap.Biome>(radius, biome)));

        /// A trader standing at the position; name is its token, e.g. "$npc_haldor".
        public static Trader AddTrader(string name, Vector3 position)
        {
            Trader trader = new GameObject("Trader", typeof(Trader)).GetComponent<Trader>();
            trader.m_name = name;
            trader.transform.position = position;
            return trader;
        }

        /// An item prefab in ObjectDB and ZNetScene; sharedName is its token, e.g. "$item_coins".
        public static GameObject AddItemPrefab(string prefabName, string sharedName, int maxStackSize = 999, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
        {
            GameObject prefab = AddPrefab(prefabName, typeof(ItemDrop));
            ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
            data.m_shared = new ItemDrop.ItemData.SharedData { m_name = sharedName, m_itemType = type, m_maxStackSize = maxStackSize };
            data.m_dropPrefab = prefab;
            if (!items.Contains(prefab))
            {
                ObjectDB.instance.m_items.Add(prefab);
                items.Add(prefab);
            }
            return prefab;
        }

        /// Items into the local player's inventory; false when they do not fit.
        public static bool GiveItem(string prefabName, int amount) => Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefabName), amount);

        /// A ward. Creator 0 is one the world generated (a Dvergr ward, its faction turned against those who damage
        /// things inside it); otherwise the player with that id built it.
        public static PrivateArea AddWard(Vector3 position, float radius = 10f, long creator = 0L)
        {
            string name = creator == 0L ? "dverger_guardstone" : "guard_stone";
            GameObject prefab = ZNetScene.instance.GetPrefab(name) ?? AddPrefab(name, typeof(Piece), typeof(PrivateArea));
            PrivateArea template = prefab.GetComponent<PrivateArea>();
            template.m_radius = radius;
            template.m_ownerFaction = creator == 0L ? Character.Faction.Dverger : Character.Faction.Players;
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, name.GetStableHashCode());
            zdo.Set(ZDOVars.s_creator, creator);
            ZNetView.m_initZDO = zdo;
            return UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity).GetComponent<PrivateArea>();
        }

        /// A mist-clearing light (demister_ball) with the given range; inside the location when one is given.
        public static Demister AddDemister(Vector3 position, float range = 6f, Location location = null)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab("demister_ball") ?? AddPrefab("demister_ball", typeof(ParticleSystemForceField), typeof(Demister));
            prefab.GetComponent<ParticleSystemForceField>().endRange = range;
            GameObject light = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            if (location != null)
            {
                light.transform.SetParent(location.transform, true);
            }
            return light.GetComponent<Demister>();
        }

        /// Another player in the world, of another peer.
        public static Player AddPlayer(string name, long playerId, Vector3 position)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
            zdo.SetOwner(playerId);
            zdo.Set(ZDOVars.s_playerID, playerId);
            zdo.Set(ZDOVars.s_playerName, name);
            ZNetView.m_initZDO = zdo;
            Player player = new GameObject("Player", typeof(ZNetView), typeof(Player)).GetComponent<Player>();
            player.transform.position = position;
            return player;
        }
    }
}
