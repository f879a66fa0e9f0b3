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
            WaitFor(12f);
            Assert.Equal(12f, DvergrRedux.AbandonDelaySeconds.Value);
            File.WriteAllText(game.ConfigFile, text);
            WaitFor(5f);
        }

        private static void WaitFor(float delay)
        {
            for (int i = 0; i < 100 && DvergrRedux.AbandonDelaySeconds.Value != delay; i++)
            {
                Thread.Sleep(50);
                Host.Frame();
            }
        }
    }
}
