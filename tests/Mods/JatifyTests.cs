/*
 * Drives the Dvergr quest interface shown on Jatify's UI. Each test builds a Mistlands tower site
 * with one marked Dvergr. The player accepts a kill quest for a Seeker Soldier, then checks the
 * journal page, the HUD card and the windows by finding named transforms and reading their text.
 * The helpers must run in order: TalkAtNewSite builds the world, AcceptKillQuest clicks Accept in
 * that dialog, and KillTheCreature needs the quest's map pin. WithKillQuestsOnly wraps every test
 * so the quest roll can only produce a kill quest, and it always leaves the next test a fresh
 * world.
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
    /// The Dvergr page in Jatify's journal, the quest cards on Jatify's HUD tracker, and the plug-in's windows on
    /// Jatify's overlay (J27 to J29), with Jatify loaded in the chainloader's order.
    [Collection("Game")]
    public class JatifyTests
    {
        private static readonly Vector3 Site = new Vector3(100f, 0f, 0f);

        public JatifyTests(GameFixture game) { }

        /// <summary>
        /// Searches inactive children too, then keeps only the first one that is active in the
        /// hierarchy. A hidden or removed element therefore gives null, which the Assert.Null
        /// checks depend on.
        /// </summary>
        private static Transform Find(string root, string name)
            => GameObject.Find(root).GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy);

        /// <summary>
        /// Reads only active TMP_Text components, in hierarchy order. The Assert.Equal array checks
        /// therefore test the order of the labels as well as their content.
        /// </summary>
        private static string[] Texts(Transform root) => root.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

        private static void Click(Transform button)
        {
            // Invokes the listeners directly, with no pointer event, and then lets 1.5 simulated
            // seconds pass so the UI can rebuild before the next Find.
            button.GetComponent<Button>().onClick.Invoke();
            Host.Run(1.5f);
        }

        /// The player talks to the marked Dvergr and accepts.
        private static Character AcceptKillQuest()
        {
            Character giver = TalkAtNewSite();
            // This only works after TalkAtNewSite has opened the Dvergr's dialog, because Accept
            // is looked up under the front GUI's Woodpanel.
            Click(GUIManager.CustomGUIFront.transform.Find("Woodpanel/Accept"));
            return giver;
        }

        /// A Mistlands Dvergr site with its Dvergr, found by walking up to it; only kill quests are offered, of a creature
        /// whose trophy has an icon. The player talks to the marked Dvergr.
        private static Character TalkAtNewSite()
        {
            Host.NewWorld();
            GameObject trophy = Host.AddItemPrefab("TrophySeekerBrute", "$item_trophy_seekerbrute", 20, ItemDrop.ItemData.ItemType.Trophy);
            // Gives the trophy an icon sprite with a known name; the HUD card test compares its
            // Icon image against "trophy-seekerbrute".
            trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite { name = "trophy-seekerbrute" } };
            GameObject brute = Host.AddCreaturePrefab("SeekerBrute", "Seeker Soldier", Character.Faction.MistlandsMonsters, 500f);
            // Adds the trophy drop only when the creature has no CharacterDrop yet, so the drop is
            // not added to a second component.
            if (brute.GetComponent<CharacterDrop>() == null)
            {
                brute.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy });
            }
            Host.AddCreaturePrefab("Dverger", "Dvergr", Character.Faction.Dverger);
            // A 1000 m Mistlands circle around the origin covers the site at x = 100, so the tower
            // counts as a Mistlands site.
            Host.SetBiome(Vector3.zero, 1000f, Heightmap.Biome.Mistlands);
            Host.AddLocation("Mistlands_GuardTower1_new", Site);
            Character giver = Host.Spawn("Dverger", Site + new Vector3(2f, 0f, 2f)).GetComponent<Character>();
            // Puts the player 1 m west of the site, about 3.6 m from the giver at (102, 0, 2), so
            // the Run that follows finds the site by proximity before Interact.
            Host.Player.transform.position = Site + new Vector3(-1f, 0f, 0f);
            Host.Run(1.5f);
            Host.Interact(giver.gameObject);
            return giver;
        }

        /// The player follows the creature's pin, kills it there and walks back to the site.
        private static void KillTheCreature()
        {
            Host.Player.transform.position = Host.Pins.First(p => p.m_name == "Seeker Soldier").m_pos;
            Host.Run(1.5f);
            Host.Kill(Character.GetAllCharacters().First(c => c.m_name == "Seeker Soldier"), Host.Player);
            Host.Player.transform.position = Site + new Vector3(-1f, 0f, 0f);
            Host.Run(1.5f);
        }

        private static void OpenDvergrPage()
        {
            Host.Press("Inventory");
            Host.Run(1.5f);
            Click(Find("GUI", "Dvergr-tab"));
        }

        private static void WithKillQuestsOnly(System.Action test)
        {
            // With both other weights at 0, only kill quests can be rolled, so every test gets the
            // same Seeker Soldier quest.
            QuestVarietySettings.MineWeight.Value = 0;
            QuestVarietySettings.SupplyWeight.Value = 0;
            try
            {
                test();
            }
            finally
            {
                // Restores the defaults and starts a new world in finally, so a failed assertion
                // still leaves clean settings and no open quest for the next test.
                QuestVarietySettings.MineWeight.Value = (int)QuestVarietySettings.MineWeight.DefaultValue;
                QuestVarietySettings.SupplyWeight.Value = (int)QuestVarietySettings.SupplyWeight.DefaultValue;
                Host.NewWorld();
            }
        }

        [Fact]
        public void DvergrPageListsQuestsWithTrackToggle() => WithKillQuestsOnly(() =>
        {
            Host.NewWorld();
            OpenDvergrPage();
            Transform page = Find("GUI", "Dvergr-tab-Page");
            // A new world with no accepted quest shows the empty-state message in place of any
            // Row.
            Assert.Contains("No active quests. Haldor may have work for anyone willing to ask.", Texts(page));

            Character giver = AcceptKillQuest();
            OpenDvergrPage();
            Transform row = Find("GUI", "Row");
            // The row's labels in hierarchy order: title, kind with target, status, biome.
            Assert.Equal(new[] { "Slay the Seeker Soldier", "Hunt · Seeker Soldier", "Active", "Mistlands" }, Texts(row));
            // Track is a toggle. The first click paints the button in JatifyTab.Accent and the
            // second click clears it; each step re-finds the button after the UI rebuilds.
            Click(row.Find("Track"));
            Assert.Equal(JatifyTab.Accent, Find("GUI", "Track").GetComponent<Image>().color);
            Click(Find("GUI", "Track"));
            Assert.NotEqual(JatifyTab.Accent, Find("GUI", "Track").GetComponent<Image>().color);

            // Pressing Inventory again closes the page before the player is moved.
            Host.Press("Inventory");
            KillTheCreature();
            Host.Interact(giver.gameObject);
            Click(GUIManager.CustomGUIFront.transform.Find("Woodpanel/Turn in"));
            OpenDvergrPage();
            Assert.Contains("COMPLETED", Texts(Find("GUI", "Dvergr-tab-Page")));
            Assert.Contains("Completed", Texts(Find("GUI", "Row")));
            // After turn-in the page shows a COMPLETED section and the row says Completed. The row
            // has no Track button, because a finished quest can no longer be tracked.
            Assert.Null(Find("GUI", "Row").Find("Track"));
        });
    
        [Fact]
        public void TrackedQuestShowsOnTheHudTracker() => WithKillQuestsOnly(() =>
        {
            Character giver = AcceptKillQuest();
            OpenDvergrPage();
            Click(Find("GUI", "Track"));
            Host.Press("Inventory");
            Host.Run(1.5f);
            Transform card = Find("JatifyUI", "Card");
            // A card only exists for a tracked quest, so the Track click above is what makes Find
            // return it. The card's text order differs from the journal row: the status comes
            // before the target, and the distance is last.
            Assert.Equal(new[] { "Slay the Seeker Soldier", "Active", "Hunt · Seeker Soldier", "0 m away" }, Texts(card));
            Assert.Equal("trophy-seekerbrute", card.Find("Icon").GetComponent<Image>().sprite.name);

            // Moving the player 300 m east of the site must change the distance line to "300 m
            // away" within one Run.
            Host.Player.transform.position = Site + new Vector3(300f, 0f, 0f);
            Host.Run(1.5f);
            Assert.Contains("300 m away", Texts(Find("JatifyUI", "Card")));

            // Clicking the tracker header collapses it, so no active Card is found; a second click
            // expands it again.
            Click(Find("JatifyUI", "Header"));
            Assert.Null(Find("JatifyUI", "Card"));
            Click(Find("JatifyUI", "Header"));
            Assert.NotNull(Find("JatifyUI", "Card"));

            KillTheCreature();
            // The kill alone switches the card to "Ready to turn in". Turning the quest in then
            // removes the card entirely.
            Assert.Contains("Ready to turn in", Texts(Find("JatifyUI", "Card")));
            Host.Interact(giver.gameObject);
            Click(GUIManager.CustomGUIFront.transform.Find("Woodpanel/Turn in"));
            Assert.Null(Find("JatifyUI", "Card"));
        });
    
        [Fact]
        public void WindowsSitOnJatifysOverlayInItsTheme() => WithKillQuestsOnly(() =>
        {
            Host.NewWorld();
            Host.AddItemPrefab("Coins", "$item_coins");
            // Opening Haldor's store with coins in the inventory brings up the Coins element on
            // the overlay; the Quests button is laid out against it.
            Host.GiveItem("Coins", 500);
            Host.Interact(Host.AddTrader("$npc_haldor", new Vector3(2f, 0f, 2f)).gameObject);
            Host.Run(1.5f);
            Transform overlay = GameObject.Find("JatifyUI").transform;
            RectTransform button = (RectTransform)Find("JatifyUI", "Quests");
            Assert.Same(overlay, button.parent);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right. Index 3 of the
            // button is its bottom-right corner and index 0 of Coins is its bottom-left corner.
            var buttonCorners = new Vector3[4];
            var coinCorners = new Vector3[4];
            button.GetWorldCorners(buttonCorners);
            ((RectTransform)Find("JatifyUI", "Coins")).GetWorldCorners(coinCorners);
            // The button must end left of the coin display, with a gap of less than 30 units, and
            // its bottom edge must match the coins' bottom edge to 3 decimals.
            Assert.True(buttonCorners[3].x < coinCorners[0].x && coinCorners[0].x - buttonCorners[3].x < 30f);
            Assert.Equal(coinCorners[0].y, buttonCorners[0].y, 3);
            Assert.Equal(JatifyTab.Accent, button.Find("JatifyCard").GetComponent<Image>().color);

            Click(button);
            Transform panel = Find("JatifyUI", "Woodpanel");
            Assert.Same(overlay, panel.parent);
            Assert.NotNull(panel.Find("JatifyCard"));
            // The quest panel opened from the button is parented to the overlay, carries a
            // JatifyCard background and sorts its own canvas.
            Assert.True(panel.GetComponent<Canvas>().overrideSorting);

            TalkAtNewSite();
            Transform dialog = GUIManager.CustomGUIFront.transform.Find("Woodpanel");
            Assert.NotNull(dialog.Find("JatifyCard"));
            Assert.True(dialog.GetComponent<Canvas>().overrideSorting);
            // The Dvergr dialog lives on Jotunn's front GUI instead of the overlay. Its canvas
            // sorting order must exceed the overlay canvas so the dialog draws on top of the HUD.
            Assert.True(dialog.GetComponent<Canvas>().sortingOrder > GameObject.Find("JatifyUI").GetComponent<Canvas>().sortingOrder);
        });
    }
}
