/*
 * xUnit tests that drive the Dvergr quest flow end to end through Host. Each test builds a fresh
 * world with NewSite, moves the player with WalkTo, opens and answers the dialog through Talk and
 * Click, then checks pins, messages, sent RPCs and global keys. Other players are played by
 * feeding tab-separated payloads to Host.ReceiveRpc, and outgoing payloads are read back from
 * Host.SentRpcs. Config entries changed through Set are recorded with their earlier values and
 * restored by Dispose, so each test leaves settings as it found them. The "Game" collection keeps
 * these tests from running in parallel with others that share GameFixture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DvergrRedux.Tests
{
    /// <summary>The Dvergr's own quests (kill, clear, supply), played by the player and by other peers.</summary>
    [Collection("Game")]
    public class BossQuestTests : IDisposable
    {
        /// <summary>
        /// Sender id for simulated peer RPCs; it differs from 1001, which the outgoing payloads
        /// carry as the local player's id.
        /// </summary>
        private const long Peer = 2002L;
        /// <summary>
        /// Outgoing payloads write this position as "400;0;0", and the site's key appears as
        /// "400_0" in BossDied payloads and the friendly global key.
        /// </summary>
        private static readonly Vector3 Site = new Vector3(400f, 0f, 0f);
        private static readonly Vector3 Mine = new Vector3(400f, 0f, 200f);
        /// <summary>
        /// Kills here count as inside the mine, 5000 m above its entrance; kills at Mine itself are
        /// outside. The peer payload "402;5000;200" is this same point.
        /// </summary>
        private static readonly Vector3 InMine = Mine + new Vector3(2f, 5000f, 0f);
        /// <summary>
        /// Every Set call appends one entry, even for an entry already changed, so an entry set
        /// twice is listed twice.
        /// </summary>
        private readonly List<KeyValuePair<ConfigEntryBase, object>> changed = new List<KeyValuePair<ConfigEntryBase, object>>();

        /// <summary>
        /// xUnit supplies the collection's GameFixture. Nothing from it is kept, because each test
        /// builds its own world through NewSite.
        /// </summary>
        public BossQuestTests(GameFixture game) { }

        public void Dispose()
        {
            // Restoring in reverse lets the earliest recorded value win. If KillWeight goes 1 to 0
            // to 1, the last write puts back the original.
            for (int i = changed.Count - 1; i >= 0; i--)
            {
                changed[i].Key.BoxedValue = changed[i].Value;
            }
        }

        [Fact]
        public void SiteFoundWithoutHaldorsQuestIsPinnedMarkedAndShared()
        {
            Character dvergr = NewSite();
            // Standing 30 m west of the site is enough to find it. No other quest has been taken
            // beforehand.
            WalkTo(Site + new Vector3(-30f, 0f, 0f));

            Assert.Single(Host.Pins, p => p.m_name == "Dvergr Site" && Utils.DistanceXZ(p.m_pos, Site) < 0.1f);
            Assert.Equal("!", Mark(dvergr));
            // SiteFound payload: finder id, position as x;y;z, and finder name, separated by tabs.
            Assert.Equal("1001\t400;0;0\tPlayer", Host.SentRpcs.Single(r => r.m_methodName == "DvergrRedux_SiteFound").m_parameters[0]);
        }

        [Fact]
        public void SiteIsFoundOnlyWhereNamedAndADvergrLives()
        {
            // A place not named as a Dvergr site, with a Dvergr; a named site whose Dvergr is dead.
            Character dvergr = NewSite();
            // This location name does not count as a Dvergr site, even with a Dvergr standing at
            // it.
            Host.AddLocation("Mistlands_Giant1", new Vector3(-400f, 0f, 0f));
            Dvergr(new Vector3(-400f, 0f, 0f));
            WalkTo(new Vector3(-400f, 0f, 0f));
            // The named site's only Dvergr dies before the player arrives, so that site is not
            // found either.
            Host.Kill(dvergr);
            WalkTo(Site);
            Assert.Empty(Host.Pins);

            // A boss-only site, with a Dvergr.
            Vector3 ruins = new Vector3(0f, 0f, -400f);
            // A boss-only location name still counts as a site when a Dvergr is present.
            Host.AddLocation("CharredTowerRuins1_dvergr", ruins);
            Character other = Dvergr(ruins);
            WalkTo(ruins);
            Assert.Single(Host.Pins, p => p.m_name == "Dvergr Site" && Utils.DistanceXZ(p.m_pos, ruins) < 0.1f);
            Assert.Equal("!", Mark(other));
        }

        [Fact]
        public void PeersSiteIsPinnedOnceAndOwnReportIgnored()
        {
            NewSite();
            // A peer's report adds a pin and a message naming the finder.
            Host.ReceiveRpc(Peer, "DvergrRedux_SiteFound", "2002\t-300;0;200\tBob");
            Assert.Single(Host.Pins);
            Assert.Equal(new Vector3(-300f, 0f, 200f), Host.Pins[0].m_pos);
            Assert.Equal("Bob found a Dvergr site. It is marked on your map.", Host.Messages.Single().m_text);

            // The same site from a third player, and a report carrying the player's own id.
            Host.ReceiveRpc(Peer + 1, "DvergrRedux_SiteFound", "2003\t-305;0;200\tCarl");
            // This report carries 1001, the local player's own id as seen in outgoing payloads, so
            // it is ignored even though its position is new.
            Host.ReceiveRpc(Peer, "DvergrRedux_SiteFound", "1001\t600;0;600\tPlayer");
            Assert.Single(Host.Pins);
            Assert.Single(Host.Messages);
        }

        [Fact]
        public void DvergrOffersAQuestAndNotNowKeepsIt()
        {
            // With all three weights at 1, any of the three titles may come up.
            Character dvergr = NewSite(kill: 1, mine: 1, supply: 1);
            AddMines();
            AddSupplies();
            WalkTo(Site);

            string[] offer = Talk(dvergr);
            Assert.Contains(offer[0], new[] { "Slay the Seeker", "Clear the Infested Mine", "Supplies for the Dvergr" });
            // Index 0 is the title and index 1 the body; the rest are the button labels.
            Assert.Equal(new[] { "Accept", "Not now" }, offer.Skip(2));
            // Declining three times closes the dialog each time, and the next talk shows the
            // identical offer. The chosen quest is kept, not drawn again.
            for (int i = 0; i < 3; i++)
            {
                Click("Not now");
                Assert.Empty(DialogTexts());
                Assert.Equal(offer, Talk(dvergr));
            }
            Assert.DoesNotContain(Host.Messages, m => m.m_text.StartsWith("Quest accepted"));
        }

        [Fact]
        public void OfferKindFollowsTheWeights()
        {
            // Only one weight is nonzero per row, so the drawn kind is fixed. Each pass calls
            // NewSite, which starts a new world.
            foreach ((int kill, int mine, int supply, string title) in new[]
            {
                (1, 0, 0, "Slay the Seeker"), (0, 1, 0, "Clear the Infested Mine"), (0, 0, 1, "Supplies for the Dvergr")
            })
            {
                Character dvergr = NewSite(kill, mine, supply);
                AddMines();
                AddSupplies();
                WalkTo(Site);
                Assert.Equal(title, Talk(dvergr)[0]);
            }
        }

        [Fact]
        public void NewSiteWithNoCreatureToPickFailsInsteadOfOfferingTheLastOne()
        {
            Character first = NewSite();
            Vector3 secondSite = new Vector3(400f, 0f, 300f);
            // A second tower 300 m north of the first gets its own Dvergr.
            Host.AddLocation("Mistlands_GuardTower2_new", secondSite);
            Character second = Dvergr(secondSite);
            WalkTo(Site);
            Assert.Equal("Slay the Seeker", Talk(first)[0]);
            // The first site has already drawn a kill offer before the setting changes.
            Click("Not now");

            // Nothing to ask for at the next site: no creature listed, no supplies, no place to clear.
            Set(BossQuestSettings.BossPrefab, "");
            WalkTo(secondSite);
            Assert.DoesNotContain("Slay the Seeker", Talk(second));
            Click("Accept");
            // Accepting must fail with a retry message; no boss pin is set and no Seeker is
            // spawned.
            Assert.Equal("The Dvergr cannot say where the beast lurks. Try again.", Host.Messages.Last().m_text);
            Assert.DoesNotContain(Host.Pins, p => p.m_type == Minimap.PinType.Boss);
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.m_name == "Seeker");
        }

        [Fact]
        public void KillQuest()
        {
            Character dvergr = NewSite();
            GameObject seekerPrefab = ZNetScene.instance.GetPrefab("Seeker");
            // The prefab flag lets a passing Seeker despawn by day. The finally block clears it
            // even when an assertion fails.
            seekerPrefab.GetComponent<MonsterAI>().m_despawnInDay = true;
            try
            {
                WalkTo(Site);
                Assert.Equal("Slay the Seeker", Talk(dvergr)[0]);
                Click("Accept");
                Assert.Equal("Quest accepted: Slay the Seeker", Host.Messages.Last().m_text);
                Assert.Contains(Host.Pins, p => p.m_name == "Dvergr Site");
                // The boss pin carries the creature's name and marks where it will appear.
                Vector3 spot = Host.Pins.Single(p => p.m_type == Minimap.PinType.Boss && p.m_name == "Seeker").m_pos;

                // Watched from out of its sight, by day: one of its kind leaves, the quest's creature stays.
                WalkTo(spot + new Vector3(0f, 0f, 60f));
                Character boss = Character.GetAllCharacters().Single(c => c.m_name == "Seeker");
                // NewSite asks for "Seeker:2", and two stars are stored as level 3.
                Assert.Equal(3, boss.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_level));
                Character passing = Host.Spawn("Seeker", spot + new Vector3(5f, 0f, 0f)).GetComponent<Character>();
                // An ordinary Tick near the player is the control for the boss HUD flag.
                Character tick = Host.Spawn("Tick", Host.Player.transform.position + new Vector3(5f, 0f, 0f)).GetComponent<Character>();
                Host.Run(0.5f);
                // The == null check uses Unity's equality, which treats a destroyed object as
                // null.
                Assert.True(passing == null);
                Assert.False(boss == null);
                Assert.True(EnemyHud.instance.m_huds[boss].m_boss);
                Assert.False(EnemyHud.instance.m_huds[tick].m_boss);

                Host.Kill(boss, Host.Player);
                Assert.Equal("The Seeker is dead. Return to the Dvergr.", Host.Messages.Last().m_text);
                // BossDied payload: the killer's id and the site key, separated by a tab.
                Assert.Equal("1001\t400_0", Host.SentRpcs.Single(r => r.m_methodName == "DvergrRedux_BossDied").m_parameters[0]);

                WalkTo(Site);
                Assert.Contains("Turn in", Talk(dvergr));
                Click("Turn in");
                Assert.Equal(new[] { "Quest complete: Slay the Seeker", "The Dvergr here are now friendly." }, Host.Messages.TakeLast(2).Select(m => m.m_text));
                // Turning in adds a global key named after the site key.
                Assert.Contains("dvergrredux_friendly_400_0", ZoneSystem.instance.GetGlobalKeys());
            }
            finally
            {
                seekerPrefab.GetComponent<MonsterAI>().m_despawnInDay = false;
            }
        }

        [Fact]
        public void ClearingThePlace()
        {
            Character dvergr = NewSite(kill: 0, mine: 1);
            // Only one of the two kinds of place is in this world: the search for the other goes unanswered until it times out.
            Host.AddLocation("Mistlands_DvergrTownEntrance1", Mine);
            WalkTo(Site);
            Talk(dvergr);
            Click("Accept");
            Assert.Equal("The Dvergr is still recalling where it is. Try again.", Host.Messages.Last().m_text);

            // Waiting one and a half seconds past the search timeout lets the offer reopen by
            // itself with the found mine.
            Host.Run(DvergrRedux.SearchTimeoutSeconds.Value + 1.5f);
            Assert.Equal("Clear the Infested Mine", DialogTexts()[0]);
            Click("Accept");
            Assert.Equal("Quest accepted: Clear the Infested Mine", Host.Messages.Last().m_text);
            Assert.Contains(Host.Pins, p => p.m_name == "Infested Mine" && p.m_pos == Mine);

            // Each local kill inside sends one MineKill RPC. A peer's report at the InMine point
            // brings the count from 9 to 10.
            for (int i = 0; i < 9; i++)
            {
                Host.Kill(Host.Spawn("Tick", InMine).GetComponent<Character>(), Host.Player);
            }
            Assert.Equal("Infested Mine: 9/10 slain", Host.Messages.Last().m_text);
            Assert.Equal(9, Host.SentRpcs.Count(r => r.m_methodName == "DvergrRedux_MineKill"));
            Host.ReceiveRpc(Peer, "DvergrRedux_MineKill", "402;5000;200");
            Assert.Equal("Infested Mine: 10/10 slain", Host.Messages.Last().m_text);

            // Entering the mine once the count is full completes the clearing and sends
            // MineCleared with the site key.
            WalkTo(InMine);
            Assert.Equal("The Infested Mine is cleared. Return to the Dvergr.", Host.Messages.Last().m_text);
            Assert.Equal("1001\t400_0", Host.SentRpcs.Single(r => r.m_methodName == "DvergrRedux_MineCleared").m_parameters[0]);

            WalkTo(Site);
            Talk(dvergr);
            Click("Turn in");
            Assert.Contains(Host.Messages, m => m.m_text == "Quest complete: Clear the Infested Mine");
        }

        [Fact]
        public void OnlyMonstersSlainInsideThePlaceCountAndNoneMayBeLeft()
        {
            Character dvergr = NewSite(kill: 0, mine: 1);
            AddMines();
            WalkTo(Site);
            Talk(dvergr);
            Click("Accept");
            // Remembering the message count shows whether the next two kills add any progress
            // message.
            int shown = Host.Messages.Count;

            // Slain at the entrance outside, and a Dvergr slain inside: neither counts.
            Host.Kill(Host.Spawn("Tick", Mine).GetComponent<Character>(), Host.Player);
            // A Dverger slain inside does not count, because only the monsters count.
            Host.Kill(Host.Spawn("Dverger", InMine).GetComponent<Character>(), Host.Player);
            Assert.Equal(shown, Host.Messages.Count);

            // The lurker stays alive while peer reports alone fill the count to 10.
            Character lurker = Host.Spawn("Tick", InMine).GetComponent<Character>();
            for (int i = 0; i < 10; i++)
            {
                Host.ReceiveRpc(Peer, "DvergrRedux_MineKill", "400;5000;200");
            }
            WalkTo(InMine);
            // A full count is not enough: any creature still inside blocks the clearing.
            Assert.Equal("Creatures still lurk in the Infested Mine.", Host.Messages.Last().m_text);
            Host.Kill(lurker, Host.Player);
            // About a second after the lurker dies, the next look around finds the mine empty.
            Host.Run(1.1f);
            Assert.Equal("The Infested Mine is cleared. Return to the Dvergr.", Host.Messages.Last().m_text);
        }

        [Fact]
        public void SupplyQuest()
        {
            Character dvergr = NewSite(kill: 0, supply: 1);
            AddSupplies();
            WalkTo(Site);
            Assert.Equal("Supplies for the Dvergr", Talk(dvergr)[0]);
            Click("Accept");
            Assert.Equal("Quest accepted: Supplies for the Dvergr", Host.Messages.Last().m_text);

            // Four Eitr fall short of the 10 set by AddSupplies.
            Host.GiveItem("Eitr", 4);
            WalkTo(Site);
            Assert.Contains("Hand over", Talk(dvergr));
            Click("Hand over");
            Assert.Equal("You still need 6 Eitr.", Host.Messages.Last().m_text);
            // A short hand-over takes nothing; all 4 stay in the inventory.
            Assert.Equal(4, Eitr());

            Host.GiveItem("Eitr", 7);
            Click("Hand over");
            // With 4 + 7 = 11 held, exactly 10 are taken and 1 remains.
            Assert.Equal(1, Eitr());
            Assert.Contains(Host.Messages, m => m.m_text == "Quest complete: Supplies for the Dvergr");
            Assert.Empty(DialogTexts());
        }

        [Fact]
        public void QuestSharedByAPeerBecomesReadyWhenItsBossDies()
        {
            Character dvergr = NewSite();
            // Of this BossShare payload, the test checks only three results: the site pin lands on
            // Site, the boss pin on 550;32;0, and the message names Bob. The kind field is "Kill"
            // and the last field is empty.
            Host.ReceiveRpc(Peer, "DvergrRedux_BossShare", "2002\t390;0;0\t400;0;0\t550;32;0\t2002;7\tSeeker;2\tSeeker\tBob\tKill\t");
            // The acceptance message comes before the share notice.
            Assert.Equal(new[] { "Quest accepted: Slay the Seeker", "Bob shared a quest with you: Slay the Seeker" }, Host.Messages.Select(m => m.m_text));
            Assert.Contains(Host.Pins, p => p.m_name == "Dvergr Site" && p.m_pos == Site);
            Assert.Contains(Host.Pins, p => p.m_name == "Seeker" && p.m_type == Minimap.PinType.Boss && p.m_pos == new Vector3(550f, 32f, 0f));

            // A peer's BossDied carrying the same site key marks the shared quest ready to turn
            // in.
            Host.ReceiveRpc(Peer, "DvergrRedux_BossDied", "2002\t400_0");
            Assert.Equal("The Seeker is dead. Return to the Dvergr.", Host.Messages.Last().m_text);
            WalkTo(Site);
            Assert.Contains("Turn in", Talk(dvergr));
        }

        [Fact]
        public void ServerAnswersBossChecksAndRemovesBosses()
        {
            NewSite();
            Character seeker = Host.Spawn("Seeker", new Vector3(100f, 0f, 0f)).GetComponent<Character>();
            // Boss id format: the ZDOID's UserID and ID joined by ';'.
            string id = seeker.GetZDOID().UserID + ";" + seeker.GetZDOID().ID;

            Host.ReceiveRpc(Peer, "DvergrRedux_BossCheck", id);
            ZRoutedRpc.RoutedRPCData answer = Host.SentRpcs.Last();
            // The answer goes back only to the peer that asked.
            Assert.Equal(("DvergrRedux_BossCheckResult", Peer), (answer.m_methodName, answer.m_targetPeerID));
            Assert.Equal(new object[] { id, true }, answer.m_parameters);

            Host.ReceiveRpc(Peer, "DvergrRedux_BossRemove", id);
            // One frame lets the removal take effect before the null check.
            Host.Frame();
            Assert.True(seeker == null);
            Host.ReceiveRpc(Peer, "DvergrRedux_BossCheck", id);
            Assert.Equal(new object[] { id, false }, Host.SentRpcs.Last().m_parameters);
        }

        [Fact]
        public void QuestEndsAtAnEmptySiteOnlyOnceThePlayerIsThere()
        {
            Character dvergr = NewSite();
            Character boss = AcceptKill(dvergr);
            // The giver dies while the player is away at the creature.
            Host.Kill(dvergr);
            // The wait is one and a half seconds longer than the abandon delay.
            float delay = DvergrRedux.AbandonDelaySeconds.Value + 1.5f;

            // Waiting at the creature, away from the site, does not end the quest.
            Host.Run(delay);
            Assert.DoesNotContain(Host.Messages, m => m.m_text == "When you returned, no one was left.");
            Assert.False(boss == null);

            // On reaching the empty site the quest ends, the boss is removed, and no friendly key
            // or message follows.
            WalkTo(Site, delay);
            Assert.Equal("When you returned, no one was left.", Host.Messages.Last().m_text);
            Assert.True(boss == null);
            Assert.DoesNotContain(ZoneSystem.instance.GetGlobalKeys(), k => k.StartsWith("dvergrredux_friendly_"));
            Assert.DoesNotContain(Host.Messages, m => m.m_text == "The Dvergr here are now friendly.");
        }

        /// <summary>A new world: a Dvergr tower in the Mistlands with one Dvergr at it. Its Dvergr ask for the kinds of quest
        /// given weight, a Seeker of two stars when they ask for a kill.</summary>
        private Character NewSite(int kill = 1, int mine = 0, int supply = 0)
        {
            Host.NewWorld();
            // Each weight goes through Set, so Dispose restores it.
            Set(QuestVarietySettings.KillWeight, kill);
            Set(QuestVarietySettings.MineWeight, mine);
            Set(QuestVarietySettings.SupplyWeight, supply);
            // The creature list names the Seeker with two stars.
            Set(BossQuestSettings.BossPrefab, "Seeker:2");
            Host.AddCreaturePrefab("Dverger", "$enemy_dvergr", Character.Faction.Dverger);
            Host.AddCreaturePrefab("Seeker", "Seeker", Character.Faction.MistlandsMonsters);
            Host.AddCreaturePrefab("Tick", "Tick", Character.Faction.MistlandsMonsters);
            // Mistlands is applied within 500 m of the site.
            Host.SetBiome(Site, 500f, Heightmap.Biome.Mistlands);
            Host.AddLocation("Mistlands_GuardTower1_new", Site);
            return Dvergr(Site);
        }

        /// <summary>
        /// Each Dvergr stands 3 m off its site on x and z.
        /// </summary>
        private static Character Dvergr(Vector3 site) => Host.Spawn("Dverger", site + new Vector3(3f, 0f, 3f)).GetComponent<Character>();

        /// <summary>Both kinds of place to clear: the nearer one 200 m from the site.</summary>
        private static void AddMines()
        {
            Host.AddLocation("Mistlands_DvergrTownEntrance1", Mine);
            // The second entrance lies 900 m south, farther than Mine, which is 200 m north.
            Host.AddLocation("Mistlands_DvergrTownEntrance2", new Vector3(400f, 0f, -900f));
        }

        private void AddSupplies()
        {
            // The item name and the count of 10 that SupplyQuest expects.
            Set(QuestVarietySettings.SupplyItems, "Eitr:10");
            Host.AddItemPrefab("Eitr", "$item_eitr");
            // Registering the word makes messages read "Eitr" instead of the token.
            Localization.instance.AddWord("item_eitr", "Eitr");
        }

        /// <summary>
        /// Items are counted by their localization token, not the display name.
        /// </summary>
        private static int Eitr() => Host.Player.GetInventory().CountItems("$item_eitr");

        /// <summary>Accepts the kill quest at the site and walks to its pin, where the creature appears.</summary>
        private static Character AcceptKill(Character dvergr)
        {
            WalkTo(Site);
            Talk(dvergr);
            Click("Accept");
            // The creature appears only once the player reaches its pin, so it is looked up after
            // the walk.
            WalkTo(Host.Pins.Single(p => p.m_type == Minimap.PinType.Boss).m_pos);
            return Character.GetAllCharacters().Single(c => c.m_name == "Seeker");
        }

        /// <summary>The player walks there and stays a moment: the quests look around the player once a second.</summary>
        private static void WalkTo(Vector3 point, float seconds = 1.1f)
        {
            Host.Player.transform.position = point;
            // The player is placed directly and the game runs for the given time, which covers at
            // least one of the once-a-second looks.
            Host.Run(seconds);
        }

        /// <summary>The mark shown above a Dvergr, if any.</summary>
        private static string Mark(Character dvergr) => dvergr.GetComponentInChildren<TextMeshPro>()?.text;

        /// <summary>Use on the Dvergr: the texts of the dialog that opens (title, body, button labels).</summary>
        private static string[] Talk(Character dvergr)
        {
            Host.Interact(dvergr.gameObject);
            return DialogTexts();
        }

        /// <summary>
        /// Texts come in hierarchy order; the array is empty when no dialog is open.
        /// </summary>
        private static string[] DialogTexts() => GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text).ToArray();

        private static void Click(string label)
        {
            // Buttons are matched by GameObject name; Single throws if none or several match. The
            // frame after the click lets its effects settle.
            GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().Single(b => b.name == label).onClick.Invoke();
            Host.Frame();
        }

        private void Set<T>(ConfigEntry<T> entry, T value)
        {
            // The value held before this call is recorded first, so Dispose can put it back.
            changed.Add(new KeyValuePair<ConfigEntryBase, object>(entry, entry.BoxedValue));
            entry.Value = value;
        }
    }
}
