using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;

namespace DvergrRedux
{
    /// <summary>
    /// Decides which settings the server controls: through ConditionalConfigSync when it is installed,
    /// otherwise by marking them admin-only for the Configuration Manager.
    /// </summary>
    internal static class ServerSync
    {
        internal const string ConfigSyncGuid = "_shudnal.ConditionalConfigSync";

        /// <summary>
        /// The locking entry handed to ConditionalConfigSync.
        /// </summary>
        internal static ConfigEntry<bool> ConfigLocked;

        /// <summary>
        /// Whether <see cref="ConfigSyncGuid"/> is installed and compiled in.
        /// </summary>
        internal static bool UsingConfigSync;

        /// <summary>
        /// Resolved by name because it is generic on the entry's value type.
        /// </summary>
        private static MethodInfo addEntry;

        private static FieldInfo tagsField;

        /// <summary>
        /// Tells ConditionalConfigSync about each setting that isn't kept local to the client.
        ///
        /// Without ConditionalConfigSync the same settings are marked admin-only through the Configuration
        /// Manager's own attribute instead.
        /// </summary>
        internal static void Setup(ConfigFile config)
        {
            // Both conditions are needed: support compiled into this build and the plugin actually
            // loaded.
            UsingConfigSync = ConfigSyncCompat.CompiledIn
                              && Chainloader.PluginInfos.ContainsKey(ConfigSyncGuid);

            if (UsingConfigSync)
            {
                ConfigSyncCompat.Initialize(DvergrRedux.PluginGuid,
                                            DvergrRedux.PluginName,
                                            DvergrRedux.PluginVersion);

                // Registered before any synced setting.
                ConfigLocked = config.Bind("General", "Lock Configuration", true,
                                           "If on, the configuration is locked and can be changed by server admins only. Requires ConditionalConfigSync.");
                // Registered before the loop below, and that loop skips it, so it is never passed
                // to AddConfigEntry.
                ConfigSyncCompat.AddLockingConfigEntry(ConfigLocked);
            }

            // Iterated over a snapshot of the keys.
            foreach (ConfigDefinition definition in config.Keys.ToList())
            {
                // Only entries bound before Setup is called are seen here, so every Bind has to
                // happen first.
                if (IsLocal(definition))
                {
                    continue;
                }

                ConfigEntryBase entry = config[definition];
                if (entry == null || entry == ConfigLocked)
                {
                    continue;
                }

                if (UsingConfigSync)
                {
                    AddToConfigSync(entry);
                }
                else
                {
                    MarkAdminOnly(entry);
                }
            }
        }

        /// <summary>
        /// Sections every client keeps to itself: they only change how that player sees the HUD.
        /// </summary>
        private static readonly HashSet<string> LocalSections = new HashSet<string>
        {
            "Compendium",
            "Dialog - Buttons",
            "Dialog - Window",
            "Marker",
            "UI - Quest Panel",
            "UI - Text"
        };

        /// <summary>
        /// Keys of "UI - Quests Button" that stay synced. The rest of that section is about how the button
        /// looks, and is kept local.
        /// </summary>
        private static readonly HashSet<string> SyncedButtonKeys = new HashSet<string>
        {
            "Cost",
            "CostItem",
            "RequiredKey"
        };

        private static bool IsLocal(ConfigDefinition definition)
        {
            if (LocalSections.Contains(definition.Section))
            {
                return true;
            }

            // Exact, case-sensitive key match; any other key in that section stays local.
            return definition.Section == "UI - Quests Button" && !SyncedButtonKeys.Contains(definition.Key);
        }

        private static void AddToConfigSync(ConfigEntryBase entry)
        {
            if (addEntry == null)
            {
                addEntry = AccessTools.Method(typeof(ConfigSyncCompat), nameof(ConfigSyncCompat.AddConfigEntry));
            }

            // A ConfigEntry<float>, for example, calls AddConfigEntry<float>. The target is null
            // because the method is static.
            addEntry.MakeGenericMethod(entry.SettingType).Invoke(null, new object[] { entry });
        }

        private static void MarkAdminOnly(ConfigEntryBase entry)
        {
            // A null tag list is treated as empty.
            object[] tags = entry.Description.Tags ?? Array.Empty<object>();

            foreach (object tag in tags)
            {
                if (tag is ConfigurationManagerAttributes attributes)
                {
                    // An existing attributes object is changed in place, and only the first one
                    // found.
                    attributes.IsAdminOnly = true;
                    return;
                }
            }

            // Tags has no setter, so the backing field is the only way to append to the array.
            if (tagsField == null)
            {
                tagsField = AccessTools.Field(typeof(ConfigDescription), "<Tags>k__BackingField");
            }

            // If the field cannot be found, the entry is left unmarked.
            if (tagsField == null)
            {
                return;
            }

            // Two existing tags become a three-element array with the new attributes last; the
            // original tags keep their order.
            var extended = new object[tags.Length + 1];
            Array.Copy(tags, extended, tags.Length);
            extended[tags.Length] = new ConfigurationManagerAttributes { IsAdminOnly = true };

            tagsField.SetValue(entry.Description, extended);
        }
    }
}
