using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

/// <summary>
/// Keeps promoted Dvergr on the boss-style health bar.
/// </summary>
internal static class BossHud
{
    /// <summary>
    /// Counts nested EnemyHud calls. Only while it is above zero are promoted dvergr reported as
    /// bosses, so other IsBoss callers get the usual answer.
    /// </summary>
    public static int Depth;

    public static bool Applies(Character character)
    {
        return Depth > 0
            && BossQuestSettings.BossHudEnabled.Value
            && !(character is Player)
            && DvergrBossQuest.IsBoss(character);
    }
}
