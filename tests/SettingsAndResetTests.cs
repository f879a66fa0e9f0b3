/*
 * Covers live setting changes and the dvergr_reset console command. Quest progress is read from
 * the player's m_customData keys through Has, and the helper scenes create that state. MeetCaptive
 * spawns a captive with a nearby captor and opens its dialog. ShareBossQuest feeds in another
 * player's boss quest, which also fills Haldor's quest status. Tests that change settings restore
 * the defaults in finally, because the game fixture is shared across the collection.
 */
using System.Linq;
using Jotunn.Managers;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DvergrRedux.Tests
{
    [Collection("Game")]
    public class SettingsAndResetTests
    {
        /// <summary>
        /// Haldor's quest is recognised by one exact status key. Boss and captive quests are
        /// recognised by any key under their prefix.
        /// </summary>
        private const string HaldorStatus = "DvergrRedux.Quest.dvergr_tower.Status";
        private const string BossPrefix = "DvergrRedux.Quest.dvergr_boss.";
        private const string CaptivePrefix = "DvergrRedux.Captive.";
        private static readonly Vector3 Site = new Vector3(300f, 0f, 0f);

        public SettingsAndResetTests(GameFixture game) { }

        [Fact]
        public void ChangedTitleShowsInOpenPlea()
        {
            Host.NewWorld();
            try
            {
                MeetCaptive();
                Assert.Contains(DialogTexts(), t => t == "Revenge in Morkhalla");

                // The plea is already open. One Host.Frame must be enough for the new title to
                // replace the old one in that dialog, without reopening it.
                CaptiveSettings.Title.Value = "Vengeance Below";
                Host.Frame();
                Assert.Contains(DialogTexts(), t => t == "Vengeance Below");
                Assert.DoesNotContain(DialogTexts(), t => t == "Revenge in Morkhalla");
            }
            finally
            {
                CaptiveSettings.Title.Value = (string)CaptiveSettings.Title.DefaultValue;
            }
        }

        [Fact]
        public void ChangedButtonLabelAndGlyphShowAtOnce()
        {
            Host.NewWorld();
            try
            {
                Host.Interact(Host.AddTrader("$npc_haldor", new Vector3(2f, 0f, 2f)).gameObject);
                // The store button's text begins with the label and a line break; the glyph or
                // other text follows.
                Assert.Contains(StoreTexts(), t => t.StartsWith("Quests\n"));
                UiSettings.ButtonLabel.Value = "Tasks";
                Host.Frame();
                Assert.Contains(StoreTexts(), t => t.StartsWith("Tasks\n"));
                Assert.DoesNotContain(StoreTexts(), t => t.StartsWith("Quests"));

                Host.AddCreaturePrefab("Dverger", "$enemy_dvergr", Character.Faction.Dverger);
                Character giver = Host.Spawn("Dverger", Site + new Vector3(0f, 0f, 2f)).GetComponent<Character>();
                // Reports the tower found at Site, which marks the nearby Dvergr as a quest giver
                // with the default "!" glyph. The Run gives the marker time to appear.
                DvergrTowerQuest.OnTowerFound(Host.Player, Site, false);
                Host.Run(1.1f);
                Assert.Equal("!", giver.GetComponentInChildren<TextMeshPro>().text);
                DvergrRedux.MarkerGlyph.Value = "?";
                Host.Run(1.1f);
                // Single() checks that changing the glyph replaces the existing marker text and
                // does not add a second TextMeshPro.
                Assert.Equal("?", giver.GetComponentsInChildren<TextMeshPro>().Single().text);
            }
            finally
            {
                UiSettings.ButtonLabel.Value = (string)UiSettings.ButtonLabel.DefaultValue;
                DvergrRedux.MarkerGlyph.Value = (string)DvergrRedux.MarkerGlyph.DefaultValue;
            }
        }

        [Fact]
        public void ResetOptionsClearTheirQuests()
        {
            Host.NewWorld();
            MeetCaptive();
            ClickDialogButton("Accept");
            ShareBossQuest();
            Assert.True(Has(HaldorStatus) && Has(BossPrefix) && Has(CaptivePrefix));

            // The options widen in steps. "boss" clears only boss keys; "site" also clears
            // Haldor's status; "quests" also clears the captive's keys. ShareBossQuest puts the
            // boss and Haldor state back before each step.
            Host.Command("dvergr_reset boss");
            Assert.True(Has(HaldorStatus) && !Has(BossPrefix) && Has(CaptivePrefix));
            Assert.Equal("Reset all of your boss quests. Haldor's quest is unchanged.", Host.ConsoleOutput.Last());

            ShareBossQuest();
            Host.Command("dvergr_reset site");
            Assert.True(!Has(HaldorStatus) && !Has(BossPrefix) && Has(CaptivePrefix));
            Assert.Equal("Reset the Haldor quest and your boss quests.", Host.ConsoleOutput.Last());

            ShareBossQuest();
            Host.Command("dvergr_reset quests");
            Assert.True(!Has(HaldorStatus) && !Has(BossPrefix) && !Has(CaptivePrefix));
            Assert.Equal("Reset all of your DvergrRedux quests.", Host.ConsoleOutput.Last());
        }

        [Fact]
        public void FriendshipResetNeedsCheatsAndOtherOptionsPrintUsage()
        {
            Host.NewWorld();
            DvergrFriendship.Grant(Host.Player, new Vector3(-300f, 0f, 40f));
            // The global key is built from the site's x and z in whole numbers: Grant at (-300, 0,
            // 40) gives "..._-300_40".
            string friendly = "dvergrredux_friendly_-300_40";

            Host.Command("dvergr_reset friendship");
            // Without cheats the command only prints a refusal, and the world key is left in
            // place.
            Assert.Equal("Changing the world requires cheats. Enable them with 'devcommands'.", Host.ConsoleOutput.Last());
            Assert.Contains(friendly, ZoneSystem.instance.GetGlobalKeys());

            Host.Command("devcommands");
            Host.Command("dvergr_reset friendship");
            Assert.Equal("Removed 1 friendly Dvergr site(s) from this world.", Host.ConsoleOutput.Last());
            Assert.DoesNotContain(friendly, ZoneSystem.instance.GetGlobalKeys());

            // Both a missing option and an unknown option fall through to the usage line.
            foreach (string line in new[] { "dvergr_reset", "dvergr_reset everything" })
            {
                Host.ConsoleOutput.Clear();
                Host.Command(line);
                Assert.Contains(Host.ConsoleOutput, l => l.Contains("Usage: dvergr_reset <site|boss|quests|friendship|all>"));
            }
        }

        [Fact]
        public void ProgressIsKeptInItsWorldAndResetInAnother()
        {
            Host.NewWorld();
            ShareBossQuest();
            Host.Run(1.1f);
            // The world's UID is kept so the same world can be entered again after leaving.
            long world = ZNet.instance.GetWorldUID();

            Host.LeaveWorld();
            Host.EnterWorld(world);
            Host.Run(1.1f);
            Assert.True(Has(HaldorStatus) && Has(BossPrefix));

            Host.LeaveWorld();
            // Entering with no UID gives a different world, where neither the Haldor status nor
            // the boss keys are present.
            Host.EnterWorld();
            Host.Run(1.1f);
            Assert.False(Has(HaldorStatus) || Has(BossPrefix));
        }

        /// A captive Dvergr held in a Deep North dungeon (an interior, high above the world), its captor nearby; the
        /// player walks up and talks to it.
        private static void MeetCaptive()
        {
            Host.AddCreaturePrefab("DvergerDeepNorth", "$enemy_dvergr", Character.Faction.Dverger);
            Host.AddCreaturePrefab("Skeleton_DeepNorth", "$enemy_skeleton", Character.Faction.Undead);
            // A y of 5000 puts the hall far above the terrain. The skeleton 30 m away is the
            // nearby captor the plea names.
            var hall = new Vector3(0f, 5000f, 0f);
            Host.Spawn("Skeleton_DeepNorth", hall + new Vector3(30f, 0f, 0f));
            GameObject captive = Host.Spawn("DvergerDeepNorth", hall);
            Host.Player.transform.position = hall + new Vector3(0f, 0f, 2f);
            Host.Interact(captive);
        }

        /// Another player shares the boss quest they took at the site, which also settles Haldor's quest there.
        private static void ShareBossQuest()
            => DvergrBossQuest.OnBossShared(Host.Player, 2002L, Site, Site + new Vector3(20f, 0f, 0f), "2002;7", "", "", "Other", "Kill", "");

        /// <summary>
        /// True when any key starts with the prefix, so a full key such as HaldorStatus also works
        /// as an exact check.
        /// </summary>
        private static bool Has(string keyPrefix) => Host.Player.m_customData.Keys.Any(k => k.StartsWith(keyPrefix));

        private static string[] DialogTexts() => GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();

        private static string[] StoreTexts() => StoreGui.instance.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();

        /// <summary>
        /// Single throws unless exactly one dialog button has this label, so a missing or
        /// duplicated button fails the test.
        /// </summary>
        private static void ClickDialogButton(string label)
            => GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == label).onClick.Invoke();
    }
}
