/*
 * Builds a Compendium page from two sections: the Dvergr sites the player has found or helped,
 * grouped by region, and the descriptions of active quests. A Harmony postfix reads the dialog's
 * private topic list after each rebuild and passes it to AddEntry, which inserts the page when the
 * setting is on and a local player exists. Sections are joined with blank lines.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux;

/// <summary>
///     A Compendium page summarising the befriended Dvergr sites and the player's active quests.
/// </summary>
internal static class QuestCompendium
{
    /// <summary>
    ///     Inserts the page just after the active effects entry, or first when that entry is missing.
    /// </summary>
    public static void AddEntry(List<TextsDialog.TextInfo> texts)
    {
        if (!DvergrRedux.CompendiumEnabled.Value) return;
        Player player = Player.m_localPlayer;
        if (player == null) return;
        // Topics in the list hold shown text, so the key is localized before comparing.
        string effectsTopic = Localization.instance.Localize("$inventory_activeeffects");
        int anchor = texts.FindIndex(text => text.m_topic == effectsTopic);
        texts.Insert(anchor >= 0 ? anchor + 1 : 0,
            new TextsDialog.TextInfo(DvergrRedux.CompendiumTitle.Value,
                BuildText(player)));
    }

    private static string BuildText(Player player)
    {
        List<string> sections = new();
        // A null section means no site was helped or found, so the page starts with the quests
        // section, which is always present.
        string friendship = BuildDvergrSection(player);
        if (friendship != null) sections.Add(friendship);
        sections.Add(BuildQuestsSection(player));
        return string.Join("\n\n", sections.ToArray());
    }

    private static string BuildDvergrSection(Player player)
    {
        List<Vector3> helped = DvergrFriendship.Sites;
        List<Vector3> found = DvergrBossQuest.FoundSites(player);
        if (helped.Count == 0 && found.Count == 0) return null;
        List<string> lines = new();
        // The {count} placeholder takes the number of helped sites, formatted in the current
        // culture.
        if (BossQuestSettings.FriendshipEnabled.Value)
            lines.Add(BossQuestSettings.FriendlyLogText.Value.Replace("{count}",
                helped.Count.ToString(System.Globalization.CultureInfo.CurrentCulture)));
        AddRegionLine(lines, "Mistlands", Heightmap.Biome.Mistlands, helped, found);
        AddRegionLine(lines, "Ashlands", Heightmap.Biome.AshLands, helped, found);
        return "<size=125%><b>Dvergr</b></size>\n\n" + string.Join("\n", lines.ToArray());
    }

    private static void AddRegionLine(List<string> lines, string region, Heightmap.Biome biome,
        List<Vector3> helped, List<Vector3> found)
    {
        // A region is listed only once the player has found a site in it.
        if (WorldGenerator.instance == null) return;
        // A region with helped sites but none found gets no line. For example, two sites found in
        // the Ashlands, one of them helped, gives a line whose {helped} is 1.
        if (CountIn(biome, found) == 0) return;
        lines.Add(BossQuestSettings.RegionLogText.Value.Replace("{region}", region)
            .Replace("{helped}",
                CountIn(biome, helped).ToString(System.Globalization.CultureInfo.CurrentCulture)));
    }

    private static int CountIn(Heightmap.Biome biome, List<Vector3> sites)
    {
        // Each site's biome comes from the world generator at that position; only an exact match
        // counts.
        int count = 0;
        foreach (var site in sites)
            if (WorldGenerator.instance.GetBiome(site) == biome)
                count++;
        return count;
    }

    private static string BuildQuestsSection(Player player)
    {
        // The tower quest comes before the boss quest, and nulls are dropped so a quest that isn't
        // active leaves no gap.
        string[] quests = new[]
        {
            DvergrTowerQuest.Describe(player),
            DvergrBossQuest.Describe(player)
        }.Where(quest => quest != null).ToArray();
        string questList = quests.Length == 0
            ? NoQuestsText
            : string.Join("\n\n", quests);
        return "<size=125%><b>Quests</b></size>\n\n" + questList;
    }

    /// <summary>
    ///     Shown when no quest is active.
    /// </summary>
    private const string NoQuestsText =
        "You haven't taken on any quests yet.\n\nHaldor the trader may have work for anyone willing to ask.";
}

/// <summary>
///     Adds the page each time the Compendium rebuilds its list.
/// </summary>
[HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
internal static class TextsDialogUpdateTextsListPatch
{
    /// <summary>
    /// Created once, this gives direct access to the dialog's private m_texts list so the postfix
    /// can insert into it in place.
    /// </summary>
    private static readonly AccessTools.FieldRef<TextsDialog, List<TextsDialog.TextInfo>> TextsField =
        AccessTools.FieldRefAccess<TextsDialog, List<TextsDialog.TextInfo>>("m_texts");

    /// <summary>
    /// As a postfix, this runs after UpdateTextsList has filled the list, so the page is added to
    /// the new list.
    /// </summary>
    private static void Postfix(TextsDialog __instance) =>
        QuestCompendium.AddEntry(TextsField(__instance));
}
