using BepInEx.Configuration;
using HarmonyLib;
using Splatform;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>Searches the world for a Dvergr location through the server's discovery request.</summary>
    /// <remarks>
    /// Asks the server for the closest location of a configured Dvergr tower
    /// name. The request carries a tagged pin name, so the answer can be told
    /// apart from other pins. Answers that are already explored or already
    /// offered trigger a new search from a random origin, up to a set number
    /// of attempts; the first answer is kept as a fallback.
    /// </remarks>
    internal static class DvergrLocationSearch
    {
        /// <summary>
        /// Marks our custom location request/response. Valheim treats unknown RPC arguments as protocol errors,
        /// so we deliberately hijack an existing server-authoritative response rather than registering a new one.
        /// </summary>
        public const string RequestTagPrefix = "DvergrRedux|";

        /// <summary>
        /// Radius of the disc, centred on the world origin, from which retry origins are drawn.
        /// </summary>
        private const float SearchAreaRadius = 9000f;
        /// <summary>
        /// A response within 10 units of an earlier one in the same search counts as the same site.
        /// </summary>
        private const float SamePlaceRadius = 10f;

        private static int lastRequestId;
        /// <summary>
        /// 0 means idle. Ids start at 1 because lastRequestId is incremented before use.
        /// </summary>
        private static int pendingRequestId;
        private static string pendingLocationName;
        private static float pendingDeadline;

        // Attempts made in the current search, and the first location found,
        // kept as a fallback.
        private static int attemptsMade;
        private static bool hasFallback;
        private static Vector3 fallbackPosition;

        private static readonly MethodInfo isExploredMethod =
            AccessTools.Method(typeof(Minimap), "IsExplored", new[] { typeof(Vector3) });

        private static readonly List<Vector3> triedPositions = new List<Vector3>();

        /// <summary>True while waiting for the server to answer a discovery request.</summary>
        public static bool IsSearching => pendingRequestId != 0;

        /// <summary>Starts a search from the player's position; retries use random points inside the discovery area.</summary>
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

            // SendRequest indexes into this list, so it must not be empty.
            if (GetNames().Length == 0)
            {
                failureMessage = "Haldor has no Dvergr sites in mind.";
                DvergrRedux.Log.LogWarning("Quest.DvergrLocationNames is empty.");
                return false;
            }

            // Per-search state is reset here; Clear leaves it alone.
            triedPositions.Clear();
            attemptsMade = 0;
            hasFallback = false;

            // Valheim only reports the CLOSEST instance to the origin, so the first request starts at the
            // player and any retry starts from a random point, giving a real second chance.
            SendRequest(player.transform.position);
            return true;
        }

        /// <summary>Intercepts the server's map-pin response for our own request.</summary>
        public static bool TryHandleResponse(string pinName, Vector3 position)
        {
            // False means not ours, so the game handles the pin normally. True means it was
            // consumed here.
            if (pinName == null || !pinName.StartsWith(RequestTagPrefix, System.StringComparison.Ordinal))
            {
                return false;
            }

            // A tagged response for a stale or unknown id is still reported as ours, then ignored.
            if (!(IsSearching && int.TryParse(pinName.Substring(RequestTagPrefix.Length), out int requestId)
                  && requestId == pendingRequestId))
            {
                DvergrRedux.Log.LogDebug("Ignoring stale tower response '" + pinName + "'.");
                return true;
            }

            DvergrRedux.Log.LogInfo("Server found '" + pendingLocationName + "' at " + position
                + " (attempt " + attemptsMade + ").");

            // Checked before adding, or the new position would always match itself.
            bool alreadyTried = triedPositions.Exists(tried => DvergrTowerQuest.PlanarDistance(tried, position) < SamePlaceRadius);
            triedPositions.Add(position);

            if (DvergrRedux.SkipExploredLocations.Value && (alreadyTried || IsExplored(position)))
            {
                // The first rejected site is kept, so giving up or timing out still yields a
                // tower.
                if (!hasFallback)
                {
                    hasFallback = true;
                    fallbackPosition = position;
                }

                // attemptsMade includes the first request. With a maximum of 3 that is one request
                // and up to two retries.
                if (attemptsMade < DvergrRedux.MaxSearchAttempts.Value)
                {
                    DvergrRedux.Log.LogInfo("That location is already explored or was already offered; looking for another.");
                    SendRequest(RandomSearchOrigin());
                    return true;
                }

                // Giving up: a tower already explored still counts as found.
                DvergrRedux.Log.LogInfo("No unexplored location found after " + attemptsMade
                    + " attempts; using the first one found.");
                position = fallbackPosition;
            }

            Deliver(position);
            return true;
        }

        /// <summary>Called from Minimap.Update while a search is in flight.</summary>
        public static void Tick()
        {
            // Each request sets its own deadline, so every retry gets the full timeout.
            if (!IsSearching || Time.unscaledTime < pendingDeadline)
            {
                return;
            }

            DvergrRedux.Log.LogWarning(
                $"No answer for '{pendingLocationName}' within {DvergrRedux.SearchTimeoutSeconds.Value}s. " +
                "The location name may be wrong, or the server hasn't generated it.");

            // If an earlier pass found a location that was already known,
            // offer that - it is still better than nothing.
            if (hasFallback)
            {
                Deliver(fallbackPosition);
            }
            else
            {
                Fail();
            }
        }

        private static void Deliver(Vector3 position)
        {
            // Cleared before the callback, so IsSearching is already false while OnTowerFound
            // runs.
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
            DvergrTowerQuest.OnSearchFailed(Player.m_localPlayer,
                "Haldor can't tell you where a Dvergr tower is right now.");
        }

        /// <summary>Clears any in-flight search without reporting a result.</summary>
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
                .Select(name => name.Trim())
                .Where(name => name.Length > 0)
                .ToArray();
        }

        private static void SendRequest(Vector3 origin)
        {
            string[] names = GetNames();
            // Each attempt picks a random name from the list, so repeat attempts may search for
            // different towers.
            string name = names[UnityEngine.Random.Range(0, names.Length)];

            // lastRequestId is never reset, so late answers to earlier requests or searches never
            // match the pending id.
            lastRequestId++;
            pendingRequestId = lastRequestId;
            pendingLocationName = name;
            pendingDeadline = Time.unscaledTime + DvergrRedux.SearchTimeoutSeconds.Value;
            attemptsMade++;

            DvergrRedux.Log.LogInfo("Searching for '" + name + "' (request " + pendingRequestId + ", attempt " + attemptsMade + ").");
            Game.instance.DiscoverClosestLocation(
                name,
                origin,
                RequestTagPrefix + pendingRequestId,
                (int)DvergrRedux.TowerPinType.Value,
                false,
                false);
        }

        /// <summary>Area-weighted point inside the discovery disc - see DiscoveryManager.HandleRPC.</summary>
        private static Vector3 RandomSearchOrigin()
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            // Square root of a uniform value spreads points evenly by area. Without it they
            // cluster at the centre. A value of 0.25 gives 4500.
            float distance = Mathf.Sqrt(UnityEngine.Random.value) * SearchAreaRadius;
            return new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
        }

        private static bool IsExplored(Vector3 position)
        {
            if (Minimap.instance == null || isExploredMethod == null)
            {
                // Without a minimap or the method, every site counts as unexplored, so nothing is
                // skipped.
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
