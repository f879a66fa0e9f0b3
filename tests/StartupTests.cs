/*
 * Checks in one pass that the plug-in started fully in the test host. It verifies the config file
 * sections, the admin-only tags ServerSync adds, the Harmony patch classes applied against their
 * Prepare answers, the dvergr_reset command, the routed RPC names, and a start-up log free of
 * warnings. The GameFixture supplies the config file path and the captured start log.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using StandIn;
using Xunit;

namespace DvergrRedux.Tests
{
    [Collection("Game")]
    public class StartupTests
    {
        private readonly GameFixture game;

        public StartupTests(GameFixture game) => this.game = game;

        [Fact]
        public void PluginStartsInItsHost()
        {
            // A section header only appears in the file once an entry was bound under it, so each
            // header shows that its settings were registered.
            string file = File.ReadAllText(game.ConfigFile);
            foreach (string section in new[] { "Haldor", "Quest", "Compendium", "Marker", "UI - Quests Button", "UI - Quest Panel", "UI - Text",
                "Dialog - Window", "Dialog - Buttons", "Boss Quest", "Quest Giver", "Friendship", "Rewards", "Ashlands", "Quest Variety",
                "Clear Quest", "Supply Quest", "Calm Down", "Morkhalla Captive" })
            {
                Assert.Contains("[" + section + "]", file);
            }
            Assert.Contains("RequiredKey = ", file);

            // ServerSync.Setup ran: without ConditionalConfigSync, synced settings are marked admin-only.
            Assert.False(ServerSync.UsingConfigSync);
            Assert.Contains(DvergrRedux.SiteRadius.Description.Tags, t => t is ConfigurationManagerAttributes { IsAdminOnly: true });
            // MarkerSize is not synced, so it carries no ConfigurationManagerAttributes. Its Tags
            // may be null, which is why an empty array stands in for the search.
            Assert.DoesNotContain(DvergrRedux.MarkerSize.Description.Tags ?? Array.Empty<object>(), t => t is ConfigurationManagerAttributes);

            // Every patch class applied, except those whose Prepare says no.
            var applied = Harmony.GetAllPatchedMethods()
                .Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers).Concat(p.Finalizers))
                .Where(p => p.owner == DvergrRedux.PluginGuid)
                .Select(p => p.PatchMethod.DeclaringType)
                .ToHashSet();
            // Counts every type in the plug-in assembly that has a HarmonyPatch attribute; adding
            // or removing a patch class means updating the 26.
            var patchClasses = typeof(DvergrRedux).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()).ToList();
            Assert.Equal(26, patchClasses.Count);
            foreach (Type patch in patchClasses)
            {
                MethodInfo prepare = AccessTools.Method(patch, "Prepare");
                // A class with no Prepare is always expected to be applied. Otherwise the static
                // Prepare is invoked with no arguments, and its bool must match whether the class
                // appears among the applied patches.
                bool wanted = prepare == null || (bool)prepare.Invoke(null, null);
                Assert.True(applied.Contains(patch) == wanted, patch.Name);
            }

            Assert.Contains(CommandManager.Instance.CustomCommands, c => c.Name == "dvergr_reset");
            Assert.True(Host.Command("dvergr_reset"));
            Assert.Contains(Host.ConsoleOutput, l => l.Contains("Usage: dvergr_reset <site|boss|quests|friendship|all>"));

            // Reads ZRoutedRpc's private m_functions table through Traverse, so that each
            // "DvergrRedux_" name can be checked as registered.
            var rpcs = (IDictionary)Traverse.Create(ZRoutedRpc.instance).Field("m_functions").GetValue();
            foreach (string name in new[] { "BossDied", "BossCheck", "BossCheckResult", "BossRemove", "QuestShare", "BossShare", "SiteFound", "MineKill", "MineCleared", "CaptorKill" })
            {
                Assert.True(rpcs.Contains("DvergrRedux_" + name), name);
            }

            // In BepInEx's LogLevel, Fatal, Error and Warning have the lowest flag values, so "<=
            // Warning" catches any of them in the start log.
            Assert.DoesNotContain(game.StartLog, e => e.Level <= LogLevel.Warning);
        }
    }
}
