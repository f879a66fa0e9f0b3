/*
 * Plays Haldor's quest end to end against the game host. Each test builds a new world and uses the
 * helpers at the bottom to place Haldor, coins, tower sites, Dvergr or a shared quest. It then
 * drives the store's Quests button, the quest panel, incoming share calls, interactions and frame
 * time, and checks pins, messages, sent calls and UI state. The constructor snapshots every
 * setting a test may change and Dispose writes them back, so tests in the shared "Game" collection
 * don't depend on their order. Log checks read only entries from logStart on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Managers;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DvergrRedux.Tests
{
    /// <summary>Haldor's quest as a player plays it: his store's Quests button, the panel, the site search, a shared
    /// quest, the marked Dvergr, the talk, an empty site and the Compendium page.</summary>
    [Collection("Game")]
    public class HaldorQuestTests : IDisposable
    {
        /// <summary>
        /// The location name given to every site; the constructor makes it the only name Haldor
        /// searches for.
        /// </summary>
        private const string Tower = "Mistlands_GuardTower1_new";
        /// <summary>
        /// The routed call that carries a shared quest. Tests both deliver it to the player and
        /// look for it among the sent calls.
        /// </summary>
        private const string QuestShare = "DvergrRedux_QuestShare";

        private readonly GameFixture game;
        /// <summary>
        /// The log count at construction, so warning checks see only entries written during this
        /// test.
        /// </summary>
        private readonly int logStart;
        /// <summary>
        /// BoxedValue lets settings of different types be saved and restored through one
        /// dictionary.
        /// </summary>
        private readonly Dictionary<ConfigEntryBase, object> saved;

        public HaldorQuestTests(GameFixture game)
        {
            this.game = game;
            logStart = game.Log.Count;
            // Every setting a test here changes is put back afterwards. Haldor looks for one kind of site only.
            saved = new ConfigEntryBase[]
            {
                DvergrRedux.DvergrLocationNames, DvergrRedux.SkipExploredLocations, DvergrRedux.MaxSearchAttempts, DvergrRedux.SearchTimeoutSeconds,
                DvergrRedux.ShareRadius, DvergrRedux.AbandonDelaySeconds, DvergrRedux.CompendiumEnabled, UiSettings.RequiredKey, UiSettings.ButtonVisible,
                UiSettings.HideAfterAccept, UiSettings.QuestCost,
            }.ToDictionary(e => e, e => e.BoxedValue);
            // Set after the snapshot is taken, so Dispose restores the names as well.
            DvergrRedux.DvergrLocationNames.Value = Tower;
        }

        public void Dispose()
        {
            foreach (KeyValuePair<ConfigEntryBase, object> entry in saved)
            {
                entry.Key.BoxedValue = entry.Value;
            }
        }

        // ---- J6: the Quests button ----

        [Fact]
        public void QuestsButtonShowsOnHaldorsStoreWithItsPriceGreyedWhileShort()
        {
            // 30 coins is below the 100 price, so the label is grey.
            OpenHaldor(coins: 30);

            Assert.True(ButtonShown());
            Assert.Equal("Quests\n100 coins", ButtonLabel().text);
            Assert.Equal(new Color(0.55f, 0.55f, 0.55f, 1f), ButtonLabel().color);

            Host.GiveItem("Coins", 70);
            // Runs 0.6 s of game time before checking, so the label's refresh need not happen on
            // the frame of the gift that brings the coins to 100.
            Host.Run(0.6f);
            Assert.Equal(Color.white, ButtonLabel().color);
        }

        [Fact]
        public void QuestsButtonHidesOnOtherTradersBehindItsKeyAndBySettings()
        {
            Trader haldor = OpenHaldor();
            // Another trader's store opens normally, but the button belongs to Haldor's store
            // only.
            Trader hildir = Host.AddTrader("$npc_hildir", new Vector3(-2f, 0f, 2f));
            Host.Interact(hildir.gameObject);
            Assert.True(StoreGui.IsVisible());
            Assert.False(ButtonShown());

            // With a required key, the button shows once the key is set either as a world global
            // key or as the player's own unique key. Each check reopens the store so the rule is
            // applied again.
            UiSettings.RequiredKey.Value = "defeated_queen";
            Host.Interact(haldor.gameObject);
            Assert.False(ButtonShown());
            ZoneSystem.instance.SetGlobalKey("defeated_queen");
            Host.Interact(haldor.gameObject);
            Assert.True(ButtonShown());
            ZoneSystem.instance.RemoveGlobalKey("defeated_queen");
            Host.Player.AddUniqueKey("defeated_queen");
            Host.Interact(haldor.gameObject);
            Assert.True(ButtonShown());

            UiSettings.ButtonVisible.Value = false;
            // A frame passes so the visibility setting applies to the store that is already open.
            Host.Frame();
            Assert.False(ButtonShown());
            UiSettings.ButtonVisible.Value = true;

            // A quest under way hides the button, unless HideAfterAccept is off; then it shows without a price.
            Share(2002L, Vector3.zero, new Vector3(800f, 0f, 0f));
            Host.Interact(haldor.gameObject);
            Assert.False(ButtonShown());
            UiSettings.HideAfterAccept.Value = false;
            Host.Frame();
            Assert.True(ButtonShown());
            Assert.Equal("Quests", ButtonLabel().text);
        }

        // ---- J7: the quest panel ----

        [Fact]
        public void QuestsButtonTakesTheCostOnceAndOpensThePanel()
        {
            // 150 coins, so the 100 cost leaves 50.
            Trader haldor = OpenHaldor(coins: 150);
            QuestButton().onClick.Invoke();

            Assert.Equal(50, Coins());
            Assert.Contains("Haldor takes 100 coins.", Said());
            Assert.True(Panel().activeInHierarchy);
            string[] texts = PanelTexts();
            Assert.Equal("Finding the Dvergr", texts[0]);
            Assert.Contains("Haldor has lost contact with the Dvergr", texts[1]);
            Assert.EndsWith("Accept, and the Dvergr Site will be marked on your map.", texts[1]);
            // Skip(2) drops the title and description, leaving the status and the Accept button's
            // label.
            Assert.Equal(new[] { "Not started", "Accept Quest" }, texts.Skip(2));
            // The label loses its price once the player has paid.
            Assert.Equal("Quests", ButtonLabel().text);

            // Shut and opened again: the panel opens for free.
            Host.Press(KeyCode.Escape);
            Host.Frame();
            Assert.False(Panel().activeInHierarchy);
            Host.Interact(haldor.gameObject);
            QuestButton().onClick.Invoke();
            Assert.True(Panel().activeInHierarchy);
            Assert.Equal(50, Coins());
            // Only one payment message, which shows the reopening was free.
            Assert.Single(Said(), m => m.StartsWith("Haldor takes"));
        }

        [Fact]
        public void QuestsButtonTakesNothingFromAPlayerShortOfTheCost()
        {
            // One coin short: nothing is taken, the panel stays shut and no message is shown.
            OpenHaldor(coins: 99);
            QuestButton().onClick.Invoke();

            Assert.Equal(99, Coins());
            Assert.False(Panel().activeInHierarchy);
            Assert.Empty(Said());

            // Free: no price line, no payment, the panel opens.
            UiSettings.QuestCost.Value = 0;
            Host.Frame();
            Assert.Equal("Quests", ButtonLabel().text);
            QuestButton().onClick.Invoke();
            Assert.True(Panel().activeInHierarchy);
            Assert.Equal(99, Coins());
            Assert.Empty(Said());
        }

        [Fact]
        public void ShowOnMapPutsALostPinBackWithoutADuplicate()
        {
            UiSettings.HideAfterAccept.Value = false;
            OpenHaldor(sites: new Vector3(600f, 0f, 0f));
            AcceptQuest();
            // After the quest is accepted, the Accept button becomes Show on Map.
            Assert.Equal(new[] { "Active: find the Dvergr Site marked on your map.", "Show on Map" }, PanelTexts().Skip(2));

            // The pin is removed by hand. The same button puts it back at 600,0,0, and a second
            // press adds nothing because the pin is already there.
            Minimap.instance.RemovePin(Assert.Single(Host.Pins));
            AcceptButton().onClick.Invoke();
            Assert.Equal(new Vector3(600f, 0f, 0f), Assert.Single(Host.Pins).m_pos);
            Assert.Equal("The Dvergr Site is marked on your map.", Said().Last());
            AcceptButton().onClick.Invoke();
            Assert.Single(Host.Pins);
        }

        // ---- J8: the site search ----

        [Fact]
        public void AcceptPinsTheClosestDvergrSiteAndSharesTheQuest()
        {
            // The player is near the origin, so of the sites at -900 and 600 the one at 600 is
            // closer and gets the pin.
            OpenHaldor(sites: new[] { new Vector3(-900f, 0f, 0f), new Vector3(600f, 0f, 0f) });
            AcceptQuest();

            Minimap.PinData pin = Assert.Single(Host.Pins);
            Assert.Equal("Dvergr Site", pin.m_name);
            Assert.Equal(Minimap.PinType.Icon3, pin.m_type);
            Assert.Equal(new Vector3(600f, 0f, 0f), pin.m_pos);
            Assert.Contains("Quest accepted: Finding the Dvergr", Said());
            ZRoutedRpc.RoutedRPCData share = Assert.Single(Host.SentRpcs, r => r.m_methodName == QuestShare);
            Assert.Equal(ZRoutedRpc.Everybody, share.m_targetPeerID);
            // The payload is tab separated: the sender's id (1001), the origin and the site as
            // x;y;z, then the player's name.
            Assert.Equal("1001\t0;0;0\t600;0;0\tPlayer", share.m_parameters[0]);
        }

        [Fact]
        public void SearchSkipsAnExploredSiteUpToMaxSearchAttempts()
        {
            // As the assertions show, the site 60 units from the player counts as explored and the
            // one at 3000 does not.
            Vector3 explored = new Vector3(60f, 0f, 0f);
            Vector3 unexplored = new Vector3(3000f, 0f, 0f);
            OpenHaldor(sites: new[] { explored, unexplored });
            AcceptQuest();
            Assert.Equal(unexplored, Assert.Single(Host.Pins).m_pos);

            DvergrRedux.SkipExploredLocations.Value = false;
            OpenHaldor(sites: new[] { explored, unexplored });
            AcceptQuest();
            Assert.Equal(explored, Assert.Single(Host.Pins).m_pos);

            DvergrRedux.SkipExploredLocations.Value = true;
            // With only one attempt allowed, the first result is kept even though it is the
            // explored site.
            DvergrRedux.MaxSearchAttempts.Value = 1;
            OpenHaldor(sites: new[] { explored, unexplored });
            AcceptQuest();
            Assert.Equal(explored, Assert.Single(Host.Pins).m_pos);
        }

        [Fact]
        public void SearchWithoutAnAnswerOrWithoutNamesTellsThePlayer()
        {
            // No site has this name, so the search waits out the 1 s timeout. At 0.8 s no message
            // has appeared; by 1.2 s the failure message is shown and the panel is back to Not
            // started.
            DvergrRedux.SearchTimeoutSeconds.Value = 1f;
            DvergrRedux.DvergrLocationNames.Value = "Mistlands_Nowhere";
            OpenHaldor(sites: new Vector3(600f, 0f, 0f));
            AcceptQuest();
            Assert.Equal(new[] { "Haldor is consulting his maps...", "Searching..." }, PanelTexts().Skip(2));
            Assert.False(AcceptButton().interactable);
            Host.Run(0.8f);
            Assert.DoesNotContain("Haldor can't tell you where a Dvergr tower is right now.", Said());
            Host.Run(0.4f);
            Assert.Equal("Haldor can't tell you where a Dvergr tower is right now.", Said().Last());
            Assert.Equal(new[] { "Not started", "Accept Quest" }, PanelTexts().Skip(2));
            Assert.Empty(Host.Pins);

            // Names made only of commas and spaces count as empty, and the search fails at once.
            DvergrRedux.DvergrLocationNames.Value = " , ";
            AcceptButton().onClick.Invoke();
            Assert.Equal("Haldor has no Dvergr sites in mind.", Said().Last());
            Assert.Equal("Not started", PanelTexts()[2]);

            // Both are logged as warnings, which were meant here.
            List<LogEventArgs> warnings = game.Log.Skip(logStart).Where(e => e.Level <= LogLevel.Warning).ToList();
            Assert.Contains(warnings, e => e.Data.ToString().StartsWith("No answer for 'Mistlands_Nowhere' within 1s."));
            Assert.Contains(warnings, e => e.Data.ToString() == "Quest.DvergrLocationNames is empty.");
        }

        // ---- J9: a shared quest ----

        [Fact]
        public void QuestSharedByAnotherPlayerIsTakenWithItsPin()
        {
            Host.NewWorld();
            // Peer 2002 shares a quest started 5 units from the player. The player takes it with
            // its pin and sends no share of its own.
            Share(2002L, new Vector3(5f, 0f, 0f), new Vector3(800f, 0f, 0f));

            Assert.Equal(new Vector3(800f, 0f, 0f), Assert.Single(Host.Pins).m_pos);
            Assert.Contains("Astrid shared a quest with you: Finding the Dvergr", Said());
            Assert.DoesNotContain(Host.SentRpcs, r => r.m_methodName == QuestShare);
        }

        [Fact]
        public void QuestShareIsIgnoredWhenMalformedOwnFarOrWhileAQuestIsActive()
        {
            Host.NewWorld();
            Vector3 site = new Vector3(800f, 0f, 0f);
            // Each payload is malformed in its own way: empty, a single field, no name, a
            // non-numeric id, an origin with two coordinates, and a site with two coordinates.
            foreach (string payload in new[] { "", "Astrid", "2002\t0;0;0\t800;0;0", "x\t0;0;0\t800;0;0\tAstrid", "2002\t0;0\t800;0;0\tAstrid", "2002\t0;0;0\t800;0\tAstrid" })
            {
                Host.ReceiveRpc(2002L, QuestShare, payload);
            }
            // A share that carries the player's own id is ignored.
            Share(Host.LocalPlayerId, Vector3.zero, site);
            DvergrRedux.ShareRadius.Value = 100f;
            // With ShareRadius at 100, an origin 150 away is too far, while one 50 away is within
            // range and taken.
            Share(2002L, new Vector3(150f, 0f, 0f), site);
            Assert.Empty(Host.Pins);
            Assert.Empty(Said());

            Share(2002L, new Vector3(50f, 0f, 0f), site);
            Assert.Single(Host.Pins);
            int said = Said().Length;
            // While a quest is active, another share adds no pin and no message.
            Share(3003L, Vector3.zero, new Vector3(-800f, 0f, 0f));
            Assert.Single(Host.Pins);
            Assert.Equal(said, Said().Length);
        }

        // ---- J10: the quest giver ----

        [Fact]
        public void OneDvergrAtTheSiteIsMarkedWithoutAlertAndOffersTalk()
        {
            // Two Dvergr stand near 300, and a Greydwarf of another faction beside them gives them
            // a reason to be alerted.
            Character[] dvergr = DvergrSite(new Vector3(300f, 0f, 0f));
            Host.AddCreaturePrefab("Greydwarf", "$enemy_greydwarf", Character.Faction.ForestMonsters);
            Host.Spawn("Greydwarf", new Vector3(310f, 0f, 10f));
            // 2.5 s of game time lets the quest tracker choose a giver and lets the AI react.
            Host.Run(2.5f);

            // The giver is the one Dvergr that carries a TextMeshPro marker.
            Character[] marked = dvergr.Where(d => d.GetComponentInChildren<TextMeshPro>() != null).ToArray();
            Character giver = Assert.Single(marked);
            Character other = dvergr.Single(d => d != giver);
            Assert.Equal("!", giver.GetComponentInChildren<TextMeshPro>().text);

            EnemyHud.HudData giverHud = EnemyHud.instance.m_huds[giver];
            EnemyHud.HudData otherHud = EnemyHud.instance.m_huds[other];
            // The giver is alerted, yet its HUD keeps the alert icon hidden while the other Dvergr
            // shows it.
            Assert.True(giver.m_baseAI.IsAlerted());
            Assert.False(giverHud.m_alerted.gameObject.activeSelf);
            Assert.True(otherHud.m_alerted.gameObject.activeSelf);

            Assert.Equal("[E] Talk", HoverText(giver));
            // Only the giver offers Talk; the other has empty hover text.
            Assert.Equal("", HoverText(other));
        }

        // ---- J11: talking to the marked Dvergr ----

        [Fact]
        public void TalkingToTheMarkedDvergrCompletesTheQuestAndOpensItsDialog()
        {
            Character giver = Giver(DvergrSite(new Vector3(300f, 0f, 0f)));
            // Talking to the giver both completes the quest and opens its dialog.
            Host.Interact(giver.gameObject);

            Assert.Contains("Quest complete: Finding the Dvergr", Said());
            Assert.True(DialogShown());
        }

        [Fact]
        public void OnlyTheMarkedDvergrTalksOnceAndTheDialogClosesOnEscapeOrDistance()
        {
            Character[] dvergr = DvergrSite(new Vector3(300f, 0f, 0f));
            Character giver = Giver(dvergr);
            // Talking to the unmarked Dvergr does nothing.
            Host.Interact(dvergr.Single(d => d != giver).gameObject);
            Assert.False(DialogShown());
            Assert.DoesNotContain("Quest complete: Finding the Dvergr", Said());

            // Escape closes the dialog. Talking again reopens it without completing the quest a
            // second time.
            Host.Interact(giver.gameObject);
            Host.Press(KeyCode.Escape);
            Host.Frame();
            Assert.False(DialogShown());

            Host.Interact(giver.gameObject);
            Assert.True(DialogShown());
            Assert.Single(Said(), m => m == "Quest complete: Finding the Dvergr");
            // Moving 11 units away closes the dialog after one frame.
            Host.Player.transform.position = giver.transform.position + new Vector3(11f, 0f, 0f);
            Host.Frame();
            Assert.False(DialogShown());
        }

        // ---- J12: an empty site ----

        [Fact]
        public void AnEmptySiteIsAbandonedAfterTheDelay()
        {
            // With a 3 s delay, 2.9 s is too early and 4.4 s in total is past it.
            DvergrRedux.AbandonDelaySeconds.Value = 3f;
            EmptySiteReached(new Vector3(1000f, 0f, 0f));

            Host.Run(2.9f);
            Assert.DoesNotContain("The Dvergr have abandoned this place.", Said());
            Host.Run(1.5f);
            Assert.Equal("The Dvergr have abandoned this place.", Said().Last());
        }

        [Fact]
        public void ADvergrComingBackRevivesAnAbandonedSite()
        {
            // The site is abandoned after 1 s; a Dverger spawning there afterwards makes it a
            // Dvergr site again.
            DvergrRedux.AbandonDelaySeconds.Value = 1f;
            Vector3 site = new Vector3(1000f, 0f, 0f);
            EmptySiteReached(site);
            Host.Run(2.5f);
            Assert.Equal("The Dvergr have abandoned this place.", Said().Last());

            Host.Spawn("Dverger", site + new Vector3(3f, 0f, 3f));
            Host.Run(1.5f);
            Assert.Equal("You have come across a Dvergr site.", Said().Last());
        }

        // ---- J13: the Compendium page ----

        [Fact]
        public void CompendiumListsTheDvergrPageWithTheQuestsStatus()
        {
            Host.NewWorld();
            // Opens the inventory, which the Compendium is reached from.
            Host.Press("Inventory");
            Host.Frame();
            TextsDialog.TextInfo page = OpenCompendium();
            // The Dvergr page is listed after the game's own topic.
            Assert.Equal(new[] { "Active effects", "Dvergr" }, Topics());
            Assert.Contains("You haven't taken on any quests yet.", page.m_text);

            Share(2002L, Vector3.zero, new Vector3(800f, 0f, 0f));
            page = OpenCompendium();
            Assert.DoesNotContain("You haven't taken on any quests yet.", page.m_text);
            Assert.Contains("Finding the Dvergr", page.m_text);
            Assert.Contains("Status: Active", page.m_text);

            // Turning the page off removes its topic altogether.
            DvergrRedux.CompendiumEnabled.Value = false;
            Assert.Null(OpenCompendium());
            Assert.Equal(new[] { "Active effects" }, Topics());
        }

        // ---- the world and what the player sees ----

        /// A new world with Haldor by the player, coins in the inventory and Dvergr towers at the sites; the
        /// player opens Haldor's store.
        private static Trader OpenHaldor(int coins = 100, params Vector3[] sites)
        {
            // Starts a new world on each call, so calls within one test start over. The default of
            // 100 coins is exactly the default cost.
            Host.NewWorld();
            Host.AddItemPrefab("Coins", "$item_coins");
            Host.GiveItem("Coins", coins);
            foreach (Vector3 site in sites)
            {
                // Each site gets a tower with the one name Haldor looks for.
                Host.AddLocation(Tower, site);
            }
            // Haldor stands at 2,0,2, beside the player, so the interaction opens his store.
            Trader haldor = Host.AddTrader("$npc_haldor", new Vector3(2f, 0f, 2f));
            Host.Interact(haldor.gameObject);
            return haldor;
        }

        /// Quests, then Accept in the panel.
        private static void AcceptQuest()
        {
            QuestButton().onClick.Invoke();
            AcceptButton().onClick.Invoke();
        }

        /// Two Dvergr at a site of an active quest (shared by another player), the player beside them. The world
        /// holds the creatures and items the Dvergr ask for in the quests they offer.
        private static Character[] DvergrSite(Vector3 site)
        {
            Host.NewWorld();
            // Registers the creatures and items the Dvergr's quests ask for.
            Host.AddCreaturePrefab("Dverger", "$enemy_dvergr", Character.Faction.Dverger);
            Host.AddCreaturePrefab("Seeker", "$enemy_seeker", Character.Faction.MistlandsMonsters);
            Host.AddCreaturePrefab("SeekerBrute", "$enemy_seekerbrute", Character.Faction.MistlandsMonsters);
            Host.AddItemPrefab("Eitr", "$item_eitr");
            Host.AddItemPrefab("Softtissue", "$item_softtissue");
            Host.AddItemPrefab("Sap", "$item_sap");
            Character[] dvergr = { Host.Spawn("Dverger", site + new Vector3(2f, 0f, 3f)).GetComponent<Character>(), Host.Spawn("Dverger", site + new Vector3(-2f, 0f, -3f)).GetComponent<Character>() };
            // The quest arrives from peer 2002, so no search is needed.
            Share(2002L, Vector3.zero, site);
            // The player stands 5 units from the site, close to both Dvergr.
            Host.Player.transform.position = site + new Vector3(-5f, 0f, 0f);
            return dvergr;
        }

        /// The Dvergr the marker went to, once the quest tracker has run.
        private static Character Giver(Character[] dvergr)
        {
            // Runs 1.5 s so the tracker has placed the marker before it is looked up.
            Host.Run(1.5f);
            return dvergr.Single(d => d.GetComponentInChildren<TextMeshPro>() != null);
        }

        /// The player stands at the site of an active quest with no Dvergr in sight.
        private static void EmptySiteReached(Vector3 site)
        {
            Host.NewWorld();
            Host.AddCreaturePrefab("Dverger", "$enemy_dvergr", Character.Faction.Dverger);
            Share(2002L, Vector3.zero, site);
            // Only the Dverger prefab is registered and none is spawned, so the player stands 10
            // units from an empty site.
            Host.Player.transform.position = site + new Vector3(0f, 0f, 10f);
        }

        /// Another player, Astrid, shares the quest she started at origin for the site.
        private static void Share(long from, Vector3 origin, Vector3 site)
            => Host.ReceiveRpc(from, QuestShare, from + "\t" + Pos(origin) + "\t" + Pos(site) + "\tAstrid");

        /// <summary>
        /// Invariant culture keeps the dot as decimal separator, so (600,0,0) gives "600;0;0", as
        /// the share payload expects.
        /// </summary>
        private static string Pos(Vector3 p) => string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", p.x, p.y, p.z);

        /// The inventory's Compendium button; the Dvergr page, if listed.
        private static TextsDialog.TextInfo OpenCompendium()
        {
            InventoryGui.instance.OnOpenTexts();
            // Returns null when the Dvergr page is not listed, as when CompendiumEnabled is off.
            return InventoryGui.instance.m_textsDialog.m_texts.FirstOrDefault(t => t.m_topic == "Dvergr");
        }

        private static string[] Topics() => InventoryGui.instance.m_textsDialog.m_texts.Select(t => t.m_topic).ToArray();

        /// <summary>
        /// Includes inactive children so a hidden button is still found; Single fails if the button
        /// is missing or doubled.
        /// </summary>
        private static Button QuestButton() => StoreGui.instance.m_rootPanel.GetComponentsInChildren<Button>(true).Single(b => b.name == "Quests");

        private static bool ButtonShown() => QuestButton().gameObject.activeInHierarchy;

        private static Text ButtonLabel() => QuestButton().GetComponentInChildren<Text>(true);

        private static Button AcceptButton() => StoreGui.instance.m_rootPanel.GetComponentsInChildren<Button>(true).Single(b => b.name == "Accept Quest");

        /// <summary>
        /// The panel is the Accept button's parent.
        /// </summary>
        private static GameObject Panel() => AcceptButton().transform.parent.gameObject;

        /// Title, description, status and the Accept button's label.
        private static string[] PanelTexts() => Panel().GetComponentsInChildren<Text>(true).Select(t => t.text).ToArray();

        /// <summary>
        /// Any active button under the custom GUI front counts as the dialog being shown.
        /// </summary>
        private static bool DialogShown() => GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Length > 0;

        /// What the HUD shows while the crosshair rests on the character, without its colour tags.
        private static string HoverText(Character character)
        {
            Host.Player.m_hovering = character.gameObject;
            Host.Frame();
            // Strips rich-text tags, so "<color=yellow>[E]</color> Talk" gives "[E] Talk".
            return Regex.Replace(Hud.instance.m_hoverName.text, "<[^>]+>", "");
        }

        private static string[] Said() => Host.Messages.Select(m => m.m_text).ToArray();

        /// <summary>
        /// Counts coins by the item's shared name, not by its prefab name.
        /// </summary>
        private static int Coins() => Host.Player.GetInventory().CountItems("$item_coins");
    }
}
