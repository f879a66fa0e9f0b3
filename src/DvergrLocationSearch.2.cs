using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// Asks the server for the closest location of a configured Dvergr tower
    /// name. The request carries a tagged pin name, so the answer can be told
    /// apart from other pins. Answers that are already explored or already
    /// offered trigger a new search from a random origin, up to a set number
    /// of attempts; the first answer is kept as a fallback.
    /// </summary>
    internal static class DvergrLocationSearch
    {
        /// <summary>The tag at the start of the pin name of every request.</summary>
        public const string RequestTagPrefix = "DvergrRedux|";

        // Random origins for repeat searches are drawn within this radius
        // of the world centre.
        private const float SearchAreaRadius = 9000f;
        /// <summary>
        /// A new answer within 10 units in the x-z plane of an earlier one in this search counts as
        /// already offered.
        /// </summary>
        private const float SamePlaceRadius = 10f;

        private static readonly List<Vector3> triedPositions = new List<Vector3>();

        /// <summary>
        /// Ids only grow, so a late reply from an earlier request never matches the pending id.
        /// </summary>
        private static int lastRequestId;
        private static int pendingRequestId;
        private static string pendingLocationName;
        private static float pendingDeadline;

        // Attempts made in the current search, and the first location found,
        // kept as a fallback.
        private static int attemptsMade;
        private static bool hasFallback;
        private static Vector3 fallbackPosition;

        /// <summary>
        /// A pending id of 0 means idle; ids start at 1, so a live request is never 0.
        /// </summary>
        public static bool IsSearching { get { return pendingRequestId != 0; } }

        public static bool TryBegin(Player player, out string failureMessage)
        {
            failureMessage = null;

            if (IsSearching)
            {
                failureMessage = "Haldor is still searching his maps.";
                return false;
            }
            if (Game.instance == null)
            {
                failureMessage = "The world is not ready yet.";
                return false;
            }
            if (GetNames().Length == 0)
            {
                failureMessage = "Haldor has no Dvergr towers in mind.";
                DvergrRedux.Log.LogWarning("Quest.DvergrLocationNames is empty.");
                return false;
            }

            // A new search resets the tried spots, the attempt count and the fallback; the first
            // request starts from the player.
            triedPositions.Clear();
            attemptsMade = 0;
            hasFallback = false;
            SendRequest(player.transform.position);
            return true;
        }

        /// <summary>True when the pin carries the request tag, whether or not
        /// it answers the current request.</summary>
        public static bool TryHandleResponse(string pinName, Vector3 position)
        {
            // Returns true for every tagged pin, even stale ones, so the caller can treat all
            // tagged pins as handled.
            if (pinName == null || !pinName.StartsWith(RequestTagPrefix, StringComparison.Ordinal))
            {
                return false;
            }

            // Reject replies from a previous search that is still in flight.
            string id = pinName.Substring(RequestTagPrefix.Length);
            bool current = IsSearching && int.TryParse(id, out int requestId) && requestId == pendingRequestId;
            if (!current)
            {
                DvergrRedux.Log.LogDebug("Ignoring stale tower response '" + pinName + "'.");
                return true;
            }

            DvergrRedux.Log.LogInfo("Server found '" + pendingLocationName + "' at " + position
                + " (attempt " + attemptsMade + ").");

            // Do not quest at a spot that was already offered in this search.
            bool alreadyOffered = triedPositions.Any(delegate (Vector3 tried)
            {
                return DvergrTowerQuest.PlanarDistance(tried, position) < SamePlaceRadius;
            });
            triedPositions.Add(position);

            // With SkipExploredLocations off, every answer is accepted at once.
            bool unexplored = !DvergrRedux.SkipExploredLocations.Value || !(alreadyOffered || IsExplored(position));
            if (!unexplored)
            {
                // Only the first rejected answer becomes the fallback; later rejects do not
                // replace it.
                if (!hasFallback)
                {
                    hasFallback = true;
                    fallbackPosition = position;
                }

                // The count includes the first request, so MaxSearchAttempts limits the total
                // number of requests sent.
                if (attemptsMade < DvergrRedux.MaxSearchAttempts.Value)
                {
                    DvergrRedux.Log.LogInfo("That location is already explored or was already offered; looking for another.");
                    SendRequest(RandomSearchOrigin());
                    return true;
                }

                DvergrRedux.Log.LogInfo("No unexplored location found after " + attemptsMade
                    + " attempts; using the first one found.");
                position = fallbackPosition;
            }

            Deliver(position);
            return true;
        }

        public static void Tick()
        {
            // The deadline is reset by every request, so each attempt gets the full timeout.
            if (!IsSearching || Time.unscaledTime < pendingDeadline)
            {
                return;
            }

            DvergrRedux.Log.LogWarning("No answer for '" + pendingLocationName + "' within "
                + DvergrRedux.SearchTimeoutSeconds.Value + "s. The location name may be wrong, or the server hasn't generated it.");

            // If an earlier pass found a location that was already known,
            // offer that - it is still better than nothing.
            if (hasFallback)
            {
                Deliver(fallbackPosition);
                return;
            }

            Fail();
        }

        private static void Deliver(Vector3 position)
        {
            // Cleared before the quest callback, so the callback sees no search in progress and
            // can start a new one.
            Clear();
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                DvergrTowerQuest.OnTowerFound(player, position, true);
            }
        }

        private static void Fail()
        {
            Clear();
            DvergrTowerQuest.LogLocalCandidatesIfAvailable();
            DvergrTowerQuest.OnSearchFailed(Player.m_localPlayer, "Haldor can't tell you where a Dvergr tower is right now.");
        }

        public static void Cancel()
        {
            Clear();
        }

        private static string[] GetNames()
        {
            // Empty entries are dropped, for example "A, ,B" gives two names; TryBegin refuses
            // when none remain.
            return DvergrRedux.DvergrLocationNames.Value
                .Split(',')
                .Select(delegate (string name) { return name.Trim(); })
                .Where(delegate (string name) { return name.Length > 0; })
                .ToArray();
        }

        private static void SendRequest(Vector3 origin)
        {
            string[] names = GetNames();
            // Each attempt picks a random name from the list, so repeat attempts may search for
            // different towers.
            string name = names[UnityEngine.Random.Range(0, names.Length)];

            lastRequestId++;
            pendingRequestId = lastRequestId;
            pendingLocationName = name;
            pendingDeadline = Time.unscaledTime + DvergrRedux.SearchTimeoutSeconds.Value;
            attemptsMade++;

            DvergrRedux.Log.LogInfo("Searching for '" + name + "' (request " + pendingRequestId + ", attempt " + attemptsMade + ").");
            Game.instance.DiscoverClosestLocation(name, origin, RequestTagPrefix + pendingRequestId, (int)DvergrRedux.TowerPinType.Value);
        }

        /// <summary>A random origin inside the world, so repeat attempts
        /// actually scatter instead of always finding the same nearest tower.</summary>
        private static Vector3 RandomSearchOrigin()
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // The square root spreads origins evenly over the disc's area instead of bunching them
            // near the centre.
            float distance = Mathf.Sqrt(UnityEngine.Random.value) * SearchAreaRadius;
            return new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
        }

        /// <summary>
        /// Looked up by reflection; when it is not found, IsExplored returns false and every
        /// location counts as unexplored.
        /// </summary>
        private static readonly MethodInfo isExploredMethod = AccessTools.Method(
            typeof(Minimap), "IsExplored", new Type[] { typeof(Vector3) });

        private static bool IsExplored(Vector3 position)
        {
            if (Minimap.instance == null || isExploredMethod == null)
            {
                return false;
            }
            return (bool)isExploredMethod.Invoke(Minimap.instance, new object[] { position });
        }

        /// <summary>
        /// Only the pending request is cleared; the attempt count and fallback stay until the next
        /// TryBegin resets them.
        /// </summary>
        private static void Clear()
        {
            pendingRequestId = 0;
            pendingLocationName = null;
        }
    }
}
