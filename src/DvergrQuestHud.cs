/*
 * Builds the entries for an upper-right HUD box from the quests the local player has marked for
 * tracking. Each frame, a Harmony postfix on Hud.Update calls Tick on the shared instance. Collect
 * reads the tracked ids from DvergrTracking and resolves each one against either the tower quest
 * or the boss-quest entries. Any id that no longer maps to an open quest is dropped, and the
 * trimmed list is written back. The postfix is patched in only when the plugin with
 * JatifyCompat.Guid is loaded.
 */
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux
{
    // The upper-right quest box, listing the Dvergr quests the player tracks.
    // Needs Jatify's UI plugin for the HUD box itself.
    internal sealed class DvergrQuestHud : JatifyQuestHud
    {
        /// <summary>
        /// Shared by the Harmony postfix below and by DvergrTracking.Toggle, which asks this
        /// instance to refresh after the tracked set changes.
        /// </summary>
        internal static readonly DvergrQuestHud Instance = new DvergrQuestHud();

        /// <summary>
        /// Distances are shown in steps of this many metres.
        /// </summary>
        private const float DistanceRounding = 10f;

        protected override string GroupName { get { return "Dvergr"; } }
        protected override string Title { get { return "DVERGR"; } }
        protected override void Log(string message) { DvergrRedux.Log.LogWarning(message); }

        protected override List<TrackedQuest> Collect()
        {
            List<TrackedQuest> quests = new List<TrackedQuest>();

            Player player = Player.m_localPlayer;
            if (player == null)
                return quests;

            // Ids() already removes duplicates and empty parts, so its count can be compared
            // directly with kept further down.
            List<string> tracked = DvergrTracking.Ids();
            if (tracked.Count == 0)
                return quests;

            // The entries are fetched once and scanned for each tracked id, rather than fetched
            // again per id.
            List<DvergrBossQuest.QuestEntry> entries = DvergrBossQuest.Entries(player);
            // Collects the ids that still match an open quest, in their original order. Ids
            // missing from this list are untracked when it is saved.
            List<string> kept = new List<string>();
            foreach (string id in tracked)
            {
                if (id == DvergrTracking.TowerId)
                {
                    QuestStatus status = DvergrTowerQuest.GetStatus(player);
                    // A tower quest that is completed or undefined is neither shown nor kept, so
                    // it drops out of tracking.
                    if (status != QuestStatus.Active && status != QuestStatus.ReadyToTurnIn)
                        continue;

                    kept.Add(id);
                    Color colour;
                    TrackedQuest quest = new TrackedQuest
                    {
                        Key = id,
                        Icon = JatifyDvergrPage.TowerIcon(),
                        Name = DvergrTowerQuest.Title,
                        Right = JatifyDvergrPage.StatusText(status, false, out colour),
                        RightColour = colour == JatifyTab.Dim ? JatifyTab.Accent : colour
                    };
                    quest.Lines.Add("Find the " + DvergrTowerQuest.SiteName);
                    Vector3 towerSite;
                    if (DvergrTowerQuest.TryGetTarget(player, out towerSite))
                        quest.Lines.Add(Distance(player, towerSite));
                    quests.Add(quest);
                    continue;
                }

                foreach (DvergrBossQuest.QuestEntry entry in entries)
                {
                    if (entry.Id != id)
                        continue;
                    // A matching entry that has ended or is completed stops the search without
                    // being kept. An id with no matching entry at all is also left out of kept.
                    if (entry.Ended || entry.Status == QuestStatus.Completed)
                        break;

                    kept.Add(id);
                    Color colour;
                    TrackedQuest quest = new TrackedQuest
                    {
                        Key = id,
                        Icon = entry.Icon,
                        Name = entry.Title,
                        Right = JatifyDvergrPage.StatusText(entry.Status, false, out colour),
                        RightColour = colour == JatifyTab.Dim ? JatifyTab.Accent : colour
                    };
                    string kind = JatifyDvergrPage.KindName(entry.Kind);
                    if (!string.IsNullOrEmpty(entry.Detail))
                        kind += " · " + entry.Detail;
                    quest.Lines.Add(kind);
                    if (entry.Status == QuestStatus.ReadyToTurnIn)
                        quest.Lines.Add("Return to the Dvergr who asked");
                    if (entry.HasSite)
                        quest.Lines.Add(Distance(player, entry.Site));
                    quests.Add(quest);
                    break;
                }
            }

            // The list is only written back when something was pruned. Because both lists are
            // duplicate-free and kept keeps the original order, equal counts mean nothing changed.
            if (kept.Count != tracked.Count)
                DvergrTracking.Save(kept);
            return quests;
        }

        private static string Distance(Player player, Vector3 target)
        {
            Vector3 position = player.transform.position;
            // Only the horizontal distance on the x/z plane is used, rounded to the nearest 10 m.
            // For example, a target 3 m across and 147 m along gives about 147.03, which divides
            // to 14.7, rounds to 15, and is shown as 150 m.
            int meters = Mathf.RoundToInt(new Vector2(target.x - position.x, target.z - position.z).magnitude / DistanceRounding) * (int)DistanceRounding;
            return meters + " m away";
        }
    }

    [HarmonyPatch(typeof(Hud), "Update")]
    internal static class DvergrQuestHudTick
    {
        private static bool Prepare()
        {
            // Harmony skips this patch when Prepare returns false, so the HUD never ticks unless
            // the Jatify plugin is loaded.
            return Chainloader.PluginInfos.ContainsKey(JatifyCompat.Guid);
        }

        private static void Postfix()
        {
            DvergrQuestHud.Instance.Tick();
        }
    }
}
