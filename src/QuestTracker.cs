using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Keeps the marker over the quest's Dvergr up to date, plus anything else that depends on
    /// what the player is standing next to.
    /// </summary>
    internal static class QuestTracker
    {
        /// <summary>
        /// Throttle period in seconds. The check below uses unscaled time, so the tick keeps
        /// running at the same rate whatever Time.timeScale is.
        /// </summary>
        private const float TickInterval = 1f;

        private static float nextTick;
        private static Character markedCharacter;
        private static QuestMarker activeMarker;
        private static Vector3 markerTarget;

        private const string WorldKey = "DvergrRedux.World";

        public static void Tick()
        {
            if (Time.unscaledTime < nextTick)
            {
                return;
            }

            nextTick = Time.unscaledTime + TickInterval;

            // Refreshed before the player check, so it still runs while no local player exists.
            DvergrFriendship.Refresh();

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                DvergrBossQuest.OnPlayerGone();
                ClearMarker();
                return;
            }

            // Runs before the quests tick, so progress from another world is reset before anything
            // reads it.
            CheckWorld(player);

            DvergrBossQuest.Tick(player);
            MistBonus.Refresh(true);
            DvergrTowerQuest.CheckRevive(player);

            QuestStatus status = DvergrTowerQuest.GetStatus(player);

            bool haldorActive = status == QuestStatus.Active;
            bool haldorHasTarget = DvergrTowerQuest.TryGetTarget(player, out Vector3 haldorSite);

            // A completed Haldor site keeps its marker until it is friendly, unless a boss quest already
            // covers it.
            bool haldorCompletedHere = status == QuestStatus.Completed
                && haldorHasTarget
                && !DvergrBossQuest.HasQuestNear(player, haldorSite)
                && !DvergrBossQuest.IsSiteFriendly(haldorSite)
                // An abandoned fortress gets no marker.
                && !DvergrTowerQuest.IsAbandoned(player);

            List<Vector3> bossSites = DvergrBossQuest.TurnInSites(player);

            bool bossFound = DvergrBossQuest.TryFindBossOnlySite(player, out Vector3 bossOnlySite);

            DvergrTowerQuest.CheckEmptySite(player);

            // Checked only after the quest updates, so turning the marker off never stops quest
            // progress.
            if (!DvergrRedux.MarkerEnabled.Value)
            {
                ClearMarker();
                return;
            }

            // The order of this list breaks ties in PickSite: active Haldor site, boss turn-in
            // sites, completed Haldor site, then the boss-only site.
            var sites = new List<Vector3>();
            if (haldorActive && haldorHasTarget)
            {
                sites.Add(haldorSite);
            }
            sites.AddRange(bossSites);
            if (haldorCompletedHere)
            {
                sites.Add(haldorSite);
            }
            if (bossFound)
            {
                sites.Add(bossOnlySite);
            }

            if (sites.Count == 0)
            {
                ClearMarker();
                return;
            }

            Vector3 target = PickSite(player, sites);

            // Moving to a different site means moving to a different Dvergr.
            if (activeMarker != null)
            {
                // Only horizontal movement counts. A target 0.5 m to the side and 10 m higher
                // keeps the current marker; anything over 1 m sideways rebuilds it.
                Vector3 offset = target - markerTarget;
                offset.y = 0f;
                if (offset.magnitude > 1f)
                {
                    ClearMarker();
                }
            }

            // An existing marker is kept while its Dvergr lives, so a new one is only built after
            // ClearMarker or a death.
            EnsureMarker(player, target);
        }

        /// <summary>
        /// The nearest site that already has Dvergr standing there, otherwise just the nearest one — so the
        /// marker lands where the player has to start talking rather than somewhere that hasn't spawned yet.
        /// </summary>
        private static Vector3 PickSite(Player player, List<Vector3> sites)
        {
            Vector3 origin = player.transform.position;
            // The caller never passes an empty list. Starting at float.MaxValue means the first
            // site is always taken.
            Vector3 best = sites[0];
            float bestDistance = float.MaxValue;
            bool bestOccupied = false;

            foreach (Vector3 site in sites)
            {
                bool occupied = DvergrTowerQuest.AnyDvergrNear(site, DvergrRedux.SiteRadius.Value);
                float distance = DvergrTowerQuest.PlanarDistance(site, origin);

                // Occupancy outranks distance: an occupied site 80 m away beats an empty one 10 m
                // away. The strict comparison keeps the earlier site when distances are equal.
                if ((occupied && !bestOccupied) || (occupied == bestOccupied && distance < bestDistance))
                {
                    best = site;
                    bestDistance = distance;
                    bestOccupied = occupied;
                }
            }

            return best;
        }

        /// <summary>
        /// A new world needs a new quest, so progress is remembered against the world it was earned in.
        ///
        /// Existing players predate this key: they keep their progress.
        /// </summary>
        private static void CheckWorld(Player player)
        {
            // Without ZNet the world is not checked on this tick.
            if (ZNet.instance == null)
            {
                return;
            }

            string uid = ZNet.instance.GetWorldUID().ToString();

            // The first time the key is seen, the current world is only recorded and nothing is
            // reset.
            if (!player.m_customData.TryGetValue(WorldKey, out string recorded))
            {
                player.m_customData[WorldKey] = uid;
                return;
            }

            if (recorded == uid)
            {
                return;
            }

            // The new UID is stored after the resets, so a single world change resets progress
            // only once.
            DvergrBossQuest.Reset(player);
            DvergrTowerQuest.Reset(player);
            player.m_customData[WorldKey] = uid;

            InvalidateMarker();
            HaldorQuestPanel.RefreshIfOpen();
        }

        /// <summary>
        /// Whether this character is the one leading the active quest, so the vanilla red/angry nameplate
        /// can be dropped over it without touching any other Dvergr.
        /// </summary>
        public static bool IsQuestGiver(Character character)
        {
            // Requires a live marker as well, so once ClearMarker runs no character counts as the
            // giver, even if ZDO data still points at it.
            return character != null && markedCharacter != null && activeMarker != null && character == markedCharacter;
        }

        public static void InvalidateMarker()
        {
            ClearMarker();
        }

        public static void Shutdown()
        {
            ClearMarker();
        }

        private static void EnsureMarker(Player player, Vector3 target)
        {
            // A destroyed character compares equal to null in Unity, so that case falls through
            // and a new Dvergr is searched for.
            if (activeMarker != null && markedCharacter != null && !markedCharacter.IsDead())
            {
                return;
            }

            // Publishes a null giver before the search; if no Dvergr is found, it stays null.
            ClearMarker();

            Character character = FindDvergrNear(player, target, DvergrRedux.SiteRadius.Value);
            if (character == null)
            {
                return;
            }

            markedCharacter = character;
            markerTarget = target;
            activeMarker = QuestMarker.Attach(character);
            DvergrFriendship.PublishGiver(character);
        }

        private static Character FindDvergrNear(Player player, Vector3 target, float radius)
        {
            var candidates = new List<Character>();
            // Compared squared so no square root is needed: a 10 m radius becomes 100.
            float maxSqrDistance = radius * radius;

            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.m_faction != Character.Faction.Dverger)
                {
                    continue;
                }

                // Horizontal distance only, so a Dvergr on a higher floor of the site still
                // counts.
                Vector3 offset = character.transform.position - target;
                offset.y = 0f;
                if (offset.sqrMagnitude > maxSqrDistance)
                {
                    continue;
                }

                candidates.Add(character);
            }

            if (candidates.Count == 0)
            {
                return null;
            }

            // Someone this player already got a quest from.
            foreach (Character character in candidates)
            {
                if (DvergrBossQuest.IsRememberedGiver(player, character))
                {
                    return character;
                }
            }

            // Someone another player got a quest from.
            var otherGivers = DvergrFriendship.OtherGivers(player);
            if (otherGivers.Count > 0)
            {
                foreach (Character character in candidates)
                {
                    // Other players' givers are matched by the string form of the ZDOID.
                    if (otherGivers.Contains(DvergrBossQuest.FormatZdoId(character.GetZDOID())))
                    {
                        return character;
                    }
                }
            }

            // Nobody has been approached at all, so offer the one that sorts first.
            Character chosen = null;
            // Choosing by ZDOID rather than by list position makes the pick independent of the
            // order GetAllCharacters returns.
            foreach (Character character in candidates)
            {
                if (chosen == null || Before(character.GetZDOID(), chosen.GetZDOID()))
                {
                    chosen = character;
                }
            }

            return chosen;
        }

        /// <summary>
        /// Which of two ZDOIDs should be offered first. The string form doesn't sort usefully, so it's
        /// compared by the owner and then by the id separately.
        /// </summary>
        private static bool Before(ZDOID left, ZDOID right)
        {
            // Owner first, then id: (UserID 5, ID 900) comes before (UserID 7, ID 1).
            if (left.UserID != right.UserID)
            {
                return left.UserID < right.UserID;
            }
            return left.ID < right.ID;
        }

        private static void ClearMarker()
        {
            if (activeMarker != null)
            {
                // Object.Destroy only takes effect at the end of the frame, but the fields are
                // cleared at once, so IsQuestGiver is false from this call on.
                Object.Destroy(activeMarker.gameObject);
            }

            activeMarker = null;
            markedCharacter = null;

            // Always publishes a null giver, even when no marker existed.
            DvergrFriendship.PublishGiver(null);
        }
    }
}
