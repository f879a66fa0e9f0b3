/*
 * When SpareBuildings is on, AIs of the Dverger faction get null from both static-target searches,
 * so they never pick structures as targets. Every other AI runs the game's own search.
 */
using HarmonyLib;

namespace DvergrRedux;

/// <summary>
/// Keeps Dvergr from breaking buildings when a target appears.
/// </summary>
internal static class SpareBuildings
{
    public static bool Applies(BaseAI ai)
    {
        if (!BossQuestSettings.SpareBuildings.Value || ai == null) return false;
        var character = ai.GetComponent<Character>();
        // The faction is read from the Character component, and an AI without one is not affected.
        return character != null && character.m_faction == Character.Faction.Dverger;
    }
}

[HarmonyPatch(typeof(BaseAI), "FindClosestStaticPriorityTarget")]
internal static class BaseAIStaticPriorityPatch
{
    private static bool Prefix(BaseAI __instance, ref StaticTarget __result)
    {
        if (!SpareBuildings.Applies(__instance)) return true;
        __result = null;
        return false;
    }
}

[HarmonyPatch(typeof(BaseAI), "FindRandomStaticTarget")]
internal static class BaseAIRandomStaticPatch
{
    private static bool Prefix(BaseAI __instance, ref StaticTarget __result)
    {
        if (!SpareBuildings.Applies(__instance)) return true;
        __result = null;
        return false;
    }
}
