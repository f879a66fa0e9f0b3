// Stand-in for ConditionalConfigSync, the server-synced config library: the plug-in, and ConfigSync sending its synced entries and the locking one from the server to its clients, a locked client kept to the server's values.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ConditionalConfigSync
{
    [BepInPlugin(PluginGuid, "ConditionalConfigSync", "1.0.0")]
    public partial class ConfigSyncPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "_shudnal.ConditionalConfigSync";

        private void Awake() => new Harmony(PluginGuid).CreateClassProcessor(typeof(ConfigSync.Patches)).Patch();
    }

    public partial class ConfigSync
    {
        /// Every ConfigSync made so far, one per mod.
        public static readonly List<ConfigSync> configSyncs = new List<ConfigSync>();

        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        /// On a client: the values the server sent, and whether it said this peer is an admin.
        private readonly Dictionary<ConfigEntryBase, string> serverValues = new Dictionary<ConfigEntryBase, string>();
        private bool isAdmin;

        public ConfigSync(string name)
        {
            Name = name;
            configSyncs.Add(this);
        }

        public string Name { get; }

        public string DisplayName;

        public string CurrentVersion;

        public string MinimumRequiredVersion;

        public bool ModRequired;

        public IReadOnlyList<ConfigEntryBase> Entries => entries;

        public ConfigEntry<bool> LockingEntry { get; private set; }

        /// Locked while the locking entry is on: then only the server's values count.
        /// On a client the server's lock counts, and an admin is never locked.
        public bool IsLocked => LockingEntry != null && !isAdmin
            && (serverValues.TryGetValue(LockingEntry, out string locked) ? bool.Parse(locked) : LockingEntry.Value);

        private IEnumerable<ConfigEntryBase> Synced => LockingEntry == null ? entries : entries.Prepend(LockingEntry);

        private string RpcName => Name + " ConfigSync";

        public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig)
        {
            LockingEntry = lockingConfig;
            lockingConfig.SettingChanged += (_, _) => OnChanged(lockingConfig);
        }

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (!entries.Contains(configEntry))
            {
                entries.Add(configEntry);
                configEntry.SettingChanged += (_, _) => OnChanged(configEntry);
            }
        }

        /// Whether the peer is an admin, and one line a setting: section, key and the value as the config file writes it.
        private void Send(long peer, IEnumerable<ConfigEntryBase> synced)
            => ZRoutedRpc.instance.InvokeRoutedRPC(peer, RpcName, ZNet.instance.m_adminList.Contains(peer),
                string.Join("\n", synced.Select(e => e.Definition.Section + "\t" + e.Definition.Key + "\t" + e.GetSerializedValue())));

        /// On the server a change goes to every client; on a locked client, its own change goes back to the server's value.
        private void OnChanged(ConfigEntryBase entry)
        {
            if (!ZNet.instance)
            {
                return;
            }
            if (ZNet.instance.IsServer())
            {
                foreach (ZNetPeer peer in ZNet.instance.m_peers)
                {
                    Send(peer.m_uid, new[] { entry });
                }
            }
            else if (IsLocked && serverValues.TryGetValue(entry, out string value))
            {
                entry.SetSerializedValue(value);
            }
        }

        private void RPC_FromServer(long sender, bool admin, string lines)
        {
            if (ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }
            isAdmin = admin;
            foreach (string[] line in lines.Split('\n').Select(l => l.Split('\t')))
            {
                ConfigEntryBase entry = Synced.FirstOrDefault(e => e.Definition.Section == line[0] && e.Definition.Key == line[1]);
                if (entry != null)
                {
                    serverValues[entry] = line[2];
                    entry.SetSerializedValue(line[2]);
                }
            }
        }

        [HarmonyPatch]
        internal static class Patches
        {
            /// The world has loaded: each ConfigSync registers its RPC and forgets an earlier server's values.
            [HarmonyPostfix, HarmonyPatch(typeof(Game), nameof(Game.Start))]
            private static void RegisterRpcs()
            {
                foreach (ConfigSync sync in configSyncs)
                {
                    sync.serverValues.Clear();
                    sync.isAdmin = false;
                    ZRoutedRpc.instance.Register<bool, string>(sync.RpcName, sync.RPC_FromServer);
                }
            }

            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
            private static void SendToNewPeer(ZNetPeer peer)
            {
                if (ZNet.instance.IsServer())
                {
                    foreach (ConfigSync sync in configSyncs)
                    {
                        sync.Send(peer.m_uid, sync.Synced);
                    }
                }
            }
        }
    }
}
