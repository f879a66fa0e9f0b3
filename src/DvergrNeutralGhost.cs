/*
 * Keeps quest bosses in the world. Two prefixes skip the game's move-away-and-despawn and its
 * daytime despawn for any AI that DvergrBossQuest reports as a boss, and leave every other
 * creature alone.
 */
using HarmonyLib;

namespace DvergrRedux;

// Bosses skip the built-in move-away-and-despawn, so they stay and fight.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveAwayAndDespawn))]
internal static class BaseAIMoveAwayAndDespawnPatch
{
    private static bool Prefix(BaseAI __instance)
    {
        return !DvergrBossQuest.IsBoss(__instance);
    }
}

// Bosses never despawn by daylight.
[HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.DespawnInDay))]
internal static class MonsterAIDespawnInDayPatch
{
    private static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        if (!DvergrBossQuest.IsBoss(__instance))
        {
            return true;
        }

        // Setting __result to false and returning false skips the original and reports that no
        // daytime despawn happens.
        __result = false;
        return false;
    }
}
