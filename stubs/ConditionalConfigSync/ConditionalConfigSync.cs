// Stand-in for ConditionalConfigSync, the server-synced config library: the plug-in, and ConfigSync keeping its synced entries and the locking one.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;

namespace ConditionalConfigSync
{
    [BepInPlugin(PluginGuid, "ConditionalConfigSync", "1.0.0")]
    public partial class ConfigSyncPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "_shudnal.ConditionalConfigSync";
    }

    public partial class ConfigSync
    {
        /// Every ConfigSync made so far, one per mod.
        public static readonly List<ConfigSync> configSyncs = new List<ConfigSync>();

        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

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

        public void AddLockingConfigEntry(ConfigEntry<bool> lockingConfig)
        {
            LockingEntry = lockingConfig;
        }

        public void AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            if (!entries.Contains(configEntry))
            {
                entries.Add(configEntry);
            }
        }
    }
}
