using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Towers that have been revealed make the Dvergr near them friendly,
    /// for everyone on the world, and their wards may allow building.
    ///
    /// Each friendly tower is stored as a global key holding its rounded
    /// x and z position, so every client sees the same set of towers.
    /// </summary>
    internal static class DvergrFriendship
    {
        /// <summary>
        /// Matched case-insensitively; the rest of the key must be exactly "x_z" to be read back as
        /// a tower.
        /// </summary>
        private const string KeyPrefix = "dvergrredux_friendly_";
        private const string SyncGiverKey = "DvergrRedux_Giver";
        /// <summary>
        /// A tower closer than this in the x-z plane to a known one is treated as the same and not
        /// stored again.
        /// </summary>
        private const float DuplicateRadius = 5f;

        private static readonly List<Vector3> towers = new List<Vector3>();

        public static void Grant(Player player, Vector3 towerPosition)
        {
            // Reloads from global keys first, so towers granted by other clients count in the
            // duplicate check.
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
                + Mathf.RoundToInt(towerPosition.x).ToString(CultureInfo.InvariantCulture) + "_"
                + Mathf.RoundToInt(towerPosition.z).ToString(CultureInfo.InvariantCulture);
            ZoneSystem.instance.SetGlobalKey(key);
            // Cached locally as well, so checks work before the next Refresh.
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
                if (key == null || !key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                string[] parts = key.Substring(KeyPrefix.Length).Split('_');
                if (parts.Length == 2
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    // Height is not stored, so y is 0; all tower checks use planar distance.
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

            // Keys are collected first so the global key set is not changed while it is being
            // enumerated.
            List<string> keys = new List<string>();
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (key != null && key.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    keys.Add(key);
                }
            }
            foreach (string key in keys)
            {
                ZoneSystem.instance.RemoveGlobalKey(key);
            }
            towers.Clear();
            return keys.Count;
        }

        /// <summary>
        /// Returns a copy; callers cannot change the cached list.
        /// </summary>
        public static List<Vector3> Sites { get { return new List<Vector3>(towers); } }
        public static int Count { get { return towers.Count; } }
        public static bool HasFriendlySites { get { return towers.Count > 0; } }

        public static bool IsNearFriendlySite(Vector3 point, float radius)
        {
            return IsNearTower(point, radius);
        }

        /// <summary>True when ward damage is ignored and the point lies within
        /// the ward radius of a friendly tower.</summary>
        public static bool IsInsideFriendlyWard(Vector3 point)
        {
            return BossQuestSettings.IgnoreWardDamage.Value
                && towers.Count > 0
                && IsNearTower(point, BossQuestSettings.WardRadius.Value);
        }

        /// <summary>Store the local player's quest giver on the player's ZDO,
        /// so other clients know which Dvergr to leave peaceful.</summary>
        public static void PublishGiver(Character giver)
        {
            ZDO zdo = GetZdo(Player.m_localPlayer);
            if (zdo == null)
            {
                return;
            }

            // An empty string means no giver; the ZDO is written only when the value changes, to
            // avoid needless sync.
            string giverId = giver == null ? string.Empty : DvergrBossQuest.FormatZdoId(giver.GetZDOID());
            if (zdo.GetString(SyncGiverKey, string.Empty) != giverId)
            {
                zdo.Set(SyncGiverKey, giverId);
            }
        }

        /// <summary>True when a Dvergr should leave the player alone: it is the
        /// player's quest giver, or it stands near a friendly tower.</summary>
        public static bool IsPacified(Character dvergr, Character playerCharacter)
        {
            Player player = playerCharacter as Player;
            if (player == null || dvergr == null || dvergr.m_faction != Character.Faction.Dverger)
            {
                return false;
            }

            if (BossQuestSettings.PacifyQuestGiver.Value)
            {
                // The local player's own giver is known directly; other players' givers come from
                // their published ZDO value.
                if (player == Player.m_localPlayer && QuestTracker.IsQuestGiver(dvergr))
                {
                    return true;
                }
                ZDO playerZdo = GetZdo(player);
                if (playerZdo != null)
                {
                    string observedGiver = playerZdo.GetString(SyncGiverKey, string.Empty);
                    // An empty value never matches, so a player with no giver pacifies no one.
                    if (observedGiver.Length > 0
                        && observedGiver == DvergrBossQuest.FormatZdoId(dvergr.GetZDOID()))
                    {
                        return true;
                    }
                }
            }
            return BossQuestSettings.FriendshipEnabled.Value
                && IsNearTower(dvergr.transform.position, BossQuestSettings.FriendlyRadius.Value);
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

            Piece piece = area.GetComponent<Piece>();
            // A ward built by a player, with a non-zero creator, is never treated as a tower ward.
            if (piece != null && piece.GetCreator() != 0L)
            {
                return false;
            }
            return IsNearTower(area.transform.position, BossQuestSettings.WardRadius.Value);
        }

        private static ZDO GetZdo(Player player)
        {
            if (player == null || ZDOMan.instance == null)
            {
                return null;
            }
            return ZDOMan.instance.GetZDO(player.GetZDOID());
        }

        private static bool IsNearTower(Vector3 point, float radius)
        {
            for (int i = 0; i < towers.Count; i++)
            {
                // Inclusive: a point exactly at the radius counts as near.
                if (DvergrTowerQuest.PlanarDistance(towers[i], point) <= radius)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
