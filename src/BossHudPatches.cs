/*
 * Counts how deeply EnemyHud's UpdateHuds, ShowHud and TestShow are nested, so Character.IsBoss
 * reports promoted Dvergr as bosses only while those run. Finalizers run even when the method
 * throws, which keeps the counter balanced.
 */
using HarmonyLib;

namespace DvergrRedux;

[HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
internal static class EnemyHudUpdatePatch
{
    private static void Prefix() => BossHud.Depth++;
    private static void Finalizer() => BossHud.Depth--;
}

[HarmonyPatch(typeof(EnemyHud), "ShowHud")]
internal static class EnemyHudShowPatch
{
    private static void Prefix() => BossHud.Depth++;
    private static void Finalizer() => BossHud.Depth--;
}

[HarmonyPatch(typeof(EnemyHud), "TestShow")]
internal static class EnemyHudTestShowPatch
{
    private static void Prefix() => BossHud.Depth++;
    private static void Finalizer() => BossHud.Depth--;
}

[HarmonyPatch(typeof(Character), "IsBoss")]
internal static class CharacterIsBossPatch
{
    private static void Postfix(Character __instance, ref bool __result)
    {
        // It only ever turns false into true and never hides a real boss.
        if (!__result && BossHud.Applies(__instance))
            __result = true;
    }
}
