using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace DvergrRedux
{
    /// <summary>
    /// The content layer of the Haldor quest: what it says, the state keys it stores on the
    /// player, and what "accept" and "talk" actually do. The store screen glue lives in
    /// <see cref="HaldorQuestPanel"/>, the tower search in <see cref="DvergrLocationSearch"/>.
    /// Quest state lives in the player's m_customData as strings. Status holds a QuestStatus name,
    /// Target holds "x;y;z", Paid holds "true", and Abandoned holds "true" or "killed".
    /// </summary>
    internal static class DvergrTowerQuest
    {
        /// <summary>Personal history, kept separate from the objective below.</summary>
        private const string Backstory =
            "Haldor has lost contact with the Dvergr he once knew. " +
            "He wants someone brave enough to find one of their towers and see what became of them.";

        private const string StatusKey = "DvergrRedux.Quest.dvergr_tower.Status";
        private const string TargetKey = "DvergrRedux.Quest.dvergr_tower.Target";
        private const string PaidKey = "DvergrRedux.Quest.dvergr_tower.Paid";
        /// <summary>Set when the site the player walked to turned out to be empty.</summary>
        private const string AbandonedKey = "DvergrRedux.Quest.dvergr_tower.Abandoned";
        /// <summary>Stored in place of <c>true</c> when what emptied the site was the Dvergr boss's death.</summary>
        private const string KilledValue = "killed";

        internal const float PinRemoveRadius = 5f;

        /// <summary>
        /// These read the setting each time, so a renamed title or pin shows up without a restart.
        /// </summary>
        public static string Title => DvergrRedux.QuestTitle.Value;
        /// <summary>Name of the pin and the place under quest, e.g. "Dvergr Tower" or "Lighthouse".</summary>
        public static string SiteName => DvergrRedux.TowerPinName.Value;
        public static string Description => Backstory + "\n\nAccept, and the " + SiteName +
            " will be marked on your map.";

        public static bool IsPaid(Player player)
        {
            // Only the exact string "true" counts as paid.
            return player.m_customData.TryGetValue(PaidKey, out var raw) && raw == "true";
        }

        public static void SetPaid(Player player)
        {
            player.m_customData[PaidKey] = "true";
        }

        public static QuestStatus GetStatus(Player player)
        {
            // A missing key or an unknown enum name reads as Available, so bad data shows the
            // quest as not started and does not throw.
            if (player.m_customData.TryGetValue(StatusKey, out var raw)
                && Enum.TryParse(raw, out QuestStatus status))
            {
                return status;
            }

            return QuestStatus.Available;
        }

        /// <summary>Record a shared site as a completed quest; always returns true.</summary>
        internal static bool AcceptSharedSite(Player player, Vector3 site)
        {
            // Unlike OnTowerFound, this places no pin, shows no message and sends nothing over the
            // network; it only writes the state.
            player.m_customData[StatusKey] = QuestStatus.Completed.ToString();
            player.m_customData[TargetKey] = FormatPosition(site);
            player.m_customData.Remove(PaidKey);
            player.m_customData.Remove(AbandonedKey);
            return true;
        }

        /// <summary>Another player shared their quest: only taken up by players without an active one.</summary>
        public static void OnQuestShared(Player player, Vector3 position, string fromName)
        {
            // Active and ReadyToTurnIn fall through with no effect, so a share never overwrites a
            // quest already in progress.
            switch (GetStatus(player))
            {
                case QuestStatus.Available:
                case QuestStatus.Completed:
                    // share is false so that taking up a shared quest does not send it on again,
                    // which would bounce it between players.
                    OnTowerFound(player, position, share: false);
                    QuestTracker.InvalidateMarker();
                    player.Message(MessageHud.MessageType.TopLeft,
                        DvergrRedux.SharedMessage.Value.Replace("{player}", fromName).Replace("{title}", Title));
                    DvergrRedux.Log.LogInfo(fromName + " shared the quest at " + position + " with you.");
                    break;
            }
        }

        public static void OnTowerFound(Player player, Vector3 position, bool share = true)
        {
            // Clears the paid and abandoned flags and the empty-site timer so that a new target
            // starts with nothing left from the last one.
            player.m_customData[StatusKey] = QuestStatus.Active.ToString();
            player.m_customData[TargetKey] = FormatPosition(position);
            player.m_customData.Remove(PaidKey);
            player.m_customData.Remove(AbandonedKey);
            emptySince = -1f;
            PlacePin(position);
            player.Message(MessageHud.MessageType.Center, "Quest accepted: " + Title);
            HaldorQuestPanel.RefreshIfOpen();

            if (share)
            {
                DvergrNetwork.SendQuestShare(player, position);
            }
        }

        /// <summary>
        /// The player spoke to the Dvergr standing at the site. This only advances the status,
        /// idempotently.
        /// </summary>
        internal static void CompleteTalk(Player player)
        {
            // Only Active moves forward, so repeated talk, or talk after the quest has ended,
            // changes nothing.
            if (GetStatus(player) != QuestStatus.Active)
            {
                return;
            }

            player.m_customData[StatusKey] = QuestStatus.Completed.ToString();
            player.Message(MessageHud.MessageType.TopLeft, "Quest complete: " + Title);
            HaldorQuestPanel.RefreshIfOpen();
        }

        /// <summary>Reset the quest to not started.</summary>
        internal static void Reset(Player player)
        {
            player.m_customData.Remove(StatusKey);
            player.m_customData.Remove(TargetKey);
            player.m_customData.Remove(PaidKey);
            player.m_customData.Remove(AbandonedKey);
            emptySince = -1f;
        }

        /// <summary>
        /// Ends the quest once the player stands at the site and no Dvergr have been seen
        /// there for the configured delay.
        /// There are two cases here. An Active quest at an empty site ends as plain abandoned. A
        /// Completed quest that isn't marked abandoned ends as killed, unless a boss quest is near
        /// the target. Every other state resets the timer.
        /// </summary>
        internal static void CheckEmptySite(Player player)
        {
            var status = GetStatus(player);
            // A quest that was finished by talking, and not yet ended as abandoned, can still end
            // as empty. That case is stored as "killed", so the boss message and log text are used
            // in place of the ordinary abandoned ones.
            var ended = status == QuestStatus.Completed && !IsAbandoned(player);

            // A quest that is neither active nor plainly completed, or that has no readable
            // target, has no site to watch. Resetting the timer here stops a stale start time from
            // carrying over to a later quest.
            if (!DvergrRedux.AbandonEnabled.Value
                || (status != QuestStatus.Active && !ended)
                || !TryGetTarget(player, out var target)
                // A site that still holds a boss quest is not abandoned.
                || (ended && DvergrBossQuest.HasQuestNear(player, target)))
            {
                emptySince = -1f;
                return;
            }

            // Arrival is measured from the player to the target, but Dvergr are counted around the
            // target itself. The defaults are 40 m for arrival and 50 m for the site.
            var distance = PlanarDistance(player.transform.position, target);
            // Only horizontal distance counts, so a player on a tower floor above or below the
            // target still counts as arrived.
            if (distance > DvergrRedux.AbandonArrivalRadius.Value || AnyDvergrNear(target, SiteDvergrRadius))
            {
                // The player is not at the site, or Dvergr are still there.
                emptySince = -1f;
                return;
            }

            // emptySince is one static timer, not one per player. -1 can't be a real start because
            // Time.unscaledTime is never negative.
            // Starts the empty-site timer on the first tick the player stands at a site with no
            // Dvergr; every earlier exit resets it to -1, so the delay counts only unbroken time
            // spent there.
            if (emptySince < 0f)
            {
                emptySince = Time.unscaledTime;
            }

            // Uses unscaled time, so pausing or slowing the game does not stretch the wait. With a
            // delay of 10 and the timer started at 100, the quest ends on the first check at or
            // after 110.
            if (Time.unscaledTime - emptySince < DvergrRedux.AbandonDelaySeconds.Value)
            {
                return;
            }

            emptySince = -1f;
            DvergrRedux.Log.LogInfo("No Dvergr within "
                + SiteDvergrRadius + " m of the site at " + target + "; ending the quest.");
            EndAbandoned(player, ended);
        }

        private static float SiteDvergrRadius => DvergrRedux.SiteRadius.Value;

        /// <summary>
        /// Dvergr are present again at a site that was marked abandoned: the quest is
        /// available again.
        /// This only undoes the abandoned mark, and status stays Completed. The quest then counts
        /// as ended-not-abandoned, so CheckEmptySite can later mark it killed if the site empties
        /// again.
        /// </summary>
        internal static void CheckRevive(Player player)
        {
            // Only a site ended as empty can be revived. The player must be back within the
            // arrival radius and see a living Dvergr there.
            if (!IsAbandoned(player) || !TryGetTarget(player, out var target))
            {
                return;
            }

            if (PlanarDistance(player.transform.position, target) > DvergrRedux.AbandonArrivalRadius.Value
                || !AnyDvergrNear(target, SiteDvergrRadius))
            {
                return;
            }

            // Clearing only the abandoned flag leaves the status at Completed, so the quest reads
            // as Completed again, not Ended.
            player.m_customData.Remove(AbandonedKey);
            player.Message(MessageHud.MessageType.Center, DvergrRedux.DiscoveredMessage.Value);
            DvergrRedux.Log.LogInfo("Dvergr are present at the site at " + target
                + " after all; the quest is available again.");
            HaldorQuestPanel.RefreshIfOpen();
            QuestTracker.InvalidateMarker();
        }

        internal static bool IsAbandoned(Player player)
        {
            // The abandoned flag only counts together with Completed, so a leftover flag under any
            // other status is ignored.
            return GetStatus(player) == QuestStatus.Completed
                && player.m_customData.ContainsKey(AbandonedKey);
        }

        private static bool WasKilled(Player player)
        {
            return player.m_customData.TryGetValue(AbandonedKey, out var raw) && raw == KilledValue;
        }

        private static void EndAbandoned(Player player, bool killed)
        {
            player.m_customData[StatusKey] = QuestStatus.Completed.ToString();
            // Any value other than KilledValue is read as a plain abandonment, both here and in
            // Describe.
            // "killed" or "true" picks the empty-site message and log text from BossQuestSettings
            // or from the Quest section.
            player.m_customData[AbandonedKey] = killed ? KilledValue : "true";
            player.Message(MessageHud.MessageType.Center,
                killed ? BossQuestSettings.EmptySiteMessage.Value : DvergrRedux.AbandonedMessage.Value);
            HaldorQuestPanel.RefreshIfOpen();
            QuestTracker.InvalidateMarker();
        }

        /// <summary>Any living character of the Dvergr faction within the radius of a point.</summary>
        internal static bool AnyDvergrNear(Vector3 point, float radius)
        {
            foreach (var character in Character.GetAllCharacters())
            {
                // Dead or null entries are skipped so that a corpse or a destroyed object never
                // keeps a site counted as occupied.
                if (character == null || character.IsDead() || character.m_faction != Character.Faction.Dverger)
                {
                    continue;
                }

                if (PlanarDistance(character.transform.position, point) <= radius)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Height is ignored. For example, (0,0,0) to (3,100,4) gives 5.
        /// </summary>
        internal static float PlanarDistance(Vector3 a, Vector3 b)
        {
            var delta = a - b;
            delta.y = 0f;
            return delta.magnitude;
        }

        /// <summary>Explain why the player still does not have a location to search for.</summary>
        public static void OnSearchFailed(Player player, string message)
        {
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, message);
            }

            HaldorQuestPanel.RefreshIfOpen();
        }

        /// <summary>Pin reappears on the player's map if it was somehow removed.</summary>
        public static bool ShowOnMap(Player player)
        {
            if (Minimap.instance == null)
            {
                return false;
            }

            // The stored target cannot be read, so status and target are both removed and the
            // quest goes back to Available. The paid and abandoned flags are left as they are.
            if (!TryGetTarget(player, out var position))
            {
                // A stored position we can no longer parse resets the quest.
                player.m_customData.Remove(StatusKey);
                player.m_customData.Remove(TargetKey);
                return false;
            }

            PlacePin(position);
            return true;
        }

        public static string Describe(Player player)
        {
            QuestStatus status = GetStatus(player);

            if (status == QuestStatus.Available)
            {
                // Null means nothing to show for a quest not yet started.
                return null;
            }

            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            // The Available case returned null above, so only started quests get a log entry.
            builder.Append(Highlight(Title, true)).Append("\n");

            // Surface an ended quest as "Ended" rather than as ordinary completed work:
            // its title says as much, so the panel header should too.
            builder.Append(Highlight("Status: " + (IsAbandoned(player) ? "Ended" : StatusLabel(status)), false)).Append("\n\n");

            builder.Append(Backstory);

            if (status == QuestStatus.Active)
            {
                builder.Append("\n\nObjective: Find the ")
                    .Append(SiteName)
                    .Append(" marked on your map and speak to the Dvergr marked with an exclamation mark.");
            }
            else if (status == QuestStatus.Completed)
            {
                if (IsAbandoned(player))
                {
                    builder.Append("\n\n").Append(WasKilled(player)
                        ? BossQuestSettings.EmptySiteLogText.Value
                        : DvergrRedux.AbandonedLogText.Value);
                }
                else
                {
                    builder.Append("\n\nYou found the ")
                        .Append(SiteName)
                        .Append(" and spoke with the Dvergr there.");
                }
            }

            return builder.ToString();
        }

        /// <summary>Orange text, bold as well where it stands as a heading.</summary>
        internal static string Highlight(string text, bool bold)
        {
            // These are Unity rich-text tags. The text is not escaped, so a title containing tags
            // changes the markup.
            var colored = "<color=orange>" + text + "</color>";
            return bold ? "<b>" + colored + "</b>" : colored;
        }

        internal static string StatusLabel(QuestStatus status)
        {
            switch (status)
            {
                case QuestStatus.Active: return "Active";
                case QuestStatus.ReadyToTurnIn: return "Ready to turn in";
                case QuestStatus.Completed: return "Completed";
                // Available and any unlisted status both read as "Not started".
                default: return "Not started";
            }
        }

        internal static bool TryGetTarget(Player player, out Vector3 position)
        {
            position = Vector3.zero;
            return player.m_customData.TryGetValue(TargetKey, out var raw) && TryParsePosition(raw, out position);
        }

        internal static void PlacePin(Vector3 position)
        {
            PlacePin(position, DvergrRedux.TowerPinType.Value, DvergrRedux.TowerPinName.Value);
        }

        internal static void PlacePin(Vector3 position, Minimap.PinType pinType, string pinName)
        {
            if (Minimap.instance == null)
            {
                return;
            }

            // Stops a second pin from stacking on the first each time ShowOnMap or OnTowerFound
            // runs for the same site.
            if (HaveSimilarPin(position, pinType, pinName))
            {
                return;
            }

            // Position, type and name must match what HaveSimilarPin checks, or the duplicate test
            // misses the pin.
            Minimap.instance.AddPin(position, pinType, pinName, true, false, 0L, default(PlatformUserID));
        }

        /// <summary>Calls Minimap.HaveSimilarPin so the quest pin is not added twice.</summary>
        private static bool HaveSimilarPin(Vector3 position, Minimap.PinType pinType, string pinName)
        {
            // The lookup runs once, when the class loads. If the method is missing, every
            // placement adds a pin, so duplicate pins are possible.
            if (haveSimilarPinMethod == null)
            {
                DvergrRedux.Log.LogWarning("Minimap.HaveSimilarPin not found; the quest pin may be duplicated.");
                return false;
            }

            // The fourth argument is passed as true to the pin check.
            return (bool)haveSimilarPinMethod.Invoke(
                Minimap.instance, new object[] { position, pinType, pinName, true });
        }

        /// <summary>Logs the placed locations whose names look Dvergr-related, with their counts.</summary>
        public static void LogLocalCandidatesIfAvailable()
        {
            // With no placed locations in memory there is nothing local to list.
            if (ZoneSystem.instance == null || ZoneSystem.instance.m_locationInstances.Count == 0)
            {
                DvergrRedux.Log.LogInfo("No local location data (dedicated server client?). "
                    + "Check the server's log for the location name.");
                return;
            }

            var allNames = new System.Collections.Generic.Dictionary<string, int>();
            var placed = 0;
            foreach (var instance in ZoneSystem.instance.m_locationInstances.Values)
            {
                placed++;
                var name = GetPrefabName(instance.m_location);
                if (name != null && LooksRelevant(name))
                {
                    // TryGetValue leaves count at 0 for a new name, so the first occurrence is
                    // stored as 1.
                    allNames.TryGetValue(name, out var count);
                    allNames[name] = count + 1;
                }
            }

            if (allNames.Count == 0)
            {
                DvergrRedux.Log.LogWarning($"None of the {placed} placed locations look Dvergr-related.");
                return;
            }

            DvergrRedux.Log.LogInfo($"Candidate locations (name x count) among {placed} placed locations:");
            foreach (var pair in System.Linq.Enumerable.OrderBy(allNames, pair => pair.Key))
            {
                DvergrRedux.Log.LogInfo("  " + pair.Key + " x" + pair.Value);
            }
        }

        private static bool LooksRelevant(string name)
        {
            return name.IndexOf("dverg", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("tower", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("lighthouse", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("mistlands", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GetPrefabName(ZoneSystem.ZoneLocation location)
        {
            try
            {
                // Wrapped in try because reading the prefab reference can throw. A failure is
                // treated as having no name.
                return location != null && location.m_prefab.IsValid ? location.m_prefab.Name : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal static string FormatPosition(Vector3 position)
        {
            // Invariant culture keeps "." as the decimal mark and ";" as the separator, so a
            // player whose locale uses commas still produces a value TryParsePosition can read.
            // For example, (1.5, 20, -3) is stored as "1.5;20;-3".
            return string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", position.x, position.y, position.z);
        }

        internal static bool TryParsePosition(string raw, out Vector3 position)
        {
            position = Vector3.zero;
            var parts = raw.Split(new char[] { ';' });
            // Exactly three parts are required. Anything else, including an empty string, fails
            // and leaves position at zero.
            return parts.Length == 3
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out position.x)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out position.y)
                && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out position.z);
        }

        /// <summary>
        /// This is looked up by name and parameter types. It is null when no such method exists,
        /// and then pins are added without the duplicate check.
        /// </summary>
        private static readonly System.Reflection.MethodInfo haveSimilarPinMethod =
            AccessTools.Method(typeof(Minimap), "HaveSimilarPin", new[]
            {
                typeof(Vector3), typeof(Minimap.PinType), typeof(string), typeof(bool),
            });

        /// <summary>
        /// Shared by every caller and not saved with the player. Negative means no timer is
        /// running. Any change of quest state sets it back to -1.
        /// </summary>
        private static float emptySince = -1f;
    }

    /// <summary>Adds the quest panel when the store screen opens.</summary>
    [HarmonyPatch(typeof(StoreGui), "Show")]
    internal static class StoreGuiShowPatch
    {
        /// <summary>
        /// A postfix runs after the game's own Show, so the store UI already exists.
        /// </summary>
        private static void Postfix(StoreGui __instance, Trader trader)
        {
            HaldorQuestPanel.OnStoreShown(__instance, trader);
        }
    }

    [HarmonyPatch(typeof(StoreGui), "Hide")]
    internal static class StoreGuiHidePatch
    {
        private static void Postfix()
        {
            HaldorQuestPanel.OnStoreHidden();
        }
    }

    /// <summary>Consume the server's answer to our discovery request and report whether a Dvergr location was found.</summary>
    [HarmonyPatch(typeof(Game), "RPC_DiscoverLocationResponse")]
    internal static class DiscoverLocationResponsePatch
    {
        private static bool Prefix(string pinName, Vector3 pos)
        {
            // Boss-mine responses are checked first and always swallowed. The game's own handler
            // runs only when neither search claims the response.
            if (DvergrBossQuest.TryHandleMineResponse(pinName, pos))
            {
                return false;
            }

            // Returning false skips the game's handler, so a response the tower search takes gets
            // no pin or message from the base game.
            return !DvergrLocationSearch.TryHandleResponse(pinName, pos);
        }
    }
}
