/*
 * Binds the mod's network handlers once a game starts. Every character death is shown to the boss
 * and captive quests before the game's own death handling.
 */
using HarmonyLib;

namespace DvergrRedux;

[HarmonyPatch(typeof(Game), nameof(Game.Start))]
internal static class GameStartPatch
{
    private static void Postfix()
    {
        DvergrNetwork.Register();
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
internal static class CharacterOnDeathPatch
{
    private static void Prefix(Character __instance)
    {
        // Each quest check has its own try block, so a failing boss check is only logged and the
        // captive check still runs; neither can stop OnDeath.
        try
        {
            DvergrBossQuest.OnCharacterDeath(__instance);
        }
        catch (System.Exception ex)
        {
            DvergrRedux.Log.LogWarning("Boss quest death check failed: " + ex.Message);
        }

        try
        {
            CaptiveQuest.OnCharacterDeath(__instance);
        }
        catch (System.Exception ex)
        {
            DvergrRedux.Log.LogWarning("Captive quest death check failed: " + ex.Message);
        }
    }
}
