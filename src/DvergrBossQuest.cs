/*
 * Keeps a player's Dvergr quests (kill a rolled creature, clear a mining place, bring supplies) as
 * flat string entries in Player.m_customData. Each entry is keyed by a shared prefix, a numeric
 * record id and a field name, and a comma list of ids plus a counter keep the records enumerable.
 * Offers are rolled per site into separate offer keys until a quest is taken, while site claims
 * live in ZoneSystem global keys so other players see a site as taken. Tick runs the local
 * player's checks for empty sites, mining progress, pins and pending boss spawns. Boss creatures
 * carry the owner's id in a ZDO tag, and their deaths and mining-place kills are reported over
 * DvergrNetwork.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Per-player quests a Dvergr hands out at their site: kill a rolled creature, clear a mining
    /// place, or bring supplies. Each quest is a record in Player.m_customData under
    /// DvergrRedux.Quest.dvergr_boss.&lt;id&gt;.*, so several Dvergr sites can have quests at once.
    /// A quest whose site has no Dvergr left ends after a delay; a finished quest makes the site friendly.
    /// </summary>
    internal static partial class DvergrBossQuest
    {
        /// <summary>
        /// Every key written to m_customData here starts with this prefix: record fields add
        /// "&lt;id&gt;.&lt;field&gt;" through Field, and the list, counter and offer keys add a
        /// fixed suffix.
        /// </summary>
        private const string Prefix = "DvergrRedux.Quest.dvergr_boss.";
        /// <summary>
        /// Holds the comma-separated ids of live records. WriteIds deletes the key rather than
        /// storing an empty string when the list empties.
        /// </summary>
        private const string IdsKey = Prefix + "Ids";
        /// <summary>
        /// Counter read and advanced by NewId, so ids are not reused while it exists. Reset removes
        /// it, and numbering then restarts at 1.
        /// </summary>
        private const string NextKey = Prefix + "Next";
        /// <summary>
        /// The fields RemoveRecord deletes for one id. A field written through Write but missing
        /// here would stay in m_customData after its record is removed.
        /// </summary>
        private static readonly string[] AllFields =
        {
            FieldStatus, FieldTarget, FieldSite, FieldSiteKey, FieldSpawned, FieldBossId,
            FieldGiver, FieldPrefab, FieldName, FieldOwner, FieldEnded,
            FieldKind, FieldItems, FieldKills, FieldNotified, FieldPlace
        };

        // Sites the player has found or got shared, remembered by position
        private const string KnownKey = Prefix + "Known";

        // Boss rolled for the next offer, stored as prefab;stars
        private const string OfferPrefabKey = Prefix + "Prefab";

        /// <summary>Name of the boss a quest is for: a quest record's name when those are resolved, otherwise the boss on offer.</summary>
        internal static string CurrentBossName()
        {
            string offerName;
            // Format sets nameOverride only for the duration of one template expansion. Outside it
            // the stored offer name is used, and "creature" when there is no local player or the
            // name is empty.
            if (!string.IsNullOrEmpty(nameOverride))
            {
                return nameOverride;
            }
            Player player = Player.m_localPlayer;
            return player != null && player.m_customData.TryGetValue(OfferNameKey, out offerName) && offerName.Length > 0
                ? offerName
                : "creature";
        }

        // Templates reach the boss name through the boss tokens, so any template or text file can use them
        private static string Format(string template, string bossName)
        {
            // The static override lets token expansion inside BossQuestSettings.Format reach this
            // boss name through CurrentBossName. The finally block clears it even when formatting
            // throws, so later calls fall back to the offer name.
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
        private const string OfferNameKey = Prefix + "Name";
        private const string OfferKindKey = Prefix + "OfferKind"; // QuestKind rolled for the next quest
        private const string OfferItemsKey = Prefix + "OfferItems"; // supply items rolled for the next quest

        // Mining offers search the closest place through discover requests; the found place and the
        // site the offer was rolled for are stored here
        private const string OfferMineKey = Prefix + "OfferMine";
        private const string OfferSiteKey = Prefix + "OfferSite";
        private const string OfferPlaceKey = Prefix + "OfferPlace";

        private const string MineTagPrefix = "DvergrReduxMine|";
        /// <summary>
        /// ZDO long on spawned quest bosses holding the owning player's id. IsBoss and
        /// OnCharacterDeath treat any nonzero value as a quest boss.
        /// </summary>
        private const string BossTag = "DvergrRedux_BossFor";
        /// <summary>
        /// ZDO string on the boss holding its site key; OnCharacterDeath passes it along with the
        /// death report.
        /// </summary>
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
        /// <summary>
        /// Lift above the found ground added to every spawn point by TryFindClearSpawn and
        /// TryPickSpawnPoint.
        /// </summary>
        private const float SpawnHeightAboveGround = 1f;
        /// <summary>
        /// Extra height above sea level a spawn candidate must exceed in TryPickSpawnPoint.
        /// </summary>
        private const float WaterMargin = 0.5f;

        // Boss sites closer than this share quest pins, and the source Location volumes at one site too
        private const float SameSiteRadius = 15f;

        /// <summary>
        /// Builds a record key, e.g. id "3" and "Status" give
        /// "DvergrRedux.Quest.dvergr_boss.3.Status".
        /// </summary>
        private static string Field(string id, string name)
        {
            return Prefix + id + "." + name;
        }

        /// <summary>
        /// Null means the field was never written; every caller below treats null as "use the
        /// default".
        /// </summary>
        private static string Read(Player player, string id, string name)
        {
            string value;
            return player.m_customData.TryGetValue(Field(id, name), out value) ? value : null;
        }

        private static void Write(Player player, string id, string name, string value)
        {
            player.m_customData[Field(id, name)] = value;
        }

        /// <summary>
        /// Records without a Kind field, such as those made by MigrateLegacy, which never writes
        /// one, or with an unparseable value count as kill quests.
        /// </summary>
        private static QuestKind KindOf(Player player, string id)
        {
            string raw = Read(player, id, FieldKind);
            QuestKind kind;
            return raw != null && Enum.TryParse(raw, out kind) ? kind : QuestKind.Kill;
        }

        // The kind rolled for the next quest
        private static QuestKind OfferKind(Player player)
        {
            string raw;
            QuestKind kind;
            return player.m_customData.TryGetValue(OfferKindKey, out raw) && Enum.TryParse(raw, out kind)
                ? kind
                : QuestKind.Kill;
        }

        /// <summary>
        /// A missing or unparseable status reads as Available, which Entries skips and which Tick
        /// never counts as an active kill quest.
        /// </summary>
        private static QuestStatus StatusOf(Player player, string id)
        {
            string raw = Read(player, id, FieldStatus);
            QuestStatus status;
            return raw != null && Enum.TryParse(raw, out status) ? status : QuestStatus.Available;
        }

        private static bool TryReadPosition(Player player, string id, string name, out Vector3 position)
        {
            // The out value is zero whenever the field is missing or fails to parse, so callers
            // must check the return value.
            position = Vector3.zero;
            string raw = Read(player, id, name);
            return raw != null && DvergrTowerQuest.TryParsePosition(raw, out position);
        }

        /// <summary>Stable key for a quest site: its position rounded onto a meter grid.</summary>
        private static string SiteKeyOf(Vector3 site)
        {
            // Only x and z are used and each is rounded to the nearest meter, e.g. (102.6, 40,
            // -7.4) gives "103_-7". Claim keys embed this string, so IsClaimedNear can read the
            // position back.
            return Mathf.RoundToInt(site.x).ToString(CultureInfo.InvariantCulture)
                + "_" + Mathf.RoundToInt(site.z).ToString(CultureInfo.InvariantCulture);
        }

        #region Quest records

        private static List<string> ReadIds(Player player)
        {
            // Runs the migration before every listing, so a quest in the older format becomes a
            // normal record before anyone enumerates the ids.
            MigrateLegacy(player);
            List<string> ids = new List<string>();
            string raw;
            if (player.m_customData.TryGetValue(IdsKey, out raw))
            {
                // Empty parts, as from a trailing or doubled comma, are skipped. The returned list
                // is new, so callers may add or remove ids and pass it to WriteIds.
                foreach (string part in raw.Split(','))
                {
                    if (part.Length > 0)
                    {
                        ids.Add(part);
                    }
                }
            }
            return ids;
        }

        private static void WriteIds(Player player, List<string> ids)
        {
            if (ids.Count == 0)
            {
                player.m_customData.Remove(IdsKey);
            }
            else
            {
                player.m_customData[IdsKey] = string.Join(",", ids.ToArray());
            }
        }

        private static string NewId(Player player)
        {
            int next = 1;
            string raw;
            if (player.m_customData.TryGetValue(NextKey, out raw))
            {
                // A failed parse sets next to 0, which the check below raises to 1, so a damaged
                // counter restarts at 1 instead of throwing.
                int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out next);
            }
            if (next < 1)
            {
                next = 1;
            }
            // The next id is stored before this one is returned. For example, a stored "5" returns
            // "5" and leaves "6".
            player.m_customData[NextKey] = (next + 1).ToString(CultureInfo.InvariantCulture);
            return next.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Folds a quest written in the older single-quest format into the lists as a new record.</summary>
        private static void MigrateLegacy(Player player)
        {
            string rawStatus = TakeLegacy(player, FieldStatus);
            // No legacy status means nothing to migrate; this is the common path on every ReadIds
            // call.
            if (rawStatus == null)
            {
                return;
            }
            string rawTarget = TakeLegacy(player, FieldTarget);
            string rawSpawned = TakeLegacy(player, FieldSpawned);
            string bossId = TakeLegacy(player, FieldBossId);
            string giverId = TakeLegacy(player, FieldGiver);
            string shared = TakeLegacy(player, "SharedOwner");

            QuestStatus status;
            // An unparseable or Available legacy status produces no record.
            if (!Enum.TryParse(rawStatus, out status) || status == QuestStatus.Available)
            {
                return;
            }

            Vector3 target = Vector3.zero;
            if (rawTarget != null)
            {
                DvergrTowerQuest.TryParsePosition(rawTarget, out target);
            }
            Vector3 site;
            // The legacy site is the tower quest's target when one is stored; otherwise the legacy
            // target point stands in as the site.
            if (!DvergrTowerQuest.TryGetTarget(player, out site))
            {
                site = target;
            }

            // Prefab and name come from the current offer keys, because the older format kept the
            // boss only there.
            string prefab;
            player.m_customData.TryGetValue(OfferPrefabKey, out prefab);
            string name;
            player.m_customData.TryGetValue(OfferNameKey, out name);

            string id = NewId(player);
            Write(player, id, FieldStatus, status.ToString());
            Write(player, id, FieldTarget, DvergrTowerQuest.FormatPosition(target));
            Write(player, id, FieldSite, DvergrTowerQuest.FormatPosition(site));
            Write(player, id, FieldSiteKey, SiteKeyOf(site));
            Write(player, id, FieldSpawned, rawSpawned ?? "false");
            if (bossId != null)
            {
                Write(player, id, FieldBossId, bossId);
            }
            Write(player, id, FieldGiver, giverId ?? string.Empty);
            Write(player, id, FieldPrefab, prefab ?? string.Empty);
            Write(player, id, FieldName, name ?? string.Empty);
            // The legacy shared owner wins; otherwise the local player owns the migrated quest.
            Write(player, id, FieldOwner, shared ?? player.GetPlayerID().ToString(CultureInfo.InvariantCulture));
            string raw;
            // IdsKey is appended to directly instead of through ReadIds, which itself calls this
            // method.
            player.m_customData.TryGetValue(IdsKey, out raw);
            player.m_customData[IdsKey] = string.IsNullOrEmpty(raw) ? id : raw + "," + id;
        }

        /// <summary>
        /// Creates a full quest record and adds it to the id list.
        /// </summary>
        private static string CreateRecord(Player player, QuestStatus status, Vector3 point,
            Vector3 site, long owner, string giverId, string prefab, string name, bool spawned,
            QuestKind kind = QuestKind.Kill, string items = null, string place = null)
        {
            // Place and Items are written only when non-empty, so a kill quest has neither field
            // and readers get null for them.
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

            // Adding the id through ReadIds also runs the legacy migration first, so a migrated
            // record and this one both end up in the list.
            List<string> ids = ReadIds(player);
            ids.Add(id);
            WriteIds(player, ids);
            return id;
        }

        private static void RemoveRecord(Player player, string id, bool removeBoss)
        {
            // Must run before the boss record is removed: the pin is tracked by this id
            ForgetBossPin(id);

            // A boss removal is sent only when asked and when the record has a spawned boss id.
            string bossId = Read(player, id, FieldBossId);
            if (removeBoss && bossId != null)
            {
                DvergrNetwork.SendBossRemove(bossId);
            }
            // Only the record's owner releases the site's claims; owner ids are compared as
            // invariant decimal strings, the same form CreateRecord writes.
            if (removeBoss && Read(player, id, FieldOwner) == player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
            {
                ReleaseClaims(Read(player, id, FieldSiteKey));
            }
            // Deletes the record's fields but leaves its id in IdsKey, so the caller must drop the
            // id from the list itself, as Reset does by removing the whole list.
            foreach (string field in AllFields)
            {
                player.m_customData.Remove(Field(id, field));
            }
        }

        private const int RankReadyToTurnIn = 3;
        private const int RankActive = 2;
        private const int RankCompleted = 1;
        private const int RankOther = 0;

        /// <summary>
        /// Orders statuses by urgency: a quest ready to turn in outranks an active one, which
        /// outranks a completed one, and any other status ranks 0.
        /// </summary>
        private static int Rank(QuestStatus status)
        {
            switch (status)
            {
                case QuestStatus.ReadyToTurnIn:
                    return RankReadyToTurnIn;
                case QuestStatus.Active:
                    return RankActive;
                case QuestStatus.Completed:
                    return RankCompleted;
                default:
                    return RankOther;
            }
        }

        /// <summary>Any record already tracking this site, so freshly found sites can't spawn duplicate quests.</summary>
        private static string FindNear(Player player, Vector3 site)
        {
            // Returns the first record, in id-list order, whose site is closer than 15 m in the
            // plane; records without a parsable site are skipped.
            foreach (string id in ReadIds(player))
            {
                Vector3 other;
                if (TryReadPosition(player, id, FieldSite, out other)
                    && DvergrTowerQuest.PlanarDistance(other, site) < SameSiteRadius)
                {
                    return id;
                }
            }
            return null;
        }

        #endregion

        #region Quest sites

        private static void WriteKnown(Player player, List<Vector3> sites)
        {
            // Sites are stored as formatted positions joined by '|'; an empty list deletes the
            // key.
            if (sites.Count == 0)
            {
                player.m_customData.Remove(KnownKey);
                return;
            }
            List<string> parts = new List<string>();
            foreach (Vector3 site in sites)
            {
                parts.Add(DvergrTowerQuest.FormatPosition(site));
            }
            player.m_customData[KnownKey] = string.Join("|", parts.ToArray());
        }

        /// <summary>One shared site per 15 m spot: every location of the same Dvergr colony counts as one.</summary>
        private static bool RememberSite(Player player, Vector3 site)
        {
            // Returns true only when the site is new. For example, with a site known at x=0 and a
            // new one at x=10 on the same z, 10 < 15, so nothing is stored and false is returned.
            List<Vector3> sites = ReadKnown(player);
            foreach (Vector3 known in sites)
            {
                if (DvergrTowerQuest.PlanarDistance(known, site) < SameSiteRadius)
                {
                    return false;
                }
            }
            sites.Add(site);
            WriteKnown(player, sites);
            return true;
        }

        /// <summary>The quest site within arrival range of the player, built or remembered.</summary>
        private static bool TryFindKnownSiteNear(Player player, out Vector3 site)
        {
            site = Vector3.zero;
            // The first remembered site within AbandonArrivalRadius wins; the bound is inclusive,
            // unlike the 15 m same-site test.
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

        /// <summary>The site a standing player is on, only when a quest could be taken there.</summary>
        internal static bool TryFindBossOnlySite(Player player, out Vector3 site)
        {
            site = Vector3.zero;
            Vector3 found;
            // A configured location around the player is tried first; remembered sites only count
            // when none is found.
            if (!TryFindSiteNear(player.transform.position, out found) && !TryFindKnownSiteNear(player, out found))
            {
                return false;
            }
            // A friendly site offers no quest anymore
            if (DvergrFriendship.IsNearFriendlySite(found, SameSiteRadius))
            {
                return false;
            }
            // A site that already has a quest or a claim offers no other
            if (FindNear(player, found) != null || IsClaimedNear(found))
            {
                return false;
            }
            // Even a free, unfriendly site offers a quest only while at least one Dvergr is within
            // SiteRadius of it.
            if (!DvergrTowerQuest.AnyDvergrNear(found, DvergrRedux.SiteRadius.Value))
            {
                return false;
            }
            // Remember the site and share it with the other players
            if (RememberSite(player, found))
            {
                DvergrTowerQuest.PlacePin(found);
                DvergrNetwork.SendSiteFound(player, found);
            }
            site = found;
            return true;
        }

        /// <summary>A configured Dvergr or boss-only location within arrival range of the position,
        /// even while no Dvergr from it is alive.</summary>
        private static bool TryFindSiteNear(Vector3 position, out Vector3 sitePosition)
        {
            sitePosition = Vector3.zero;
            // Both name lists are checked together, so a boss-only location is found the same way
            // as a Dvergr location.
            string[] names = (DvergrRedux.DvergrLocationNames.Value + "," + DvergrRedux.BossOnlyLocationNames.Value).Split(',');
            float radius = DvergrRedux.AbandonArrivalRadius.Value;
            // Probes the position itself and four points one radius away along x and z, so a
            // location registered for a neighbouring spot can still be found. Its center must
            // still lie within the radius of the original position.
            foreach (Vector3 probe in new[]
            {
                position,
                position + new Vector3(radius, 0f, 0f),
                position + new Vector3(-radius, 0f, 0f),
                position + new Vector3(0f, 0f, radius),
                position + new Vector3(0f, 0f, -radius)
            })
            {
                Location zone = Location.GetZoneLocation(probe);
                if (zone == null)
                {
                    continue;
                }
                // Instantiated objects carry a "(Clone)" suffix, which is removed before the
                // case-insensitive match with the trimmed configured names.
                string zoneName = zone.gameObject.name.Replace("(Clone)", string.Empty).Trim();
                bool configured = false;
                foreach (string name in names)
                {
                    if (string.Equals(name.Trim(), zoneName, StringComparison.OrdinalIgnoreCase))
                    {
                        configured = true;
                        break;
                    }
                }
                if (!configured)
                {
                    continue;
                }
                if (DvergrTowerQuest.PlanarDistance(zone.transform.position, position) > radius)
                {
                    continue;
                }
                sitePosition = zone.transform.position;
                return true;
            }
            return false;
        }

        /// <summary>Every known Dvergr site of this player, planar-deduplicated: friendly sites,
        /// remembered sites, quest sites and the tower quest's target.</summary>
        internal static List<Vector3> FoundSites(Player player)
        {
            // Collected in a fixed order: friendly sites, remembered sites, quest sites, then the
            // tower target. The dedupe below keeps the first of any group closer than 15 m, so
            // earlier sources win.
            List<Vector3> sites = new List<Vector3>(DvergrFriendship.Sites);
            sites.AddRange(ReadKnown(player));
            foreach (string id in ReadIds(player))
            {
                Vector3 site;
                if (TryReadPosition(player, id, FieldSite, out site))
                {
                    sites.Add(site);
                }
            }
            Vector3 towerTarget;
            // The tower target counts only while the tower quest is not Available.
            if (DvergrTowerQuest.GetStatus(player) != QuestStatus.Available
                && DvergrTowerQuest.TryGetTarget(player, out towerTarget))
            {
                sites.Add(towerTarget);
            }

            List<Vector3> deduped = new List<Vector3>();
            foreach (Vector3 site in sites)
            {
                bool duplicate = false;
                foreach (Vector3 other in deduped)
                {
                    if (DvergrTowerQuest.PlanarDistance(other, site) < SameSiteRadius)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    deduped.Add(site);
                }
            }
            return deduped;
        }

        internal static bool HasQuestNear(Player player, Vector3 site)
        {
            // A marked site counts even before its Dvergr are spawned, so known locations never get a
            // second quest on top of the first one
            return FindNear(player, site) != null || IsClaimedNear(site);
        }

        /// <summary>Every tracked site of this player: ready quests turn in, supply runs point at
        /// their site until they are fulfilled.</summary>
        internal static List<Vector3> TurnInSites(Player player)
        {
            List<Vector3> sites = new List<Vector3>();
            foreach (string id in ReadIds(player))
            {
                QuestStatus status = StatusOf(player, id);
                // Active supply quests are included as well, so their site stays marked until the
                // goods are delivered; ready quests are included whatever their kind.
                bool tracked = status == QuestStatus.Active && KindOf(player, id) == QuestKind.Supply;
                Vector3 site;
                if ((status == QuestStatus.ReadyToTurnIn || tracked) && TryReadPosition(player, id, FieldSite, out site))
                {
                    sites.Add(site);
                }
            }
            return sites;
        }

        internal static bool IsSiteFriendly(Vector3 site)
        {
            return DvergrFriendship.IsNearFriendlySite(site, SameSiteRadius);
        }

        #endregion

        #region Offers

        // Name shown for the current boss quest: the tokens inside templates build on these token values
        private static string nameOverride;

        /// <summary>The whole dialog of one giver: shown title and body, current quest texts first.</summary>
        internal static string DialogTitle(Player player, Character giver)
        {
            return FormatFor(player, giver, "{title}");
        }

        // The status picks the text; the kind of the giver's quest, or of the offer, picks its variant
        internal static string DialogBody(Player player, Character giver, QuestStatus status)
        {
            // The kind comes from the giver's record when there is one and from the rolled offer
            // otherwise; Available and any other status show the offer text.
            QuestKind kind = KindFor(player, giver);
            string template;
            switch (status)
            {
                case QuestStatus.Active:
                    template = ObjectiveTemplate(kind);
                    break;
                case QuestStatus.ReadyToTurnIn:
                    template = TurnInTemplate(kind);
                    break;
                case QuestStatus.Completed:
                    template = CompletedTemplate(kind);
                    break;
                default:
                    template = OfferTemplate(kind);
                    break;
            }
            return FormatFor(player, giver, template);
        }

        // One comma-separated list feeds the offer roll and both pickers, so an excluded mob
        // can never be shown
        private static HashSet<string> ParseExcluded()
        {
            // Case-insensitive and rebuilt from the config on every call, so edits to the list
            // apply to the next roll.
            HashSet<string> excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] parts = BossQuestSettings.ExcludedEnemies.Value.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string entry = parts[i].Trim();
                if (entry.Length > 0)
                {
                    excluded.Add(entry);
                }
            }
            return excluded;
        }

        // The biome picker or the configured list, whichever is enabled
        private static List<BossChoice> GetChoices(Vector3 origin)
        {
            // Ashlands is judged from the biome at the origin; without a WorldGenerator the site
            // counts as non-Ashlands.
            bool ashlands = WorldGenerator.instance != null
                && WorldGenerator.instance.GetBiome(origin) == Heightmap.Biome.AshLands;
            if (BossQuestSettings.RandomFromBiomes.Value)
            {
                // In biome mode an Ashlands site always uses the AshLands pool, regardless of
                // RandomBiomes.
                return BuildBiomeChoices(ashlands ? "AshLands" : BossQuestSettings.RandomBiomes.Value);
            }
            string list = BossQuestSettings.BossPrefab.Value;
            // Ashlands sites use their own list when it is set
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

        /// <summary>Builds choices from a Prefab:Stars list. Entries are excluded when they match
        /// the quest exclusion list, so that the random pool cannot offer quests the player blocked.
        /// Stored offer parts are not re-filtered: the exclusion applies to new rolls only.</summary>
        private static List<BossChoice> ParseChoices(string list, bool validOnly)
        {
            List<BossChoice> choices = new List<BossChoice>();
            HashSet<string> excluded = ParseExcluded();
            string[] parts = list.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string entry = parts[i].Trim();
                if (entry.Length == 0)
                {
                    continue;
                }

                // Entries without a colon use the configured default stars; a parsed value is
                // clamped into the allowed range. For example, "Troll:2, Wolf" gives Troll with 2
                // stars and Wolf with the default.
                int stars = BossQuestSettings.Stars.Value;
                int colon = entry.IndexOf(':');
                if (colon >= 0)
                {
                    int parsed;
                    if (int.TryParse(entry.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    {
                        stars = Mathf.Clamp(parsed, BossQuestSettings.FewestStars, BossQuestSettings.MostStars);
                    }
                    entry = entry.Substring(0, colon).Trim();
                }

                // Exclusion is checked after the ":stars" part is stripped, so "Troll" in the
                // excluded list also drops "Troll:3".
                if (excluded.Contains(entry))
                {
                    continue;
                }
                // With validOnly set, an unknown prefab is logged and skipped on every call; while
                // ZNetScene is missing, every entry is skipped.
                if (validOnly && (ZNetScene.instance == null || ZNetScene.instance.GetPrefab(entry) == null))
                {
                    DvergrRedux.Log.LogWarning("Boss prefab '" + entry + "' was not found and will be skipped. Check Boss Quest.BossPrefab.");
                    continue;
                }

                choices.Add(new BossChoice { Prefab = entry, Stars = stars });
            }
            return choices;
        }

        // Prefab and stars are stored together so the offer survives saving
        // between dialog open and accepting.
        private static bool TryParseChoice(string raw, out BossChoice choice)
        {
            choice = default(BossChoice);
            if (string.IsNullOrEmpty(raw))
            {
                return false;
            }
            // Expects exactly "prefab;stars", e.g. "Troll;2"; an empty prefab, extra separators or
            // a non-integer star count reject the whole value.
            string[] parts = raw.Split(';');
            int stars;
            if (parts.Length != 2 || parts[0].Length == 0
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stars))
            {
                return false;
            }
            choice = new BossChoice { Prefab = parts[0], Stars = stars };
            return true;
        }

        private static bool TryReadOffer(Player player, out BossChoice choice)
        {
            string raw;
            if (player.m_customData.TryGetValue(OfferPrefabKey, out raw) && TryParseChoice(raw, out choice))
            {
                return true;
            }
            choice = default(BossChoice);
            return false;
        }

        /// <summary>Rolls an offer for the giver's site unless a valid one is stored for it. A giver
        /// that already has a quest keeps it; sites are stored by position, so removing locations from
        /// the list cannot make another site inherit the offer.</summary>
        public static void PrepareOffer(Player player, Character giver)
        {
            // FindFor, when it finds a record for this giver, stops the method before any offer is
            // read or rolled.
            if (FindFor(player, giver) != null)
            {
                return; // An assigned site keeps its quest
            }
            if (ZNetScene.instance == null)
            {
                return;
            }

            // The stored offer is reused only when it was rolled for the same rounded site key and
            // is still complete for its kind; anything else is rolled again.
            Vector3 site = ResolveSite(player, giver);
            string key = SiteKeyOf(site);
            string storedSite;
            if (player.m_customData.TryGetValue(OfferSiteKey, out storedSite) && storedSite == key && HasValidOffer(player))
            {
                // A mining offer without a result searches again once no search is running
                if (OfferKind(player) == QuestKind.Mine && !player.m_customData.ContainsKey(OfferMineKey)
                    && mineAnswersPending == 0)
                {
                    StartMineSearch(player, giver.transform.position, site);
                }
                return;
            }
            RollOffer(player, giver.transform.position, site, true);
        }

        private static Vector3 ResolveSite(Player player, Character giver)
        {
            Vector3 origin = giver.transform.position;
            Vector3 site;
            // The tower quest's target wins when it lies within SiteRadius of the giver; next
            // comes a configured location near the giver, and last the giver's own position.
            if (DvergrTowerQuest.TryGetTarget(player, out site) && DvergrTowerQuest.PlanarDistance(site, origin) <= DvergrRedux.SiteRadius.Value)
            {
                return site;
            }
            Vector3 found;
            return TryFindSiteNear(origin, out found) ? found : origin;
        }

        private static bool HasValidOffer(Player player)
        {
            string raw;
            QuestKind kind = OfferKind(player);
            // Supply offers need a non-empty item list and kill offers a parsable prefab;stars
            // entry; mining offers count as valid when the kind key is stored.
            switch (kind)
            {
                case QuestKind.Mine:
                    return player.m_customData.ContainsKey(OfferKindKey);
                case QuestKind.Supply:
                    return player.m_customData.TryGetValue(OfferItemsKey, out raw) && raw.Length > 0;
                default:
                    BossChoice choice;
                    return TryReadOffer(player, out choice);
            }
        }

        private static bool IsPlaceLocation(Location location, out ClearPlace place)
        {
            place = default(ClearPlace);
            if (location == null)
            {
                return false;
            }
            // The location's prefab name is matched case-insensitively against both place lists,
            // and the first match wins, so main-list entries shadow Ashlands ones.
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
        /// <summary>
        /// State of the one mining search that can run at a time: the answers still pending, a
        /// deadline in unscaled time, and the best place found with the site it was searched for.
        /// </summary>
        private static int mineAnswersPending;
        private static float mineDeadline;
        private static bool mineFound;
        private static Vector3 mineBest;
        private static string mineBestPlace;
        private static Vector3 mineSite;
        private static string mineSiteKey;
        private static string[] minePlaceNames = new string[0];

        private static void CheckMineSearchTimeout()
        {
            // Once the deadline passes, the search finishes with whatever answers arrived;
            // unscaled time keeps the deadline running even when the game's time scale changes.
            if (mineAnswersPending > 0 && Time.unscaledTime > mineDeadline)
            {
                FinishMineSearch();
            }
        }

        private static string FormatItems(List<SupplyNeed> needs)
        {
            List<string> parts = new List<string>();
            foreach (SupplyNeed need in needs)
            {
                // Produces the stored Items format, e.g. "Wood:20,Stone:10", which ParseItems
                // reads back.
                parts.Add(need.Prefab + ":" + need.Amount.ToString(CultureInfo.InvariantCulture));
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>Rolls the items of a supply offer from the biome's list: usually one entry, sometimes
        /// all entries with scaled amounts. Null when supply runs are off or no listed item exists.</summary>
        private static string RollItems(Vector3 origin)
        {
            // A supply weight of zero or less turns supply offers off.
            if (QuestVarietySettings.SupplyWeight.Value <= 0)
            {
                return null;
            }
            List<SupplyNeed> pool = ParseItems(IsAshlands(origin) ? QuestVarietySettings.AshlandsSupplyItems.Value : QuestVarietySettings.SupplyItems.Value, true);
            if (pool.Count == 0)
            {
                return null;
            }
            // SupplyAllChance is a percentage: Random.value lies in 0 to 1 and is scaled by 100.
            // For example, with a chance of 25, rolls below 0.25 ask for every entry.
            if (pool.Count > 1 && UnityEngine.Random.value * Percent < QuestVarietySettings.SupplyAllChance.Value)
            {
                List<SupplyNeed> scaled = new List<SupplyNeed>();
                foreach (SupplyNeed need in pool)
                {
                    // Each scaled amount is rounded up and kept at least 1. For example, Wood:10
                    // with a multiplier of 0.5 becomes 5, and Stone:1 with 0.3 becomes 1.
                    int amount = Mathf.Max(1, Mathf.CeilToInt(need.Amount * QuestVarietySettings.SupplyAllMultiplier.Value));
                    scaled.Add(new SupplyNeed { Prefab = need.Prefab, Amount = amount });
                }
                return FormatItems(scaled);
            }
            // Otherwise one entry is picked uniformly; the integer Range excludes its upper bound,
            // so every index is reachable.
            return FormatItems(new List<SupplyNeed> { pool[UnityEngine.Random.Range(0, pool.Count)] });
        }

        private static string DescribeNeeds(List<SupplyNeed> needs)
        {
            List<string> names = new List<string>();
            foreach (SupplyNeed need in needs)
            {
                names.Add(need.Amount.ToString(CultureInfo.InvariantCulture) + " " + ItemName(need.Prefab));
            }
            if (names.Count == 0)
            {
                return string.Empty;
            }
            if (names.Count == 1)
            {
                return names[0];
            }
            // Joins with commas and "and" before the last entry, e.g. "10 Wood, 5 Stone and 2
            // Iron"; a single entry stands alone and none gives an empty string.
            return string.Join(", ", names.GetRange(0, names.Count - 1).ToArray()) + " and " + names[names.Count - 1];
        }

        /// <summary>The record's shown item names, for nothing but the texts.</summary>
        private static string DescribeItems(string raw)
        {
            return DescribeNeeds(ParseItems(raw, false));
        }

        // Counts the stock first, so nothing is taken while anything is missing
        private static bool TakeSupplies(Player player, string id)
        {
            Inventory inventory = player.GetInventory();
            List<SupplyNeed> needs = ParseItems(Read(player, id, FieldItems), false);
            List<SupplyNeed> missing = new List<SupplyNeed>();
            foreach (SupplyNeed need in needs)
            {
                ItemDrop drop = ItemDropOf(need.Prefab);
                // An item whose prefab cannot be resolved counts as zero held, so its full amount
                // is reported missing and the turn-in is refused.
                int have = drop != null ? inventory.CountItems(drop.m_itemData.m_shared.m_name, -1, true) : 0;
                if (have < need.Amount)
                {
                    // Only the shortfall is listed. For example, 10 needed with 7 held shows 3 in
                    // the message.
                    missing.Add(new SupplyNeed { Prefab = need.Prefab, Amount = need.Amount - have });
                }
            }
            if (missing.Count > 0)
            {
                player.Message(MessageHud.MessageType.Center, QuestVarietySettings.SupplyMissingMessage.Value.Replace("{items}", DescribeNeeds(missing)));
                return false;
            }
            // Removal runs only after every need is covered, so a failed turn-in takes nothing
            // from the inventory.
            foreach (SupplyNeed need in needs)
            {
                ItemDrop drop = ItemDropOf(need.Prefab);
                if (drop != null)
                {
                    inventory.RemoveItem(drop.m_itemData.m_shared.m_name, need.Amount, -1, true);
                }
            }
            return true;
        }

        #endregion

        #region Tick and death handling

        private static bool missingPrefabLogged;

        // Runs for the local player: world sync, empty sites, mining searches and kills, pins,
        // and the boss checks and spawns of active kill quests
        public static void Tick(Player player)
        {
            // Order matters: world sync and empty-site endings run before the ids are read below,
            // so quests ended there are not checked again this tick.
            SyncWithWorld(player);
            CheckEmptySites(player);
            CheckMineSearchTimeout();

            List<string> activeIds = new List<string>();
            foreach (string id in ReadIds(player))
            {
                if (StatusOf(player, id) == QuestStatus.Active && KindOf(player, id) == QuestKind.Kill)
                {
                    activeIds.Add(id);
                }
            }
            // Mining checks and pin refresh run before the early return, so they happen even for
            // players without an active kill quest.
            CheckMines(player);
            RefreshBossPins(player);

            if (activeIds.Count == 0)
            {
                return; // nothing to check for players without an active kill quest
            }

            // existenceChecked makes the first tick that has active kill quests ask about each
            // boss immediately; later ticks skip that request.
            bool instantCheck = !existenceChecked;
            existenceChecked = true;
            foreach (string id in activeIds)
            {
                if (instantCheck)
                {
                    RequestBossCheck(player, id);
                }
                // Only records whose boss has not yet been marked spawned try to spawn it.
                if (Read(player, id, FieldSpawned) != "true")
                {
                    TrySpawnPending(player, id);
                }
            }
        }

        /// <summary>Removes every quest of the player, after telling the server to remove the tagged creatures.</summary>
        internal static void Reset(Player player)
        {
            // Each record is removed with its boss and claims; the id list, counter, remembered
            // sites and every offer key are then deleted, so the next quest starts from id 1.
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

        internal static string FormatZdoId(ZDOID id)
        {
            // Written as "userId;index", e.g. "12345;678", the form TryParseZdoId reads back.
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ";" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        internal static bool TryParseZdoId(string raw, out ZDOID id)
        {
            id = default(ZDOID);
            string[] parts = raw.Split(';');
            long userId;
            uint index;
            // Rejects anything that is not exactly two integer parts, with the second fitting an
            // unsigned int.
            if (parts.Length != 2
                || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out userId)
                || !uint.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
            {
                return false;
            }
            id = new ZDOID(userId, index);
            return true;
        }

        #endregion

        #region Site claims

        /// <summary>
        /// Search ring for a clear spawn: up to 30 tries within 12 m of the target point.
        /// </summary>
        private const float ClearSearchRadius = 12f;
        private const int ClearSearchAttempts = 30;
        private const int MaxSpawnRetries = 15;
        /// <summary>
        /// Scales Random.value to a percentage in RollItems.
        /// </summary>
        private const float Percent = 100f;
        private const float FallbackSpawnLift = 3f;
        private const float FullTurnDegrees = 360f;
        /// <summary>
        /// Smallest capsule tested for a spawn, raised to the prefab's own collider when that is
        /// larger.
        /// </summary>
        private const float SmallestCreatureRadius = 0.8f;
        private const float SmallestCreatureHeight = 2.5f;
        private const float FirstSearchRing = 1f;
        /// <summary>
        /// The ground ray starts 60 m above the candidate ground and reaches 120 m down, so it
        /// covers surfaces up to 60 m above and below it.
        /// </summary>
        private const float GroundProbeHeight = 60f;
        private const float GroundProbeDepth = 120f;
        private const float CapsuleLift = 0.5f;
        private const float CapsulePadding = 0.4f;

        private static string ClaimKey(string siteKey, long owner)
        {
            // Claim keys read ClaimPrefix + "x_z" + "_" + owner id. IsClaimedNear relies on the
            // three '_'-separated parts that follow the prefix.
            return ClaimPrefix + siteKey + "_" + owner.ToString(CultureInfo.InvariantCulture);
        }

        private static bool TryFindClaim(string siteKey, out long owner)
        {
            owner = 0;
            if (String.IsNullOrEmpty(siteKey) || ZoneSystem.instance == null)
            {
                return false;
            }
            string prefix = ClaimPrefix + siteKey + "_";
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                // The first global key for the site with a numeric owner suffix wins; a failed
                // parse leaves owner at 0 and the search continues.
                if (key.StartsWith(prefix, StringComparison.Ordinal)
                    && long.TryParse(key.Substring(prefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out owner))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether any boss claim marks the position. Claims carry their site position in
        /// the key, so nearby sites of one colony count as claimed too.</summary>
        internal static bool IsClaimedNear(Vector3 position)
        {
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            // Claims count within the larger of SiteRadius and 15 m, so a claim marks the whole
            // colony around its site.
            float radius = Mathf.Max(DvergrRedux.SiteRadius.Value, SameSiteRadius);
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (!key.StartsWith(ClaimPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                string[] parts = key.Substring(ClaimPrefix.Length).Split('_');
                float x, z;
                // The x and z are read back from the rounded site key inside the claim. For
                // example, a claim for "103_-7" marks a position 5 m away when the radius is 15.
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

        /// <summary>Removes every boss claim of a site (any player's): the bosses are gone.</summary>
        private static void ReleaseClaims(string siteKey)
        {
            if (String.IsNullOrEmpty(siteKey) || ZoneSystem.instance == null)
            {
                return;
            }
            string prefix = ClaimPrefix + siteKey + "_";
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                // Every player's claim for the site key is removed, not only the caller's.
                if (key.StartsWith(prefix, StringComparison.Ordinal))
                {
                    ZoneSystem.instance.RemoveGlobalKey(key);
                }
            }
        }

        #endregion

        #region Spawning

        private static readonly Dictionary<string, int> spawnRetries = new Dictionary<string, int>();

        /// <summary>Searches around the stored point for ground a creature-sized capsule fits on:
        /// not inside cliffs or pieces, and not at the top of a structure above the ground.</summary>
        private static bool TryFindClearSpawn(Vector3 target, float groundHeight, GameObject prefab, out Vector3 spawn)
        {
            spawn = Vector3.zero;
            float capsuleRadius = SmallestCreatureRadius;
            float capsuleHeight = SmallestCreatureHeight;
            CapsuleCollider capsule = prefab.GetComponentInChildren<CapsuleCollider>();
            if (capsule != null)
            {
                // The collider's radius is scaled by the larger of the prefab's x and z scale and
                // its height by the y scale; the smallest defaults still apply when the collider
                // is smaller.
                float scale = Mathf.Max(prefab.transform.lossyScale.x, prefab.transform.lossyScale.z);
                capsuleRadius = Mathf.Max(capsuleRadius, capsule.radius * scale);
                capsuleHeight = Mathf.Max(capsuleHeight, capsule.height * prefab.transform.lossyScale.y);
            }
            // The ground mask includes terrain while the block mask does not, so the capsule test
            // below ignores the ground the creature stands on.
            int groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vegetation", "terrain");
            int blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "vegetation");
            for (int i = 0; i < ClearSearchAttempts; i++)
            {
                float x = target.x;
                float z = target.z;
                // The first try uses the target itself with the given ground height; later tries
                // pick a random angle at a distance growing from 1 m toward 12 m. For example,
                // i=15 gives lerp(1, 12, 0.5) = 6.5 m.
                if (i > 0)
                {
                    float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                    float distance = Mathf.Lerp(FirstSearchRing, ClearSearchRadius, i / (float)ClearSearchAttempts);
                    x += Mathf.Cos(angle) * distance;
                    z += Mathf.Sin(angle) * distance;
                }
                float candidateGround = groundHeight;
                // A candidate whose ground height cannot be read is skipped.
                if (i > 0 && !ZoneSystem.instance.GetGroundHeight(new Vector3(x, groundHeight, z), out candidateGround))
                {
                    continue;
                }
                // The highest solid surface above the terrain is what the creature stands on; a surface
                // too far above the terrain is a structure and is skipped
                float supportY = candidateGround;
                RaycastHit hit;
                if (Physics.Raycast(new Vector3(x, candidateGround + GroundProbeHeight, z), Vector3.down,
                    out hit, GroundProbeDepth, groundMask, QueryTriggerInteraction.Ignore))
                {
                    supportY = hit.point.y;
                }
                if (supportY - candidateGround > MaxRiseAboveGround)
                {
                    continue;
                }
                // A ray hit below the terrain height still leaves the spawn on the terrain
                // surface.
                supportY = Mathf.Max(supportY, candidateGround);
                // The capsule starts one radius plus 0.5 m above the support and is padded by 0.4
                // m, so touching the floor does not count as blocked.
                Vector3 bottom = new Vector3(x, supportY + capsuleRadius + CapsuleLift, z);
                Vector3 top = new Vector3(x, supportY + Mathf.Max(capsuleHeight, capsuleRadius * 2f + CapsuleLift), z);
                if (Physics.CheckCapsule(bottom, top, capsuleRadius + CapsulePadding, blockMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                spawn = new Vector3(x, supportY + SpawnHeightAboveGround, z);
                return true;
            }
            return false;
        }
        #endregion

        #region Death detection

        public static bool IsBoss(Component component)
        {
            // Any object with a nonzero boss tag on its ZDO counts, whichever player owns the
            // quest.
            if (component == null) return false;
            ZNetView netView = component.GetComponent<ZNetView>();
            ZDO zdo = netView != null ? netView.GetZDO() : null;
            return zdo != null && zdo.GetLong(BossTag, 0L) != 0L;
        }

        public static void OnCharacterDeath(Character character)
        {
            // Players never count, and creatures without a ZDO are ignored.
            if (character == null || character is Player) return;
            ZNetView netView = character.GetComponent<ZNetView>();
            ZDO zdo = netView != null ? netView.GetZDO() : null;
            if (zdo == null) return;

            long ownerId = zdo.GetLong(BossTag, 0L);
            if (ownerId != 0L)
            {
                // A boss death is reported with its owner and site key, and the return keeps
                // bosses from also counting as mining kills.
                DvergrNetwork.SendBossDied(ownerId, zdo.GetString(SiteTag, string.Empty));
                return;
            }

            // Mining quest monsters are ordinary untagged creatures: a kill inside a mining place is
            // reported to the players
            Vector3 position = character.transform.position;
            ClearPlace place;
            // An untagged creature counts only when it qualifies as a mine creature and dies
            // inside a configured place; only its position is sent, and receivers decide which
            // quest it counts for.
            if (IsMineCreature(character) && IsPlaceLocation(Location.GetLocation(position, true), out place))
            {
                DvergrNetwork.SendMineKill(position);
            }
        }

        #endregion
        #region Mining

        /// <summary>Creatures whose kills count for mining quests: untamed monsters that are neither
        /// players nor Dvergr.</summary>
        private static bool IsMineCreature(Character character)
        {
            // Tamed creatures, Player and Dverger factions, and characters without a MonsterAI
            // never count.
            return character != null && !character.IsPlayer() && !character.IsTamed()
                && character.m_faction != Character.Faction.Players
                && character.m_faction != Character.Faction.Dverger
                && character.GetComponent<MonsterAI>() != null;
        }

        /// <summary>Marks the player's mining records cleared once the kills are reached while the
        /// player is in the place and no mine creature is left there.</summary>
        private static void CheckMines(Player player)
        {
            Vector3 position = player.transform.position;
            foreach (string id in ReadIds(player))
            {
                ClearPlace place;
                // A record is checked only when it is an active mining quest, the player stands
                // inside its place, and its kill count has reached the place's requirement.
                if (KindOf(player, id) != QuestKind.Mine || StatusOf(player, id) != QuestStatus.Active
                    || !InPlace(player, id, position, out place) || KillsOf(player, id) < place.Kills)
                {
                    continue;
                }

                if (AnyMineCreatureAlive(player, id))
                {
                    // The lurking message is shown once per record, guarded by the Notified field.
                    if (Read(player, id, FieldNotified) != "true")
                    {
                        Write(player, id, FieldNotified, "true");
                        player.Message(MessageHud.MessageType.TopLeft, FormatRecord(player, id, QuestVarietySettings.MineLurkingMessage.Value));
                    }
                    continue;
                }
                // The record is cleared locally, then the owner and site key are sent so the
                // quest's owner learns the place is cleared.
                MarkMineCleared(player, id);
                DvergrNetwork.SendMineCleared(Read(player, id, FieldOwner), Read(player, id, FieldSiteKey));
            }
        }

        /// <summary>Whether any loaded mine creature is still alive inside the record's place.</summary>
        private static bool AnyMineCreatureAlive(Player player, string id)
        {
            // Only characters currently loaded are checked, so creatures in unloaded areas do not
            // hold the place open.
            foreach (Character character in Character.GetAllCharacters())
            {
                ClearPlace place;
                if (IsMineCreature(character) && !character.IsDead() && InPlace(player, id, character.transform.position, out place))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Quest log (Haldor ledger)

        /// <summary>
        /// One row of the quest log, built by Entries from a record.
        /// </summary>
        internal struct QuestEntry
        {
            internal string Id;
            internal string Title;
            internal QuestKind Kind;
            internal QuestStatus Status;
            internal bool Ended;
            internal bool HasSite;
            internal Vector3 Site;
            internal Sprite Icon;
            internal string Detail;
        }

        // Every quest this player has taken, with its title, state, site, icon and detail
        internal static List<QuestEntry> Entries(Player player)
        {
            List<QuestEntry> entries = new List<QuestEntry>();
            foreach (string id in ReadIds(player))
            {
                QuestStatus status = StatusOf(player, id);
                // Records still Available are skipped, so only quests actually taken appear.
                if (status == QuestStatus.Available)
                {
                    continue;
                }
                QuestKind kind = KindOf(player, id);
                QuestEntry entry = new QuestEntry
                {
                    Id = id,
                    Title = FormatRecord(player, id, "{title}"),
                    Kind = kind,
                    Status = status,
                    Ended = Read(player, id, FieldEnded) == "true",
                    Icon = EntryIcon(player, id, kind),
                    Detail = EntryDetail(player, id, kind)
                };
                // The site is read straight into the entry's field; HasSite is false and Site zero
                // when the record has no parsable site.
                entry.HasSite = TryReadPosition(player, id, FieldSite, out entry.Site);
                entries.Add(entry);
            }
            return entries;
        }

        // A supply good itself; a pickaxe for mining; the creature's trophy for kill quests
        private static Sprite EntryIcon(Player player, string id, QuestKind kind)
        {
            // Supply quests show the icon of their first listed item that resolves to an ItemDrop.
            if (kind == QuestKind.Supply)
            {
                foreach (SupplyNeed need in ParseItems(Read(player, id, FieldItems), false))
                {
                    ItemDrop good = ItemDropOf(need.Prefab);
                    if (good != null)
                    {
                        return good.m_itemData.GetIcon();
                    }
                }
                return null;
            }
            if (kind == QuestKind.Mine)
            {
                ItemDrop pickaxe = ItemDropOf("PickaxeBlackMetal");
                return pickaxe != null ? pickaxe.m_itemData.GetIcon() : null;
            }
            BossChoice choice;
            // Kill quests look up the record's boss prefab and show the first Trophy in its drop
            // table; null when the prefab or a trophy is missing.
            GameObject mob = TryParseChoice(Read(player, id, FieldPrefab), out choice) && ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(choice.Prefab)
                : null;
            CharacterDrop drops = mob != null ? mob.GetComponent<CharacterDrop>() : null;
            if (drops != null)
            {
                foreach (CharacterDrop.Drop drop in drops.m_drops)
                {
                    ItemDrop item = drop.m_prefab != null ? drop.m_prefab.GetComponent<ItemDrop>() : null;
                    if (item != null && item.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                    {
                        return item.m_itemData.GetIcon();
                    }
                }
            }
            return null;
        }

        private static string EntryDetail(Player player, string id, QuestKind kind)
        {
            if (kind == QuestKind.Supply)
            {
                return DescribeItems(Read(player, id, FieldItems));
            }
            if (kind == QuestKind.Mine)
            {
                return FindPlace(Read(player, id, FieldPlace)).Display;
            }
            string name = Read(player, id, FieldName);
            // Kill quests show the localized boss name, or null when no name was stored.
            return string.IsNullOrEmpty(name) ? null : Localization.instance.Localize(name);
        }

        #endregion

        #region Empty sites

        /// <summary>
        /// Sentinel meaning no empty site is being timed.
        /// </summary>
        private const float NotEmpty = -1f;
        private static float emptySiteSince = NotEmpty;

        // A quest site the player stands at without any Dvergr ends after the configured delay
        private static void CheckEmptySites(Player player)
        {
            string id = DvergrRedux.AbandonEnabled.Value ? FindEmptySite(player) : null;
            // The timer restarts whenever the empty record changes or disappears; with abandoning
            // disabled, id is null and the timer stays reset.
            if (id == null || id != emptySiteId)
            {
                emptySiteId = id;
                emptySiteSince = id == null ? NotEmpty : Time.unscaledTime;
                return;
            }
            // The record ends only after it has stayed the same for the whole delay. For example,
            // with a 30 s delay, first seen at t=100, it ends on the first tick at or after t=130.
            if (Time.unscaledTime - emptySiteSince < DvergrRedux.AbandonDelaySeconds.Value)
            {
                return;
            }
            emptySiteId = null;
            emptySiteSince = NotEmpty;
            EndAtEmptySite(player, id);
        }

        #endregion

        #region Boss pins

        /// <summary>
        /// Field accessor for the map's pin list, m_pins, through Harmony.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> MapPins =
            AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
        private static Minimap bossPinsMap;

        private static void ForgetBossPin(string id)
        {
            // Does nothing for ids without a tracked pin; the map pin is removed only while a
            // Minimap exists, but the id is always dropped.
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

        #endregion

        private static ClearPlace FindPlace(string prefab)
        {
            if (!string.IsNullOrEmpty(prefab))
            {
                foreach (ClearPlace place in AllPlaces())
                {
                    if (string.Equals(place.Prefab, prefab, StringComparison.OrdinalIgnoreCase))
                    {
                        return place;
                    }
                }
            }
            // An unknown or empty prefab still yields a usable place: one kill, with the prefab or
            // "place" as its display name.
            return new ClearPlace { Prefab = prefab ?? string.Empty, Kills = FewestKills, Display = string.IsNullOrEmpty(prefab) ? "place" : prefab };
        }

        private static bool IsAshlands(Vector3 position)
        {
            return WorldGenerator.instance != null && WorldGenerator.instance.GetBiome(position) == Heightmap.Biome.AshLands;
        }

        private const int PlacePrefabField = 0;
        private const int PlaceKillsField = 1;
        private const int PlaceDisplayField = 2;
        private const int PlaceOutdoorField = 3;
        private const int FewestKills = 1;
        private const string OutdoorTag = "outdoor";

        /// <summary>"Prefab:Kills:Display:outdoor" entries; a bare prefab means one kill and its prefab name as display.</summary>
        private static List<ClearPlace> ParsePlaces(string raw)
        {
            List<ClearPlace> places = new List<ClearPlace>();
            foreach (string part in (raw ?? string.Empty).Split(','))
            {
                string[] fields = part.Split(':');
                // Entries follow "Prefab:Kills:Display:outdoor". For example, "Cave:3" gives 3
                // kills, display "Cave" and not outdoor; kills below 1 or unparseable become 1.
                string prefab = fields[PlacePrefabField].Trim();
                if (prefab.Length == 0)
                {
                    continue;
                }
                int kills = FewestKills;
                int parsedKills;
                if (fields.Length > PlaceKillsField && int.TryParse(fields[PlaceKillsField].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedKills))
                {
                    kills = Mathf.Max(FewestKills, parsedKills);
                }
                string display = fields.Length > PlaceDisplayField && fields[PlaceDisplayField].Trim().Length > 0 ? fields[PlaceDisplayField].Trim() : prefab;
                bool outdoor = fields.Length > PlaceOutdoorField && string.Equals(fields[PlaceOutdoorField].Trim(), OutdoorTag, StringComparison.OrdinalIgnoreCase);
                places.Add(new ClearPlace { Prefab = prefab, Kills = kills, Display = display, Outdoor = outdoor });
            }
            return places;
        }

        private static List<ClearPlace> AllPlaces()
        {
            // Main places come before Ashlands places, so lookups by prefab find a main entry
            // first.
            List<ClearPlace> all = ParsePlaces(QuestVarietySettings.MinePlaces.Value);
            all.AddRange(ParsePlaces(QuestVarietySettings.AshlandsPlaces.Value));
            return all;
        }

        /// <summary>
        /// Each template picker returns the mining or supply text for those kinds and the kill text
        /// for every other kind.
        /// </summary>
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

        #region Turn-in

        /// <summary>Stores the entered giver as the zdoid remembered by that quest's site.</summary>
        public static void RememberGiver(Player player, Character giver)
        {
            // Only a giver that already has a record is stored; its ZDOID is saved in the
            // "userId;index" form.
            string id = FindFor(player, giver);
            if (id != null)
            {
                Write(player, id, FieldGiver, FormatZdoId(giver.GetZDOID()));
            }
        }

        #endregion

        #region Spawn point selection

        private static bool TryPickSpawnPoint(Vector3 origin, out Vector3 point)
        {
            point = Vector3.zero;
            WorldGenerator world = WorldGenerator.instance;

            // Min and max are swapped when configured the wrong way round; WorldGenerator.instance
            // must exist, since it is dereferenced without a check.
            float minDist = Mathf.Min(BossQuestSettings.MinSpawnDistance.Value, BossQuestSettings.MaxSpawnDistance.Value);
            float maxDist = Mathf.Max(BossQuestSettings.MinSpawnDistance.Value, BossQuestSettings.MaxSpawnDistance.Value);
            Heightmap.Biome originBiome = world.GetBiome(origin);
            bool sameBiome = BossQuestSettings.SameBiomeOnly.Value;

            // Up to SpawnAttempts random points in the ring between the distances; zero attempts
            // means no spawn point.
            for (int i = 0; i < BossQuestSettings.SpawnAttempts.Value; i++)
            {
                float angle = UnityEngine.Random.Range(0f, 2f * Mathf.PI);
                float distance = UnityEngine.Random.Range(minDist, maxDist);
                float x = origin.x + Mathf.Cos(angle) * distance;
                float z = origin.z + Mathf.Sin(angle) * distance;
                // Heights come from the world generator, not from physics, so placed pieces are
                // ignored here.
                float groundHeight = world.GetHeight(x, z);

                // 30 is the world's sea level
                if (groundHeight <= 30f + WaterMargin)
                {
                    continue;
                }
                // With SameBiomeOnly set, a point in another biome than the origin is rejected.
                if (sameBiome && world.GetBiome(new Vector3(x, groundHeight, z)) != originBiome)
                {
                    continue;
                }

                point = new Vector3(x, groundHeight + SpawnHeightAboveGround, z);
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// A rolled boss: its prefab name and star count, stored as "prefab;stars".
        /// </summary>
        private struct BossChoice
        {
            public string Prefab;
            public int Stars;
        }

        /// <summary>
        /// A configured mining place: prefab name, required kills, display name and outdoor flag,
        /// parsed by ParsePlaces.
        /// </summary>
        private struct ClearPlace
        {
            public string Prefab;
            public int Kills;
            public string Display;
            public bool Outdoor;
        }

        /// <summary>
        /// One supply item and its amount, stored as "Prefab:Amount".
        /// </summary>
        private struct SupplyNeed
        {
            public string Prefab;
            public int Amount;
        }
    }
}
