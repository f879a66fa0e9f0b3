using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Towers that have been revealed make the Dvergr near them friendly,
    /// for everyone on the world, and their wards may allow building.
    ///
    /// Friendly tower sites are stored as world global keys, so they are shared and persist with
    /// the world. towers is a local cache rebuilt from them by Refresh.
    /// </summary>
    internal static class DvergrFriendship
    {
        /// <summary>
        /// Key format: prefix + rounded x + "_" + rounded z. A tower at (1234.6, 30, -87.2) gives
        /// "dvergrredux_friendly_1235_-87".
        /// Matched case-insensitively; the rest of the key must be exactly "x_z" to be read back as
        /// a tower.
        /// </summary>
        private const string KeyPrefix = "dvergrredux_friendly_";

        /// <summary>
        /// This player's quest giver, mirrored as a string on the player's ZDO so every client can see it.
        /// </summary>
        private const string SyncGiverKey = "DvergrRedux_Giver";

        /// <summary>
        /// A new site within 5 units of a known one counts as the same tower, and no key is added.
        /// </summary>
        private const float DuplicateRadius = 5f;
        private static readonly List<Vector3> towers = new List<Vector3>();

        public static void Grant(Player player, Vector3 towerPosition)
        {
            // Refreshing first means the duplicate check also sees keys set elsewhere since the
            // last refresh.
            Refresh();
            foreach (Vector3 tower in towers)
            {
                if (DvergrTowerQuest.PlanarDistance(tower, towerPosition) < DuplicateRadius)
                {
                    return;
                }
            }

            if (ZoneSystem.instance == null)
            {
                return;
            }

            // Positions are rounded to whole units, for example (1234.6, 40, -87.2) gives
            // "dvergrredux_friendly_1235_-87"; a negative z still splits into two parts because
            // the minus sign is not an underscore.
            string key = KeyPrefix
                       + Mathf.RoundToInt(towerPosition.x).ToString(System.Globalization.CultureInfo.InvariantCulture)
                       + "_"
                       + Mathf.RoundToInt(towerPosition.z).ToString(System.Globalization.CultureInfo.InvariantCulture);

            ZoneSystem.instance.SetGlobalKey(key);
            // The cache keeps the exact position until the next Refresh replaces it with the
            // rounded key values.
            towers.Add(towerPosition);
            DvergrRedux.Log.LogInfo("The Dvergr near " + towerPosition
                + " are now friendly to everyone on this world.");
        }

        public static void Refresh()
        {
            if (ZoneSystem.instance == null)
            {
                towers.Clear();
                return;
            }

            towers.Clear();
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                // Prefix matching ignores case; keys that do not parse are skipped here but still
                // removed by ClearAll.
                if (key == null || !key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string[] parts = key.Substring(KeyPrefix.Length).Split('_');
                if (parts.Length == 2 &&
                    float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x) &&
                    float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
                {
                    // Height is not stored in the key, so it comes back as 0.
                    // All tower checks use planar distance.
                    towers.Add(new Vector3(x, 0f, z));
                }
            }
        }

        public static int ClearAll()
        {
            if (ZoneSystem.instance == null)
            {
                return 0;
            }

            // Matching keys are gathered first and removed in a second pass, after enumeration of
            // the key list has finished.
            List<string> removals = new List<string>();
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (key != null && key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    removals.Add(key);
                }
            }

            foreach (string key in removals)
            {
                ZoneSystem.instance.RemoveGlobalKey(key);
            }

            towers.Clear();
            // The count includes malformed keys carrying the prefix.
            return removals.Count;
        }

        /// <summary>
        /// Returns a copy so callers cannot change the cache.
        /// </summary>
        public static List<Vector3> Sites => new List<Vector3>(towers);
        public static int Count => towers.Count;
        public static bool HasFriendlySites => towers.Count > 0;
        public static bool IsNearFriendlySite(Vector3 point, float radius) => IsNearTower(point, radius);

        /// <summary>True when ward damage is ignored and the point lies within
        /// the ward radius of a friendly tower.</summary>
        public static bool IsInsideFriendlyWard(Vector3 point)
        {
            return BossQuestSettings.IgnoreWardDamage.Value
                && towers.Count > 0
                && IsNearTower(point, BossQuestSettings.WardRadius.Value);
        }

        /// <summary>
        /// Records who the local player's current quest giver is, for the other clients to read.
        /// Cheap enough to call on any state change, and it no-ops when nothing has changed.
        /// </summary>
        public static void PublishGiver(Character giver)
        {
            ZDO zdo = GetZdo(Player.m_localPlayer);
            if (zdo == null)
            {
                return;
            }

            // An empty string means "no giver". The write is skipped when unchanged, so repeated
            // calls cost no ZDO update.
            string id = giver != null ? DvergrBossQuest.FormatZdoId(giver.GetZDOID()) : string.Empty;
            if (zdo.GetString(SyncGiverKey, string.Empty) != id)
            {
                zdo.Set(SyncGiverKey, id);
            }
        }

        /// <summary>
        /// The set of OTHER players' quest-giver ids, read from their synced ZDOs.
        /// Returns a fresh set each call; the local player is always excluded.
        /// </summary>
        public static HashSet<string> OtherGivers(Player self)
        {
            HashSet<string> givers = new HashSet<string>();
            foreach (Player player in Player.GetAllPlayers())
            {
                // The local player is excluded by reference.
                if (player == null || player == self)
                {
                    continue;
                }

                ZDO zdo = GetZdo(player);
                string id = zdo != null ? zdo.GetString(SyncGiverKey, string.Empty) : string.Empty;
                if (id.Length > 0)
                {
                    givers.Add(id);
                }
            }

            return givers;
        }

        /// <summary>True when a Dvergr should leave the player alone: it is the
        /// player's quest giver, or it stands near a friendly tower.</summary>
        public static bool IsPacified(Character dvergr, Character playerCharacter)
        {
            // Only a Dverger creature facing a Player can be pacified; anything else returns
            // false.
            if (!(playerCharacter is Player player) || dvergr == null || dvergr.m_faction != Character.Faction.Dverger)
            {
                return false;
            }

            if (BossQuestSettings.PacifyQuestGiver.Value)
            {
                // The LOCAL player's own giver: enough on its own when this client is the one the
                // aggro check reads the player from, with no network fetch.
                if (player == Player.m_localPlayer && QuestTracker.IsQuestGiver(dvergr))
                {
                    return true;
                }

                // Any player's giver, published over their ZDO. Only their QUEST GIVER gets this mercy.
                ZDO zdo = GetZdo(player);
                if (zdo != null)
                {
                    string giverId = zdo.GetString(SyncGiverKey, string.Empty);
                    // The length check keeps an empty id, meaning no giver, from ever matching.
                    if (giverId.Length > 0 && giverId == DvergrBossQuest.FormatZdoId(dvergr.GetZDOID()))
                    {
                        return true;
                    }
                }
            }

            // Tower friendship is independent of the giver setting and applies even when
            // PacifyQuestGiver is off.
            return BossQuestSettings.FriendshipEnabled.Value &&
                   IsNearTower(dvergr.transform.position, BossQuestSettings.FriendlyRadius.Value);
        }

        /// <summary>True when build permission is granted and the ward belongs
        /// to a friendly tower.</summary>
        public static bool AllowsWard(PrivateArea area)
        {
            return BossQuestSettings.GrantBuildPermission.Value && IsSiteWard(area);
        }

        /// <summary>True for a ward without a player creator that lies within
        /// the ward radius of a friendly tower.</summary>
        public static bool IsSiteWard(PrivateArea area)
        {
            if (area == null || towers.Count == 0)
            {
                return false;
            }

            // A PLAYER-PLACED ward is excluded: only wards without a creator near a friendly site qualify.
            Piece piece = area.GetComponent<Piece>();
            if (piece != null && piece.GetCreator() != 0L)
            {
                return false;
            }

            return IsNearTower(area.transform.position, BossQuestSettings.WardRadius.Value);
        }

        private static ZDO GetZdo(Player player)
        {
            return player != null && ZDOMan.instance != null
                 ? ZDOMan.instance.GetZDO(player.GetZDOID())
                 : null;
        }

        private static bool IsNearTower(Vector3 point, float radius)
        {
            for (int i = 0; i < towers.Count; i++)
            {
                // The radius is inclusive here, while Grant's duplicate test uses a strict
                // less-than.
                if (DvergrTowerQuest.PlanarDistance(towers[i], point) <= radius)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
