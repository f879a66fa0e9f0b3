using HarmonyLib;

namespace DvergrRedux;

/// <summary>
/// Gives an Ashlands dvergr site its shield generator when its ward appears.
/// </summary>
[HarmonyPatch(typeof(PrivateArea), "Awake")]
internal static class AshlandsWardAwakePatch
{
    /// <summary>
    /// Runs on every Awake of any private area, including each time a ward loads again. The placed
    /// flag in the spawner stops a second generator. Errors are only logged so Awake itself still
    /// completes.
    /// </summary>
    private static void Postfix(PrivateArea __instance)
    {
        try
        {
            if (!AshlandsSettings.ShieldGenerator.Value
                || !AshlandsWards.IsWorldWard(__instance)
                || !AshlandsWards.IsAshlands(__instance.transform.position)) return;

            // Only one spawner per ward.
            if (__instance.GetComponent<DvergrShieldSpawner>() == null)
                __instance.gameObject.AddComponent<DvergrShieldSpawner>();
        }
        catch (System.Exception ex)
        {
            DvergrRedux.Log.LogWarning("Dvergr ward check failed: " + ex.Message);
        }
    }
}
