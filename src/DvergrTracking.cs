/*
 * Keeps the tracked quest ids in the local player's m_customData as one comma-joined string, and
 * turns it back into a duplicate-free list on every read. Toggle adds or removes an id, caps the
 * list at Max by dropping the oldest, saves it, and refreshes the quest HUD.
 */
using System.Collections.Generic;

namespace DvergrRedux
{
    // Which Dvergr quests the player is tracking in the quest HUD, kept on
    // the character as a comma-separated list.
    internal static class DvergrTracking
    {
        internal const string TowerId = "tower";
        private const string Key = "DvergrRedux.Tracked";
        private const int Max = 5;

        internal static List<string> Ids()
        {
            List<string> ids = new List<string>();
            Player player = Player.m_localPlayer;
            string stored;
            // Returns an empty list when there is no local player, no stored key, or an empty
            // value.
            if (player == null || !player.m_customData.TryGetValue(Key, out stored) || string.IsNullOrEmpty(stored))
                return ids;

            foreach (string part in stored.Split(','))
            {
                if (part.Length > 0 && !ids.Contains(part))
                    ids.Add(part);
            }
            return ids;
        }

        internal static void Save(List<string> ids)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return;

            // An empty list removes the key entirely rather than storing an empty string.
            if (ids.Count == 0)
                player.m_customData.Remove(Key);
            else
                player.m_customData[Key] = string.Join(",", ids.ToArray());
        }

        internal static bool IsTracked(string id)
        {
            return Ids().Contains(id);
        }

        // A stable signature so the list only rebuilds when it actually changes.
        internal static string Signature()
        {
            return string.Join(",", Ids().ToArray());
        }

        internal static void Toggle(string id)
        {
            List<string> ids = Ids();
            if (!ids.Remove(id))
            {
                // With five ids already tracked, adding a sixth drops index 0, which is the oldest
                // added, so the newest five remain.
                if (ids.Count >= Max)
                    ids.RemoveAt(0);
                ids.Add(id);
            }
            Save(ids);
            DvergrQuestHud.Instance.Refresh();
        }
    }
}
