/*
 * Takes over single, non-hold interactions by the local player with captives and quest givers, and
 * opens the mod's dialogs for them instead. Holds, remote players and every other target fall
 * through to the game's normal interaction. The hover patch swaps in a talk prompt for the same
 * living characters.
 */
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

[HarmonyPatch(typeof(Player), nameof(Player.Interact))]
internal static class PlayerInteractPatch
{
    private static bool Prefix(Player __instance, GameObject go, bool hold)
    {
        // Returning true lets the original Player.Interact run unchanged.
        if (hold || go == null || __instance != Player.m_localPlayer)
        {
            return true;
        }

        var character = go.GetComponentInParent<Character>();
        // Captive status is checked before quest-giver status, so a character that is both opens
        // the captive dialog; returning false skips the original interaction.
        if (CaptiveQuest.IsCaptive(character))
        {
            DvergrDialog.OpenCaptive(character);
            return false;
        }

        if (!QuestTracker.IsQuestGiver(character))
        {
            return true;
        }

        DvergrDialog.Open(character);

        return false;
    }
}

// Quest givers and captives show a talk prompt instead of their usual hover text.
[HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
internal static class CharacterHoverTextPatch
{
    private static void Postfix(Character __instance, ref string __result)
    {
        if ((!QuestTracker.IsQuestGiver(__instance) && !CaptiveQuest.IsCaptive(__instance)) || __instance.IsDead())
        {
            return;
        }

        __result = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + BossQuestSettings.TalkPrompt.Value);
    }
}
