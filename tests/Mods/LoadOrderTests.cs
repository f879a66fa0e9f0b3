/*
 * Checks that ConditionalConfigSync is active and that both Jatify-dependent patch classes were
 * applied under the plug-in's Harmony ID, which requires the soft dependencies to load first.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace DvergrRedux.Tests
{
    [Collection("Game")]
    public class LoadOrderTests
    {
        // Listed after the plug-in, Jatify and ConditionalConfigSync still load first, as its soft dependencies.
        [Fact]
        public void SoftDependenciesLoadFirst()
        {
            Assert.True(ServerSync.UsingConfigSync);
            // Only prefixes and postfixes are gathered, which covers both tick patch classes
            // asserted below.
            var patched = Harmony.GetAllPatchedMethods()
                .SelectMany(m => Harmony.GetPatchInfo(m).Postfixes.Concat(Harmony.GetPatchInfo(m).Prefixes))
                .Where(p => p.owner == DvergrRedux.PluginGuid)
                .Select(p => p.PatchMethod.DeclaringType)
                .ToList();
            Assert.Contains(typeof(JatifyDvergrPageTick), patched);
            Assert.Contains(typeof(DvergrQuestHudTick), patched);
        }
    }
}
