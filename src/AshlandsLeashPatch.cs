/*
 * A Harmony prefix on MonsterAI.UpdateAI hands each tick to AshlandsLeash.Update. When that call
 * takes the tick, the original UpdateAI is skipped and true is reported, and any exception is
 * logged so the original runs.
 */
using HarmonyLib;

namespace DvergrRedux;

/// <summary>
/// Keeps Ashlands Dvergr near their ward.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class AshlandsLeashPatch
{
    private static bool Prefix(MonsterAI __instance, float dt, ref bool __result)
    {
        try
        {
            if (AshlandsLeash.Update(__instance, dt)) return true;
            __result = true;
            return false;
        }
        catch (System.Exception ex)
        {
            DvergrRedux.Log.LogWarning("Dvergr ward leash failed: " + ex.Message);
            return true;
        }
    }
}
