using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Splatform;

namespace DvergrRedux
{
    // The optional third quest: the Dvergr ask for a creature to be killed,
    // a place to be cleared or supplies to be brought.
    //
    // The creature is a real persistent ZDO instance, so it exists once for
    // the world and replicates to every client within range. Which players
    // have the quest is tracked in each player's own records, and a world
    // key claims the site so only one creature spawns there.
    internal static class DvergrBossQuest
    {
        private const string Prefix = "DvergrRedux.Quest.dvergr_boss.";
        private const string IdsKey = Prefix + "Ids";
        private const string NextKey = Prefix + "Next";
        private const string KnownKey = Prefix + "Known";
        private const string OfferPrefabKey = Prefix + "Prefab";
        private const string OfferNameKey = Prefix + "Name";
        private const string OfferKindKey = Prefix + "OfferKind";
        private const string OfferItemsKey = Prefix + "OfferItems";
        private const string OfferMineKey = Prefix + "OfferMine";
        private const string OfferSiteKey = Prefix + "OfferSite";
        private const string OfferPlaceKey = Prefix + "OfferPlace";
        private const string MineTagPrefix = "DvergrReduxMine|";
        private const string BossTag = "DvergrRedux_BossFor";
        private const string SiteTag = "DvergrRedux_BossSite";
        private const string FieldStatus = "Status";
        private const string FieldTarget = "Target";
        private const string FieldSite = "Site";
        private const string FieldSiteKey = "SiteKey";
        private const string FieldSpawned = "Spawned";
        private const string FieldBossId = "BossId";
        private const string FieldGiver = "GiverId";
        private const string FieldPrefab = "Prefab";
        private const string FieldName = "Name";
        private const string FieldOwner = "Owner";
        private const string FieldEnded = "Ended";
        private const string FieldKind = "Kind";
        private const string FieldItems = "Items";
        private const string FieldKills = "Kills";
        private const string FieldNotified = "Notified";
        private const string FieldPlace = "Place";
        // Every per-quest field, so removing a record clears all of them.
        private static readonly string[] AllFields =
        {
            FieldStatus, FieldTarget, FieldSite, FieldSiteKey, FieldSpawned, FieldBossId,
            FieldGiver, FieldPrefab, FieldName, FieldOwner, FieldEnded,
            FieldKind, FieldItems, FieldKills, FieldNotified, FieldPlace
        };

        // ----- Clear-the-place variant --------------------------------------
        // Kills are counted against the place found near the site, not
        // against everything in the world.
        private static int mineRequest;
        private static int mineAnswersPending;
        private static float mineDeadline;
        private static bool mineFound;
        private static Vector3 mineBest;
        private static string mineBestPlace;
        private static Vector3 mineOrigin;
        private static string mineSiteKey;
        private static string[] minePlaceNames = new string[0];

        // ----- Spawning ------------------------------------------------------
        private const float SpawnHeightAboveGround = 1f;
        private const float WaterMargin = 0.5f;
        private const float SameSiteRadius = 15f;

        // Dedupe for the "prefab not found" warning.
        private static bool missingPrefabLogged;

        // Whether the boss check has run yet in this session, so it happens
        // exactly once per session.
        private static bool existenceChecked;

        // Map pins, one per quest that wants one.
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins
            = AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static readonly Dictionary<string, Minimap.PinData> bossPins
            = new Dictionary<string, Minimap.PinData>();
        private static Minimap bossPinsMap;

        // An empty site has to stay empty for a while before the quest ends.
        private static string emptySiteId;
        private static float emptySiteSince = -1f;
        private static readonly Dictionary<string, int> spawnRetries = new Dictionary<string, int>();

        // ----- Claims --------------------------------------------------------
        // One creature per site, no matter how many players are on the quest.
        private const string ClaimPrefix = "dvergrredux_boss_";
        private const float ClearSearchRadius = 12f;
        private const int ClearSearchAttempts = 30;
        private const int MaxSpawnRetries = 15;

        // ----- Where the creature goes on the ground -------------------------
        // A spawn may never be further above the outdoor terrain than this,
        // which is what keeps it off roofs, rock arches and high cliffs.
        private const float MaxRiseAboveGround = 2.5f;

        // ----- Per-player quest records --------------------------------------

        private static string Field(string id, string name)
        {
            return Prefix + id + "." + name;
        }

        private static string Read(Player player, string id, string name)
        {
            string value;
            return player.m_customData.TryGetValue(Field(id, name), out value) ? value : null;
        }

        private static void Write(Player player, string id, string name, string value)
        {
            player.m_customData[Field(id, name)] = value;
        }

        private static QuestKind KindOf(Player player, string id)
        {
            string raw = Read(player, id, FieldKind);
            QuestKind kind;
            return raw != null && Enum.TryParse(raw, out kind) ? kind : QuestKind.Kill;
        }

        private static int KillsOf(Player player, string id)
        {
            string raw = Read(player, id, FieldKills);
            int kills;
            return raw != null && int.TryParse(raw, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out kills) ? kills : 0;
        }

        private static QuestKind OfferKind(Player player)
        {
            string raw;
            QuestKind kind;
            return player.m_customData.TryGetValue(OfferKindKey, out raw)
                && Enum.TryParse(raw, out kind) ? kind : QuestKind.Kill;
        }

        private static QuestStatus StatusOf(Player player, string id)
        {
            string raw = Read(player, id, FieldStatus);
            QuestStatus status;
            return raw != null && Enum.TryParse(raw, out status) ? status : QuestStatus.Available;
        }

        private static bool TryReadPosition(Player player, string id, string name, out Vector3 position)
        {
            position = Vector3.zero;
            string raw = Read(player, id, name);
            return raw != null && DvergrTowerQuest.TryParsePosition(raw, out position);
        }

        private static string SiteKeyOf(Vector3 site)
        {
            // Rounds to whole metres so the same site gives the same key on every client and in
            // every record. For example, a site at (123.6, 40, -45.2) gives "124_-45". Claims,
            // boss tags and mine-cleared messages are all matched on this exact string.
            return Mathf.RoundToInt(site.x).ToString(CultureInfo.InvariantCulture) + "_"
                + Mathf.RoundToInt(site.z).ToString(CultureInfo.InvariantCulture);
        }

        private static List<string> ReadIds(Player player)
        {
            // Every read of the id list migrates first, so old single-quest data becomes a record
            // before anything looks at it.
            MigrateLegacy(player);
            var ids = new List<string>();
            string raw;
            if (player.m_customData.TryGetValue(IdsKey, out raw))
            {
                // Empty entries are skipped, so a stray comma does not produce an empty id.
                foreach (string id in raw.Split(','))
                {
                    if (id.Length > 0)
                    {
                        ids.Add(id);
                    }
                }
            }
            return ids;
        }

        private static void WriteIds(Player player, List<string> ids)
        {
            // An empty list removes the key rather than storing "".
            if (ids.Count == 0)
            {
                player.m_customData.Remove(IdsKey);
                return;
            }
            player.m_customData[IdsKey] = string.Join(",", ids.ToArray());
        }

        private static string NewId(Player player)
        {
            // NextKey holds the next id to hand out. For example, a stored "4" returns "4" and
            // stores "5". A missing, unparsable or non-positive value starts at 1.
            int next = 1;
            string raw;
            if (player.m_customData.TryGetValue(NextKey, out raw))
            {
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out next);
            }
            if (next < 1)
            {
                next = 1;
            }
            player.m_customData[NextKey] = (next + 1).ToString(CultureInfo.InvariantCulture);
            return next.ToString(CultureInfo.InvariantCulture);
        }

        // Old builds had one boss quest per player under fixed keys.
        private static string TakeLegacy(Player player, string name)
        {
            string key = Prefix + name;
            string value;
            if (!player.m_customData.TryGetValue(key, out value))
            {
                return null;
            }
            player.m_customData.Remove(key);
            return value;
        }

        private static void MigrateLegacy(Player player)
        {
            // The fixed Status key triggers the migration. Every legacy key is taken, that is
            // removed, before the status is checked, so an Available or unparsable legacy quest is
            // dropped rather than kept.
            string raw = TakeLegacy(player, FieldStatus);
            if (raw == null)
            {
                return;
            }
            string legacyTarget = TakeLegacy(player, FieldTarget);
            string legacySpawned = TakeLegacy(player, FieldSpawned);
            string legacyBossId = TakeLegacy(player, FieldBossId);
            string legacyGiver = TakeLegacy(player, FieldGiver);
            string legacyOwner = TakeLegacy(player, "SharedOwner");
            QuestStatus status;
            if (!Enum.TryParse(raw, out status) || status == QuestStatus.Available)
            {
                return;
            }
            Vector3 legacyPoint = Vector3.zero;
            if (legacyTarget != null)
            {
                DvergrTowerQuest.TryParsePosition(legacyTarget, out legacyPoint);
            }
            Vector3 site;
            // Prefers the tower quest's target as the site, and falls back to the old spawn point.
            if (!DvergrTowerQuest.TryGetTarget(player, out site))
            {
                site = legacyPoint;
            }
            string prefab;
            string name;
            player.m_customData.TryGetValue(OfferPrefabKey, out prefab);
            player.m_customData.TryGetValue(OfferNameKey, out name);
            string id = NewId(player);
            Write(player, id, FieldStatus, status.ToString());
            Write(player, id, FieldTarget, DvergrTowerQuest.FormatPosition(legacyPoint));
            Write(player, id, FieldSite, DvergrTowerQuest.FormatPosition(site));
            Write(player, id, FieldSiteKey, SiteKeyOf(site));
            Write(player, id, FieldSpawned, legacySpawned ?? "false");
            if (legacyBossId != null)
            {
                Write(player, id, FieldBossId, legacyBossId);
            }
            Write(player, id, FieldGiver, legacyGiver ?? string.Empty);
            Write(player, id, FieldPrefab, prefab ?? string.Empty);
            Write(player, id, FieldName, name ?? string.Empty);
            Write(player, id, FieldOwner, legacyOwner ?? player.GetPlayerID().ToString(CultureInfo.InvariantCulture));
            string known;
            player.m_customData.TryGetValue(IdsKey, out known);
            // Appends directly instead of calling ReadIds, which would run this migration again.
            player.m_customData[IdsKey] = string.IsNullOrEmpty(known) ? id : known + "," + id;
        }

        // One boss quest; returns its id.
        private static string CreateRecord(Player player, QuestStatus status, Vector3 point,
            Vector3 site, long owner, string giverId, string prefab, string name, bool spawned,
            QuestKind kind = QuestKind.Kill, string items = null, string place = null)
        {
            string id = NewId(player);
            Write(player, id, FieldKind, kind.ToString());
            if (!string.IsNullOrEmpty(place))
            {
                Write(player, id, FieldPlace, place);
            }
            if (!string.IsNullOrEmpty(items))
            {
                Write(player, id, FieldItems, items);
            }
            Write(player, id, FieldStatus, status.ToString());
            Write(player, id, FieldTarget, DvergrTowerQuest.FormatPosition(point));
            Write(player, id, FieldSite, DvergrTowerQuest.FormatPosition(site));
            Write(player, id, FieldSiteKey, SiteKeyOf(site));
            Write(player, id, FieldSpawned, spawned ? "true" : "false");
            Write(player, id, FieldGiver, giverId ?? string.Empty);
            Write(player, id, FieldPrefab, prefab ?? string.Empty);
            Write(player, id, FieldName, name ?? string.Empty);
            Write(player, id, FieldOwner, owner.ToString(CultureInfo.InvariantCulture));
            var ids = ReadIds(player);
            ids.Add(id);
            WriteIds(player, ids);
            return id;
        }

