/*
 * Draws a journal tab with five stat cards and a scrolling list of quests split into Active and
 * Completed sections. BuildPage lays out the fixed widgets and keeps references to them.
 * RefreshPage then reads the sites, boss-quest entries and tower status, and builds a change key
 * from them. The list is rebuilt only when that key differs or the refresh is forced. Open quests
 * get a track toggle that writes through DvergrTracking and forces a refresh. StatusText, KindName
 * and Region are static so that the quest HUD can use the same wording and colours.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DvergrRedux
{
    // A Dvergr tab for Haldor's journal, following the shared Jatify page style.
    // It shows discovered Dvergr sites, the friendship quests and this world's
    // Dvergr tower quest, and lets each quest be tracked in the quest HUD.
    internal sealed class JatifyDvergrPage : JatifyTab
    {
        internal static readonly JatifyDvergrPage Instance = new JatifyDvergrPage();

        private const float StatsTop = 52f;
        private const float ColumnHeaderTop = 134f;
        private const float QuestColumnLeft = 12f;
        private const float QuestColumnWidth = 260f;
        private const float StatusColumnLeft = 290f;
        private const float StatusColumnWidth = 190f;
        private const float RegionColumnLeft = 490f;
        private const float RegionColumnWidth = 140f;
        /// <summary>
        /// The layout is stacked from these values: the top line sits at 158, the list starts at
        /// 166, the bottom line at 752 and the footer at 756.
        /// </summary>
        private const float ListTopLine = ColumnHeaderTop + 24f;
        private const float ListTop = ListTopLine + 8f;
        private const float ListHeight = 578f;
        private const float ListBottomLine = ListTop + ListHeight + 8f;
        private const float FootTop = ListBottomLine + 4f;
        private const float SectionGap = 6f;
        private const float ListBottomPadding = 8f;

        private RectTransform list;
        private TMP_Text count;
        private TMP_Text[] statValues;
        private string listKey;
        private Sprite towerIcon;

        protected override string TabName { get { return "Dvergr-tab"; } }
        protected override string PageKey { get { return "dvergr"; } }
        protected override string Label { get { return "Dvergr"; } }
        protected override string IconName { get { return "rune-cross"; } }
        protected override void Log(string message) { DvergrRedux.Log.LogWarning(message); }

        protected override void BuildPage(RectTransform page)
        {
            // Clearing the key makes the first refresh after a rebuild redraw everything, even
            // when the data has not changed.
            listKey = null;

            count = Title(page, "Dvergr");
            // The five labels must stay in the same order as the values array in RefreshPage,
            // because the two are matched by index.
            statValues = StatCards(page, new[] { "Befriended", "Sites found", "Mistlands", "Ashlands", "Quests done" }, StatsTop);

            Header(page, "QUEST", QuestColumnLeft, QuestColumnWidth, ColumnHeaderTop, TextAlignmentOptions.TopLeft);
            Header(page, "STATUS", StatusColumnLeft, StatusColumnWidth, ColumnHeaderTop, TextAlignmentOptions.TopLeft);
            Header(page, "REGION", RegionColumnLeft, RegionColumnWidth, ColumnHeaderTop, TextAlignmentOptions.TopRight);
            Line(page, ListTopLine, true);
            list = List(page, ListTop, ListHeight);
            Line(page, ListBottomLine, false);
            Foot(page, "Haldor knows where the Dvergr are · help them and they will remember you", FootTop);
        }

        protected override void RefreshPage(bool force)
        {
            Player player = Player.m_localPlayer;
            if (list == null || player == null)
                return;

            List<Vector3> sites = DvergrFriendship.Sites;
            List<Vector3> found = DvergrBossQuest.FoundSites(player);
            List<DvergrBossQuest.QuestEntry> entries = DvergrBossQuest.Entries(player);
            QuestStatus towerStatus = DvergrTowerQuest.GetStatus(player);
            // The abandoned check is only made when a tower quest exists.
            bool towerAbandoned = towerStatus != QuestStatus.Undefined && DvergrTowerQuest.IsAbandoned(player);

            // Bucket the quests, then only rebuild when the journal, the
            // numbers or the tracked set actually changed.
            List<DvergrBossQuest.QuestEntry> active = new List<DvergrBossQuest.QuestEntry>();
            List<DvergrBossQuest.QuestEntry> ended = new List<DvergrBossQuest.QuestEntry>();
            foreach (DvergrBossQuest.QuestEntry entry in entries)
                (entry.Status == QuestStatus.Completed || entry.Ended ? ended : active).Add(entry);

            // An ended boss quest closed without being done, so it is not counted.
            int completed = ended.FindAll(entry => !entry.Ended).Count;
            if (towerStatus == QuestStatus.Completed && !towerAbandoned)
                completed++;

            int[] values = { sites.Count, found.Count, CountIn(Heightmap.Biome.Mistlands, sites), CountIn(Heightmap.Biome.AshLands, sites), completed };
            StringBuilder key = new StringBuilder();
            foreach (int value in values)
                key.Append(value).Append(',');
            // The key covers the stat values, the tower state, the tracked ids and each entry's
            // title, status, ended flag and detail. A change in any of them causes a rebuild.
            key.Append((int)towerStatus).Append(towerAbandoned).Append('#').Append(DvergrTracking.Signature()).Append('#');
            foreach (DvergrBossQuest.QuestEntry entry in entries)
                key.Append(entry.Title).Append(':').Append((int)entry.Status).Append(':').Append(entry.Ended).Append(':').Append(entry.Detail).Append('|');

            if (!force && key.ToString() == listKey)
                return;

            listKey = key.ToString();
            for (int index = 0; index < values.Length; index++)
            {
                if (statValues[index] != null)
                    statValues[index].text = values[index].ToString("N0", CultureInfo.InvariantCulture);
            }

            bool towerActive = towerStatus == QuestStatus.Active || towerStatus == QuestStatus.ReadyToTurnIn;
            // The tower counts as one active quest while it is active or ready to turn in.
            int activeCount = active.Count + (towerActive ? 1 : 0);
            count.text = activeCount.ToString(CultureInfo.InvariantCulture) + " active";

            ClearList(list);
            float y = Section(list, "Active quests", 0f);
            // The empty notice is decided by the combined count, so an active tower alone
            // suppresses it.
            if (activeCount == 0)
                y = Empty(list, "No active quests. Haldor may have work for anyone willing to ask.", y);
            if (towerActive)
                y = TowerRow(player, towerStatus, false, y);
            foreach (DvergrBossQuest.QuestEntry entry in active)
                y = QuestRow(entry, y);

            bool towerDone = towerStatus == QuestStatus.Completed;
            if (towerDone || ended.Count > 0)
            {
                y = Section(list, "Completed", y + SectionGap);
                // Ended entries are listed in reverse order of the entries list, and a completed
                // tower is placed after them.
                for (int index = ended.Count - 1; index >= 0; index--)
                    y = QuestRow(ended[index], y);
                if (towerDone)
                    y = TowerRow(player, towerStatus, towerAbandoned, y);
            }

            // The list's height is set to the total drawn height plus padding, so it scrolls to
            // fit its rows.
            list.sizeDelta = new Vector2(0f, y + ListBottomPadding);
        }

        internal static Sprite TowerIcon()
        {
            return ItemIcon("DvergrKeyFragment") ?? ItemIcon("BlackCore");
        }

        private float TowerRow(Player player, QuestStatus status, bool abandoned, float y)
        {
            // The icon lookup is cached after the first row that needs it.
            if (towerIcon == null)
                towerIcon = TowerIcon();

            Color colour;
            string state = StatusText(status, abandoned, out colour);

            string region;
            Vector3 target;
            region = DvergrTowerQuest.TryGetTarget(player, out target) ? Region(target) : "";

            // Completed or abandoned tower rows are drawn without a track toggle. The quest HUD
            // does not show those states either.
            if (abandoned || status == QuestStatus.Completed)
                return Row(list, y, towerIcon, DvergrTowerQuest.Title, "Find the " + DvergrTowerQuest.SiteName, state, colour, region);
            return Row(list, y, towerIcon, DvergrTowerQuest.Title, "Find the " + DvergrTowerQuest.SiteName, state, colour, region, DvergrTracking.IsTracked(DvergrTracking.TowerId), () => Toggle(DvergrTracking.TowerId));
        }

        private float QuestRow(DvergrBossQuest.QuestEntry entry, float y)
        {
            Color colour;
            string state = StatusText(entry.Status, entry.Ended, out colour);

            string kind = KindName(entry.Kind);
            if (!string.IsNullOrEmpty(entry.Detail))
                kind += " · " + entry.Detail;

            string region = entry.HasSite ? Region(entry.Site) : "";
            if (entry.Ended || entry.Status == QuestStatus.Completed)
                return Row(list, y, entry.Icon, entry.Title, kind, state, colour, region);
            // The id is copied into a local variable so that the toggle callback captures that
            // value.
            string id = entry.Id;
            return Row(list, y, entry.Icon, entry.Title, kind, state, colour, region, DvergrTracking.IsTracked(id), () => Toggle(id));
        }

        private void Toggle(string id)
        {
            DvergrTracking.Toggle(id);
            // A forced refresh redraws the list straight away with the new tracked state.
            RefreshPage(true);
        }

        internal static string StatusText(QuestStatus status, bool ended, out Color colour)
        {
            // An ended quest reads as Ended in Mute colour, whatever its status.
            if (ended)
            {
                colour = Mute;
                return "Ended";
            }

            switch (status)
            {
                case QuestStatus.ReadyToTurnIn:
                    colour = Gold;
                    return "Ready to turn in";
                case QuestStatus.Completed:
                    colour = Accent;
                    return "Completed";
                // Any status other than ReadyToTurnIn or Completed, including Undefined, is shown
                // as Active in Dim.
                default:
                    colour = Dim;
                    return "Active";
            }
        }

        internal static string KindName(QuestKind kind)
        {
            switch (kind)
            {
                case QuestKind.Mine: return "Clear";
                case QuestKind.Supply: return "Supply";
                // Any kind other than Mine or Supply is labelled Hunt.
                default: return "Hunt";
            }
        }

        internal static string Region(Vector3 site)
        {
            // With no world generator, region text is blank. The same applies below to any biome
            // not in the list.
            if (WorldGenerator.instance == null)
                return "";

            switch (WorldGenerator.instance.GetBiome(site))
            {
                case Heightmap.Biome.Mistlands: return "Mistlands";
                case Heightmap.Biome.AshLands: return "Ashlands";
                case Heightmap.Biome.Mountain: return "Mountains";
                case Heightmap.Biome.DeepNorth: return "Deep North";
                case Heightmap.Biome.Plains: return "Plains";
                default: return "";
            }
        }

        private static int CountIn(Heightmap.Biome biome, List<Vector3> sites)
        {
            // Without a world generator, every biome count is 0.
            if (WorldGenerator.instance == null)
                return 0;

            int count = 0;
            foreach (Vector3 site in sites)
            {
                if (WorldGenerator.instance.GetBiome(site) == biome)
                    count++;
            }
            return count;
        }
    }
}
