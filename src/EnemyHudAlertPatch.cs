using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Hides the alerted/aware indicators over the Dvergr who leads the active quest.
    ///
    /// After vanilla has decided what every nameplate should show, this pass takes that one back.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class EnemyHudAlertPatch
    {
        /// <summary>
        /// Typed as IDictionary because its values are of the private nested HudData type.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyHud, IDictionary> huds =
            AccessTools.FieldRefAccess<EnemyHud, IDictionary>("m_huds");

        // HudData is only reachable by reflection.
        private static readonly System.Type hudDataType = AccessTools.Inner(typeof(EnemyHud), "HudData");
        private static readonly FieldInfo characterField = AccessTools.Field(hudDataType, "m_character");
        private static readonly FieldInfo alertedField = AccessTools.Field(hudDataType, "m_alerted");
        private static readonly FieldInfo awareField = AccessTools.Field(hudDataType, "m_aware");

        /// <summary>
        /// Runs after every UpdateHuds, so vanilla has already switched the icons on for this frame
        /// and this pass only switches them back off.
        /// </summary>
        private static void Postfix(EnemyHud __instance)
        {
            IDictionary all = huds(__instance);
            if (all == null)
            {
                return;
            }

            foreach (object data in all.Values)
            {
                // Anything that is not a Character becomes null, and IsQuestGiver is false for
                // null.
                if (!QuestTracker.IsQuestGiver(characterField.GetValue(data) as Character))
                {
                    continue;
                }

                Hide(alertedField.GetValue(data) as Component);
                Hide(awareField.GetValue(data) as Component);
            }
        }

        private static void Hide(Component icon)
        {
            // Only an icon that is currently shown is deactivated, so hidden icons see no
            // SetActive call each frame.
            if (icon != null && icon.gameObject.activeSelf)
            {
                icon.gameObject.SetActive(false);
            }
        }
    }
}