        private static void RemoveRecord(Player player, string id, bool removeBoss)
        {
            ForgetBossPin(id);
            string bossRaw = Read(player, id, FieldBossId);
            if (removeBoss && bossRaw != null)
            {
                DvergrNetwork.SendBossRemove(bossRaw);
            }
            // Only the claim's owner releases it, so a shared copy being removed cannot free the
            // site for another spawn.
            if (removeBoss
                && Read(player, id, FieldOwner) == player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
            {
                ReleaseClaims(Read(player, id, FieldSiteKey));
            }
            // Removes every per-quest field named in AllFields. A field added later must be listed
            // there too, or it stays behind.
            foreach (string name in AllFields)
            {
                player.m_customData.Remove(Field(id, name));
            }
        }

        // The boss quest whose record matches the giver the player is
        // talking to: by the remembered giver or by a site within the site
        // radius, preferring the most advanced status.
        private static string FindFor(Player player, Character giver)
        {
            if (player == null || giver == null)
            {
                return null;
            }
            string best = null;
            int bestRank = -1;
            var giverZdo = giver.GetZDOID();
            foreach (string id in ReadIds(player))
            {
                bool matched = false;
                string rememberedGiver = Read(player, id, FieldGiver);
                ZDOID storedGiver;
                // The giver is matched on both parts of its ZDO id. A giver that is not remembered
                // can still match by its distance to the site.
                if (!string.IsNullOrEmpty(rememberedGiver)
                    && TryParseZdoId(rememberedGiver, out storedGiver)
                    && storedGiver.UserID == giverZdo.UserID
                    && storedGiver.ID == giverZdo.ID)
                {
                    matched = true;
                }
                Vector3 siteMatch;
                if (!matched && TryReadPosition(player, id, FieldSite, out siteMatch)
                    && DvergrTowerQuest.PlanarDistance(siteMatch, giver.transform.position)
                        <= DvergrRedux.SiteRadius.Value)
                {
                    matched = true;
                }
                if (!matched)
                {
                    continue;
                }
                // When several records match, the highest rank wins: ReadyToTurnIn, then Active,
                // then Completed, then anything else.
                int rank = Rank(StatusOf(player, id));
                if (rank > bestRank)
                {
                    best = id;
                    bestRank = rank;
                }
            }
            return best;
        }

        private static int Rank(QuestStatus status)
        {
            switch (status)
            {
                case QuestStatus.ReadyToTurnIn: return 3;
                case QuestStatus.Active: return 2;
                case QuestStatus.Completed: return 1;
                default: return 0;
            }
        }

        // The quest at this site, if the player has one here.
        private static string FindNear(Player player, Vector3 site)
        {
            foreach (string id in ReadIds(player))
            {
                Vector3 recordSite;
                if (TryReadPosition(player, id, FieldSite, out recordSite)
                    && DvergrTowerQuest.PlanarDistance(recordSite, site) < SameSiteRadius)
                {
                    return id;
                }
            }
            return null;
        }

        // ----- Every Dvergr site the player has found ------------------------
        // A player with only boss quests must still see everywhere the
        // Dvergr have been, so sites found or shared are remembered even
        // when the tower quest is not running.

        private static List<Vector3> ReadKnown(Player player)
        {
            var list = new List<Vector3>();
            string raw;
            if (player.m_customData.TryGetValue(KnownKey, out raw))
            {
                foreach (string part in raw.Split('|'))
                {
                    Vector3 p;
                    if (DvergrTowerQuest.TryParsePosition(part, out p))
                    {
                        list.Add(p);
                    }
                }
            }
            return list;
        }

        private static void WriteKnown(Player player, List<Vector3> sites)
        {
            if (sites.Count == 0)
            {
                player.m_customData.Remove(KnownKey);
                return;
            }
            var parts = new List<string>();
            foreach (Vector3 site in sites)
            {
                parts.Add(DvergrTowerQuest.FormatPosition(site));
            }
            player.m_customData[KnownKey] = string.Join("|", parts.ToArray());
        }

        private static bool RememberSite(Player player, Vector3 site)
        {
            var known = ReadKnown(player);
            foreach (Vector3 existing in known)
            {
                if (DvergrTowerQuest.PlanarDistance(existing, site) < SameSiteRadius)
                {
                    return false;
                }
            }
            known.Add(site);
            WriteKnown(player, known);
            return true;
        }

        // Another player found a Dvergr site: remember and pin it, unless it
        // is already friendly or already known.
        internal static void OnSiteShared(Player player, Vector3 site, string fromName)
        {
            // An already known site returns here, so the pin and message come only once for each
            // site.
            if (IsSiteFriendly(site) || !RememberSite(player, site))
            {
                return;
            }
            DvergrTowerQuest.PlacePin(site);
            player.Message(MessageHud.MessageType.TopLeft,
                DvergrRedux.SiteSharedMessage.Value.Replace("{player}", fromName));
            QuestTracker.InvalidateMarker();
            DvergrRedux.Log.LogInfo(fromName + " found a Dvergr site at " + site + ".");
        }

        // The known site the player is standing at, if any.
        private static bool TryFindKnownSiteNear(Player player, out Vector3 site)
        {
            site = Vector3.zero;
            float radius = DvergrRedux.AbandonArrivalRadius.Value;
            foreach (Vector3 known in ReadKnown(player))
            {
                if (DvergrTowerQuest.PlanarDistance(known, player.transform.position) <= radius)
                {
                    site = known;
                    return true;
                }
            }
            return false;
        }

        internal static bool TryFindBossOnlySite(Player player, out Vector3 site)
        {
            site = Vector3.zero;
            Vector3 found;
            bool located = TryFindSiteNear(player.transform.position, out found)
                || TryFindKnownSiteNear(player, out found);
            if (!located)
            {
                return false;
            }
            // Every Dvergr here is already friendly: offering a quest would
            // spawn a creature inside their friendly ring.
            if (DvergrFriendship.IsNearFriendlySite(found, SameSiteRadius))
            {
                return false;
            }
            if (FindNear(player, found) != null || IsClaimedNear(found))
            {
                return false;
            }
            if (!DvergrTowerQuest.AnyDvergrNear(found, DvergrRedux.SiteRadius.Value))
            {
                return false;
            }
            // Only a site this player had not known before is pinned and shared with others.
            if (RememberSite(player, found))
            {
                DvergrTowerQuest.PlacePin(found);
                DvergrNetwork.SendSiteFound(player, found);
            }
            site = found;
            return true;
        }

        private static bool TryFindSiteNear(Vector3 position, out Vector3 sitePosition)
        {
            sitePosition = Vector3.zero;
            string names = DvergrRedux.DvergrLocationNames.Value + "," + DvergrRedux.BossOnlyLocationNames.Value;
            string[] accepted = names.Split(',');
            float searchRadius = DvergrRedux.AbandonArrivalRadius.Value;

            // The centre and four points one radius away are probed, so a site whose location lies
            // in a neighbouring zone is still found.
            Vector3[] points =
            {
                position,
                position + new Vector3(searchRadius, 0f, 0f),
                position + new Vector3(-searchRadius, 0f, 0f),
                position + new Vector3(0f, 0f, searchRadius),
                position + new Vector3(0f, 0f, -searchRadius)
            };
            foreach (Vector3 p in points)
            {
                Location location = Location.GetZoneLocation(p);
                if (location == null)
                {
                    continue;
                }
                // Spawned locations carry a "(Clone)" suffix, which is stripped before comparing
                // with the configured names.
                string label = location.gameObject.name.Replace("(Clone)", string.Empty).Trim();
                bool matches = false;
                foreach (string name in accepted)
                {
                    if (string.Equals(name.Trim(), label, StringComparison.OrdinalIgnoreCase))
                    {
                        matches = true;
                        break;
                    }
                }
                // A location found by a probe point may still be further than the radius from the
                // player, so it is skipped.
                if (!matches || DvergrTowerQuest.PlanarDistance(location.transform.position, position) > searchRadius)
                {
                    continue;
                }

                sitePosition = location.transform.position;
                return true;
            }
            return false;
        }

        // Every Dvergr site the player knows about: friendly ones, those
        // remembered, those with a quest, and the tower quest's target.
        internal static List<Vector3> FoundSites(Player player)
        {
            var sites = new List<Vector3>(DvergrFriendship.Sites);
            sites.AddRange(ReadKnown(player));
            foreach (string id in ReadIds(player))
            {
                Vector3 site;
                if (TryReadPosition(player, id, FieldSite, out site))
                {
                    sites.Add(site);
                }
            }
            if (DvergrTowerQuest.GetStatus(player) != QuestStatus.Available)
            {
                Vector3 towerSite;
                if (DvergrTowerQuest.TryGetTarget(player, out towerSite))
                {
                    sites.Add(towerSite);
                }
            }
            // One entry per site.
            var distinct = new List<Vector3>();
            foreach (Vector3 site in sites)
            {
                bool seen = false;
                foreach (Vector3 d in distinct)
                {
                    if (DvergrTowerQuest.PlanarDistance(d, site) < SameSiteRadius)
                    {
                        seen = true;
                        break;
                    }
                }
                if (!seen)
                {
                    distinct.Add(site);
                }
            }
            return distinct;
        }

        internal static bool HasQuestNear(Player player, Vector3 site)
        {
            return FindNear(player, site) != null || IsClaimedNear(site);
        }

        // A quest this player has at that site whose reward is not claimed
        // yet: a supply quest taken on, or a quest whose goal is met.
        internal static bool TryGetTurnInSite(Player player, out Vector3 site)
        {
            site = Vector3.zero;
            foreach (string id in ReadIds(player))
            {
                QuestStatus status = StatusOf(player, id);
                bool supplyOwed = status == QuestStatus.Active
                    && KindOf(player, id) == QuestKind.Supply;
                if ((status == QuestStatus.ReadyToTurnIn || supplyOwed)
                    && TryReadPosition(player, id, FieldSite, out site))
                {
                    return true;
                }
            }
            return false;
        }

        // The quest state this giver shows: the player's own quest there,
        // Completed at a friendly site, Active where another player's quest
        // has claimed the site, otherwise Available.
        public static QuestStatus GetStatus(Player player, Character giver)
        {
            string id = FindFor(player, giver);
            if (id != null)
            {
                return StatusOf(player, id);
            }
            if (giver != null
                && DvergrFriendship.IsNearFriendlySite(giver.transform.position, DvergrRedux.SiteRadius.Value))
            {
                return QuestStatus.Completed;
            }
            if (giver == null || !IsClaimedNear(giver.transform.position))
            {
                return QuestStatus.Available;
            }
            return QuestStatus.Active;
        }

        internal static bool IsSiteFriendly(Vector3 site)
        {
            return DvergrFriendship.IsNearFriendlySite(site, SameSiteRadius);
        }

        // ----- Quest lifecycle -----------------------------------------------

        // Sites made friendly elsewhere end any quest still running there.
        private static void SyncWithWorld(Player player)
        {
            var known = ReadKnown(player);
            if (known.Count > 0)
            {
                int before = known.Count;
                // Sites that became friendly are dropped from the known list, so they stop showing
                // as open sites.
                known.RemoveAll(IsSiteFriendly);
                if (known.Count != before)
                {
                    WriteKnown(player, known);
                }
            }
            foreach (string id in ReadIds(player))
            {
                QuestStatus status = StatusOf(player, id);
                Vector3 site;
                // Only quests still running are ended. Those already Completed, or never taken,
                // are left as they are.
                if (status == QuestStatus.Completed || status == QuestStatus.Available)
                {
                    continue;
                }
                if (!TryReadPosition(player, id, FieldSite, out site) || !IsSiteFriendly(site))
                {
                    continue;
                }
                string bossRaw = Read(player, id, FieldBossId);
                if (status == QuestStatus.Active && bossRaw != null)
                {
                    DvergrNetwork.SendBossRemove(bossRaw);
                }
                // Only the owner's client releases the claim.
                if (Read(player, id, FieldOwner) == player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
                {
                    ReleaseClaims(Read(player, id, FieldSiteKey));
                }
                Write(player, id, FieldStatus, QuestStatus.Completed.ToString());
                QuestTracker.InvalidateMarker();
                HaldorQuestPanel.RefreshIfOpen();
                DvergrRedux.Log.LogInfo("The Dvergr at " + site
                    + " were made friendly by someone else; the quest there is complete.");
            }
        }

        // ----- Per-quest randomisation ---------------------------------------
        private static string nameOverride;

        internal static string CurrentBossName()
        {
            if (!string.IsNullOrEmpty(nameOverride))
            {
                return nameOverride;
            }
            Player player = Player.m_localPlayer;
            string name;
            return player != null
                && player.m_customData.TryGetValue(OfferNameKey, out name)
                && name.Length > 0 ? name : "creature";
        }

        private static string Format(string template, string bossName)
        {
            // The override only lasts for this one call. The finally block restores it even if
            // formatting throws, so CurrentBossName falls back to the held offer again.
            nameOverride = bossName;
            try
            {
                return BossQuestSettings.Format(template);
            }
            finally
            {
                nameOverride = null;
            }
        }

        // The quest's own values for a quest already recorded with this
        // giver, so once a quest is accepted its text stays the same no
        // matter which offer is rolled next; otherwise the current offer.
        internal static string FormatFor(Player player, Character giver, string template)
        {
            string recordId = FindFor(player, giver);
            if (recordId == null)
            {
                return FormatOffer(player, template);
            }
            return FormatRecord(player, recordId, template);
        }

        // The same text, filled from one quest's own record rather than
        // from the offer being held.
        private static string FormatRecord(Player player, string id, string template)
        {
            return FormatQuest(template, KindOf(player, id), Read(player, id, FieldName),
                Read(player, id, FieldItems), KillsOf(player, id), Read(player, id, FieldPlace));
        }

        private static string FormatOffer(Player player, string template)
        {
            string offerName;
            string offerItems;
            string offerPlace;
            player.m_customData.TryGetValue(OfferNameKey, out offerName);
            player.m_customData.TryGetValue(OfferItemsKey, out offerItems);
            player.m_customData.TryGetValue(OfferPlaceKey, out offerPlace);
            return FormatQuest(template, OfferKind(player), offerName, offerItems, 0, offerPlace);
        }

        // Fills the quest's own placeholders first, then the creature name
        // and the shared settings placeholders.
        private static string FormatQuest(string template, QuestKind kind, string bossName,
            string items, int kills, string place)
        {
            ClearPlace spot = FindPlace(place);
            string shaped = (template ?? string.Empty)
                .Replace("{title}", TitleTemplate(kind))
                .Replace("{items}", DescribeItems(items))
                .Replace("{place}", spot.Display)
                .Replace("{kills}", Mathf.Min(kills, spot.Kills)
                    .ToString(CultureInfo.InvariantCulture))
                .Replace("{required}", spot.Kills.ToString(CultureInfo.InvariantCulture));
            return Format(shaped, bossName);
        }

        // The places this install may ask to have cleared, for one biome.
        private static List<ClearPlace> ParsePlaces(string raw)
        {
            var places = new List<ClearPlace>();
            foreach (string part in (raw ?? string.Empty).Split(','))
            {
                string[] fields = part.Split(':');
                string prefab = fields[0].Trim();
                if (prefab.Length == 0)
                {
                    continue;
                }
                int kills = 1;
                int parsed;
                if (fields.Length > 1 && int.TryParse(fields[1].Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out parsed))
                {
                    // Any count below 1 becomes 1, so a place always needs at least one kill. A
                    // missing or unparsable count also means 1.
                    kills = Mathf.Max(1, parsed);
                }
                string display = fields.Length > 2 && fields[2].Trim().Length > 0
                    ? fields[2].Trim() : prefab;
                // Only a fourth field of exactly "outdoor" (in any case) marks the place as
                // outdoor. For example, "Cave:8:Infested Cave:outdoor".
                bool outdoor = fields.Length > 3
                    && string.Equals(fields[3].Trim(), "outdoor", StringComparison.OrdinalIgnoreCase);
                places.Add(new ClearPlace { Prefab = prefab, Kills = kills, Display = display, Outdoor = outdoor });
            }
            return places;
        }

        private static List<ClearPlace> AllPlaces()
        {
            List<ClearPlace> places = ParsePlaces(QuestVarietySettings.MinePlaces.Value);
            places.AddRange(ParsePlaces(QuestVarietySettings.AshlandsPlaces.Value));
            return places;
        }

        private static ClearPlace FindPlace(string prefab)
        {
            if (!string.IsNullOrEmpty(prefab))
            {
                foreach (ClearPlace candidate in AllPlaces())
                {
                    if (string.Equals(candidate.Prefab, prefab, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }
            // An unknown or empty place still gives a usable entry that needs one kill. An empty
            // name is shown as "place".
            return new ClearPlace { Prefab = prefab ?? string.Empty, Kills = 1, Display = string.IsNullOrEmpty(prefab) ? "place" : prefab };
        }

        private static bool IsAshlands(Vector3 position)
        {
            return WorldGenerator.instance != null
                && WorldGenerator.instance.GetBiome(position) == Heightmap.Biome.AshLands;
        }

        private static string TitleTemplate(QuestKind kind)
        {
            switch (kind)
            {
                case QuestKind.Mine: return QuestVarietySettings.MineTitle.Value;
                case QuestKind.Supply: return QuestVarietySettings.SupplyTitle.Value;
                default: return BossQuestSettings.Title.Value;
            }
        }

        private static string OfferTemplate(QuestKind kind)
        {
            switch (kind)
            {
                case QuestKind.Mine: return QuestVarietySettings.MineOfferText.Value;
                case QuestKind.Supply: return QuestVarietySettings.SupplyOfferText.Value;
                default: return BossQuestSettings.OfferText.Value;
            }
        }

        private static string ObjectiveTemplate(QuestKind kind)
        {
            switch (kind)
            {
                case QuestKind.Mine: return QuestVarietySettings.MineObjectiveText.Value;
                case QuestKind.Supply: return QuestVarietySettings.SupplyObjectiveText.Value;
                default: return BossQuestSettings.ObjectiveText.Value;
            }
        }

        private static string ReadyObjectiveTemplate(QuestKind kind)
        {
            switch (kind)
            {
                case QuestKind.Mine: return QuestVarietySettings.MineReadyObjectiveText.Value;
                // A supply quest is completed the moment the items are
                // handed over, so there is never a ReadyToTurnIn state to
                // describe.
                case QuestKind.Supply: return QuestVarietySettings.SupplyObjectiveText.Value;
                default: return BossQuestSettings.ReadyObjectiveText.Value;
            }
        }

        private static string TurnInTemplate(QuestKind kind)
        {
            switch (kind)
            {
                case QuestKind.Mine: return QuestVarietySettings.MineTurnInText.Value;
                case QuestKind.Supply: return QuestVarietySettings.SupplyObjectiveText.Value;
                default: return BossQuestSettings.TurnInText.Value;
            }
        }

        private static string CompletedTemplate(QuestKind kind)
        {
            switch (kind)
            {
                case QuestKind.Mine: return QuestVarietySettings.MineCompletedText.Value;
                case QuestKind.Supply: return QuestVarietySettings.SupplyCompletedText.Value;
                default: return BossQuestSettings.CompletedText.Value;
            }
        }

        // Which kind of quest a giver holds at the player's site: its own
        // after it is accepted, otherwise the one that giver will offer.
        internal static QuestKind KindFor(Player player, Character giver)
        {
            string id = FindFor(player, giver);
            if (id != null)
            {
                return KindOf(player, id);
            }
            return GetStatus(player, giver) == QuestStatus.Completed
                ? QuestKind.Kill : OfferKind(player);
        }

        // A supply quest is handed over by talking to its giver while it is
        // active.
        internal static bool CanHandOver(Player player, Character giver)
        {
            string id = FindFor(player, giver);
            return id != null && KindOf(player, id) == QuestKind.Supply
                && StatusOf(player, id) == QuestStatus.Active;
        }

        // The title of whichever quest the giver itself is talking about.
        internal static string DialogTitle(Player player, Character giver)
        {
            return FormatFor(player, giver, "{title}");
        }

        internal static string DialogBody(Player player, Character giver, QuestStatus status)
        {
            QuestKind kind = KindFor(player, giver);
            string template;
            switch (status)
            {
                case QuestStatus.Active: template = ObjectiveTemplate(kind); break;
                case QuestStatus.ReadyToTurnIn: template = TurnInTemplate(kind); break;
                case QuestStatus.Completed: template = CompletedTemplate(kind); break;
                default: template = OfferTemplate(kind); break;
            }
            return FormatFor(player, giver, template);
        }

        private static HashSet<string> ParseExcluded()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in BossQuestSettings.ExcludedEnemies.Value.Split(','))
            {
                string trimmed = part.Trim();
                if (trimmed.Length > 0)
                {
                    set.Add(trimmed);
                }
            }
            return set;
        }

        private static List<BossChoice> GetChoices(Vector3 origin)
        {
            bool ashlands = WorldGenerator.instance != null
                && WorldGenerator.instance.GetBiome(origin) == Heightmap.Biome.AshLands;
            if (BossQuestSettings.RandomFromBiomes.Value)
            {
                // In the Ashlands the random pool always comes from the AshLands biome, whatever
                // RandomBiomes lists.
                return BuildBiomeChoices(ashlands ? "AshLands" : BossQuestSettings.RandomBiomes.Value);
            }
            string list = BossQuestSettings.BossPrefab.Value;
            // An Ashlands list that yields no valid prefab falls back to the general list.
            if (ashlands && BossQuestSettings.BossPrefabAshlands.Value.Trim().Length > 0)
            {
                List<BossChoice> ashChoices = ParseChoices(BossQuestSettings.BossPrefabAshlands.Value, true);
                if (ashChoices.Count > 0)
                {
                    return ashChoices;
                }
            }
            return ParseChoices(list, true);
        }

        private static List<BossChoice> BuildBiomeChoices(string biomeList)
        {
            var choices = new List<BossChoice>();
            Heightmap.Biome biome = (Heightmap.Biome)0;
            foreach (string part in biomeList.Split(','))
            {
                Heightmap.Biome parsed;
                // The zero value of Biome is left out of the mask. Names that do not parse are
                // warned about, and blanks are ignored.
                if (Enum.TryParse(part.Trim(), true, out parsed) && parsed != (Heightmap.Biome)0)
                {
                    biome |= parsed;
                }
                else if (part.Trim().Length > 0)
                {
                    DvergrRedux.Log.LogWarning("Unknown biome '" + part.Trim() + "' in Boss Quest.RandomBiomes.");
                }
            }
            if (biome == (Heightmap.Biome)0 || ZNetScene.instance == null)
            {
                return choices;
            }

            FieldInfo instancesField = AccessTools.Field(typeof(SpawnSystem), "m_instances");
            FieldInfo listsField = AccessTools.Field(typeof(SpawnSystem), "m_spawnLists");
            var spawnSystems = instancesField != null
                ? instancesField.GetValue(null) as List<SpawnSystem>
                : null;
            if (spawnSystems == null || listsField == null)
            {
                return choices;
            }

            HashSet<string> excluded = ParseExcluded();
            HashSet<string> added = new HashSet<string>();
            foreach (SpawnSystem system in spawnSystems)
            {
                var lists = system != null ? listsField.GetValue(system) as List<SpawnSystemList> : null;
                if (lists == null)
                {
                    continue;
                }
                foreach (SpawnSystemList spawnList in lists)
                {
                    foreach (SpawnSystem.SpawnData spawn in spawnList.m_spawners)
                    {
                        // Biome is a flag set, so a spawner matches if any of its biomes is in the
                        // requested mask.
                        if (spawn.m_enabled && spawn.m_prefab != null && (spawn.m_biome & biome) != 0)
                        {
                            string name = spawn.m_prefab.name;
                            // added.Add() rejects names seen earlier, so each
                            // creature is in the pool once.
                            if (!excluded.Contains(name) && added.Add(name))
                            {
                                Character character = spawn.m_prefab.GetComponent<Character>();
                                // Bosses are left out, and anything without
                                // an AI isn't a creature a player can fight.
                                if (character != null && !character.m_boss
                                    && spawn.m_prefab.GetComponent<MonsterAI>() != null)
                                {
                                    choices.Add(new BossChoice
                                    {
                                        Prefab = name,
                                        Stars = BossQuestSettings.Stars.Value
                                    });
                                }
                            }
                        }
                    }
                }
            }
            DvergrRedux.Log.LogInfo("Random enemy pool for " + biome + ": " + choices.Count + " creatures.");
            return choices;
        }

        private static List<BossChoice> ParseChoices(string list, bool validOnly)
        {
            var choices = new List<BossChoice>();
            HashSet<string> excluded = ParseExcluded();
            foreach (string rawPart in list.Split(','))
            {
                string part = rawPart.Trim();
                if (part.Length == 0)
                {
                    continue;
                }
                int stars = BossQuestSettings.Stars.Value;
                int colon = part.IndexOf(':');
                if (colon >= 0)
                {
                    int parsed;
                    if (int.TryParse(part.Substring(colon + 1).Trim(), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out parsed))
                    {
                        // Stars from the list are kept within 0–4. For example, "Troll:9" gives 4
                        // stars, and an unparsable count falls back to the configured Stars.
                        stars = Mathf.Clamp(parsed, 0, 4);
                    }
                    part = part.Substring(0, colon).Trim();
                }
                if (excluded.Contains(part))
                {
                    continue;
                }
                if (validOnly && (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(part) == null))
                {
                    DvergrRedux.Log.LogWarning("Boss prefab '" + part + "' was not found and will be skipped. Check Boss Quest.BossPrefab.");
                    continue;
                }
                choices.Add(new BossChoice { Prefab = part, Stars = stars });
            }
            return choices;
        }

        private static bool TryParseChoice(string raw, out BossChoice choice)
        {
            choice = default(BossChoice);
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            // The stored offer is "prefab;stars", as written in PickAndStoreChoice. For example,
            // "Troll;1".
            string[] fields = raw.Split(';');
            int stars;
            if (fields.Length != 2 || fields[0].Length == 0
                || !int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stars))
            {
                return false;
            }
            choice = new BossChoice { Prefab = fields[0], Stars = stars };
            return true;
        }

        private static bool TryReadOffer(Player player, out BossChoice choice)
        {
            choice = default(BossChoice);
            string raw;
            return player.m_customData.TryGetValue(OfferPrefabKey, out raw) && TryParseChoice(raw, out choice);
        }

        private static bool PickAndStoreChoice(Player player, Vector3 origin)
        {
            List<BossChoice> choices = GetChoices(origin);
            if (choices.Count == 0)
            {
                return false;
            }
            // The int overload excludes the upper bound, so every index in the list can be picked.
            BossChoice choice = choices[UnityEngine.Random.Range(0, choices.Count)];
            GameObject prefab = ZNetScene.instance.GetPrefab(choice.Prefab);
            Character character = prefab != null ? prefab.GetComponent<Character>() : null;
            // The localized display name is stored with the offer, so the text stays the same
            // after the offer is accepted.
            string name = character != null && Localization.instance != null
                ? Localization.instance.Localize(character.m_name)
                : choice.Prefab;
            player.m_customData[OfferPrefabKey] = choice.Prefab + ";" + choice.Stars.ToString(CultureInfo.InvariantCulture);
            player.m_customData[OfferNameKey] = name;
            return true;
        }

        // The offer for a giver's site is rolled once and kept until the
        // player talks to a giver at another site. A mine offer whose
        // search has no answer yet is searched again.
        public static void PrepareOffer(Player player, Character giver)
        {
            // An existing quest with this giver keeps its own record, so no offer is prepared.
            if (FindFor(player, giver) != null || ZNetScene.instance == null)
            {
                return;
            }
            Vector3 site = ResolveSite(player, giver);
            string siteKey = SiteKeyOf(site);
            string offeredSite;
            if (player.m_customData.TryGetValue(OfferSiteKey, out offeredSite)
                && offeredSite == siteKey && HasValidOffer(player))
            {
                // A mine offer with no found place and no search running is searched again, but it
                // is not re-rolled.
                if (OfferKind(player) == QuestKind.Mine
                    && !player.m_customData.ContainsKey(OfferMineKey) && mineAnswersPending == 0)
                {
                    StartMineSearch(player, giver.transform.position, site);
                }
                return;
            }
            RollOffer(player, giver.transform.position, site, true);
        }

        private static Vector3 ResolveSite(Player player, Character giver)
        {
            Vector3 position = giver.transform.position;
            Vector3 target;
            if (DvergrTowerQuest.TryGetTarget(player, out target)
                && DvergrTowerQuest.PlanarDistance(target, position) <= DvergrRedux.SiteRadius.Value)
            {
                return target;
            }
            Vector3 site;
            if (TryFindSiteNear(position, out site))
            {
                return site;
            }
            return position;
        }

        private static bool HasValidOffer(Player player)
        {
            QuestKind kind = OfferKind(player);
            if (kind == QuestKind.Mine)
            {
                // The mine branch decides validity from the presence of OfferKindKey.
                return player.m_customData.ContainsKey(OfferKindKey);
            }
            if (kind == QuestKind.Supply)
            {
                string items;
                return player.m_customData.TryGetValue(OfferItemsKey, out items) && items.Length > 0;
            }
            BossChoice choice;
            return TryReadOffer(player, out choice);
        }

        // A mine quest needs a weight above zero and at least one place to
        // clear in the biome.
        private static bool MineAllowedAt(Vector3 origin)
        {
            if (QuestVarietySettings.MineWeight.Value <= 0 || Game.instance == null)
            {
                return false;
            }
            return PlacesFor(origin).Count > 0;
        }

        // The same biome rule the creature pool uses, so the place to clear
        // is always one the player can reach from where they accept.
        private static List<ClearPlace> PlacesFor(Vector3 origin)
        {
            return ParsePlaces(IsAshlands(origin)
                ? QuestVarietySettings.AshlandsPlaces.Value : QuestVarietySettings.MinePlaces.Value);
        }

        private static void RollOffer(Player player, Vector3 origin, Vector3 site, bool allowMine)
        {
            // The site is stamped first and the old mine, place and item answers are cleared, so
            // nothing from a previous offer survives into this one.
            player.m_customData[OfferSiteKey] = SiteKeyOf(site);
            player.m_customData.Remove(OfferMineKey);
            player.m_customData.Remove(OfferPlaceKey);
            player.m_customData.Remove(OfferItemsKey);
            int killWeight = Mathf.Max(0, QuestVarietySettings.KillWeight.Value);
            int mineWeight = (allowMine && MineAllowedAt(origin))
                ? Mathf.Max(0, QuestVarietySettings.MineWeight.Value) : 0;
            // The request is rolled up front, so the supply weight only
            // counts when there is something to ask for.
            string needs = RollItems(origin);
            int supplyWeight = needs != null
                ? Mathf.Max(0, QuestVarietySettings.SupplyWeight.Value) : 0;
            QuestKind kind = QuestKind.Kill;
            int total = killWeight + mineWeight + supplyWeight;
            // With every weight at zero the kind stays Kill. A creature is then still tried for
            // below.
            if (total > 0)
            {
                // Random.Range on ints excludes the upper bound, so roll is in 0..total-1. For
                // example, with kill 3, mine 1 and supply 2 (total 6): roll 0 gives Mine, rolls
                // 1–2 give Supply, and rolls 3–5 stay Kill.
                int roll = UnityEngine.Random.Range(0, total);
                if (roll < mineWeight)
                {
                    kind = QuestKind.Mine;
                }
                else if (roll < mineWeight + supplyWeight)
                {
                    kind = QuestKind.Supply;
                }
            }
            // When no creature could be picked, ask for supplies instead if
            // there are any.
            if (kind == QuestKind.Kill && !PickAndStoreChoice(player, origin) && needs != null)
            {
                kind = QuestKind.Supply;
            }
            player.m_customData[OfferKindKey] = kind.ToString();
            if (kind == QuestKind.Supply)
            {
                player.m_customData[OfferItemsKey] = needs;
            }
            else if (kind == QuestKind.Mine)
            {
                StartMineSearch(player, origin, site);
            }
            DvergrRedux.Log.LogInfo("The Dvergr at " + site + " will ask for a " + kind + " quest.");
        }

        private static bool IsPlaceLocation(Location location, out ClearPlace place)
        {
            place = default(ClearPlace);
            if (location == null)
            {
                return false;
            }
            string name = location.gameObject.name.Replace("(Clone)", string.Empty).Trim();
            foreach (ClearPlace candidate in AllPlaces())
            {
                if (string.Equals(candidate.Prefab, name, StringComparison.OrdinalIgnoreCase))
                {
                    place = candidate;
                    return true;
                }
            }
            return false;
        }

        // One search per place; the nearest answer wins. When every one
        // answers, or the timeout lapses, the offer is settled.
        private static void StartMineSearch(Player player, Vector3 origin, Vector3 site)
        {
            List<ClearPlace> places = PlacesFor(origin);
            if (places.Count == 0 || Game.instance == null)
            {
                // With no places for this biome, the offer is re-rolled without the mine option
                // rather than searching for nothing.
                RollOffer(player, origin, site, false);
                return;
            }
            // A new request number makes every answer still in flight from an earlier search
            // stale.
            mineRequest++;
            mineOrigin = site;
            mineSiteKey = SiteKeyOf(site);
            mineFound = false;
            mineBestPlace = null;
            mineAnswersPending = places.Count;
            // Unscaled time, so the timeout still runs while the game is paused or slowed.
            mineDeadline = Time.unscaledTime + DvergrRedux.SearchTimeoutSeconds.Value;
            minePlaceNames = new string[places.Count];
            for (int i = 0; i < places.Count; i++)
            {
                minePlaceNames[i] = places[i].Prefab;
                // The tag carries the request number and the place index, for example
                // "DvergrReduxMine|3|1". A late answer from an earlier search then fails the
                // request check in TryHandleMineResponse and is ignored.
                string tag = MineTagPrefix + mineRequest.ToString(CultureInfo.InvariantCulture)
                    + "|" + i.ToString(CultureInfo.InvariantCulture);
                Game.instance.DiscoverClosestLocation(places[i].Prefab, site, tag,
                    (int)QuestVarietySettings.MinePinType.Value, false, false);
            }
        }

        internal static bool TryHandleMineResponse(string pinName, Vector3 position)
        {
            if (pinName == null || !pinName.StartsWith(MineTagPrefix, StringComparison.Ordinal))
            {
                return false;
            }
            string[] fields = pinName.Substring(MineTagPrefix.Length).Split('|');
            int request;
            int place;
            if (fields.Length != 2 || !int.TryParse(fields[0], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out request)
                || !int.TryParse(fields[1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out place)
                || request != mineRequest || mineAnswersPending <= 0
                || place < 0 || place >= minePlaceNames.Length)
            {
                // An answer that is malformed, stale or out of range still returns true. A name
                // with the mine prefix is always treated as handled here, even when it is not
                // counted.
                return true;
            }
            // Only answers to the current request reach this point, so the count can reach zero
            // only when every place searched for has answered.
            mineAnswersPending--;
            // Each answer is compared with the best so far by planar distance from the site, so
            // the nearest place wins whatever order the answers arrive in.
            if (!mineFound || DvergrTowerQuest.PlanarDistance(position, mineOrigin)
                < DvergrTowerQuest.PlanarDistance(mineBest, mineOrigin))
            {
                mineBest = position;
                mineBestPlace = minePlaceNames[place];
                mineFound = true;
            }
            if (mineAnswersPending == 0)
            {
                FinishMineSearch();
            }
            return true;
        }

        private static void CheckMineSearchTimeout()
        {
            if (mineAnswersPending > 0 && Time.unscaledTime > mineDeadline)
            {
                FinishMineSearch();
            }
        }

        private static void FinishMineSearch()
        {
            // Pending is cleared before anything else. A timeout that lands after this point, or a
            // player who has left, therefore cannot finish the same search twice.
            mineAnswersPending = 0;
            Player player = Player.m_localPlayer;
            if (player == null || OfferKind(player) != QuestKind.Mine)
            {
                return;
            }
            string offeredSite;
            // The player may have talked to a giver at another site since the search began. The
            // result is then dropped rather than written into the other site's offer.
            if (!player.m_customData.TryGetValue(OfferSiteKey, out offeredSite)
                || offeredSite != mineSiteKey)
            {
                return;
            }
            float distance = mineFound
                ? DvergrTowerQuest.PlanarDistance(mineBest, mineOrigin) : float.MaxValue;
            // No result gives float.MaxValue, which is always beyond the limit. "Nothing found"
            // and "found too far away" therefore take the same path.
            if (distance <= QuestVarietySettings.MineMaxDistance.Value)
            {
                player.m_customData[OfferMineKey] = DvergrTowerQuest.FormatPosition(mineBest);
                player.m_customData[OfferPlaceKey] = mineBestPlace;
                DvergrRedux.Log.LogInfo("Found '" + mineBestPlace + "' "
                    + Mathf.RoundToInt(distance) + " m from the Dvergr site.");
                DvergrDialog.RebuildIfOpen();
                return;
            }
            DvergrRedux.Log.LogInfo(mineFound
                ? "The closest place to clear is " + Mathf.RoundToInt(distance)
                  + " m away, further than Clear Quest.MaxDistance; the Dvergr will ask for something else."
                : "No place to clear was found; the Dvergr will ask for something else.");
            // allowMine is false here, so the re-roll can never start another mine search and
            // loop.
            RollOffer(player, mineOrigin, mineOrigin, false);
            DvergrDialog.RebuildIfOpen();
        }

        // ----- The supply variant --------------------------------------------
        // Parsed twice: once while rolling, keeping only prefabs that exist
        // here, and again later, reading back only what was stored.
        private static List<SupplyNeed> ParseItems(string raw, bool validOnly)
        {
            var needs = new List<SupplyNeed>();
            if (string.IsNullOrEmpty(raw))
            {
                return needs;
            }
            foreach (string part in raw.Split(','))
            {
                string[] fields = part.Split(':');
                if (fields.Length != 2)
                {
                    continue;
                }
                string prefab = fields[0].Trim();
                int amount;
                if (prefab.Length == 0 || !int.TryParse(fields[1].Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out amount) || amount <= 0)
                {
                    continue;
                }
                if (validOnly && ItemDropOf(prefab) == null)
                {
                    DvergrRedux.Log.LogWarning("Supply item '" + prefab
                        + "' was not found and will be skipped. Check Supply Quest.Items.");
                    continue;
                }
                needs.Add(new SupplyNeed { Prefab = prefab, Amount = amount });
            }
            return needs;
        }

        private static string FormatItems(List<SupplyNeed> needs)
        {
            var parts = new List<string>();
            foreach (SupplyNeed need in needs)
            {
                parts.Add(need.Prefab + ":" + need.Amount.ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(",", parts.ToArray());
        }

        private static ItemDrop ItemDropOf(string prefab)
        {
            GameObject gameObject = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return gameObject != null ? gameObject.GetComponent<ItemDrop>() : null;
        }

        // Asks for one item from the biome's list, or sometimes for all of
        // them at a larger amount.
        private static string RollItems(Vector3 origin)
        {
            // A supply weight of zero or less returns null, which keeps Supply out of the roll
            // entirely.
            if (QuestVarietySettings.SupplyWeight.Value <= 0)
            {
                return null;
            }
            List<SupplyNeed> choices = ParseItems(
                IsAshlands(origin)
                    ? QuestVarietySettings.AshlandsSupplyItems.Value
                    : QuestVarietySettings.SupplyItems.Value, true);
            if (choices.Count == 0)
            {
                return null;
            }
            if (choices.Count > 1
                && UnityEngine.Random.value * 100.0f < QuestVarietySettings.SupplyAllChance.Value)
            {
                var all = new List<SupplyNeed>();
                foreach (SupplyNeed choice in choices)
                {
                    // Each amount is scaled and rounded up, and never falls below 1. For example,
                    // 5 items with a multiplier of 1.5 gives 7.5, which becomes 8. A multiplier of
                    // 0 still asks for 1.
                    int amount = Mathf.Max(1, Mathf.CeilToInt(
                        choice.Amount * QuestVarietySettings.SupplyAllMultiplier.Value));
                    all.Add(new SupplyNeed { Prefab = choice.Prefab, Amount = amount });
                }
                return FormatItems(all);
            }
            var one = new List<SupplyNeed>();
            one.Add(choices[UnityEngine.Random.Range(0, choices.Count)]);
            return FormatItems(one);
        }

        private static string ItemName(string prefab)
        {
            ItemDrop itemDrop = ItemDropOf(prefab);
            if (itemDrop == null)
            {
                return prefab;
            }
            return Localization.instance != null
                ? Localization.instance.Localize(itemDrop.m_itemData.m_shared.m_name)
                : itemDrop.m_itemData.m_shared.m_name;
        }

        private static string DescribeNeeds(List<SupplyNeed> needs)
        {
            var parts = new List<string>();
            foreach (SupplyNeed need in needs)
            {
                parts.Add(need.Amount.ToString(CultureInfo.InvariantCulture) + " " + ItemName(need.Prefab));
            }
            if (parts.Count == 0)
            {
                return string.Empty;
            }
            if (parts.Count == 1)
            {
                return parts[0];
            }
            // Joins every name but the last with commas and the last with "and". For example,
            // three needs give "2 Iron, 3 Wood and 1 Coal".
            return string.Join(", ", parts.GetRange(0, parts.Count - 1).ToArray()) + " and " + parts[parts.Count - 1];
        }

        private static string DescribeItems(string raw)
        {
            return DescribeNeeds(ParseItems(raw, false));
        }

        // All-or-nothing: either the whole request is in hand or nothing
        // changes hands at all.
        private static bool TakeSupplies(Player player, string id)
        {
            Inventory inventory = player.GetInventory();
            var needs = ParseItems(Read(player, id, FieldItems), false);
            var missing = new List<SupplyNeed>();
            foreach (SupplyNeed need in needs)
            {
                ItemDrop itemDrop = ItemDropOf(need.Prefab);
                // An item prefab that no longer exists counts as none held, so a request naming it
                // can never be handed over.
                int held = itemDrop != null
                    ? inventory.CountItems(itemDrop.m_itemData.m_shared.m_name) : 0;
                if (held < need.Amount)
                {
                    // Only the shortfall is reported. For example, asking for 10 while holding 4
                    // reports 6.
                    missing.Add(new SupplyNeed { Prefab = need.Prefab, Amount = need.Amount - held });
                }
            }
            // Nothing is removed until every need is known to be met, so a failed hand-over leaves
            // the inventory untouched.
            if (missing.Count > 0)
            {
                player.Message(MessageHud.MessageType.Center,
                    QuestVarietySettings.SupplyMissingMessage.Value.Replace("{items}", DescribeNeeds(missing)));
                return false;
            }
            // CountItems matches Item.m_shared.m_name, which is what
            // RemoveItem looks for, so the counts taken here are exactly
            // what gets removed.
            foreach (SupplyNeed need in needs)
            {
                ItemDrop itemDrop = ItemDropOf(need.Prefab);
                if (itemDrop != null)
                {
                    inventory.RemoveItem(itemDrop.m_itemData.m_shared.m_name, need.Amount);
                }
            }
            return true;
        }

        // ----- Accepting a quest ---------------------------------------------

        // Picks a spawn point, records it and shares it. The creature
        // itself is spawned once its area is loaded.
        public static bool TryAccept(Player player, Character giver, out string failureMessage)
        {
            failureMessage = null;
            if (ZNetScene.instance == null || WorldGenerator.instance == null || giver == null)
            {
                failureMessage = "The world is not ready yet.";
                return false;
            }

            // Only one quest per site: one the player already has here, or anyone's claim nearby,
            // blocks a new one.
            if (FindFor(player, giver) != null || IsClaimedNear(giver.transform.position))
            {
                failureMessage = BossQuestSettings.SpawnFailedMessage.Value;
                return false;
            }

            QuestKind kind = OfferKind(player);
            if (kind != QuestKind.Kill)
            {
                return TryAcceptOther(player, giver, kind, out failureMessage);
            }

            // If there is no usable offer, settle one first instead of failing.
            BossChoice choice;
            // The stored offer may name a prefab that is missing here, or be absent. A fresh pick
            // is made from the current pool.
            if (!TryReadOffer(player, out choice) || ZNetScene.instance.GetPrefab(choice.Prefab) == null)
            {
                if (!PickAndStoreChoice(player, giver.transform.position) || !TryReadOffer(player, out choice))
                {
                    failureMessage = BossQuestSettings.SpawnFailedMessage.Value;
                    return false;
                }
            }
            string prefab = choice.Prefab;
            Vector3 point;
            if (!TryPickSpawnPoint(giver.transform.position, out point))
            {
                DvergrRedux.Log.LogWarning("No valid spawn point found near the Dvergr after "
                    + BossQuestSettings.SpawnAttempts.Value + " attempts.");
                failureMessage = BossQuestSettings.SpawnFailedMessage.Value;
                return false;
            }

            // The place can be settled now too: the player is at it.
            Vector3 site = giver.transform.position;
            Vector3 target;
            if (DvergrTowerQuest.TryGetTarget(player, out target)
                && DvergrTowerQuest.PlanarDistance(target, site) <= DvergrRedux.SiteRadius.Value)
            {
                site = target;
            }
            else
            {
                Vector3 locatedSite;
                if (TryFindSiteNear(site, out locatedSite))
                {
                    site = locatedSite;
                }
            }
            string offerPrefab;
            string offerName;
            player.m_customData.TryGetValue(OfferPrefabKey, out offerPrefab);
            player.m_customData.TryGetValue(OfferNameKey, out offerName);
            // The missing-prefab warning is shown again once for each new quest.
            missingPrefabLogged = false;
            string questId = CreateRecord(player, QuestStatus.Active, point, site,
                player.GetPlayerID(), FormatZdoId(giver.GetZDOID()), offerPrefab, offerName, false);
            if (ZoneSystem.instance != null)
            {
                // Claims the site at accept time, before the creature exists, so others see the
                // site as taken right away.
                ZoneSystem.instance.SetGlobalKey(ClaimKey(SiteKeyOf(site), player.GetPlayerID()));
            }
            // A pin on the Dvergr site, the same one the tower quest uses.
            if (BossQuestSettings.SitePinEnabled.Value)
            {
                DvergrTowerQuest.PlacePin(site);
            }

            RefreshBossPins(player);
            player.Message(MessageHud.MessageType.Center, Format(BossQuestSettings.AcceptedMessage.Value, offerName));
            float distance = Vector3.Distance(giver.transform.position, point);
            DvergrRedux.Log.LogInfo("Boss quest accepted. '" + prefab + "' will spawn "
                + Mathf.RoundToInt(distance) + " m from the Dvergr at " + point + " once that area is loaded.");
            DvergrNetwork.SendBossShare(player, giver, site, point, offerPrefab ?? string.Empty, offerName ?? string.Empty,
                QuestKind.Kill.ToString(), string.Empty);

            // Usually the player is standing right next to the spot, so try
            // straight away instead of waiting for the next quest tick.
            TrySpawnPending(player, questId);
            return true;
        }

        private static bool TryAcceptOther(Player player, Character giver, QuestKind kind,
            out string failureMessage)
        {
            failureMessage = null;
            // The same site rule as the prepared offer.
            Vector3 site = ResolveSite(player, giver);
            // For Supply, the point is the site itself. For Mine, it becomes the found place
            // below.
            Vector3 point = site;
            string questItems = null;
            string noun = null;
            if (kind == QuestKind.Mine)
            {
                player.m_customData.TryGetValue(OfferPlaceKey, out noun);
                string found;
                if (!player.m_customData.TryGetValue(OfferMineKey, out found)
                    || !DvergrTowerQuest.TryParsePosition(found, out point))
                {
                    // No answer yet: search again rather than rolling a new
                    // offer.
                    if (mineAnswersPending == 0)
                    {
                        StartMineSearch(player, giver.transform.position, site);
                    }
                    failureMessage = QuestVarietySettings.MineSearchingMessage.Value;
                    return false;
                }
            }
            else
            {
                player.m_customData.TryGetValue(OfferItemsKey, out questItems);
                if (string.IsNullOrEmpty(questItems))
                {
                    failureMessage = BossQuestSettings.SpawnFailedMessage.Value;
                    return false;
                }
            }

            string questId = CreateRecord(player, QuestStatus.Active, point, site, player.GetPlayerID(),
                FormatZdoId(giver.GetZDOID()), string.Empty, string.Empty, true, kind, questItems, noun);
            if (ZoneSystem.instance != null)
            {
                ZoneSystem.instance.SetGlobalKey(ClaimKey(SiteKeyOf(site), player.GetPlayerID()));
            }
            if (BossQuestSettings.SitePinEnabled.Value)
            {
                DvergrTowerQuest.PlacePin(site);
            }
            // Clearing the offered site makes the next giver at this site roll a fresh offer.
            player.m_customData.Remove(OfferSiteKey);
            RefreshBossPins(player);
            player.Message(MessageHud.MessageType.Center,
                FormatRecord(player, questId, BossQuestSettings.AcceptedMessage.Value));
            DvergrRedux.Log.LogInfo(kind + " quest accepted at " + site + ".");
            // Mine and Supply records share the wire shape; the kind field lets the
            // receiving client stamp the right initial QuestKind.
            DvergrNetwork.SendBossShare(player, giver, site, point, string.Empty, string.Empty,
                kind.ToString(), kind == QuestKind.Mine ? noun ?? string.Empty : questItems ?? string.Empty);
            return true;
        }

        internal static void OnBossShared(Player player, long ownerId, Vector3 site, Vector3 point,
            string giverId, string prefabKey, string bossName, string fromName, string kindRaw, string items)
        {
            // A copy is only created where this player has no quest at the site, so repeated
            // shares do not duplicate it.
            if (FindNear(player, site) != null)
            {
                return;
            }
            if (!DvergrTowerQuest.AcceptSharedSite(player, site))
            {
                return;
            }
            QuestKind kind;
            // A missing or unknown kind is read as Kill.
            if (!Enum.TryParse(kindRaw ?? string.Empty, out kind))
            {
                kind = QuestKind.Kill;
            }
            // Mine quests carry the place name in the shared items argument. Every other kind
            // carries the supply list there.
            string questId = kind == QuestKind.Mine
                ? CreateRecord(player, QuestStatus.Active, point, site, ownerId, giverId, prefabKey, bossName, true, kind, null, items)
                : CreateRecord(player, QuestStatus.Active, point, site, ownerId, giverId, prefabKey, bossName, true, kind, items, null);
            if (BossQuestSettings.SitePinEnabled.Value)
            {
                DvergrTowerQuest.PlacePin(site);
            }
            RefreshBossPins(player);
            player.Message(MessageHud.MessageType.Center,
                FormatRecord(player, questId, BossQuestSettings.AcceptedMessage.Value));
            player.Message(MessageHud.MessageType.TopLeft,
                DvergrRedux.SharedMessage.Value.Replace("{player}", fromName)
                    .Replace("{title}", FormatRecord(player, questId, "{title}")));
            QuestTracker.InvalidateMarker();
            HaldorQuestPanel.RefreshIfOpen();
            DvergrRedux.Log.LogInfo(fromName + " shared the boss quest with you.");
        }

        // ----- Spawning ------------------------------------------------------

        // Called every quest tick: every running kill quest's creature is
        // created as soon as its spawn point's area is loaded.
        public static void Tick(Player player)
        {
            SyncWithWorld(player);
            CheckEmptySites(player);
            CheckMineSearchTimeout();
            CheckMines(player);
            RefreshBossPins(player);
            var awaitingCheck = new List<string>();
            foreach (string id in ReadIds(player))
            {
                if (StatusOf(player, id) == QuestStatus.Active
                    && KindOf(player, id) == QuestKind.Kill)
                {
                    awaitingCheck.Add(id);
                }
            }
            if (awaitingCheck.Count == 0)
            {
                return;
            }
            // The flag is set before the loop, so within a session only the first tick that finds
            // running kill quests asks the server.
            bool firstCheck = !existenceChecked;
            existenceChecked = true;
            foreach (string id in awaitingCheck)
            {
                if (firstCheck)
                {
                    RequestBossCheck(player, id);
                }
                // A quest the server reported missing has Spawned reset to "false", so it is
                // picked up here on the same or a later tick.
                if (Read(player, id, FieldSpawned) != "true")
                {
                    TrySpawnPending(player, id);
                }
            }
        }

        internal static void Reset(Player player)
        {
            foreach (string id in ReadIds(player))
            {
                RemoveRecord(player, id, true);
            }
            player.m_customData.Remove(IdsKey);
            player.m_customData.Remove(NextKey);
            player.m_customData.Remove(KnownKey);
            player.m_customData.Remove(OfferPrefabKey);
            player.m_customData.Remove(OfferNameKey);
            player.m_customData.Remove(OfferKindKey);
            player.m_customData.Remove(OfferItemsKey);
            player.m_customData.Remove(OfferMineKey);
            player.m_customData.Remove(OfferSiteKey);
            player.m_customData.Remove(OfferPlaceKey);
        }

        // Next login: check again whether the boss is still there.
        public static void OnPlayerGone()
        {
            existenceChecked = false;
        }

        // The boss may be outside this client's loaded area, so "it's not
        // here" can mean "too far away to know" rather than "it's gone".
        // The server is asked instead.
        private static void RequestBossCheck(Player player, string id)
        {
            if (Read(player, id, FieldSpawned) != "true")
            {
                return;
            }
            string bossRaw = Read(player, id, FieldBossId);
            ZDOID bossId;
            // TryParseZdoId expects "user;id". A record without one is never checked, so it can
            // never be respawned by this path.
            if (bossRaw == null || !TryParseZdoId(bossRaw, out bossId))
            {
                // Spawned by an older build that didn't record its id.
                // Nothing is known about it, so it's left alone.
                DvergrRedux.Log.LogInfo("The boss was spawned before its id was recorded, so it can't be checked for.");
                return;
            }
            DvergrNetwork.SendBossCheck(bossRaw);
        }

        // The server's answer: a boss that no longer exists is spawned again.
        public static void HandleBossCheck(string bossId, bool exists)
        {
            Player player = Player.m_localPlayer;
            if (player == null || exists)
            {
                return;
            }
            foreach (string id in ReadIds(player))
            {
                if (StatusOf(player, id) == QuestStatus.Active && Read(player, id, FieldBossId) == bossId)
                {
                    // Clearing Spawned and the boss id lets the next tick create the creature
                    // again.
                    Write(player, id, FieldSpawned, "false");
                    player.m_customData.Remove(Field(id, FieldBossId));
                    DvergrRedux.Log.LogInfo("The boss no longer exists in this world; it will be spawned again.");
                }
            }
        }

        // A boss died: every running kill quest of that owner at that site
        // is ready to turn in. Without a site key, all of the owner's are.
        public static void HandleBossDied(long ownerId, string siteKey)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            string owner = ownerId.ToString(CultureInfo.InvariantCulture);
            bool bySite = !string.IsNullOrEmpty(siteKey);
            foreach (string id in ReadIds(player))
            {
                if (Read(player, id, FieldOwner) != owner)
                {
                    continue;
                }
                if (bySite && Read(player, id, FieldSiteKey) != siteKey)
                {
                    continue;
                }
                if (StatusOf(player, id) == QuestStatus.Active && KindOf(player, id) == QuestKind.Kill)
                {
                    // Kill quests release their claim here, when the boss dies. TurnIn releases
                    // claims only for the other kinds.
                    ReleaseClaims(Read(player, id, FieldSiteKey));
                    OnBossKilled(player, id);
                    // With a site key, one record is enough. Without one, every running kill quest
                    // of that owner completes.
                    if (bySite)
                    {
                        return;
                    }
                }
            }
        }

        internal static string FormatZdoId(ZDOID id)
        {
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ";" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TryParseZdoId(string raw, out ZDOID id)
        {
            id = default(ZDOID);
            string[] parts = raw.Split(';');
            if (parts.Length != 2)
            {
                return false;
            }
            long user;
            uint localId;
            if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out user)
                || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out localId))
            {
                return false;
            }
            id = new ZDOID(user, localId);
            return true;
        }

        private static string ClaimKey(string siteKey, long owner)
        {
            return ClaimPrefix + siteKey + "_" + owner.ToString(CultureInfo.InvariantCulture);
        }

        private static bool TryFindClaim(string siteKey, out long owner)
        {
            owner = 0;
            if (string.IsNullOrEmpty(siteKey) || ZoneSystem.instance == null)
            {
                return false;
            }
            string stem = ClaimPrefix + siteKey + "_";
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (key.StartsWith(stem, StringComparison.Ordinal)
                    && long.TryParse(key.Substring(stem.Length), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out owner))
                {
                    return true;
                }
            }
            return false;
        }

        // Is there already a boss quest at this Dvergr site? It reads the
        // world's global keys, so it works on any client.
        internal static bool IsClaimedNear(Vector3 position)
        {
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            // Uses whichever radius is larger.
            float radius = Mathf.Max(DvergrRedux.SiteRadius.Value, SameSiteRadius);
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (!key.StartsWith(ClaimPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                // dvergrredux_boss_<x>_<z>_<owner>
                string[] parts = key.Substring(ClaimPrefix.Length).Split('_');
                float x;
                float z;
                // The claim's x and z are whole metres from SiteKeyOf. The match radius is the
                // larger of SiteRadius and SameSiteRadius, so a claim still matches when the giver
                // stands a little away from the rounded site point.
                if (parts.Length == 3
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z)
                    && DvergrTowerQuest.PlanarDistance(new Vector3(x, 0f, z), position) <= radius)
                {
                    return true;
                }
            }
            return false;
        }

        private static void ReleaseClaims(string siteKey)
        {
            if (string.IsNullOrEmpty(siteKey) || ZoneSystem.instance == null)
            {
                return;
            }
            string stem = ClaimPrefix + siteKey + "_";
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (key.StartsWith(stem, StringComparison.Ordinal))
                {
                    ZoneSystem.instance.RemoveGlobalKey(key);
                }
            }
        }

