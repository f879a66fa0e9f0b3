using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DvergrRedux
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class DvergrRedux : BaseUnityPlugin
    {
        public const string PluginGuid = "com.example.dvergrredux";
        public const string PluginName = "DvergrRedux";
        public const string PluginVersion = "1.1.0";

        private static Harmony harmony;
        private System.IO.FileSystemWatcher configFileWatcher;
        // These flags (and the ticks below) can be written from the FileSystemWatcher's background thread.
        private volatile bool isConfigReloadPending;
        private volatile bool isUiRebuildPending;
        private bool isDialogRebuildPending;
        private long lastConfigChangeTicks;
        private long ignoreConfigChangesUntilTicks;

        private const long ConfigReloadDelayTicks = 5000000; // about 500ms, long enough for the editor to finish writing the file
        private const long ConfigReloadIgnoreTicks = 20000000; // about 2s, ignores changes made by Config.Reload itself

        internal static BepInEx.Logging.ManualLogSource Log;

        internal static ConfigEntry<string> HaldorTraderName;
        internal static ConfigEntry<string> DvergrLocationNames;
        internal static ConfigEntry<string> BossOnlyLocationNames;
        internal static ConfigEntry<float> SearchTimeoutSeconds;
        internal static ConfigEntry<bool> SkipExploredLocations;
        internal static ConfigEntry<int> MaxSearchAttempts;
        internal static ConfigEntry<string> DiscoveredMessage;
        internal static ConfigEntry<bool> AbandonEnabled;
        internal static ConfigEntry<float> AbandonArrivalRadius;
        internal static ConfigEntry<float> SiteRadius;
        internal static ConfigEntry<bool> ShareEnabled;
        internal static ConfigEntry<float> ShareRadius;
        internal static ConfigEntry<string> SharedMessage;
        internal static ConfigEntry<string> SiteSharedMessage;
        internal static ConfigEntry<float> AbandonDelaySeconds;
        internal static ConfigEntry<string> AbandonedMessage;
        internal static ConfigEntry<string> AbandonedLogText;
        internal static ConfigEntry<string> QuestTitle;
        internal static ConfigEntry<string> TowerPinName;
        internal static ConfigEntry<Minimap.PinType> TowerPinType;
        internal static ConfigEntry<bool> CompendiumEnabled;
        internal static ConfigEntry<string> CompendiumTitle;
        internal static ConfigEntry<bool> MarkerEnabled;
        internal static ConfigEntry<string> MarkerGlyph;
        internal static ConfigEntry<string> MarkerColor;
        internal static ConfigEntry<float> MarkerSize;
        internal static ConfigEntry<string> MarkerOutlineColor;
        internal static ConfigEntry<float> MarkerOutlineWidth;
        internal static ConfigEntry<float> MarkerHeightOffset;

        private void Awake()
        {
            Log = Logger;

            HaldorTraderName = Config.Bind("Haldor",
                "TraderName",
                "$npc_haldor",
                "The Trader name token that identifies Haldor. Enable BepInEx debug logging to see the token of every trader you open.");

            DvergrLocationNames = Config.Bind("Quest",
                "DvergrLocationNames",
                "Mistlands_GuardTower1_new,Mistlands_GuardTower2_new,Mistlands_GuardTower3_new,Mistlands_Lighthouse1_new,Mistlands_Harbour1,Mistlands_Excavation1,Mistlands_Excavation2,Mistlands_Excavation3",
                "Comma separated location prefab names that count as a Dvergr tower. One is picked at random each time the quest is accepted, and the server answers with the closest one of that kind. If the quest can't find a tower, a singleplayer or host log lists every Dvergr/Mistlands location name the world knows about.");

            BossOnlyLocationNames = Config.Bind("Quest",
                "BossOnlyLocationNames",
                "CharredTowerRuins1_dvergr",
                "Comma separated location prefab names of extra Dvergr sites that only offer the boss quest. Haldor never sends you to them. Any site in Quest.DvergrLocationNames also offers the boss quest when you walk up to it without Haldor's quest, and so do these.");

            SkipExploredLocations = Config.Bind("Quest", "SkipExploredLocations", true,
                "If the location Haldor finds is already explored on your map, look for a different one.");

            MaxSearchAttempts = Config.Bind("Quest", "MaxSearchAttempts", 10,
                new ConfigDescription(
                    "How many times to look for an unexplored location before settling for an explored one.",
                    new AcceptableValueRange<int>(1, 50)));

            DiscoveredMessage = Config.Bind("Quest", "DiscoveredMessage",
                "You have come across a Dvergr site.",
                "Message shown when the Dvergr turn out to be at an abandoned site after all.");

            AbandonEnabled = Config.Bind("Quest", "AbandonEnabled", true,
                "If you reach the site and no Dvergr are there, the quest ends.");

            AbandonArrivalRadius = Config.Bind("Quest", "AbandonArrivalRadius", 40f,
                new ConfigDescription(
                    "You count as having reached the site when you are this many metres from it.",
                    new AcceptableValueRange<float>(10f, 150f)));

            SiteRadius = Config.Bind("Quest", "SiteRadius", 50f,
                new ConfigDescription(
                    "Dvergr within this many metres of a quest site count as belonging to it. They can be marked with a ! and talked to, and the site counts as abandoned when none are alive within this distance.",
                    new AcceptableValueRange<float>(10f, 200f)));

            ShareEnabled = Config.Bind("Quest", "ShareEnabled", true,
                "When a player starts the quest, other players close to them get it too.");

            ShareRadius = Config.Bind("Quest", "ShareRadius", 0f,
                new ConfigDescription(
                    "Players within this many metres of the player who started the quest also get it. 0 shares with everyone on the server. A Dvergr site one player finds is always shared with everyone.",
                    new AcceptableValueRange<float>(0f, 500f)));

            SharedMessage = Config.Bind("Quest", "SharedMessage",
                "{player} shared a quest with you: {title}",
                "Message shown to a player who gets the quest from someone else. {player} is the player who started it and {title} is the quest name.");

            SiteSharedMessage = Config.Bind("Quest", "SiteSharedMessage",
                "{player} found a Dvergr site. It is marked on your map.",
                "Message shown to everyone else when a player finds a Dvergr site. {player} is the player who found it.");

            AbandonDelaySeconds = Config.Bind("Quest", "AbandonDelaySeconds", 5f,
                new ConfigDescription(
                    "How long you must stand at an empty site before it is given up on, so the Dvergr have time to load in.",
                    new AcceptableValueRange<float>(1f, 60f)));

            AbandonedMessage = Config.Bind("Quest", "AbandonedMessage",
                "The Dvergr have abandoned this place.",
                "Message shown when the quest ends because the Dvergr are gone.");

            AbandonedLogText = Config.Bind("Quest", "AbandonedLogText",
                "The Dvergr must have abandoned this place. Haldor's quest ends here.",
                "Text shown in the quest log when the quest ended because the Dvergr were gone.");

            SearchTimeoutSeconds = Config.Bind("Quest", "SearchTimeoutSeconds", 5f,
                new ConfigDescription(
                    "How long to wait for the server to answer before giving up. Servers stay silent for location names that don't exist.",
                    new AcceptableValueRange<float>(1f, 30f)));

            QuestTitle = Config.Bind("Quest", "Title",
                "Finding the Dvergr",
                "Name of Haldor's quest, shown in his shop, the quest log and messages.");

            TowerPinName = Config.Bind("Quest", "PinName",
                "Dvergr Site",
                "What the quest site is called. Used for the map pin and in the quest text.");

            TowerPinType = Config.Bind("Quest", "PinType",
                Minimap.PinType.Icon3,
                "Map icon used for the quest pin.");

            CompendiumEnabled = Config.Bind("Compendium", "ShowEntry", true,
                "Add the Dvergr entry to the Compendium. It is rebuilt every time the Compendium is opened.");

            CompendiumTitle = Config.Bind("Compendium", "EntryTitle",
                "Dvergr",
                "Title of the Dvergr entry in the Compendium's list.");

            MarkerEnabled = Config.Bind("Marker", "Enabled", true,
                "Show a mark above one of the Dvergr at the quest tower while the quest is active.");

            MarkerGlyph = Config.Bind("Marker", "Glyph", "!",
                "Text shown above the Dvergr.");

            MarkerColor = Config.Bind("Marker", "Color", "#FFD24A",
                "Mark colour as a hex value such as #FFD24A.");

            MarkerSize = Config.Bind("Marker", "Size", 6f,
                new ConfigDescription(
                    "Size of the mark. Larger values draw a bigger mark.",
                    new AcceptableValueRange<float>(1f, 30f)));

            MarkerOutlineColor = Config.Bind("Marker", "OutlineColor", "#000000",
                "Outline colour as a hex value such as #000000.");

            MarkerOutlineWidth = Config.Bind("Marker", "OutlineWidth", 0.2f,
                new ConfigDescription(
                    "Thickness of the outline around the mark. Set to 0 for no outline.",
                    new AcceptableValueRange<float>(0f, 1f)));

            MarkerHeightOffset = Config.Bind("Marker", "HeightOffset", 0.7f,
                new ConfigDescription(
                    "Metres above the Dvergr's eyes.",
                    new AcceptableValueRange<float>(-1f, 5f)));

            UiSettings.Bind(Config);
            DialogSettings.Bind(Config);
            BossQuestSettings.Bind(Config);
            QuestVarietySettings.Bind(Config);

            Config.SettingChanged += OnSettingChanged;
            StartWatchingConfigFile();

            harmony = new Harmony(PluginGuid);
            harmony.PatchAll();

            CommandManager.Instance.AddConsoleCommand(new ResetCommand());
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            ConfigDefinition definition = e.ChangedSetting.Definition;

            if (definition.Section.StartsWith("UI - ", StringComparison.Ordinal) ||
                e.ChangedSetting == HaldorTraderName ||
                e.ChangedSetting == QuestTitle ||
                e.ChangedSetting == TowerPinName)
            {
                isUiRebuildPending = true;
            }

            if (definition.Section == "Marker")
            {
                QuestTracker.InvalidateMarker();
            }

            if (definition.Section.StartsWith("Dialog - ", StringComparison.Ordinal) ||
                definition.Section.StartsWith("UI - ", StringComparison.Ordinal) ||
                definition.Section == "Boss Quest" ||
                QuestVarietySettings.IsSection(definition.Section))
            {
                isDialogRebuildPending = true;
            }
        }

        private void StartWatchingConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                configFileWatcher = new System.IO.FileSystemWatcher(System.IO.Path.GetDirectoryName(path), System.IO.Path.GetFileName(path));
                configFileWatcher.NotifyFilter = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.Size;
                configFileWatcher.Changed += OnConfigFileChanged;
                configFileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Config hot reload unavailable: {ex.Message}");
            }
        }

        private void OnConfigFileChanged(object sender, System.IO.FileSystemEventArgs e)
        {
            long now = DateTime.UtcNow.Ticks;
            if (now < System.Threading.Interlocked.Read(ref ignoreConfigChangesUntilTicks))
            {
                return;
            }

            System.Threading.Interlocked.Exchange(ref lastConfigChangeTicks, now);
            isConfigReloadPending = true;
        }

        private void LateUpdate()
        {
            MistBonus.Reapply();
        }

        private void Update()
        {
            ReloadConfigIfChanged();
            RebuildUiIfNeeded();
            RebuildDialogIfNeeded();
            DvergrDialog.Tick();
            HaldorQuestPanel.Tick();
            DvergrLocationSearch.Tick();
            QuestTracker.Tick();
        }

        private void ReloadConfigIfChanged()
        {
            if (!isConfigReloadPending)
            {
                return;
            }

            if (DateTime.UtcNow.Ticks - System.Threading.Interlocked.Read(ref lastConfigChangeTicks) <= ConfigReloadDelayTicks)
            {
                return;
            }

            isConfigReloadPending = false;
            System.Threading.Interlocked.Exchange(ref ignoreConfigChangesUntilTicks, DateTime.UtcNow.Ticks + ConfigReloadIgnoreTicks);

            try
            {
                Config.Reload();
                Logger.LogInfo("Config reloaded.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Config reload failed: {ex.Message}");
            }
        }

        private void RebuildUiIfNeeded()
        {
            if (!isUiRebuildPending)
            {
                return;
            }

            isUiRebuildPending = false;

            try
            {
                HaldorQuestPanel.Rebuild();
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"UI rebuild failed: {ex}");
            }
        }

        private void RebuildDialogIfNeeded()
        {
            if (!isDialogRebuildPending)
            {
                return;
            }

            isDialogRebuildPending = false;

            try
            {
                DvergrDialog.RebuildIfOpen();
            }
            catch (Exception ex)
            {
                Logger.LogWarning($"Dialog rebuild failed: {ex}");
            }
        }

        private void OnDestroy()
        {
            Config.SettingChanged -= OnSettingChanged;

            if (configFileWatcher != null)
            {
                configFileWatcher.EnableRaisingEvents = false;
                configFileWatcher.Dispose();
            }

            harmony?.UnpatchSelf();
            harmony = null;
            DvergrDialog.Close();
            QuestTracker.Shutdown();
            DvergrLocationSearch.Cancel();
            HaldorQuestPanel.DestroyUi();
        }
    }
}
