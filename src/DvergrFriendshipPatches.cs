/*
 * Adjusts the game's hostility and ward checks so that pacified Dvergr and captives act as friends
 * of players. A ward the friendship allows counts as accessible, and a player's damage inside a
 * friendly ward is ignored by it. Enabling any demister recomputes the friendship state and the
 * mist bonus. Every patch here only turns a hostile or denied result into a friendly one, never
 * the reverse.
 */
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

// A pacified Dvergr is never an enemy of the player: IsEnemy is filtered instead of mutating every creature's AI.
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
internal static class BaseAIIsEnemyPatch
{
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // Only a pair the game already judged hostile is reconsidered; a false result, or a null
        // side, passes through unchanged.
        if (!__result || a == null || b == null)
        {
            return;
        }

        var playerA = a.IsPlayer();
        // Two players or two non-players keep the game's verdict; only a player paired with a
        // non-player is filtered.
        if (playerA == b.IsPlayer())
        {
            return;
        }

        // monster is the non-player side; target is the player side
        var monster = playerA ? b : a;
        var target = playerA ? a : b;

        // A rescued captor is no longer a player's enemy either, exactly like a pacified Dvergr.
        if (CaptiveQuest.IsCaptive(monster) || DvergrFriendship.IsPacified(monster, target))
        {
            __result = false;
        }
    }
}

// A ward that the Dvergr friendship allows counts as locally accessible.
[HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.HaveLocalAccess))]
internal static class PrivateAreaLocalAccessPatch
{
    private static void Postfix(PrivateArea __instance, ref bool __result)
    {
        // Only a denied result can be changed, so wards the game already grants stay granted.
        if (!__result && DvergrFriendship.AllowsWard(__instance))
        {
            __result = true;
        }
    }
}

// Damage by a player inside a friendly ward does not trigger the ward's damage response.
[HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.OnObjectDamaged), new[] { typeof(Vector3), typeof(Character), typeof(bool) })]
internal static class PrivateAreaObjectDamagedPatch
{
    // Returning false skips the original OnObjectDamaged, so a player's hit inside a friendly ward
    // draws no ward response; damage from a non-player, or with no attacker, always runs it.
    private static bool Prefix(Vector3 point, Character attacker)
    {
        if (attacker == null || !attacker.IsPlayer())
        {
            return true;
        }

        return !DvergrFriendship.IsInsideFriendlyWard(point);
    }
}

// A newly enabled demister refreshes the friendship state and the mist bonus.
[HarmonyPatch(typeof(Demister), "OnEnable")]
internal static class DemisterEnablePatch
{
    private static void Postfix()
    {
        DvergrFriendship.Refresh();
        MistBonus.Refresh(false);
    }
}
