/*
 * Exercises the world-side effects of befriended Dvergr sites, Ashlands wards, calming down, and
 * the captive's kill quest in a Deep North dungeon. Scenes are built with the Host helpers, and
 * player feedback is checked through Host.Messages using Shown. Settings are changed only inside
 * With, which sets them through ConfigEntryBase.BoxedValue and always restores the old values.
 * BefriendedWorld fakes a turned-in boss quest by writing the friendly global key for Site
 * directly. Peer traffic is simulated with ReceiveRpc, using a payload from CaptorKillPayload.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using StandIn;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DvergrRedux.Tests
{
    /// <summary>
    /// Friendship with a site, the mist bonus and healing, Ashlands wards and shields, calming down, and the
    /// captive's quest (J22 to J26).
    /// </summary>
    [Collection("Game")]
    public class WorldJobsTests
    {
        private static readonly Vector3 Site = new Vector3(2100f, 0f, -1700f);
        private static readonly Vector3 Dungeon = new Vector3(-300f, 5000f, 0f);

        private readonly GameFixture game;

        public WorldJobsTests(GameFixture game) => this.game = game;

        private static Character Spawn(string prefab, Vector3 at) => Host.Spawn(prefab, at).GetComponent<Character>();

        private static Character Dvergr(Vector3 at)
        {
            Host.AddCreaturePrefab("Dverger", "$enemy_dvergr", Character.Faction.Dverger);
            return Spawn("Dverger", at);
        }

        /// <summary>
        /// Matches buttons by GameObject name, not by label, and returns null when the dialog has
        /// no such button.
        /// </summary>
        private static Button DialogButton(string label)
            => GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == label);

        /// <summary>
        /// Joins all dialog texts so a phrase can be searched across its separate labels.
        /// </summary>
        private static string DialogText()
            => string.Join("\n", GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().Select(t => t.text));

        private static bool Shown(string text) => Host.Messages.Any(m => m.m_text == text);

        /// A world whose save already holds a friendly site at Site (a world global key, as turn-in leaves it).
        private static void BefriendedWorld()
        {
            Host.NewWorld();
            // The key holds Site's x and z, 2100 and -1700, in the same form the friendship reset
            // test reads.
            ZoneSystem.instance.SetGlobalKey("dvergrredux_friendly_2100_-1700");
            Host.Run(1.1f);
        }

        /// Runs the action with the settings changed, and puts them back.
        private static void With(Action act, params (ConfigEntryBase Entry, object Value)[] settings)
        {
            // The old values are read before any are set, and the finally block restores every one
            // of them even if a setter or the action throws. In nested calls, the inner settings
            // are restored first.
            object[] old = settings.Select(s => s.Entry.BoxedValue).ToArray();
            try
            {
                foreach (var setting in settings)
                {
                    setting.Entry.BoxedValue = setting.Value;
                }
                act();
            }
            finally
            {
                for (int i = 0; i < settings.Length; i++)
                {
                    settings[i].Entry.BoxedValue = old[i];
                }
            }
        }

        // ----- J22: friendship -----

        [Fact]
        public void TurnedInBossQuestMakesTheSiteFriendly()
        {
            Host.NewWorld();
            Host.AddCreaturePrefab("QuestSeeker", "Seeker", Character.Faction.MistlandsMonsters);
            Host.SetBiome(Site, 400f, Heightmap.Biome.Mistlands);
            Host.AddLocation("Mistlands_GuardTower1_new", Site);
            // Two Dvergr stand at the site, but only the marked giver may offer "Talk"; Single
            // below fails if neither or both do.
            Character[] dvergr = { Dvergr(Site + new Vector3(2f, 0f, 2f)), Dvergr(Site + new Vector3(-6f, 0f, 0f)) };
            PrivateArea siteWard = Host.AddWard(Site, 20f);
            // A ward at the site owned by another player id. It must stay closed to the local
            // player even after the site becomes friendly.
            PrivateArea playersWard = Host.AddWard(Site + new Vector3(12f, 0f, 0f), 5f, Host.LocalPlayerId + 1);
            Vector3 other = new Vector3(-600f, 0f, 400f);
            Character stranger = Dvergr(other);
            // A second site with its own Dvergr and world ward, far from Site, that is never
            // befriended and serves as the control.
            Host.AddWard(other, 20f);
            Host.Player.transform.position = Site + new Vector3(6f, 0f, 0f);

            With(() =>
            {
                Host.Run(1.1f);
                Character giver = dvergr.Single(d => d.GetHoverText().Contains("Talk"));
                Host.Interact(giver.gameObject);
                DialogButton("Accept").onClick.Invoke();
                Assert.True(Shown("Quest accepted: Slay the Seeker"));

                // A boss quest places exactly one Boss pin; moving to it puts the player where the
                // quest's Seeker spawned.
                Minimap.PinData pin = Host.Pins.Single(p => p.m_type == Minimap.PinType.Boss);
                Host.Player.transform.position = pin.m_pos;
                Host.Run(1.1f);
                Host.Kill(Character.GetAllCharacters().Single(c => c.m_name == "Seeker"), Host.Player);
                Assert.True(Shown("The Seeker is dead. Return to the Dvergr."));

                Host.Player.transform.position = Site + new Vector3(6f, 0f, 0f);
                Host.Run(1.1f);
                Host.Interact(giver.gameObject);
                DialogButton("Turn in").onClick.Invoke();
            }, (QuestVarietySettings.MineWeight, 0), (QuestVarietySettings.SupplyWeight, 0), (BossQuestSettings.BossPrefab, "QuestSeeker"));
            Assert.True(Shown("The Dvergr here are now friendly."));

            // A building hit inside the friendly ward angers nobody; at the other site it angers its Dvergr.
            Host.DamageBuilding(Site + new Vector3(3f, 0f, 0f), Host.Player);
            Host.DamageBuilding(other + new Vector3(3f, 0f, 0f), Host.Player);
            Assert.All(dvergr, d => Assert.False(d.m_baseAI.IsAggravated()));
            Assert.True(stranger.m_baseAI.IsAggravated());
            Assert.True(BaseAI.IsEnemy(stranger, Host.Player));

            // Hit on purpose, the site's Dvergr are angered yet no enemies.
            foreach (Character d in dvergr)
            {
                // A direct hit still aggravates each Dvergr. Friendship keeps them from becoming
                // enemies, unlike the stranger at the other site.
                Host.Damage(d, 1f, Host.Player);
                Assert.True(d.m_baseAI.IsAggravated());
                Assert.False(BaseAI.IsEnemy(d, Host.Player));
            }

            // The site's world ward lets the player build; a player's ward there, and the other site's ward, do not.
            Assert.True(siteWard.HaveLocalAccess());
            Assert.True(PrivateArea.CheckAccess(Site + new Vector3(-3f, 0f, 0f)));
            Assert.False(playersWard.HaveLocalAccess());
            Assert.False(PrivateArea.CheckAccess(other));
        }

        // ----- J23: the mist bonus and healing -----

        [Fact]
        public void FriendlySiteWidensItsDemistersAndHealsInsideItsWard()
        {
            BefriendedWorld();
            Location tower = Host.AddLocation("Mistlands_GuardTower1_new", Site);
            // This light is tied to the tower location. The far light and the carried ball are not
            // at the site and must keep their 10 m range.
            Demister siteLight = Host.AddDemister(Site + new Vector3(4f, 0f, 0f), 10f, tower);
            Demister farLight = Host.AddDemister(new Vector3(-600f, 0f, 0f), 10f);
            Host.Player.transform.position = Site + new Vector3(5f, 0f, 0f);
            // A demister ball parented to the player, who stands at the site. The bonus must still
            // skip it, as carried lights are not widened.
            Demister carried = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("demister_ball"), Host.Player.transform, false).GetComponent<Demister>();
            Host.AddWard(Site, 20f);
            Host.Damage(Host.Player, 5f);
            With(() =>
            {
                // One placed at the site is widened as it is placed, the others on the next refresh.
                Demister placed = Host.AddDemister(Site + new Vector3(-4f, 0f, 0f), 10f);
                // A 50 percent bonus turns a 10 m range into 15 m. The placed light gets it at
                // once, and the site light gets it by the refresh during the 3 s Run.
                Assert.Equal(15f, placed.m_forceField.endRange, 3);
                Host.Run(3f);
                Assert.Equal(15f, placed.m_forceField.endRange, 3);
                Assert.Equal(15f, siteLight.m_forceField.endRange, 3);
                Assert.Equal(10f, farLight.m_forceField.endRange);
                Assert.Equal(10f, carried.m_forceField.endRange);
            }, (BossQuestSettings.MistBonusPercent, 50f));
            // 1% of 10 health a second, for three seconds.
            Assert.InRange(Host.Player.GetHealth(), 5.2f, 5.4f);
        }

        [Fact]
        public void NoHealingOutsideTheWardOrWhenOffAndNoBonusWhenOff()
        {
            BefriendedWorld();
            Host.AddWard(Site, 20f);
            Demister light = Host.AddDemister(Site, 10f);
            // With default settings a 10 m light placed at the site comes out at 13 m.
            Assert.Equal(13f, light.m_forceField.endRange, 3);
            Host.Damage(Host.Player, 5f);
            // 30 m east is outside the 20 m ward, so health stays at exactly 5 for the whole two
            // seconds.
            Host.Player.transform.position = Site + new Vector3(30f, 0f, 0f);
            Host.Run(2f);
            Assert.Equal(5f, Host.Player.GetHealth());

            Host.Player.transform.position = Site;
            // Back inside the ward, but with healing switched off, health must still read 5.
            With(() => Host.Run(2f), (BossQuestSettings.HealEnabled, false));
            Assert.Equal(5f, Host.Player.GetHealth());

            With(() =>
            {
                Host.Run(1.1f);
                // With the bonus off, the light already widened to 13 m returns to its own 10 m
                // within one refresh.
                Assert.Equal(10f, light.m_forceField.endRange);
            }, (BossQuestSettings.MistBonusEnabled, false));
        }

        // ----- J24: the Ashlands -----

        private static readonly Vector3 Ash = new Vector3(0f, 0f, -900f);

        private static void AshlandsWorld()
        {
            Host.NewWorld();
            Host.SetBiome(Ash, 300f, Heightmap.Biome.AshLands);
            // Registers the shield generator prefab that the Ashlands ward feature spawns.
            Host.AddPrefab("piece_shieldgenerator", typeof(ShieldGenerator));
            Host.Player.transform.position = Ash + new Vector3(10f, 0f, 10f);
        }

        [Fact]
        public void AshlandsWorldWardGetsAFullShieldThatNeverRunsOut()
        {
            AshlandsWorld();
            Host.AddWard(Ash, 20f);
            // Neither a player's ward there nor a world ward outside the Ashlands gets one.
            Host.AddWard(Ash + new Vector3(60f, 0f, 0f), 10f, Host.LocalPlayerId);
            // With the biome circle 300 m around Ash, this ward sits 400 m north and so lies
            // outside the Ashlands.
            Host.AddWard(Ash + new Vector3(0f, 0f, 400f), 10f);
            Host.Run(4f);
            ShieldGenerator shield = UnityEngine.Object.FindObjectsOfType<ShieldGenerator>().Single();
            // Exactly one shield exists, and it stands 3 m from the ward centre on the ground
            // plane.
            Assert.Equal(3f, Utils.DistanceXZ(Ash, shield.transform.position), 3);
            // The shield is full and takes no fuel per damage, so it never goes out.
            Assert.Equal(shield.m_maxFuel, shield.GetFuel());
            Assert.Equal(0f, shield.m_fuelPerDamage);
            Assert.False(shield.m_offWhenNoFuel);
        }

        [Fact]
        public void WrongShieldPrefabWarnsAndPlacesNothing()
        {
            AshlandsWorld();
            With(() =>
            {
                Host.AddWard(Ash, 20f);
                // Eight seconds leaves room for several placement retries, yet the warning must be
                // logged only once.
                Host.Run(8f);
            }, (AshlandsSettings.ShieldGeneratorPrefab, "no_such_shield"));
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ShieldGenerator>());
            // Warned once, not at every retry.
            Assert.Equal(1, game.Log.Count(e => e.Data.ToString() == "Shield generator prefab 'no_such_shield' not found."));
        }

        [Fact]
        public void AshlandsDvergrWandersInItsWardAndTurnsBackPastTheLeash()
        {
            AshlandsWorld();
            Host.AddWard(Ash, 20f);
            Character dvergr = Dvergr(Ash + new Vector3(5f, 0f, 0f));
            // The player waits 60 m away, outside the ward, so the Dvergr is not drawn toward the
            // player while it wanders.
            Host.Player.transform.position = Ash + new Vector3(60f, 0f, 0f);
            float farthest = 0f, moved = 0f;
            for (int i = 0; i < 1000; i++)
            {
                Host.Frame();
                farthest = Mathf.Max(farthest, Utils.DistanceXZ(Ash, dvergr.transform.position));
                moved = Mathf.Max(moved, Utils.DistanceXZ(Ash + new Vector3(5f, 0f, 0f), dvergr.transform.position));
            }
            // It must move more than 2 m from its spawn point, yet never go beyond 16.5 m from the
            // centre of its 20 m ward.
            Assert.True(moved > 2f && farthest <= 16.5f, moved + " " + farthest);

            // Angered, it chases the player only as far as 1.5 times its ward's radius.
            With(() =>
            {
                Host.Damage(dvergr, 1f, Host.Player);
                farthest = 0f;
                for (int i = 0; i < 500; i++)
                {
                    Host.Frame();
                    farthest = Mathf.Max(farthest, Utils.DistanceXZ(Ash, dvergr.transform.position));
                }
            }, (AshlandsSettings.WardLeash, 1.5f));
            // A leash of 1.5 on a 20 m ward caps the chase at 30 m, which allows small overshoot
            // either side.
            Assert.InRange(farthest, 29.8f, 30.3f);
        }

        // ----- J25: calming down -----

        [Fact]
        public void AngeredDvergrCalmsAfterTheHoursAndNotWhenOff()
        {
            Host.NewWorld();
            Character dvergr = Dvergr(new Vector3(40f, 0f, 0f));
            With(() =>
            {
                Host.Damage(dvergr, 1f, Host.Player);
                // With Hours at 0.1, calming takes 360 s. At 350 s the Dvergr is still hostile; by
                // 375 s it has calmed and is no longer an enemy.
                Host.Run(350f, 0.5f);
                Assert.True(BaseAI.IsEnemy(dvergr, Host.Player));
                Host.Run(25f, 0.5f);
                Assert.False(dvergr.m_baseAI.IsAggravated());
                Assert.False(BaseAI.IsEnemy(dvergr, Host.Player));

                // With calming switched off, even 400 s is not enough and the Dvergr stays
                // aggravated. The outer With then restores Hours.
                With(() =>
                {
                    Host.Damage(dvergr, 1f, Host.Player);
                    Host.Run(400f, 0.5f);
                }, (DvergrCalm.Enabled, false));
                Assert.True(dvergr.m_baseAI.IsAggravated());
            }, (DvergrCalm.Hours, 0.1f));
        }

        // ----- J26: the captive in a Deep North dungeon -----

        /// A dungeon (built high above the world) holding a captive Dvergr and a Draugr; the player beside the captive.
        private static Character CaptiveWorld()
        {
            Host.NewWorld();
            Host.AddCreaturePrefab("DvergerDeepNorth", "$enemy_dvergr", Character.Faction.Dverger);
            Host.AddCreaturePrefab("DungeonDraugr", "Draugr", Character.Faction.Undead);
            Host.AddCreaturePrefab("DungeonGhost", "Ghost", Character.Faction.Undead);
            Host.AddItemPrefab("RewardGold", "Gold", 50);
            Host.Player.transform.position = Dungeon + new Vector3(2f, 0f, 0f);
            return Spawn("DvergerDeepNorth", Dungeon);
        }

        /// <summary>
        /// The payload is the prefab, a tab, then x;y;z. Invariant formatting keeps the decimal
        /// point independent of the machine's culture.
        /// </summary>
        private static string CaptorKillPayload(string prefab, Vector3 at) => FormattableString.Invariant($"{prefab}\t{at.x};{at.y};{at.z}");

        [Fact]
        public void CaptivesCaptorKilledAndTurnedInPaysOnce()
        {
            Character captive = CaptiveWorld();
            // The captor is the Draugr 20 m from the captive, so the plea names the Draugr.
            Character draugr = Spawn("DungeonDraugr", Dungeon + new Vector3(20f, 0f, 0f));
            With(() =>
            {
                Assert.Equal("[<color=yellow><b>E</b></color>] Talk", captive.GetHoverText());
                Host.Interact(captive.gameObject);
                Assert.Contains("A Draugr dragged me", DialogText());
                DialogButton("Accept").onClick.Invoke();
                Assert.True(Shown("Quest accepted: kill the Draugr"));

                // Neither another kind nor the captor's kind far from the site counts.
                Host.Kill(Spawn("DungeonGhost", Dungeon + new Vector3(5f, 0f, 0f)), Host.Player);
                // A Ghost is the wrong kind, and a Draugr 200 m away is too far from the site, so
                // neither kill may report the captor as dead.
                Host.Kill(Spawn("DungeonDraugr", Dungeon + new Vector3(200f, 0f, 0f)), Host.Player);
                Assert.DoesNotContain(Host.Messages, m => m.m_text.Contains("is dead"));
                Host.Kill(draugr, Host.Player);
                Assert.True(Shown("The Draugr is dead. Return to the Dvergr."));

                Host.Interact(captive.gameObject);
                DialogButton("Turn in").onClick.Invoke();
                Assert.True(Shown("The Dvergr gave you 3 Gold"));

                // Done: another kill and another talk pay nothing more.
                Host.ReceiveRpc(2002L, "DvergrRedux_CaptorKill", CaptorKillPayload("DungeonDraugr", Dungeon));
                Host.Interact(captive.gameObject);
                Assert.Null(DialogButton("Turn in"));
                DialogButton("Close").onClick.Invoke();
            }, (CaptiveSettings.Rewards, "RewardGold:3"));
            // "RewardGold:3" pays exactly 3 Gold once; the inventory count and the single payment
            // message both confirm it.
            Assert.Equal(3, Host.Player.GetInventory().CountItems("Gold"));
            Assert.Single(Host.Messages, m => m.m_text.StartsWith("The Dvergr gave you"));
        }

        [Fact]
        public void AnotherPeersCaptorKillCountsAndAFullBagDropsTheReward()
        {
            Character captive = CaptiveWorld();
            Spawn("DungeonDraugr", Dungeon + new Vector3(20f, 0f, 0f));
            Host.AddItemPrefab("BagStone", "Stone", 1);
            // 32 single-stack stones fill the bag, so the reward cannot be added to the inventory.
            Host.GiveItem("BagStone", 32);
            With(() =>
            {
                Host.Interact(captive.gameObject);
                DialogButton("Accept").onClick.Invoke();
                // A peer's kill 30 m from the captive counts as the captor's death even though the
                // local Draugr is still alive.
                Host.ReceiveRpc(2002L, "DvergrRedux_CaptorKill", CaptorKillPayload("DungeonDraugr", Dungeon + new Vector3(30f, 0f, 0f)));
                Assert.True(Shown("The Draugr is dead. Return to the Dvergr."));
                Host.Interact(captive.gameObject);
                DialogButton("Turn in").onClick.Invoke();
            }, (CaptiveSettings.Rewards, "RewardGold:3"));
            Assert.True(Shown("The Dvergr gave you 3 Gold"));
            Assert.Equal(0, Host.Player.GetInventory().CountItems("Gold"));
            // The message still reports the reward; the 3 Gold lie on the ground as one stack.
            ItemDrop dropped = UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_shared.m_name == "Gold");
            Assert.Equal(3, dropped.m_itemData.m_stack);
        }

        [Fact]
        public void CaptorFallsBackWhenNoneIsNearAndNoCaptorMessageIsFormatted()
        {
            Character captive = CaptiveWorld();
            // The only Draugr is 200 m away, too far to count as the captor, so the fallback list
            // decides.
            Spawn("DungeonDraugr", Dungeon + new Vector3(200f, 0f, 0f));
            Host.AddCreaturePrefab("FallbackBlob", "Blob", Character.Faction.Undead);
            With(() =>
            {
                Host.Interact(captive.gameObject);
                Assert.Contains("A Blob dragged me", DialogText());
                DialogButton("Not now").onClick.Invoke();
            }, (CaptiveSettings.FallbackCaptors, "NoSuchCaptor, FallbackBlob"));
            With(() =>
            {
                Host.Interact(captive.gameObject);
                // When every fallback name is unknown there is no captor. No quest is offered, and
                // the message is shown instead.
                Assert.Null(DialogButton("Accept"));
            }, (CaptiveSettings.FallbackCaptors, "NoSuchCaptor"), (CaptiveSettings.NoCaptorMessage, "Nothing took me.\\nI walked in."));
            // The setting's escaped \n is shown as a real line break.
            Assert.True(Shown("Nothing took me.\nI walked in."));
            // A captive that is itself a monster is not its own captor.
            Character prisoner = Spawn("DungeonDraugr", Dungeon + new Vector3(1f, 0f, 0f));
            // With Draugr listed as a captive, the prisoner does not name itself or its own kind.
            // The fallback Blob is named instead.
            With(() =>
            {
                Host.Interact(prisoner.gameObject);
                Assert.Contains("A Blob dragged me", DialogText());
                DialogButton("Not now").onClick.Invoke();
            }, (CaptiveSettings.CaptivePrefabs, "DungeonDraugr"), (CaptiveSettings.FallbackCaptors, "FallbackBlob"));
        }
    }
}
