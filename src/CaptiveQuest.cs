/*
 * Tracks rescue quests per player and per captive in the player's m_customData, under keys made
 * from the captive's ZDO id plus a Status, Captor or Site field. A quest goes through these steps:
 * IsCaptive decides whether an offer is made, TryPickCaptor picks a monster prefab near the
 * captive, and Accept stores the Active status, that captor and the captive's position. Interior
 * deaths are broadcast by OnCharacterDeath, and HandleCaptorKill moves a matching Active quest to
 * ReadyToTurnIn. TurnIn then marks the quest Completed and hands out a random reward parsed from
 * config, and Reset deletes every key under the shared prefix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DvergrRedux
{
    // A quest to rescue one specific prisoner rather than to clear a place. The
    // Dvergr hands it out next to someone it recognises as being held captive.
    //
    // Whether a character is a prisoner is the prefab list rather than anything
    // intrinsic to the entity.
    //
    // Only the quest offer is gated by that list. The captor is not: it is
    // whatever the world is actually holding.
    internal static class CaptiveQuest
    {
        /// <summary>
        /// HandleCaptorKill and Reset find quests by this prefix, so entries written under a
        /// different prefix would no longer be matched or cleared.
        /// </summary>
        private const string KeyPrefix = "DvergrRedux.Captive.";
        private const string FieldStatus = ".Status";
        private const string FieldCaptor = ".Captor";
        private const string FieldSite = ".Site";

        /// <summary>
        /// With these separators, a reward string such as "Coins:10-20,Amber" parses into two
        /// entries, and a prefab list is split on the same comma.
        /// </summary>
        private const char ListSeparator = ',';
        private const char AmountSeparator = ':';
        private const char RangeSeparator = '-';

        // Config strings cannot carry a newline, so a literal "\n" in the
        // configured text reads as one.
        private const string NewLineToken = "\\n";

        /// <summary>
        /// One parsed reward entry; ParseRewards guarantees Min is at least 1 and Max is at least
        /// Min.
        /// </summary>
        private struct Reward
        {
            internal GameObject Prefab;
            internal int Min, Max;
        }

        /// <summary>
        /// Shared by captor picking, reward picking and reward amount, so all three draw from one
        /// sequence.
        /// </summary>
        private static readonly System.Random random = new System.Random();

        public static bool IsCaptive(Character character)
        {
            if (!CaptiveSettings.Enabled.Value) return false;
            if (character == null || character.IsDead() || character.IsPlayer()) return false;
            if (!Character.InInterior(character.transform.position)) return false;

            // The configured list is re-split on every call, and the lookup ignores case because
            // Names builds its set with OrdinalIgnoreCase.
            return Names(CaptiveSettings.CaptivePrefabs.Value).Contains(Utils.GetPrefabName(character.gameObject));
        }

        /// <summary>
        /// A null string gives an empty set, and blank items are skipped, so " Troll , ,Boar"
        /// yields {Troll, Boar}. Names differing only in case collapse into one.
        /// </summary>
        private static HashSet<string> Names(string raw)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            string[] parts = (raw ?? string.Empty).Split(ListSeparator);
            for (int i = 0; i < parts.Length; i++)
            {
                string name = parts[i].Trim();
                if (name.Length > 0) set.Add(name);
            }
            return set;
        }

        private static string Key(Character captive, string field)
        {
            // The result is the prefix, then the formatted ZDO id, then the field, so all three
            // fields of one captive share the same stem.
            return KeyPrefix + DvergrBossQuest.FormatZdoId(captive.GetZDOID()) + field;
        }

        /// <summary>
        /// A missing or unparsable stored value reads as Available, so a captive with no record is
        /// offered the quest again.
        /// </summary>
        public static QuestStatus StatusOf(Player player, Character captive)
        {
            string raw;
            if (player.m_customData.TryGetValue(Key(captive, FieldStatus), out raw)
                && Enum.TryParse(raw, out QuestStatus status))
            {
                return status;
            }

            return QuestStatus.Available;
        }

        // Which monster was taken for this captive. Empty until the quest has been
        // accepted.
        private static string CaptorOf(Player player, Character captive)
        {
            string raw;
            return player.m_customData.TryGetValue(Key(captive, FieldCaptor), out raw) ? raw : string.Empty;
        }

        // The captor's own localized name rather than the prefab's.
        private static string CaptorName(string prefab)
        {
            // The prefab name itself is shown when there is no scene or the prefab has no
            // Character, and it is localized only when Localization exists.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character character = go != null ? go.GetComponent<Character>() : null;
            string name = character != null ? character.m_name : prefab;
            return Localization.instance == null ? name : Localization.instance.Localize(name);
        }

        internal static string Format(string template, string captor, string reward)
        {
            // The newline token is replaced first, and then the placeholders. For example, "Slay
            // {monster}\n" with captor "Troll" gives "Slay Troll" followed by a real newline, and
            // a null argument empties its placeholder.
            return (template ?? string.Empty).Replace(NewLineToken, "\n")
                .Replace("{monster}", captor ?? string.Empty)
                .Replace("{reward}", reward ?? string.Empty);
        }

        public static string DialogTitle()
        {
            // Neither placeholder is filled here, so a {monster} or {reward} in the title becomes
            // empty text.
            return Format(CaptiveSettings.Title.Value, null, null);
        }

        public static string DialogBody(Player player, Character captive, string offeredCaptor)
        {
            QuestStatus status = StatusOf(player, captive);
            // Before acceptance nothing is stored, so the caller's offered name is shown. After
            // acceptance the stored prefab is looked up and localized.
            string captor = status == QuestStatus.Available ? offeredCaptor : CaptorName(CaptorOf(player, captive));
            switch (status)
            {
                case QuestStatus.Active: return Format(CaptiveSettings.ActiveText.Value, captor, null);
                case QuestStatus.ReadyToTurnIn: return Format(CaptiveSettings.ReadyText.Value, captor, null);
                case QuestStatus.Completed: return Format(CaptiveSettings.CompletedText.Value, captor, null);
                default: return Format(CaptiveSettings.OfferText.Value, captor, null);
            }
        }

        // Any monster loose in the same dungeon, or failing that the configured
        // fallbacks.
        public static bool TryPickCaptor(Character captive, out string prefab)
        {
            List<string> candidates = new List<string>();
            Vector3 site = captive.transform.position;
            float radius = CaptiveSettings.DungeonRadius.Value;

            // "Same dungeon" is a sphere of DungeonRadius around the captive, not the dungeon's
            // actual bounds.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (!IsCaptorCandidate(character)) continue;
                if (Vector3.Distance(character.transform.position, site) > radius) continue;

                candidates.Add(Utils.GetPrefabName(character.gameObject));
            }

            if (candidates.Count > 0)
            {
                // One name is added per live character, so a prefab with three nearby instances is
                // three times as likely as one with a single instance.
                prefab = candidates[random.Next(candidates.Count)];
                return true;
            }

            List<string> fallback = new List<string>();
            // Only fallback names that resolve to a prefab in ZNetScene are kept. If none do,
            // prefab is null and the method returns false.
            foreach (string name in Names(CaptiveSettings.FallbackCaptors.Value))
            {
                if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) != null) fallback.Add(name);
            }

            prefab = fallback.Count > 0 ? fallback[random.Next(fallback.Count)] : null;
            return prefab != null;
        }

        private static bool IsCaptorCandidate(Character character)
        {
            // The IsCaptive check keeps a listed prisoner from being picked as any captive's
            // captor. The faction checks exclude Dvergr and player-side characters.
            return character != null
                && !character.IsDead()
                && !character.IsPlayer()
                && !character.IsTamed()
                && !character.IsBoss()
                && !IsCaptive(character)
                && character.m_faction != Character.Faction.Dverger
                && character.m_faction != Character.Faction.Players
                && character.GetComponent<MonsterAI>() != null
                && Character.InInterior(character.transform.position);
        }

        public static string OfferedCaptorName(string prefab)
        {
            // A null prefab passes straight through, so callers can still tell that no captor was
            // found.
            return prefab == null ? null : CaptorName(prefab);
        }

        public static void Accept(Player player, Character captive, string captor)
        {
            // Any earlier entries for this captive are overwritten, so accepting again resets the
            // status to Active and replaces the captor and site.
            player.m_customData[Key(captive, FieldStatus)] = QuestStatus.Active.ToString();
            player.m_customData[Key(captive, FieldCaptor)] = captor;

            // Where the captive is now, so a captor's death can be matched against it.
            player.m_customData[Key(captive, FieldSite)] = DvergrTowerQuest.FormatPosition(captive.transform.position);

            // The message names the captor by its localized character name, not by the stored
            // prefab.
            player.Message(MessageHud.MessageType.Center,
                Format(CaptiveSettings.AcceptedMessage.Value, CaptorName(captor), null));
        }

        // Clients only see the ZDO change through their own event handlers, so the
        // death has to be announced rather than tested for.
        public static void OnCharacterDeath(Character character)
        {
            // Every interior kill of a non-player, untamed character is sent, and the receivers
            // decide whether it matches a quest.
            if (!CaptiveSettings.Enabled.Value || character == null || character.IsPlayer() || character.IsTamed()) return;
            if (!Character.InInterior(character.transform.position)) return;

            DvergrNetwork.SendCaptorKill(Utils.GetPrefabName(character.gameObject), character.transform.position);
        }

        public static void HandleCaptorKill(string prefab, Vector3 position)
        {
            // Each client checks the broadcast kill only against its own local player's quests.
            Player player = Player.m_localPlayer;
            if (player == null || string.IsNullOrEmpty(prefab)) return;

            float radius = CaptiveSettings.DungeonRadius.Value;
            // The loop writes back into m_customData, so it walks a copy of the keys.
            List<string> keys = new List<string>(player.m_customData.Keys);
            string killedMessage = null;
            for (int i = 0; i < keys.Count; i++)
            {
                string key = keys[i];
                // Only status keys are examined, and the other two fields are reached through the
                // key's stem.
                if (!key.StartsWith(KeyPrefix, StringComparison.Ordinal) || !key.EndsWith(FieldStatus, StringComparison.Ordinal)) continue;
                if (player.m_customData[key] != QuestStatus.Active.ToString()) continue;

                // For example, "DvergrRedux.Captive.<id>.Status" loses its ".Status" suffix,
                // leaving the stem shared with ".Captor" and ".Site".
                string keyStem = key.Substring(0, key.Length - FieldStatus.Length);
                string captor;
                // The killed prefab must equal the stored captor exactly, including case.
                if (!player.m_customData.TryGetValue(keyStem + FieldCaptor, out captor) || captor != prefab) continue;

                string raw;
                if (!player.m_customData.TryGetValue(keyStem + FieldSite, out raw)
                    || !DvergrTowerQuest.TryParsePosition(raw, out Vector3 site)) continue;
                // Distance is measured from where the captive stood at acceptance, not from where
                // it stands now.
                if (Vector3.Distance(site, position) > radius) continue;

                // One kill can advance several quests that share a captor prefab within range, but
                // only one message is kept and shown.
                player.m_customData[key] = QuestStatus.ReadyToTurnIn.ToString();
                killedMessage = Format(CaptiveSettings.KilledMessage.Value, CaptorName(captor), null);
            }

            if (killedMessage != null)
            {
                player.Message(MessageHud.MessageType.Center, killedMessage);
                // The dialog is rebuilt so that an open dialog shows the new ReadyToTurnIn state.
                DvergrDialog.RebuildIfOpen();
            }
        }

        public static void TurnIn(Player player, Character captive)
        {
            // Only a ReadyToTurnIn quest pays out. Setting Completed before the reward means a
            // second call gives nothing.
            if (StatusOf(player, captive) != QuestStatus.ReadyToTurnIn) return;

            player.m_customData[Key(captive, FieldStatus)] = QuestStatus.Completed.ToString();

            string reward = GiveReward(player);
            if (reward != null)
            {
                player.Message(MessageHud.MessageType.Center,
                    Format(CaptiveSettings.RewardMessage.Value, null, reward));
            }
        }

        private static string GiveReward(Player player)
        {
            // The rewards are re-parsed from config on each turn-in, so config edits apply without
            // a restart.
            List<Reward> rewards = ParseRewards();
            if (rewards.Count == 0) return null;

            Reward picked = rewards[random.Next(rewards.Count)];
            // The upper bound of Next is exclusive, hence the +1: with Min 2 and Max 5 the amount
            // is 2, 3, 4 or 5.
            int amount = random.Next(picked.Min, picked.Max + 1);

            ItemDrop drop = picked.Prefab.GetComponent<ItemDrop>();
            Inventory inventory = player.GetInventory();
            int remaining = amount;

            // Items are added one at a time while the inventory accepts them, so a partly full
            // inventory takes what fits.
            while (remaining > 0 && inventory.CanAddItem(picked.Prefab, 1))
            {
                if (!inventory.AddItem(picked.Prefab, 1)) break;
                remaining--;
            }

            if (remaining > 0)
            {
                Transform t = player.transform;
                // Whatever did not fit is dropped about one metre ahead of and above the player.
                ItemDrop.DropItem(drop.m_itemData, remaining, t.position + t.forward + Vector3.up, t.rotation);
            }

            string label = Localization.instance != null
                ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name)
                : picked.Prefab.name;

            // The reported amount includes any items dropped on the ground.
            return amount.ToString() + " " + label;
        }

        private static List<Reward> ParseRewards()
        {
            List<Reward> list = new List<Reward>();
            // Without ObjectDB no prefabs can be resolved, so the list is empty and TurnIn shows
            // no reward message.
            if (ObjectDB.instance == null) return list;

            string[] entries = (CaptiveSettings.Rewards.Value ?? string.Empty).Split(ListSeparator);
            for (int i = 0; i < entries.Length; i++)
            {
                // Some traces: "Coins:10-20" gives 10 to 20, "Coins:5" gives 5 to 5, "Amber" gives
                // 1 to 1, and "Coins:x-3" gives 1 to 3 because an unparsable min falls back to 1.
                string[] parts = entries[i].Trim().Split(AmountSeparator);
                string name = parts[0].Trim();
                if (name.Length == 0) continue;

                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                // Unknown names and prefabs without ItemDrop are skipped, since GiveReward needs
                // the ItemDrop component.
                if (prefab == null || prefab.GetComponent<ItemDrop>() == null) continue;

                int min = 1, max = 1;
                if (parts.Length > 1)
                {
                    string[] range = parts[1].Split(RangeSeparator);
                    if (!int.TryParse(range[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out min)) min = 1;

                    int upper;
                    max = range.Length > 1 && int.TryParse(range[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out upper) ? upper : min;
                }

                // For example, "Coins:0" gives min 0, which is raised to 1, and max 0, which is
                // then raised to match, so the result is 1 to 1.
                min = Mathf.Max(1, min);
                list.Add(new Reward { Prefab = prefab, Min = min, Max = Mathf.Max(min, max) });
            }

            return list;
        }

        internal static void Reset(Player player)
        {
            // Removes every captive-quest entry this player holds, in any state. Keys are copied
            // first because entries are removed inside the loop.
            List<string> keys = new List<string>(player.m_customData.Keys);
            for (int i = 0; i < keys.Count; i++)
            {
                if (keys[i].StartsWith(KeyPrefix, StringComparison.Ordinal)) player.m_customData.Remove(keys[i]);
            }
        }

    }
}
