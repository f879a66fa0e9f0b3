/*
 * A Harmony postfix on InventoryGui.Update ticks the Dvergr journal page while the inventory is
 * open. It is patched in only when the Jatify plugin is loaded.
 */
using BepInEx.Bootstrap;
using HarmonyLib;

namespace DvergrRedux
{
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class JatifyDvergrPageTick
    {
        private static bool Prepare()
        {
            return Chainloader.PluginInfos.ContainsKey(JatifyCompat.Guid);
        }

        private static void Postfix(InventoryGui __instance)
        {
            if (!InventoryGui.IsVisible())
                return;

            JatifyDvergrPage.Instance.Tick(__instance);
        }
    }
}
