// Stand-in for Jotunn's config sync (SynchronizationManager) and the Configuration Manager attributes it reads: the settings tagged admin-only go from the server to its clients.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

/// Read from a setting's tags; Jotunn syncs the settings marked IsAdminOnly.
public partial class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn.Managers
{
    /// On the server, the values of every loaded plug-in's settings tagged IsAdminOnly go to each client as it
    /// connects, and to every client when one of them changes; a client sets what it receives on its own tagged entries.
    public partial class SynchronizationManager
    {
        private const string ConfigSyncRpc = "JotunnConfigSync";
        private static SynchronizationManager instance;

        private SynchronizationManager() => new Harmony(Main.ModGuid).CreateClassProcessor(typeof(Patches)).Patch();

        public static SynchronizationManager Instance => instance ??= new SynchronizationManager();

        private static IEnumerable<KeyValuePair<string, ConfigEntryBase>> AdminOnlyEntries()
            => from info in Chainloader.PluginInfos.Values
               where info.Instance
               from definition in info.Instance.Config.Keys.ToList()
               let entry = info.Instance.Config[definition]
               where entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true)
               select new KeyValuePair<string, ConfigEntryBase>(info.Metadata.GUID, entry);

        /// One line a setting: the plug-in's GUID, section, key and the value as the config file writes it.
        private static void Send(long peer, IEnumerable<KeyValuePair<string, ConfigEntryBase>> entries)
        {
            string lines = string.Join("\n", entries.Select(e => string.Join("\t", e.Key, e.Value.Definition.Section, e.Value.Definition.Key, e.Value.GetSerializedValue())));
            if (lines.Length > 0)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(peer, ConfigSyncRpc, lines);
            }
        }

        private static void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (ZNet.instance && ZNet.instance.IsServer())
            {
                foreach (ZNetPeer peer in ZNet.instance.m_peers)
                {
                    Send(peer.m_uid, AdminOnlyEntries().Where(p => p.Value == e.ChangedSetting));
                }
            }
        }

        /// From the server only: each line sets that plug-in's entry if it is tagged admin-only here too.
        private static void RPC_ConfigSync(long sender, string lines)
        {
            if (ZNet.instance.IsServer() || sender != ZRoutedRpc.instance.GetServerPeerID())
            {
                return;
            }
            var entries = AdminOnlyEntries().ToList();
            foreach (string[] line in lines.Split('\n').Select(l => l.Split('\t')))
            {
                foreach (KeyValuePair<string, ConfigEntryBase> e in entries.Where(e => e.Key == line[0] && e.Value.Definition.Section == line[1] && e.Value.Definition.Key == line[2]))
                {
                    e.Value.SetSerializedValue(line[3]);
                }
            }
        }

        [HarmonyPatch]
        private static class Patches
        {
            /// The world has loaded: the sync RPC is registered and every loaded plug-in's settings are watched.
            [HarmonyPostfix, HarmonyPatch(typeof(Game), nameof(Game.Start))]
            private static void RegisterRpc()
            {
                ZRoutedRpc.instance.Register<string>(ConfigSyncRpc, RPC_ConfigSync);
                foreach (PluginInfo info in Chainloader.PluginInfos.Values.Where(i => i.Instance))
                {
                    info.Instance.Config.SettingChanged -= OnSettingChanged;
                    info.Instance.Config.SettingChanged += OnSettingChanged;
                }
            }

            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
            private static void SendToNewPeer(ZNetPeer peer)
            {
                if (ZNet.instance.IsServer())
                {
                    Send(peer.m_uid, AdminOnlyEntries());
                }
            }
        }
    }
}
