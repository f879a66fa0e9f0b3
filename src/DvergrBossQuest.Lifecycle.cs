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
    internal static partial class DvergrBossQuest
    {

        // ----- Clear-the-place variant --------------------------------------
        // Kills are counted against the place found near the site, not
        // against everything in the world.
        private static int mineRequest;

        // Whether the boss check has run yet in this session, so it happens
        // exactly once per session.
        private static bool existenceChecked;
        private static readonly Dictionary<string, Minimap.PinData> bossPins
            = new Dictionary<string, Minimap.PinData>();

        // An empty site has to stay empty for a while before the quest ends.
        private static string emptySiteId;

        // ----- Claims --------------------------------------------------------
        // One creature per site, no matter how many players are on the quest.
        private const string ClaimPrefix = "dvergrredux_boss_";

        // ----- Where the creature goes on the ground -------------------------
        // A spawn may never be further above the outdoor terrain than this,
        // which is what keeps it off roofs, rock arches and high cliffs.
        private const float MaxRiseAboveGround = 2.5f;

        private static int KillsOf(Player player, string id)
        {
            string raw = Read(player, id, FieldKills);
            int kills;
            return raw != null && int.TryParse(raw, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out kills) ? kills : 0;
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
                // Only an Active kill record still has a living boss to remove.
                if (status == QuestStatus.Active && bossRaw != null)
                {
                    DvergrNetwork.SendBossRemove(bossRaw);
                }
                // Only the owner's client releases the claim.
                if (Read(player, id, FieldOwner) == player.GetPlayerID().ToString(CultureInfo.InvariantCulture))
                {
                    ReleaseClaims(Read(player, id, FieldSiteKey));
                }
                // Completed without the Ended flag, so logs show a finished quest rather than an
                // ended one.
                Write(player, id, FieldStatus, QuestStatus.Completed.ToString());
                QuestTracker.InvalidateMarker();
                HaldorQuestPanel.RefreshIfOpen();
                DvergrRedux.Log.LogInfo("The Dvergr at " + site
                    + " were made friendly by someone else; the quest there is complete.");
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

        // Every loaded spawner creature belonging to the chosen biomes, from the spawn lists: modded
        // creatures are in the pool too, as long as their spawners are not disabled
        private static List<BossChoice> BuildBiomeChoices(string biomeList)
        {
            var choices = new List<BossChoice>();
            Heightmap.Biome biome = Heightmap.Biome.None;
            foreach (string part in biomeList.Split(','))
            {
                Heightmap.Biome parsed;
                // The zero value of Biome is left out of the mask. Names that do not parse are
                // warned about, and blanks are ignored.
                if (Enum.TryParse(part.Trim(), true, out parsed) && parsed != Heightmap.Biome.None)
                {
                    biome |= parsed;
                }
                else if (part.Trim().Length > 0)
                {
                    DvergrRedux.Log.LogWarning("Unknown biome '" + part.Trim() + "' in Boss Quest.RandomBiomes.");
                }
            }
            if (biome == Heightmap.Biome.None || ZNetScene.instance == null)
            {
                return choices;
            }

            // Private SpawnSystem fields, reached through reflection. If either field is missing,
            // the pool stays empty.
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
                                    // Every pooled creature gets the default star count.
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
            // The site is stamped first and the old creature, mine, place and item answers are
            // cleared, so nothing from a previous offer survives into this one.
            player.m_customData[OfferSiteKey] = SiteKeyOf(site);
            player.m_customData.Remove(OfferPrefabKey);
            player.m_customData.Remove(OfferNameKey);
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
            // With no items either, the kind stays Kill without a fresh choice. TryAccept then
            // tries to roll a creature again and fails with the spawn failure message if none
            // exists.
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
            mineSite = site;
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
            if (!mineFound || DvergrTowerQuest.PlanarDistance(position, mineSite)
                < DvergrTowerQuest.PlanarDistance(mineBest, mineSite))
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

        // A place within range, found for the offer the search was started for, becomes the mining
        // site; otherwise another kind is offered
        private static void FinishMineSearch()
        {
            // Pending is cleared before anything else. A timeout that lands after this point, or a
            // player who has left, therefore cannot finish the same search twice.
            mineAnswersPending = 0;
            Player player = Player.m_localPlayer;
            if (player == null || OfferKind(player) != QuestKind.Mine)
            {
                return; // the offer changed meanwhile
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
                ? DvergrTowerQuest.PlanarDistance(mineBest, mineSite) : float.MaxValue;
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
            RollOffer(player, mineSite, mineSite, false);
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

        private static ItemDrop ItemDropOf(string prefab)
        {
            GameObject gameObject = ObjectDB.instance != null
                ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            return gameObject != null ? gameObject.GetComponent<ItemDrop>() : null;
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
            // The spawn point is picked before anything is written, so a failure here leaves no
            // record or claim behind.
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
            // The stored offer prefab is the "prefab;stars" pair, and the record keeps it in that
            // form, so TrySpawnPending can read the stars back with TryParseChoice.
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
            // Spawned stays false until this succeeds. If the area is not loaded yet, Tick
            // retries.
            TrySpawnPending(player, questId);
            return true;
        }

        // Mining and supply offers: a mining offer needs its found place first, a supply offer its items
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
            string place = null;
            if (kind == QuestKind.Mine)
            {
                player.m_customData.TryGetValue(OfferPlaceKey, out place);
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

            // Mining and supply records start with Spawned true, because nothing spawns for them.
            // A mining record's point is the place that was found.
            string questId = CreateRecord(player, QuestStatus.Active, point, site, player.GetPlayerID(),
                FormatZdoId(giver.GetZDOID()), string.Empty, string.Empty, true, kind, questItems, place);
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
                kind.ToString(), kind == QuestKind.Mine ? place ?? string.Empty : questItems ?? string.Empty);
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
            // Shared records start with Spawned true, keep the sharer as owner and have no boss
            // id. This player therefore never spawns a second boss, and the record completes
            // through the owner's boss death or clear report.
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

        /// <summary>Spawns the boss of a quest record at the record's own spawn point.</summary>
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
                spawn = new Vector3(target.x, groundHeight + SpawnHeightAboveGround + FallbackSpawnLift, target.z);
                DvergrRedux.Log.LogWarning("No clear ground found near " + target + "; spawning above the ground there.");
            }
            // Cleared once a spawn goes ahead, so a later respawn of the same quest starts
            // counting from zero.
            spawnRetries.Remove(questId);

            Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, FullTurnDegrees), 0f);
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
            // This path also runs for records re-armed by HandleBossCheck, not only right after
            // accept, so the claim is set again here.
            if (ZoneSystem.instance != null && !string.IsNullOrEmpty(siteKey))
            {
                // Set again at spawn time. A quest shared to this player spawns under this
                // player's ID, so the claim names them.
                ZoneSystem.instance.SetGlobalKey(ClaimKey(siteKey, player.GetPlayerID()));
            }

            // Written last, so every early return above leaves the record pending and the next
            // Tick tries again.
            Write(player, questId, FieldSpawned, "true");
            DvergrRedux.Log.LogInfo("Spawned '" + prefab + "' (" + choice.Stars + " star) at " + spawn + ".");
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
            // Ended marks a quest closed without being done, and no friendship is granted.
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
                        if (Utils.DistanceXZ(pin.m_pos, point) < DvergrTowerQuest.PinRemoveRadius)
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

        // Whether this character gave the player a quest that is still
        // running.
        public static bool IsRememberedGiver(Player player, Character character)
        {
            ZDOID giverZdo = character.GetZDOID();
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
                    && giverZdo.UserID == other.UserID && giverZdo.ID == other.ID)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
