using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace DvergrRedux
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class GameStartPatch
    {
        private static void Postfix()
        {
            DvergrNetwork.Register();
        }
    }

    internal static class DvergrNetwork
    {
        private const string BossDiedRpc = "DvergrRedux_BossDied";
        private const string BossCheckRpc = "DvergrRedux_BossCheck";
        private const string BossRemoveRpc = "DvergrRedux_BossRemove";
        private const string BossCheckResultRpc = "DvergrRedux_BossCheckResult";
        private const string QuestShareRpc = "DvergrRedux_QuestShare";
        private const string BossShareRpc = "DvergrRedux_BossShare";
        private const string SiteFoundRpc = "DvergrRedux_SiteFound";
        private const string MineKillRpc = "DvergrRedux_MineKill";
        private const string MineClearedRpc = "DvergrRedux_MineCleared";
        private const char Separator = '\t';

        public static void Register()
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.Register<string>(BossDiedRpc, OnBossDied);
            ZRoutedRpc.instance.Register<string>(BossCheckRpc, OnBossCheck);
            ZRoutedRpc.instance.Register<string, bool>(BossCheckResultRpc, OnBossCheckResult);
            ZRoutedRpc.instance.Register<string>(BossRemoveRpc, OnBossRemove);
            ZRoutedRpc.instance.Register<string>(QuestShareRpc, OnQuestShare);
            ZRoutedRpc.instance.Register<string>(BossShareRpc, OnBossShare);
            ZRoutedRpc.instance.Register<string>(SiteFoundRpc, OnSiteFound);
            ZRoutedRpc.instance.Register<string>(MineKillRpc, OnMineKill);
            ZRoutedRpc.instance.Register<string>(MineClearedRpc, OnMineCleared);
        }

        public static void SendQuestShare(Player player, Vector3 site)
        {
            if (ZRoutedRpc.instance == null || player == null || !DvergrRedux.ShareEnabled.Value)
            {
                return;
            }

            string payload = player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + Separator +
                             DvergrTowerQuest.FormatPosition(player.transform.position) + Separator +
                             DvergrTowerQuest.FormatPosition(site) + Separator +
                             player.GetPlayerName();
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, QuestShareRpc, payload);
        }

        // Shares an active boss quest with players who are close to whoever took it.
        // Mirrors SendQuestShare for normal quests.
        public static void SendBossShare(Player player, Character giver, Vector3 site, Vector3 spawnPoint,
            string prefabKey, string bossName, string kind, string detail)
        {
            if (ZRoutedRpc.instance == null || player == null || giver == null || !DvergrRedux.ShareEnabled.Value)
            {
                return;
            }

            string payload = player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + Separator +
                             DvergrTowerQuest.FormatPosition(player.transform.position) + Separator +
                             DvergrTowerQuest.FormatPosition(site) + Separator +
                             DvergrTowerQuest.FormatPosition(spawnPoint) + Separator +
                             DvergrBossQuest.FormatZdoId(giver.GetZDOID()) + Separator +
                             prefabKey + Separator +
                             bossName + Separator +
                             player.GetPlayerName() + Separator +
                             (kind ?? string.Empty) + Separator +
                             (detail ?? string.Empty);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BossShareRpc, payload);
        }

        // Shares a Dvergr site a player has just found with all clients.
        public static void SendSiteFound(Player player, Vector3 site)
        {
            if (ZRoutedRpc.instance == null || player == null || !DvergrRedux.ShareEnabled.Value)
            {
                return;
            }

            string payload = player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + Separator +
                             DvergrTowerQuest.FormatPosition(site) + Separator +
                             player.GetPlayerName();
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, SiteFoundRpc, payload);
        }

        private static void OnSiteFound(long sender, string payload)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !DvergrRedux.ShareEnabled.Value || string.IsNullOrEmpty(payload))
            {
                return;
            }

            string[] parts = payload.Split(Separator);
            if (parts.Length < 3 ||
                !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long senderId) ||
                !DvergrTowerQuest.TryParsePosition(parts[1], out Vector3 site))
            {
                return;
            }

            if (senderId == localPlayer.GetPlayerID())
            {
                return;
            }

            DvergrBossQuest.OnSiteShared(localPlayer, site, parts[2]);
        }

        private static void OnBossShare(long sender, string payload)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !DvergrRedux.ShareEnabled.Value || string.IsNullOrEmpty(payload))
            {
                return;
            }

            string[] parts = payload.Split(Separator);
            if (parts.Length < 8 ||
                !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long senderId) ||
                !DvergrTowerQuest.TryParsePosition(parts[1], out Vector3 senderLocation) ||
                !DvergrTowerQuest.TryParsePosition(parts[2], out Vector3 site) ||
                !DvergrTowerQuest.TryParsePosition(parts[3], out Vector3 spawnPoint))
            {
                return;
            }

            if (senderId == localPlayer.GetPlayerID())
            {
                return;
            }

            if (DvergrRedux.ShareRadius.Value > 0f &&
                Vector3.Distance(localPlayer.transform.position, senderLocation) > DvergrRedux.ShareRadius.Value)
            {
                return;
            }

            // Kind and detail are optional and may be missing from the payload.
            DvergrBossQuest.OnBossShared(localPlayer, senderId, site, spawnPoint,
                parts[4], parts[5], parts[6], parts[7],
                parts.Length > 8 ? parts[8] : string.Empty,
                parts.Length > 9 ? parts[9] : string.Empty);
        }

        private static void OnQuestShare(long sender, string payload)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || !DvergrRedux.ShareEnabled.Value || string.IsNullOrEmpty(payload))
            {
                return;
            }

            string[] parts = payload.Split(Separator);
            if (parts.Length < 4 ||
                !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long senderId) ||
                !DvergrTowerQuest.TryParsePosition(parts[1], out Vector3 senderLocation) ||
                !DvergrTowerQuest.TryParsePosition(parts[2], out Vector3 site))
            {
                return;
            }

            if (senderId == localPlayer.GetPlayerID())
            {
                return;
            }

            if (DvergrRedux.ShareRadius.Value > 0f &&
                Vector3.Distance(localPlayer.transform.position, senderLocation) > DvergrRedux.ShareRadius.Value)
            {
                return;
            }

            DvergrTowerQuest.OnQuestShared(localPlayer, site, parts[3]);
        }

        public static void SendMineKill(Vector3 position)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, MineKillRpc, DvergrTowerQuest.FormatPosition(position));
        }

        private static void OnMineKill(long sender, string payload)
        {
            if (Player.m_localPlayer == null || !DvergrTowerQuest.TryParsePosition(payload, out Vector3 position))
            {
                return;
            }

            DvergrBossQuest.HandleMineKill(position);
        }

        public static void SendMineCleared(string owner, string siteKey)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            string payload = (owner ?? string.Empty) + Separator + (siteKey ?? string.Empty);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, MineClearedRpc, payload);
        }

        private static void OnMineCleared(long sender, string payload)
        {
            if (Player.m_localPlayer == null || string.IsNullOrEmpty(payload))
            {
                return;
            }

            string[] parts = payload.Split(Separator);
            if (parts.Length < 2)
            {
                return;
            }

            DvergrBossQuest.HandleMineCleared(parts[0], parts[1]);
        }

        public static void SendBossRemove(string bossId)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BossRemoveRpc, bossId);
        }

        private static void OnBossRemove(long sender, string bossId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            if (!DvergrBossQuest.TryParseZdoId(bossId, out ZDOID id))
            {
                return;
            }

            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo != null)
            {
                ZDOMan.instance.DestroyZDO(zdo);
            }
        }

        public static void SendBossDied(long playerId, string siteKey)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            string payload = playerId.ToString(CultureInfo.InvariantCulture) + Separator + (siteKey ?? string.Empty);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BossDiedRpc, payload);
        }

        public static void SendBossCheck(string bossId)
        {
            if (ZRoutedRpc.instance == null)
            {
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(0L, BossCheckRpc, bossId);
        }

        private static void OnBossDied(long sender, string payload)
        {
            if (string.IsNullOrEmpty(payload))
            {
                return;
            }

            string[] parts = payload.Split(Separator);
            if (!long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long playerId))
            {
                return;
            }

            DvergrBossQuest.HandleBossDied(playerId, parts.Length > 1 ? parts[1] : string.Empty);
        }

        private static void OnBossCheck(long sender, string bossId)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
            {
                return;
            }

            if (!DvergrBossQuest.TryParseZdoId(bossId, out ZDOID id))
            {
                return;
            }

            bool exists = ZDOMan.instance.GetZDO(id) != null;
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, BossCheckResultRpc, bossId, exists);
        }

        private static void OnBossCheckResult(long sender, string bossId, bool exists)
        {
            DvergrBossQuest.HandleBossCheck(bossId, exists);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CharacterOnDeathPatch
    {
        private static void Prefix(Character __instance)
        {
            try
            {
                DvergrBossQuest.OnCharacterDeath(__instance);
            }
            catch (Exception ex)
            {
                DvergrRedux.Log.LogWarning($"Boss quest death check failed: {ex.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Player), "Interact")]
    internal static class PlayerInteractPatch
    {
        private static bool Prefix(Player __instance, GameObject go, bool hold)
        {
            if (hold || go == null || __instance != Player.m_localPlayer)
            {
                return true;
            }

            Character character = go.GetComponentInParent<Character>();
            if (!QuestTracker.IsQuestGiver(character))
            {
                return true;
            }

            DvergrDialog.Open(character);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "GetHoverText")]
    internal static class CharacterHoverTextPatch
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            if (!QuestTracker.IsQuestGiver(__instance) || __instance.IsDead())
            {
                return;
            }

            __result = Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>] " + BossQuestSettings.TalkPrompt.Value);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    internal static class BaseAIIsEnemyPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            if (!__result || a == null || b == null)
            {
                return;
            }

            bool aIsPlayer = a.IsPlayer();
            if (aIsPlayer == b.IsPlayer())
            {
                return;
            }

            Character enemy = aIsPlayer ? b : a;
            Character attacker = aIsPlayer ? a : b;
            if (DvergrFriendship.IsPacified(enemy, attacker))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(MonsterAI), "DespawnInDay")]
    internal static class MonsterAIDespawnInDayPatch
    {
        private static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            if (!DvergrBossQuest.IsBoss(__instance))
            {
                return true;
            }

            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(BaseAI), "MoveAwayAndDespawn")]
    internal static class BaseAIMoveAwayAndDespawnPatch
    {
        private static bool Prefix(BaseAI __instance)
        {
            return !DvergrBossQuest.IsBoss(__instance);
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "HaveLocalAccess")]
    internal static class PrivateAreaLocalAccessPatch
    {
        private static void Postfix(PrivateArea __instance, ref bool __result)
        {
            if (__result || !DvergrFriendship.AllowsWard(__instance))
            {
                return;
            }

            __result = true;
        }
    }

    [HarmonyPatch(typeof(PrivateArea), "OnObjectDamaged", new Type[] { typeof(Vector3), typeof(Character), typeof(bool) })]
    internal static class PrivateAreaObjectDamagedPatch
    {
        private static bool Prefix(Vector3 point, Character attacker)
        {
            return attacker == null || !attacker.IsPlayer() || !DvergrFriendship.IsInsideFriendlyWard(point);
        }
    }

    [HarmonyPatch(typeof(Demister), "OnEnable")]
    internal static class DemisterEnablePatch
    {
        private static void Postfix()
        {
            DvergrFriendship.Refresh();
            MistBonus.Refresh(false);
        }
    }
}
