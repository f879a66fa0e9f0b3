/*
 * Checks the link between settings and the config file. A value set in the file before the game
 * started is read back, and the file keeps the accepted value. An edit made to the file while the
 * game runs is picked up.
 */
using System;
using System.IO;
using System.Threading;
using StandIn;
using Xunit;

namespace DvergrRedux.Tests
{
    [Collection("Game")]
    public class ConfigTests
    {
        private readonly GameFixture game;

        public ConfigTests(GameFixture game) => this.game = game;

        [Fact]
        public void ValueEditedBeforeStartIsReadBackAndClamped()
        {
            Assert.Equal(75f, DvergrRedux.SiteRadius.Value);
            Assert.Equal(50, DvergrRedux.MaxSearchAttempts.Value);
            Assert.Contains("MaxSearchAttempts = 50", File.ReadAllText(game.ConfigFile));
        }

        [Fact]
        public void FileEditedWhileRunningIsReloaded()
        {
            string text = File.ReadAllText(game.ConfigFile);
            File.WriteAllText(game.ConfigFile, text.Replace("AbandonDelaySeconds = 5", "AbandonDelaySeconds = 12"));
            // The reload is not immediate, so this polls up to 100 times at 50 ms, about 5 s,
            // running a frame each time.
            for (int i = 0; i < 100 && DvergrRedux.AbandonDelaySeconds.Value != 12f; i++)
            {
                Thread.Sleep(50);
                Host.Frame();
            }
            Assert.Equal(12f, DvergrRedux.AbandonDelaySeconds.Value);
            // Puts the default back for the tests that follow.
            DvergrRedux.AbandonDelaySeconds.Value = 5f;
        }
    }
}
