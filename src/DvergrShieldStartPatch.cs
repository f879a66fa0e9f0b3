using HarmonyLib;

namespace DvergrRedux;

/// <summary>
/// A Dvergr shield generator never runs out of fuel.
/// </summary>
[HarmonyPatch(typeof(ShieldGenerator), "Start")]
internal static class DvergrShieldStartPatch
{
    /// <summary>
    /// Runs each time any generator starts. Only those marked by the spawner are changed, so
    /// player-built generators keep their normal fuel use.
    /// </summary>
    private static void Postfix(ShieldGenerator __instance)
    {
        var zn = __instance.GetComponent<ZNetView>();
        var zdo = zn != null ? zn.GetZDO() : null;
        if (zdo != null && zdo.GetBool(DvergrShieldSpawner.GeneratorKey, false))
            DvergrShields.Prepare(__instance, zdo);
    }
}
