/*
 * Sets up the plugin: `Awake` binds every setting, hands the config to the other settings classes
 * and `ServerSync`, applies the Harmony patches and registers a console command. `Update` then
 * drives everything frame by frame. It reloads the config file once edits have settled, rebuilds
 * the quest panel and dialog when a relevant setting changed, and advances each quest component's
 * `Tick`. A `FileSystemWatcher` thread and the `SettingChanged` handler only raise flags, and
 * `Update` consumes them. `OnDestroy` undoes the setup.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.IO;
using System.Threading;
using Jotunn.Utils;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Jotunn is a hard dependency and the other two are soft, so the plugin still loads without
    /// them. `EveryoneMustHaveMod` with `VersionStrictness.Minor` makes Jotunn require the mod on
    /// both sides with matching major and minor versions, so 1.2.1 and 1.2.5 can connect but 1.3.0
    /// cannot.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("_shudnal.ConditionalConfigSync", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(JatifyCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    [Jotunn.Utils.NetworkCompatibility(
        CompatibilityLevel.EveryoneMustHaveMod,
        VersionStrictness.Minor)]
    public class DvergrRedux : BaseUnityPlugin
    {
        /// <summary>
        /// Each Default/Min/Max triple below feeds an `AcceptableValueRange`, which BepInEx uses to
        /// clamp values read from the file. For example, `MaxSearchAttempts = 80` in the file
        /// becomes 50.
        /// </summary>
        private const int DefaultMaxSearchAttempts = 10;
        private const int MinMaxSearchAttempts = 1;
        private const int MaxMaxSearchAttempts = 50;

        private const float DefaultAbandonArrivalRadius = 40f;
        private const float MinAbandonArrivalRadius = 10f;
        private const float MaxAbandonArrivalRadius = 150f;

        private const float DefaultSiteRadius = 50f;
        private const float MinSiteRadius = 10f;
        private const float MaxSiteRadius = 200f;

        /// <summary>
        /// The minimum is 0 rather than a positive distance because 0 is the "share with everyone"
        /// value described on the `ShareRadius` entry.
        /// </summary>
        private const float DefaultShareRadius = 0f;
        private const float MinShareRadius = 0f;
        private const float MaxShareRadius = 500f;

        private const float DefaultAbandonDelaySeconds = 5f;
        private const float MinAbandonDelaySeconds = 1f;
        private const float MaxAbandonDelaySeconds = 60f;

        private const float DefaultSearchTimeoutSeconds = 5f;
        private const float MinSearchTimeoutSeconds = 1f;
        private const float MaxSearchTimeoutSeconds = 30f;

        private const float DefaultSize = 6f;
        private const float MinSize = 1f;
        private const float MaxSize = 30f;

        private const float DefaultOutlineWidth = 0.2f;
        private const float MinOutlineWidth = 0f;
        private const float MaxOutlineWidth = 1f;

        /// <summary>
        /// A negative minimum lets the mark sit up to 1 m below the Dvergr's eye height.
        /// </summary>
        private const float DefaultHeightOffset = 0.7f;
        private const float MinHeightOffset = -1f;
        private const float MaxHeightOffset = 5f;

        /// <summary>
        /// `PluginGuid` also serves as the Harmony instance id, so `UnpatchSelf` in `OnDestroy`
        /// removes only patches made under this id.
        /// </summary>
        public const string PluginGuid = "com.drabevex.dvergrredux";
        public const string PluginName = "DvergrRedux";
        public const string PluginVersion = "1.2.1";

        // The file watcher can report one save as several events, and a tool may write a
        // partial file before finishing. Reload once, after writes have stopped for a short
        // while, and don't react to our own Config.Reload() call.
        private const long ConfigReloadDelayTicks = TimeSpan.TicksPerMillisecond * 500;
        /// <summary>
        /// A tick is 100 ns, so the delay is 5,000,000 ticks (0.5 s) and the ignore window is
        /// 20,000,000 ticks (2 s).
        /// </summary>
        private const long ConfigReloadIgnoreTicks = ConfigReloadDelayTicks * 4;

        /// <summary>
        /// Assigned at the start of `Awake`; it is null before the plugin has woken.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// These static entries stay null until `Awake` binds them, so any reader has to run after
        /// the plugin's `Awake`.
        /// </summary>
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

        /// <summary>
        /// Static, unlike the watcher, and set to null again in `OnDestroy`.
        /// </summary>
        private static Harmony harmony;

        private FileSystemWatcher configFileWatcher;
        // These flags (and the ticks below) can be written from the FileSystemWatcher's background thread.
        private volatile bool isConfigReloadPending;

        // Some UI and dialog objects are created in Awake/when the game first opens them,
        // so an edited file can't just be applied to the next frame. Rebuild lazily instead.
        private volatile bool isUiRebuildPending;
        /// <summary>
        /// Set by `OnSettingChanged` and cleared by `RebuildDialogIfNeeded`, which runs at most one
        /// dialog rebuild per frame however many dialog settings changed.
        /// </summary>
        private bool isDialogRebuildPending;
        /// <summary>
        /// UTC ticks of the latest watcher event. It is read and written through `Interlocked`
        /// because a 64-bit read or write is not guaranteed to be atomic on a 32-bit runtime, and
        /// the watcher thread writes it while `Update` reads it.
        /// </summary>
        private long lastConfigChangeTicks;
        /// <summary>
        /// UTC ticks before which watcher events are dropped; `ReloadConfigIfChanged` pushes it 2 s
        /// ahead just before calling `Config.Reload`.
        /// </summary>
        private long ignoreConfigChangesUntilTicks;

        /// <summary>
        /// Every static entry is bound before `PatchAll`, so patched game methods that read the
        /// settings find them assigned.
        /// </summary>
        private void Awake()
        {
            DvergrRedux.Log = Logger;

            // `Bind` takes section, key, default and description, and returns an entry holding the
            // file's value if one is present, otherwise the default.
            DvergrRedux.HaldorTraderName = Config.Bind(
                "Haldor",
                "TraderName",
                "$npc_haldor",
                "The Trader name token that identifies Haldor. " +
                "Enable BepInEx debug logging to see the token of every trader you open.");

            // Stored as one comma-separated string; the default names eight location prefabs.
            DvergrRedux.DvergrLocationNames = Config.Bind(
                "Quest",
                "DvergrLocationNames",
                "Mistlands_GuardTower1_new,Mistlands_GuardTower2_new,Mistlands_GuardTower3_new," +
                    "Mistlands_Lighthouse1_new,Mistlands_Harbour1,Mistlands_Excavation1," +
                    "Mistlands_Excavation2,Mistlands_Excavation3",
                "Comma separated location prefab names that count as a Dvergr site. " +
                    "One is picked at random each time the quest is accepted, and the server " +
                    "answers with the closest one of that kind. " +
                    "If the quest can't find a site, a singleplayer or host log lists every " +
                    "Dvergr/Mistlands location name the world knows about.");

            DvergrRedux.BossOnlyLocationNames = Config.Bind(
                "Quest",
                "BossOnlyLocationNames",
                "CharredTowerRuins1_dvergr",
                "Comma separated location prefab names of extra Dvergr sites that only offer " +
                    "the boss quest. Haldor never sends you to them. Any site in " +
                    "Quest.DvergrLocationNames also offers the boss quest when you walk up to " +
                    "it without Haldor's quest, and so do these.");

            DvergrRedux.SkipExploredLocations = Config.Bind(
                "Quest",
                "SkipExploredLocations",
                true,
                "If the location Haldor finds is already explored on your map, " +
                    "look for a different one.");

            // Passing a `ConfigDescription` with a range instead of a plain string is what makes
            // BepInEx keep this value within 1 to 50.
            DvergrRedux.MaxSearchAttempts = Config.Bind(
                "Quest",
                "MaxSearchAttempts",
                DefaultMaxSearchAttempts,
                new ConfigDescription(
                    "How many times to look for an unexplored location before settling for " +
                        "an explored one.",
                    new AcceptableValueRange<int>(MinMaxSearchAttempts, MaxMaxSearchAttempts)));

            DvergrRedux.DiscoveredMessage = Config.Bind(
                "Quest",
                "DiscoveredMessage",
                "You have come across a Dvergr site.",
                "Message shown when the Dvergr turn out to be at an abandoned site after all.");

            DvergrRedux.AbandonEnabled = Config.Bind(
                "Quest",
                "AbandonEnabled",
                true,
                "If you reach the site and no Dvergr are there, the quest ends.");

            DvergrRedux.AbandonArrivalRadius = Config.Bind(
                "Quest",
                "AbandonArrivalRadius",
                DefaultAbandonArrivalRadius,
                new ConfigDescription(
                    "You count as having reached the site when you are this many metres from it.",
                    new AcceptableValueRange<float>(MinAbandonArrivalRadius, MaxAbandonArrivalRadius)));

            DvergrRedux.SiteRadius = Config.Bind(
                "Quest",
                "SiteRadius",
                DefaultSiteRadius,
                new ConfigDescription(
                    "Dvergr within this many metres of a quest site count as belonging to it. " +
                        "They can be marked with a ! and talked to, and the site counts as " +
                        "abandoned when none are alive within this distance.",
                    new AcceptableValueRange<float>(MinSiteRadius, MaxSiteRadius)));

            DvergrRedux.ShareEnabled = Config.Bind(
                "Quest",
                "ShareEnabled",
                true,
                "When a player starts the quest, other players close to them get it too.");

            DvergrRedux.ShareRadius = Config.Bind(
                "Quest",
                "ShareRadius",
                DefaultShareRadius,
                new ConfigDescription(
                    "Players within this many metres of the player who started the quest also get " +
                        "it. 0 shares with everyone on the server. A Dvergr site one player finds " +
                        "is always shared with everyone.",
                    new AcceptableValueRange<float>(MinShareRadius, MaxShareRadius)));

            DvergrRedux.SharedMessage = Config.Bind(
                "Quest",
                "SharedMessage",
                "{player} shared a quest with you: {title}",
                "Message shown to a player who gets the quest from someone else. " +
                    "{player} is the player who started it and {title} is the quest name.");

            DvergrRedux.SiteSharedMessage = Config.Bind(
                "Quest",
                "SiteSharedMessage",
                "{player} found a Dvergr site. It is marked on your map.",
                "Message shown to everyone else when a player finds a Dvergr site. " +
                    "{player} is the player who found it.");

            DvergrRedux.AbandonDelaySeconds = Config.Bind(
                "Quest",
                "AbandonDelaySeconds",
                DefaultAbandonDelaySeconds,
                new ConfigDescription(
                    "How long you must stand at an empty site before it is given up on, " +
                        "so the Dvergr have time to load in.",
                    new AcceptableValueRange<float>(MinAbandonDelaySeconds, MaxAbandonDelaySeconds)));

            DvergrRedux.AbandonedMessage = Config.Bind(
                "Quest",
                "AbandonedMessage",
                "The Dvergr have abandoned this place.",
                "Message shown when the quest ends because the Dvergr are gone.");

            DvergrRedux.AbandonedLogText = Config.Bind(
                "Quest",
                "AbandonedLogText",
                "The Dvergr must have abandoned this place. Haldor's quest ends here.",
                "Text shown in the quest log when the quest ended because the Dvergr were gone.");

            DvergrRedux.SearchTimeoutSeconds = Config.Bind(
                "Quest",
                "SearchTimeoutSeconds",
                DefaultSearchTimeoutSeconds,
                new ConfigDescription(
                    "How long to wait for the server to answer before giving up. " +
                        "Servers stay silent for location names that don't exist.",
                    new AcceptableValueRange<float>(MinSearchTimeoutSeconds, MaxSearchTimeoutSeconds)));

            DvergrRedux.QuestTitle = Config.Bind(
                "Quest",
                "Title",
                "Finding the Dvergr",
                "Name of Haldor's quest, shown in his shop, the quest log and messages.");

            DvergrRedux.TowerPinName = Config.Bind(
                "Quest",
                "PinName",
                "Dvergr Site",
                "What the quest site is called. Used for the map pin and in the quest text.");

            // Saved in the file by enum member name, with `Icon3` as the default.
            DvergrRedux.TowerPinType = Config.Bind(
                "Quest",
                "PinType",
                Minimap.PinType.Icon3,
                "Map icon used for the quest pin.");

            DvergrRedux.CompendiumEnabled = Config.Bind(
                "Compendium",
                "ShowEntry",
                true,
                "Add the Dvergr entry to the Compendium. It is rebuilt every time the " +
                "Compendium is opened.");

            DvergrRedux.CompendiumTitle = Config.Bind(
                "Compendium",
                "EntryTitle",
                "Dvergr",
                "Title of the Dvergr entry in the Compendium's list.");

            DvergrRedux.MarkerEnabled = Config.Bind(
                "Marker",
                "Enabled",
                true,
                "Show a mark above one of the Dvergr at the quest site while the quest is active.");

            DvergrRedux.MarkerGlyph = Config.Bind(
                "Marker",
                "Glyph",
                "!",
                "Text shown above the Dvergr.");

            DvergrRedux.MarkerColor = Config.Bind(
                "Marker",
                "Color",
                "#FFD24A",
                "Mark colour as a hex value such as #FFD24A.");

            DvergrRedux.MarkerSize = Config.Bind(
                "Marker",
                "Size",
                DefaultSize,
                new ConfigDescription(
                    "Size of the mark. Larger values draw a bigger mark.",
                    new AcceptableValueRange<float>(MinSize, MaxSize)));

            DvergrRedux.MarkerOutlineColor = Config.Bind(
                "Marker",
                "OutlineColor",
                "#000000",
                "Outline colour as a hex value such as #000000.");

            DvergrRedux.MarkerOutlineWidth = Config.Bind(
                "Marker",
                "OutlineWidth",
                DefaultOutlineWidth,
                new ConfigDescription(
                    "Thickness of the outline around the mark. Set to 0 for no outline.",
                    new AcceptableValueRange<float>(MinOutlineWidth, MaxOutlineWidth)));

            DvergrRedux.MarkerHeightOffset = Config.Bind(
                "Marker",
                "HeightOffset",
                DefaultHeightOffset,
                new ConfigDescription(
                    "Metres above the Dvergr's eyes.",
                    new AcceptableValueRange<float>(MinHeightOffset, MaxHeightOffset)));

            // These classes bind their own sections to the same file. `OnSettingChanged`
            // recognises their entries by the section names and prefixes they expose.
            UiSettings.Bind(Config);
            DialogSettings.Bind(Config);
            BossQuestSettings.Bind(Config);
            AshlandsSettings.Bind(Config);
            QuestVarietySettings.Bind(Config);
            DvergrCalm.Bind(Config);
            CaptiveSettings.Bind(Config);

            // Runs after every `Bind` call in this method.
            ServerSync.Setup(Config);

            // Subscribed before the watcher starts, so changes applied by the first hot reload
            // already reach the handler.
            Config.SettingChanged += OnSettingChanged;
            StartWatchingConfigFile();

            DvergrRedux.harmony = new Harmony(PluginGuid);
            DvergrRedux.harmony.PatchAll();

            // Registers the reset command through Jotunn's `CommandManager`.
            CommandManager.Instance.AddConsoleCommand(new ResetCommand());
        }

        /// <summary>
        /// Sorts a changed entry into work. Marker changes act at once, while panel and dialog
        /// changes only set flags for the next `Update`. One change can set both flags: any section
        /// starting with the `UiSettings` prefix matches both the first and third checks.
        /// </summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            ConfigDefinition definition = e.ChangedSetting.Definition;

            // Prefix matches are ordinal, so case and culture do not change which sections count.
            // Besides the UI sections, the trader name, quest title and pin name also trigger a
            // panel rebuild.
            if (definition.Section.StartsWith(UiSettings.SectionPrefix, StringComparison.Ordinal) ||
                e.ChangedSetting == DvergrRedux.HaldorTraderName ||
                e.ChangedSetting == DvergrRedux.QuestTitle ||
                e.ChangedSetting == DvergrRedux.TowerPinName)
            {
                isUiRebuildPending = true;
            }

            if (definition.Section == "Marker")
            {
                // Not deferred like the others; the tracker is only told the marker must be
                // rebuilt.
                QuestTracker.InvalidateMarker();
            }

            // The boss and captive sections are matched by exact name, the dialog and UI sections
            // by prefix, and the variety sections by `QuestVarietySettings` itself.
            if (definition.Section.StartsWith(DialogSettings.SectionPrefix, StringComparison.Ordinal) ||
                definition.Section.StartsWith(UiSettings.SectionPrefix, StringComparison.Ordinal) ||
                definition.Section == BossQuestSettings.Section ||
                definition.Section == CaptiveSettings.Section ||
                QuestVarietySettings.IsSection(definition.Section))
            {
                isDialogRebuildPending = true;
            }
        }

        /// <summary>
        /// Watches a single file name inside the config file's directory. If creating or enabling
        /// the watcher throws, only a warning is logged and the plugin runs without hot reload.
        /// Settings changed in game still reach `OnSettingChanged`.
        /// </summary>
        private void StartWatchingConfigFile()
        {
            try
            {
                string path = Config.ConfigFilePath;
                configFileWatcher = new FileSystemWatcher(
                    Path.GetDirectoryName(path),
                    Path.GetFileName(path));
                // With these filters and only `Changed` subscribed, content writes and size
                // changes to this file raise events.
                configFileWatcher.NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite;
                configFileWatcher.Changed += OnConfigFileChanged;
                configFileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Logger.LogWarning("Config hot reload unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on a watcher thread, so it only records a timestamp and raises a flag; `Update`
        /// does the actual reload on the main thread. An event inside the ignore window set by the
        /// last reload is dropped.
        /// </summary>
        private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
        {
            long now = DateTime.UtcNow.Ticks;

            if (now < Interlocked.Read(ref ignoreConfigChangesUntilTicks))
            {
                return;
            }

            // Every event pushes the timestamp forward. With events at 0, 100 and 300 ms, the
            // reload waits until more than 500 ms after the last one, that is, past 800 ms.
            Interlocked.Exchange(ref lastConfigChangeTicks, now);
            isConfigReloadPending = true;
        }

        /// <summary>
        /// Runs after every `Update` of the frame, calling `MistBonus.Reapply` once per frame.
        /// </summary>
        private void LateUpdate()
        {
            MistBonus.Reapply();
        }

        /// <summary>
        /// The order matters. A reload here raises `SettingChanged` synchronously, so the flags it
        /// sets are consumed by the two rebuild calls in the same frame, before any component
        /// ticks.
        /// </summary>
        private void Update()
        {
            ReloadConfigIfChanged();
            RebuildUiIfNeeded();
            RebuildDialogIfNeeded();
            DvergrDialog.Tick();
            HaldorQuestPanel.Tick();
            DvergrLocationSearch.Tick();
            QuestTracker.Tick();
            DvergrCalm.Tick();
        }

        /// <summary>
        /// Returns early while no event is pending or until more than 0.5 s has passed since the
        /// last event. The flag is cleared and the 2 s ignore window is opened before calling
        /// `Reload`, so watcher events fired during the reload are dropped. A real external save
        /// landing inside that window is also dropped, and only a later file change picks it up.
        /// </summary>
        private void ReloadConfigIfChanged()
        {
            if (!isConfigReloadPending)
            {
                return;
            }

            if (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastConfigChangeTicks) <= ConfigReloadDelayTicks)
            {
                return;
            }

            isConfigReloadPending = false;
            Interlocked.Exchange(
                ref ignoreConfigChangesUntilTicks,
                DateTime.UtcNow.Ticks + ConfigReloadIgnoreTicks);

            // When `Reload` throws, the pending flag is already cleared, so it is not retried
            // every frame; the next file event schedules another attempt.
            try
            {
                Config.Reload();
                Logger.LogInfo("Config reloaded.");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Config reload failed: " + e.Message);
            }
        }

        /// <summary>
        /// Clears the flag before calling `Rebuild`, so a rebuild that throws is logged once
        /// instead of failing again each frame. The whole exception, including its stack trace, is
        /// logged rather than just the message.
        /// </summary>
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
            catch (Exception e)
            {
                Logger.LogWarning("UI rebuild failed: " + e);
            }
        }

        /// <summary>
        /// Clears the flag before rebuilding, so a failing rebuild is logged once instead of
        /// repeating every frame. `RebuildIfOpen` is called even when no dialog is showing.
        /// </summary>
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
            catch (Exception e)
            {
                Logger.LogWarning("Dialog rebuild failed: " + e);
            }
        }

        /// <summary>
        /// The watcher can be null here if its setup threw in `StartWatchingConfigFile`. Raising is
        /// switched off before `Dispose` so that no handler starts while the watcher is being
        /// disposed.
        /// </summary>
        private void OnDestroy()
        {
            Config.SettingChanged -= OnSettingChanged;

            if (configFileWatcher != null)
            {
                configFileWatcher.EnableRaisingEvents = false;
                configFileWatcher.Dispose();
            }

            // The null-conditional covers the case where `Awake` never reached the Harmony setup.
            // The field is then cleared because it is static.
            harmony?.UnpatchSelf();
            harmony = null;
            DvergrDialog.Close();
            QuestTracker.Shutdown();
            DvergrLocationSearch.Cancel();
            HaldorQuestPanel.DestroyUi();
        }
    }
}