        private static void TrySpawnPending(Player player, string questId)
        {
            if (ZoneSystem.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            Vector3 target;
            if (!TryReadPosition(player, questId, FieldTarget, out target))
            {
                return;
            }

            // Only once the area is loaded, so ground height is real rather
            // than a guess.
            float groundHeight;
            // GetGroundHeight only succeeds once the zone is loaded. Until then the tick returns
            // and tries again.
            if (!ZoneSystem.instance.GetGroundHeight(target, out groundHeight))
            {
                return;
            }

            BossChoice choice;
            if (!TryParseChoice(Read(player, questId, FieldPrefab), out choice))
            {
                // Quests accepted by an older build chose here, and carry no
                // stored offer.
                var fallback = ParseChoices(BossQuestSettings.BossPrefab.Value, false);
                if (fallback.Count == 0)
                {
                    return;
                }
                choice = fallback[0];
            }

            // Another player's quest may already have put a creature here.
            // One per site: join theirs rather than spawning a second.
            string siteKey = Read(player, questId, FieldSiteKey);
            long holder;
            // Only another player's claim counts here. A player's own claim, set at accept time,
            // must not stop their own spawn.
            if (TryFindClaim(siteKey, out holder) && holder != player.GetPlayerID())
            {
                // The owner becomes the claim holder, so that holder's boss-died message completes
                // this record too.
                Write(player, questId, FieldOwner, holder.ToString(CultureInfo.InvariantCulture));
                Write(player, questId, FieldSpawned, "true");
                // No ZDO of this player's is tracked, so the first-tick existence check skips this
                // record.
                player.m_customData.Remove(Field(questId, FieldBossId));
                DvergrRedux.Log.LogInfo("Another player already has a creature at this site; joining their quest instead of spawning a second one.");
                return;
            }

            string prefab = choice.Prefab;
            GameObject bossPrefab = ZNetScene.instance.GetPrefab(prefab);
            if (bossPrefab == null)
            {
                if (!missingPrefabLogged)
                {
                    DvergrRedux.Log.LogWarning("Boss prefab '" + prefab + "' was not found. Check Boss Quest.BossPrefab.");
                    missingPrefabLogged = true;
                }
                return;
            }

            // Never on a roof, under an arch or inside another collider.
            // Retried for a while before falling back.
            Vector3 spawn;
            if (!TryFindClearSpawn(target, groundHeight, bossPrefab, out spawn))
            {
                int attempts;
                spawnRetries.TryGetValue(questId, out attempts);
                spawnRetries[questId] = attempts + 1;
                // Each failed tick counts once. The fallback spawn is used on the 15th failure,
                // and before that the tick simply returns to try again.
                if (attempts + 1 < MaxSpawnRetries)
                {
                    return;
                }
                // Not even the retries found clear ground: above the
                // accepted spot.
                spawn = new Vector3(target.x, groundHeight + SpawnHeightAboveGround + 3f, target.z);
                DvergrRedux.Log.LogWarning("No clear ground found near " + target + "; spawning above the ground there.");
            }
            // Cleared once a spawn goes ahead, so a later respawn of the same quest starts
            // counting from zero.
            spawnRetries.Remove(questId);

            Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            GameObject boss = UnityEngine.Object.Instantiate(bossPrefab, spawn, rotation);

            // Stars go through the game's own level-up, which is what sets
            // the creature's size and health.
            Character character = boss.GetComponent<Character>();
            if (character != null)
            {
                // Game levels are stars plus one: 0 stars is level 1 and 2 stars is level 3.
                character.SetLevel(choice.Stars + 1);
            }

            var view = boss.GetComponent<ZNetView>();
            ZDO zdo = view != null ? view.GetZDO() : null;
            if (zdo != null)
            {
                // Keeps the creature around for other players.
                zdo.Persistent = true;
                // Player ID rather than name, since names aren't unique.
                zdo.Set(BossTag, player.GetPlayerID());
                // Lets the death report name the site, so only that site's quest is completed.
                zdo.Set(SiteTag, Read(player, questId, FieldSiteKey) ?? string.Empty);
                // Stored so the server can later be asked whether this exact ZDO still exists.
                Write(player, questId, FieldBossId, FormatZdoId(zdo.m_uid));
            }
            else
            {
                player.m_customData.Remove(Field(questId, FieldBossId));
                DvergrRedux.Log.LogWarning("Spawned boss has no ZDO; completing the quest will not be detected.");
            }

            var creature = boss.GetComponent<MonsterAI>();
            if (creature != null)
            {
                // Keep it during the day, and make sure the game's
                // event-creature cleanup doesn't delete it.
                creature.SetDespawnInDay(false);
                // Both the component field and the ZDO flag are cleared, so the creature is not
                // treated as an event creature whichever copy is read.
                Traverse.Create(creature).Field("m_eventCreature").SetValue(false);
            }
            if (zdo != null)
            {
                zdo.Set(ZDOVars.s_eventCreature, false);
            }

            // The claim keeps other players from spawning a second creature
            // at this site.
            if (ZoneSystem.instance != null && !string.IsNullOrEmpty(siteKey))
            {
                // Set again at spawn time. A quest shared to this player spawns under this
                // player's ID, so the claim names them.
                ZoneSystem.instance.SetGlobalKey(ClaimKey(siteKey, player.GetPlayerID()));
            }

            Write(player, questId, FieldSpawned, "true");
            DvergrRedux.Log.LogInfo("Spawned '" + prefab + "' (" + choice.Stars + " star) at " + spawn + ".");
        }

        // A genuinely open spot near the accepted target. The walkable top
        // must not rise too far above the terrain (which keeps arches and
        // overhangs out), and the space above it must be free of anything
        // solid, so nothing can be rock, wall or roof.
        private static bool TryFindClearSpawn(Vector3 target, float groundHeight,
            GameObject prefab, out Vector3 spawn)
        {
            spawn = Vector3.zero;
            float radius = 0.8f;
            float bodyHeight = MaxRiseAboveGround;
            CapsuleCollider capsule = prefab.GetComponentInChildren<CapsuleCollider>();
            if (capsule != null)
            {
                // The larger horizontal scale is used so a wide creature is not fitted into a gap
                // that only suits its narrower side. The defaults of 0.8 m and 2.5 m are lower
                // bounds.
                float scale = Mathf.Max(prefab.transform.lossyScale.x, prefab.transform.lossyScale.z);
                radius = Mathf.Max(radius, capsule.radius * scale);
                bodyHeight = Mathf.Max(bodyHeight, capsule.height * prefab.transform.lossyScale.y);
            }

            int layerMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vegetation", "terrain");
            int blockers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vegetation");

            for (int attempt = 0; attempt < ClearSearchAttempts; attempt++)
            {
                float x;
                float z;
                if (attempt == 0)
                {
                    x = target.x;
                    z = target.z;
                }
                else
                {
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    // The search ring widens with each attempt. Attempt 1 is about 1.4 m out,
                    // attempt 15 is lerp(1, 12, 0.5) = 6.5 m, and attempt 29 is about 11.6 m.
                    // Attempt 0 is the target itself.
                    float distance = Mathf.Lerp(1f, ClearSearchRadius, attempt / (float)ClearSearchAttempts);
                    x = target.x + Mathf.Cos(angle) * distance;
                    z = target.z + Mathf.Sin(angle) * distance;
                }
                float groundHere = groundHeight;
                if (attempt > 0)
                {
                    // Away from the target the ground height has to come
                    // from the loaded zones.
                    if (!ZoneSystem.instance.GetGroundHeight(new Vector3(x, groundHeight, z), out groundHere))
                    {
                        continue;
                    }
                }
                // The top of whatever stands here, terrain included.
                float walkableTop = groundHere;
                RaycastHit carpet;
                // Casts from 60 m above the ground over 120 m, so it reaches 60 m below as well.
                // It finds the top surface of anything on the listed layers, terrain included.
                if (Physics.Raycast(new Vector3(x, groundHere + 60f, z), Vector3.down, out carpet, 120f, layerMask, QueryTriggerInteraction.Ignore))
                {
                    walkableTop = carpet.point.y;
                }
                // Rejects a top more than MaxRiseAboveGround (2.5 m) above the terrain. For
                // example, a roof 4 m up is skipped, while a 1 m rock is accepted.
                if (walkableTop - groundHere > MaxRiseAboveGround)
                {
                    continue;
                }
                // Never below the terrain itself.
                walkableTop = Mathf.Max(walkableTop, groundHere);
                // The clear space starts a body radius plus WaterMargin above the top, so the
                // capsule's lower sphere does not touch the surface the creature will stand on.
                Vector3 clearBottom = new Vector3(x, walkableTop + radius + WaterMargin, z);
                // At least as tall as the body height, and never shorter than a capsule made of
                // two spheres. For example, with radius 0.8 the top is at least 2.1 m above
                // walkableTop.
                Vector3 clearTop = new Vector3(x, walkableTop + Mathf.Max(bodyHeight, radius * 2f + WaterMargin), z);
                // No collider in the way, so it doesn't wedge between rocks
                // or spawn in an overhang.
                if (Physics.CheckCapsule(clearBottom, clearTop, radius + 0.4f,
                    blockers, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                spawn = new Vector3(x, walkableTop + SpawnHeightAboveGround, z);
                return true;
            }
            return false;
        }

        // ----- Killing the boss ----------------------------------------------

        // True for a Dvergr boss-quest boss, on whichever client has it.
        // The tag is a ZDO field, so every client sees it.
        public static bool IsBoss(Component component)
        {
            if (component == null)
            {
                return false;
            }
            var view = component.GetComponent<ZNetView>();
            var zdo = view != null ? view.GetZDO() : null;
            // A tag of 0 means the creature is not a quest boss. A missing ZDO also gives false.
            return zdo != null && zdo.GetLong(BossTag, 0L) != 0L;
        }

        // Runs when a creature dies. A boss death is sent on to its owner;
        // a kill at a place to clear is reported too.
        public static void OnCharacterDeath(Character character)
        {
            if (character == null || character is Player)
            {
                return;
            }
            var view = character.GetComponent<ZNetView>();
            var zdo = view != null ? view.GetZDO() : null;
            if (zdo == null)
            {
                return;
            }
            long ownerId = zdo.GetLong(BossTag, 0L);
            if (ownerId != 0L)
            {
                // A boss kill returns here, so it is never also counted as a kill at a place to
                // clear.
                DvergrNetwork.SendBossDied(ownerId, zdo.GetString(SiteTag, string.Empty));
                return;
            }
            // A kill is only counted when it is in one of the places a mine
            // quest asks to have cleared.
            Vector3 killedAt = character.transform.position;
            ClearPlace place;
            if (IsMineCreature(character)
                && IsPlaceLocation(Location.GetLocation(killedAt, true), out place))
            {
                // Only the position is sent. Each receiving client decides which of its own mine
                // quests the kill falls in.
                DvergrNetwork.SendMineKill(killedAt);
            }
        }

        // A hostile creature: not a player, not tamed, not a Dvergr.
        private static bool IsMineCreature(Character character)
        {
            return character != null && !character.IsPlayer()
                && !character.IsTamed() && character.m_faction != Character.Faction.Players
                && character.m_faction != Character.Faction.Dverger
                && character.GetComponent<MonsterAI>() != null;
        }

        // A hostile creature died at a place to clear: counted against each
        // running mine quest whose place it is, and only inside that place.
        public static void HandleMineKill(Vector3 position)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            string message = null;
            foreach (string id in ReadIds(player))
            {
                ClearPlace place;
                if (KindOf(player, id) != QuestKind.Mine
                    || StatusOf(player, id) != QuestStatus.Active
                    || !InPlace(player, id, position, out place))
                {
                    continue;
                }
                int kills = KillsOf(player, id) + 1;
                Write(player, id, FieldKills, kills.ToString(CultureInfo.InvariantCulture));
                // Kills keep counting past the target, but the progress message only shows while
                // kills are at or below it. Among several matching quests, the first one's message
                // is used.
                if (message == null && kills <= place.Kills)
                {
                    message = FormatRecord(player, id, QuestVarietySettings.MineProgressMessage.Value);
                }
            }
            if (message != null)
            {
                player.Message(MessageHud.MessageType.TopLeft, message);
            }
        }

        // A point is in the quest's place when it stands within that place's
        // own range of where the place was found, and indoors (or outdoors,
        // for places marked as such). The radius is read at every use so
        // changing the config applies to players already on a quest.
        private static bool InPlace(Player player, string id, Vector3 position, out ClearPlace place)
        {
            place = FindPlace(Read(player, id, FieldPlace));
            Vector3 anchor;
            if (!TryReadPosition(player, id, FieldTarget, out anchor))
            {
                return false;
            }
            // The anchor is the found place's position (FieldTarget), not the Dvergr site.
            float radius = place.Outdoor
                ? QuestVarietySettings.OutdoorRadius.Value : QuestVarietySettings.MineRadius.Value;
            if (DvergrTowerQuest.PlanarDistance(anchor, position) > radius)
            {
                return false;
            }
            // Interior and outdoor places are told apart by the same test. A point in an indoor
            // place must be inside, and a point in an outdoor place must be outside.
            return Character.InInterior(position) != place.Outdoor;
        }

        // Once enough kills are counted and the player stands in the place,
        // the quest is cleared when no hostile creature is left there.
        private static void CheckMines(Player player)
        {
            Vector3 playerPosition = player.transform.position;
            foreach (string id in ReadIds(player))
            {
                ClearPlace place;
                if (KindOf(player, id) != QuestKind.Mine
                    || StatusOf(player, id) != QuestStatus.Active
                    || !InPlace(player, id, playerPosition, out place)
                    || KillsOf(player, id) < place.Kills)
                {
                    continue;
                }
                if (AnyMineCreatureAlive(player, id))
                {
                    // The warning about creatures still in the place is shown once per quest. The
                    // Notified flag is never cleared here.
                    if (Read(player, id, FieldNotified) != "true")
                    {
                        Write(player, id, FieldNotified, "true");
                        player.Message(MessageHud.MessageType.TopLeft, FormatRecord(player, id, QuestVarietySettings.MineLurkingMessage.Value));
                    }
                    continue;
                }
                MarkMineCleared(player, id);
                // Other clients holding the same shared quest match on owner and site key in
                // HandleMineCleared.
                DvergrNetwork.SendMineCleared(Read(player, id, FieldOwner), Read(player, id, FieldSiteKey));
            }
        }

        // Counts only hostile creatures, so a Dvergr or a player's tame
        // can't keep the place "occupied" after the hostile ones are gone.
        private static bool AnyMineCreatureAlive(Player player, string id)
        {
            foreach (Character character in Character.GetAllCharacters())
            {
                ClearPlace place;
                if (IsMineCreature(character) && !character.IsDead()
                    && InPlace(player, id, character.transform.position, out place))
                {
                    return true;
                }
            }
            return false;
        }

        private static void MarkMineCleared(Player player, string id)
        {
            Write(player, id, FieldStatus, QuestStatus.ReadyToTurnIn.ToString());
            RefreshBossPins(player);
            player.Message(MessageHud.MessageType.Center, FormatRecord(player, id, QuestVarietySettings.MineReadyMessage.Value));
            QuestTracker.InvalidateMarker();
            HaldorQuestPanel.RefreshIfOpen();
            DvergrRedux.Log.LogInfo("The Infested Mine is cleared; the quest is ready to turn in.");
        }

        // Another player cleared a place: the same quest here, with the same
        // owner and site, is cleared too.
        public static void HandleMineCleared(string owner, string siteKey)
        {
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(owner))
            {
                return;
            }
            foreach (string id in ReadIds(player))
            {
                if (KindOf(player, id) == QuestKind.Mine
                    && StatusOf(player, id) == QuestStatus.Active
                    && Read(player, id, FieldOwner) == owner
                    && Read(player, id, FieldSiteKey) == siteKey)
                {
                    MarkMineCleared(player, id);
                }
            }
        }

        public static string Describe(Player player)
        {
            var shown = new List<string>();
            string completed = null;
            foreach (string id in ReadIds(player))
            {
                QuestStatus status = StatusOf(player, id);
                if (status == QuestStatus.Completed)
                {
                    completed = id;
                }
                else if (status != QuestStatus.Available)
                {
                    shown.Add(id);
                }
            }
            // Completed quests are shown only when nothing is running, and then only the last
            // completed one in id order.
            if (shown.Count == 0 && completed != null)
            {
                shown.Add(completed);
            }
            if (shown.Count == 0)
            {
                return null;
            }
            var text = new StringBuilder();
            for (int i = 0; i < shown.Count; i++)
            {
                if (i > 0)
                {
                    text.Append("\n\n");
                }
                string recordId = shown[i];
                QuestStatus status = StatusOf(player, recordId);
                QuestKind kind = KindOf(player, recordId);
                text.Append(DvergrTowerQuest.Highlight(FormatRecord(player, recordId, "{title}"), true)).Append("\n");
                bool ended = Read(player, recordId, FieldEnded) == "true";
                // An ended quest shows the field name "Ended" as its status label.
                string label = ended ? FieldEnded : DvergrTowerQuest.StatusLabel(status);
                text.Append(DvergrTowerQuest.Highlight("Status: " + label, false)).Append("\n\n");
                string template;
                if (ended)
                {
                    template = BossQuestSettings.EmptySiteLogText.Value;
                }
                else if (status == QuestStatus.Active)
                {
                    template = ObjectiveTemplate(kind);
                }
                else if (status == QuestStatus.ReadyToTurnIn)
                {
                    template = ReadyObjectiveTemplate(kind);
                }
                else
                {
                    template = CompletedTemplate(kind);
                }
                text.Append(FormatRecord(player, recordId, template));
            }
            return text.ToString();
        }

        private static void CheckEmptySites(Player player)
        {
            string emptyId = DvergrRedux.AbandonEnabled.Value ? FindEmptySite(player) : null;
            // The timer only runs while the same quest stays empty on consecutive ticks. Any
            // change, or a tick with none, restarts it.
            if (emptyId == null || emptyId != emptySiteId)
            {
                emptySiteId = emptyId;
                emptySiteSince = emptyId == null ? -1f : Time.unscaledTime;
                return;
            }
            // For example, with a 60 s delay the quest ends on the first tick at least 60 s after
            // its site was first seen empty.
            if (Time.unscaledTime - emptySiteSince < DvergrRedux.AbandonDelaySeconds.Value)
            {
                return;
            }

            emptySiteId = null;
            emptySiteSince = -1f;
            EndAtEmptySite(player, emptyId);
        }

        private static string FindEmptySite(Player player)
        {
            foreach (string id in ReadIds(player))
            {
                QuestStatus status = StatusOf(player, id);
                if (status != QuestStatus.Active && status != QuestStatus.ReadyToTurnIn)
                {
                    continue;
                }
                Vector3 site;
                if (!TryReadPosition(player, id, FieldSite, out site))
                {
                    continue;
                }
                // Only judged while the player is at the site, where the Dvergr there are loaded.
                // From far away, absent Dvergr cannot be told from dead ones.
                if (DvergrTowerQuest.PlanarDistance(player.transform.position, site)
                        > DvergrRedux.AbandonArrivalRadius.Value
                    || DvergrTowerQuest.AnyDvergrNear(site, DvergrRedux.SiteRadius.Value))
                {
                    continue;
                }
                return id;
            }
            return null;
        }

        // The last Dvergr at this site is dead: there's nothing to return
        // to, so the quest ends. Only the quest's owner removes a boss still
        // alive and releases the site's claim.
        private static void EndAtEmptySite(Player player, string id)
        {
            // Shared copies end only locally. The boss and the claim are left to the owner's
            // client.
            bool owned = Read(player, id, FieldOwner)
                == player.GetPlayerID().ToString(CultureInfo.InvariantCulture);
            string bossRaw = Read(player, id, FieldBossId);
            if (owned && StatusOf(player, id) == QuestStatus.Active && bossRaw != null)
            {
                DvergrNetwork.SendBossRemove(bossRaw);
            }
            if (owned)
            {
                ReleaseClaims(Read(player, id, FieldSiteKey));
            }
            // Ended is set as well as Completed, so Describe can tell a quest that ended at an
            // empty site from one that was turned in.
            Write(player, id, FieldStatus, QuestStatus.Completed.ToString());
            Write(player, id, FieldEnded, "true");
            RefreshBossPins(player);
            player.Message(MessageHud.MessageType.Center, Format(BossQuestSettings.EmptySiteMessage.Value, Read(player, id, FieldName)));
            QuestTracker.InvalidateMarker();
            HaldorQuestPanel.RefreshIfOpen();
            Vector3 site;
            if (TryReadPosition(player, id, FieldSite, out site))
            {
                DvergrRedux.Log.LogInfo("Every Dvergr at the site at " + site + " is dead; the boss quest there has ended.");
            }
        }

        // ----- The map pin ---------------------------------------------------

        // A pin where the quest has a destination: the creature's spot or
        // the place to clear.
        private static bool WantsBossPin(Player player, string id)
        {
            QuestKind kind = KindOf(player, id);
            // Settled at the site itself, so there is nothing to pin.
            if (kind == QuestKind.Supply)
            {
                return false;
            }
            if (kind == QuestKind.Mine)
            {
                return QuestVarietySettings.MinePinEnabled.Value
                    && StatusOf(player, id) == QuestStatus.Active;
            }
            if (!BossQuestSettings.PinEnabled.Value)
            {
                return false;
            }
            QuestStatus status = StatusOf(player, id);
            return status == QuestStatus.Active
                || (status == QuestStatus.ReadyToTurnIn && !BossQuestSettings.RemovePinOnKill.Value);
        }

        private static void RefreshBossPins(Player player)
        {
            Minimap map = Minimap.instance;
            // A new Minimap instance starts without this mod's pins, so the references held for
            // the old one are dropped.
            if (map != bossPinsMap)
            {
                bossPins.Clear();
                bossPinsMap = map;
            }
            if (map == null || player == null)
            {
                return;
            }
            List<Minimap.PinData> mapPins = MapPins(map);
            var ids = ReadIds(player);
            RemoveSavedBossPins(player, ids, mapPins);

            var wanted = new HashSet<string>();
            foreach (string id in ids)
            {
                if (WantsBossPin(player, id))
                {
                    wanted.Add(id);
                }
            }
            var drop = new List<string>();
            foreach (var pin in bossPins)
            {
                // A pin removed from the map elsewhere is forgotten here, so it is added again
                // below if still wanted.
                if (!wanted.Contains(pin.Key) || !mapPins.Contains(pin.Value))
                {
                    drop.Add(pin.Key);
                }
            }
            foreach (string id in drop)
            {
                ForgetBossPin(id);
            }
            foreach (string id in wanted)
            {
                if (bossPins.ContainsKey(id))
                {
                    continue;
                }
                Vector3 position;
                if (!TryReadPosition(player, id, FieldTarget, out position))
                {
                    continue;
                }
                bool mine = KindOf(player, id) == QuestKind.Mine;
                string name = mine
                    ? FormatRecord(player, id, QuestVarietySettings.MinePinName.Value)
                    : Format(BossQuestSettings.PinName.Value, Read(player, id, FieldName));
                Minimap.PinType type = mine
                    ? QuestVarietySettings.MinePinType.Value : BossQuestSettings.PinType.Value;
                Minimap.PinData pin = map.AddPin(position, type, name,
                    false, false, 0, default(PlatformUserID));
                if (pin != null)
                {
                    bossPins[id] = pin;
                }
            }
        }

        // Saved pins an older build left at a kill quest's spot are
        // removed, so the live pin isn't doubled.
        private static void RemoveSavedBossPins(Player player, List<string> ids, List<Minimap.PinData> mapPins)
        {
            var points = new List<Vector3>();
            foreach (string id in ids)
            {
                Vector3 position;
                if (KindOf(player, id) == QuestKind.Kill && TryReadPosition(player, id, FieldTarget, out position))
                {
                    points.Add(position);
                }
            }
            if (points.Count == 0)
            {
                return;
            }
            var stale = new List<Minimap.PinData>();
            foreach (Minimap.PinData pin in mapPins)
            {
                if (pin.m_save && pin.m_type == BossQuestSettings.PinType.Value)
                {
                    foreach (Vector3 point in points)
                    {
                        // A saved pin of the boss pin type within 5 m of a kill quest's spot is
                        // taken to be a leftover and removed.
                        if (Utils.DistanceXZ(pin.m_pos, point) < 5f)
                        {
                            stale.Add(pin);
                            break;
                        }
                    }
                }
            }
            foreach (Minimap.PinData pin in stale)
            {
                Minimap.instance.RemovePin(pin);
            }
        }

        private static void ForgetBossPin(string id)
        {
            Minimap.PinData pin;
            if (!bossPins.TryGetValue(id, out pin))
            {
                return;
            }
            if (Minimap.instance != null)
            {
                Minimap.instance.RemovePin(pin);
            }
            bossPins.Remove(id);
        }

        // ----- Killing the boss ----------------------------------------------

        private static void OnBossKilled(Player player, string id)
        {
            Write(player, id, FieldStatus, QuestStatus.ReadyToTurnIn.ToString());
            RefreshBossPins(player);
            player.Message(MessageHud.MessageType.Center, Format(BossQuestSettings.ReadyMessage.Value, Read(player, id, FieldName)));
            QuestTracker.InvalidateMarker();
            DvergrRedux.Log.LogInfo("The boss is dead; the quest is ready to turn in.");
        }

        // ----- Turning in ----------------------------------------------------

        // Turns in the quest the dialog is showing: a supply quest hands
        // over the items, any other quest needs its goal met first.
        public static bool TurnIn(Player player, Character giver)
        {
            string id = FindFor(player, giver);
            if (id == null)
            {
                return false;
            }
            QuestKind kind = KindOf(player, id);
            QuestStatus status = StatusOf(player, id);
            // Supply quests are turned in while still Active, and taking the items is the goal.
            // Every other kind must already be ReadyToTurnIn.
            if (kind == QuestKind.Supply && status == QuestStatus.Active)
            {
                if (!TakeSupplies(player, id))
                {
                    return false;
                }
            }
            else if (status != QuestStatus.ReadyToTurnIn)
            {
                return false;
            }
            Write(player, id, FieldStatus, QuestStatus.Completed.ToString());
            // Kill quests release their claim when the boss dies, so only Mine and Supply quests
            // release it here.
            if (kind != QuestKind.Kill
                && Read(player, id, FieldOwner)
                    == player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
            {
                ReleaseClaims(Read(player, id, FieldSiteKey));
            }
            RefreshBossPins(player);
            Vector3 friendPoint = giver != null ? giver.transform.position : player.transform.position;
            Vector3 recordSite;
            // The recorded site is preferred, so friendship is granted to the site even when the
            // giver has wandered off.
            if (TryReadPosition(player, id, FieldSite, out recordSite))
            {
                friendPoint = recordSite;
            }
            DvergrFriendship.Grant(player, friendPoint);
            player.Message(MessageHud.MessageType.Center, FormatRecord(player, id, BossQuestSettings.CompletedMessage.Value));
            if (BossQuestSettings.FriendshipEnabled.Value)
            {
                player.Message(MessageHud.MessageType.TopLeft, BossQuestSettings.FriendlyMessage.Value);
            }
            DvergrRedux.Log.LogInfo(kind + " quest turned in.");
            return true;
        }

        public static void RememberGiver(Player player, Character giver)
        {
            string id = FindFor(player, giver);
            if (id != null)
            {
                Write(player, id, FieldGiver, FormatZdoId(giver.GetZDOID()));
            }
        }

        // Whether this character gave the player a quest that is still
        // running.
        public static bool IsRememberedGiver(Player player, Character character)
        {
            ZDOID id = character.GetZDOID();
            foreach (string qid in ReadIds(player))
            {
                QuestStatus status = StatusOf(player, qid);
                if (status != QuestStatus.Active && status != QuestStatus.ReadyToTurnIn)
                {
                    continue;
                }
                string raw = Read(player, qid, FieldGiver);
                ZDOID other;
                if (!string.IsNullOrEmpty(raw) && TryParseZdoId(raw, out other)
                    && id.UserID == other.UserID && id.ID == other.ID)
                {
                    return true;
                }
            }
            return false;
        }

        // Random spot between the configured distances from the Dvergr,
        // ground height fetched from the world generator (same approach as
        // the tower quest, so no loaded zone is needed).
        private static bool TryPickSpawnPoint(Vector3 origin, out Vector3 point)
        {
            point = Vector3.zero;
            WorldGenerator generator = WorldGenerator.instance;
            // The min and max settings are read in either order, so swapped values still give a
            // valid range.
            float minDistance = Mathf.Min(BossQuestSettings.MinSpawnDistance.Value, BossQuestSettings.MaxSpawnDistance.Value);
            float maxDistance = Mathf.Max(BossQuestSettings.MinSpawnDistance.Value, BossQuestSettings.MaxSpawnDistance.Value);
            Heightmap.Biome biome = generator.GetBiome(origin);
            bool sameBiomeOnly = BossQuestSettings.SameBiomeOnly.Value;

            for (int attempt = 0; attempt < BossQuestSettings.SpawnAttempts.Value; attempt++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float distance = UnityEngine.Random.Range(minDistance, maxDistance);
                float x = origin.x + Mathf.Cos(angle) * distance;
                float z = origin.z + Mathf.Sin(angle) * distance;
                float height = generator.GetHeight(x, z);
                // At or below the water line.
                if (height <= 30.5f)
                {
                    continue;
                }
                if (sameBiomeOnly && generator.GetBiome(new Vector3(x, height, z)) != biome)
                {
                    continue;
                }
                // Raised 1 m above the generated height. The exact ground is settled again when
                // the creature spawns.
                point = new Vector3(x, height + 1f, z);
                return true;
            }
            return false;
        }

        private struct BossChoice
        {
            public string Prefab;
            public int Stars;
        }

        private struct ClearPlace
        {
            public string Prefab;
            public int Kills;
            public string Display;
            public bool Outdoor;
        }

        private struct SupplyNeed
        {
            public string Prefab;
            public int Amount;
        }
    }
}
