// Stand-in for HarmonyX, the Harmony fork that BepInEx ships: its UnpatchSelf, on top of the real Lib.Harmony.
namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        /// Removes every patch this Harmony instance made, and only those.
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
