using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DvergrRedux.Tests
{
    /// <summary>
    /// Starts the host once for every test: a config file edited before the start, the game's
    /// managers, the plug-in (and Jotunn before it), the game, and a few frames.
    /// </summary>
    public sealed class GameFixture : ILogListener
    {
        public readonly string ConfigPath = Path.Combine(Path.GetTempPath(), "dvergrredux-tests-" + Guid.NewGuid().ToString("N"));
        public readonly List<LogEventArgs> Log = new List<LogEventArgs>();
        /// What was logged from the start up to the first test.
        public readonly List<LogEventArgs> StartLog;

#if WITH_MODS
        /// This test assembly runs with ConditionalConfigSync and Jatify installed, listed after the plug-in.
        private static readonly Type[] Plugins = { typeof(DvergrRedux), typeof(Jatify.UI.Plugin), typeof(ConditionalConfigSync.ConfigSyncPlugin) };
#else
        private static readonly Type[] Plugins = { typeof(DvergrRedux) };
#endif

        public string ConfigFile => Path.Combine(ConfigPath, DvergrRedux.PluginGuid + ".cfg");

        public GameFixture()
        {
            Logger.Listeners.Add(this);
            Directory.CreateDirectory(ConfigPath);
            // Edited before the start: one value in range, one past its AcceptableValueRange.
            File.WriteAllText(ConfigFile, "[Quest]\nSiteRadius = 75\nMaxSearchAttempts = 99\n");
            Host.Start(ConfigPath);
            Host.LoadPlugins(Plugins);
            Host.StartGame();
            Host.Run(1f);
            StartLog = new List<LogEventArgs>(Log);
        }

        public void LogEvent(object sender, LogEventArgs e) => Log.Add(e);

        public void Dispose() { }
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
