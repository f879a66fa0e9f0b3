/*
 * Carries the mod's quest events between peers over the game's routed RPCs, packing each message
 * into one tab-separated string. Each Send method builds a payload and invokes the RPC with target
 * 0. The matching On handler, bound by Register, splits the payload, checks its field count and
 * parses ids and positions with the invariant culture. It then hands the values to
 * DvergrTowerQuest, DvergrBossQuest or CaptiveQuest. Boss existence checks and boss removal are
 * acted on only by the server, which answers a check by replying to the asking peer alone.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace DvergrRedux;

internal static class DvergrNetwork
{
    /// <summary>
    /// These names must match on every peer, since handlers are bound and invoked by these exact
    /// strings.
    /// </summary>
    private const string BossDiedRpc = "DvergrRedux_BossDied";
    private const string BossCheckRpc = "DvergrRedux_BossCheck";
    private const string BossRemoveRpc = "DvergrRedux_BossRemove";
    private const string BossCheckResultRpc = "DvergrRedux_BossCheckResult";
    private const string QuestShareRpc = "DvergrRedux_QuestShare";
    private const string BossShareRpc = "DvergrRedux_BossShare";
    private const string SiteFoundRpc = "DvergrRedux_SiteFound";
    private const string MineKillRpc = "DvergrRedux_MineKill";
    private const string MineClearedRpc = "DvergrRedux_MineCleared";
    private const string CaptorKillRpc = "DvergrRedux_CaptorKill";

    /// <summary>
    /// No field value may contain a tab, or the split would yield extra fields and the indexes
    /// below would no longer line up.
    /// </summary>
    private const char Separator = '\t';

    /// <summary>
    /// Field order of a quest share: sender id, sender position, site position, sender name; Count
    /// is the minimum number of fields accepted.
    /// </summary>
    private static class QuestShareField
    {
        internal const int Sender = 0;
        internal const int Origin = 1;
        internal const int Site = 2;
        internal const int SenderName = 3;
        internal const int Count = 4;
    }

    private static class SiteFoundField
    {
        internal const int Finder = 0;
        internal const int Site = 1;
        internal const int FinderName = 2;
        internal const int Count = 3;
    }

    /// <summary>
    /// A boss share carries ten fields, but RequiredCount is 8, so a payload that ends after
    /// SenderName still parses, with empty Kind and Detail.
    /// </summary>
    private static class BossShareField
    {
        internal const int Owner = 0;
        internal const int Origin = 1;
        internal const int Site = 2;
        internal const int SpawnPoint = 3;
        internal const int Giver = 4;
        internal const int PrefabKey = 5;
        internal const int BossName = 6;
        internal const int SenderName = 7;
        internal const int Kind = 8;
        internal const int Detail = 9;
        internal const int RequiredCount = 8;
    }

    private static class CaptorKillField
    {
        internal const int Prefab = 0;
        internal const int Position = 1;
        internal const int Count = 2;
    }

    private static class MineClearedField
    {
        internal const int Owner = 0;
        internal const int SiteKey = 1;
        internal const int Count = 2;
    }

    /// <summary>
    /// Does nothing while ZRoutedRpc.instance is null, so it must run after the routed RPC system
    /// exists. The type arguments must match what senders pass: BossCheckResult takes a string and
    /// a bool, and every other RPC takes one string.
    /// </summary>
    public static void Register()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null)
        {
            return;
        }

        rpc.Register<string>(BossDiedRpc, OnBossDied);
        rpc.Register<string>(BossCheckRpc, OnBossCheck);
        rpc.Register<string, bool>(BossCheckResultRpc, OnBossCheckResult);
        rpc.Register<string>(BossRemoveRpc, OnBossRemove);
        rpc.Register<string>(QuestShareRpc, OnQuestShare);
        rpc.Register<string>(BossShareRpc, OnBossShare);
        rpc.Register<string>(SiteFoundRpc, OnSiteFound);
        rpc.Register<string>(MineKillRpc, OnMineKill);
        rpc.Register<string>(MineClearedRpc, OnMineCleared);
        rpc.Register<string>(CaptorKillRpc, OnCaptorKill);
    }

    public static void SendQuestShare(Player player, Vector3 site)
    {
        if (ZRoutedRpc.instance == null || player == null || !DvergrRedux.ShareEnabled.Value)
        {
            return;
        }

        // The id is written with the invariant culture so the receiver's Int64.TryParse reads it
        // back regardless of either machine's locale.
        var payload = player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + Separator
            + DvergrTowerQuest.FormatPosition(player.transform.position) + Separator
            + DvergrTowerQuest.FormatPosition(site) + Separator
            + player.GetPlayerName();

        // Send to every peer (including ourselves); the receiver filters by share radius and sender.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, QuestShareRpc, payload);
    }

    // Shares an active boss quest with players who are close to whoever took it.
    // Mirrors SendQuestShare for normal quests.
    public static void SendBossShare(Player player, Character giver, Vector3 site,
        Vector3 spawnPoint, string prefabKey, string bossName, string kind, string detail)
    {
        if (ZRoutedRpc.instance == null || player == null || giver == null || !DvergrRedux.ShareEnabled.Value)
        {
            return;
        }

        // Null kind or detail become empty strings, so their separators remain and the payload
        // always has ten fields.
        var payload = player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + Separator
            + DvergrTowerQuest.FormatPosition(player.transform.position) + Separator
            + DvergrTowerQuest.FormatPosition(site) + Separator
            + DvergrTowerQuest.FormatPosition(spawnPoint) + Separator
            + DvergrBossQuest.FormatZdoId(giver.GetZDOID()) + Separator
            + prefabKey + Separator
            + bossName + Separator
            + player.GetPlayerName() + Separator
            + (kind ?? String.Empty) + Separator
            + (detail ?? String.Empty);

        ZRoutedRpc.instance.InvokeRoutedRPC(0L, BossShareRpc, payload);
    }

    // Broadcast just the site pin (no boss give).
    // Shares a Dvergr site a player has just found with all clients.
    public static void SendSiteFound(Player player, Vector3 site)
    {
        if (ZRoutedRpc.instance == null || player == null || !DvergrRedux.ShareEnabled.Value)
        {
            return;
        }

        // Three fields in SiteFoundField order: finder id, site position, finder name.
        var payload = player.GetPlayerID().ToString(CultureInfo.InvariantCulture) + Separator
            + DvergrTowerQuest.FormatPosition(site) + Separator + player.GetPlayerName();
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, SiteFoundRpc, payload);
    }

    /// <summary>
    /// Unlike quest and boss shares, a found site ignores ShareRadius, so every peer except the
    /// finder receives the pin.
    /// </summary>
    private static void OnSiteFound(long sender, string payload)
    {
        var player = Player.m_localPlayer;
        if (player == null || !DvergrRedux.ShareEnabled.Value || String.IsNullOrEmpty(payload))
        {
            return;
        }

        var fields = payload.Split(Separator);
        if (fields.Length < SiteFoundField.Count
            || !Int64.TryParse(fields[SiteFoundField.Finder], NumberStyles.Integer, CultureInfo.InvariantCulture, out var finderId)
            || !DvergrTowerQuest.TryParsePosition(fields[SiteFoundField.Site], out var site))
        {
            return;
        }

        // The sender also receives its own broadcast, so it drops messages carrying its own player
        // id.
        if (finderId == player.GetPlayerID())
        {
            return;
        }

        DvergrBossQuest.OnSiteShared(player, site, fields[SiteFoundField.FinderName]);
    }

    private static void OnBossShare(long sender, string payload)
    {
        var player = Player.m_localPlayer;
        if (player == null || !DvergrRedux.ShareEnabled.Value || String.IsNullOrEmpty(payload))
        {
            return;
        }

        var fields = payload.Split(Separator);
        if (fields.Length < BossShareField.RequiredCount
            || !Int64.TryParse(fields[BossShareField.Owner], NumberStyles.Integer, CultureInfo.InvariantCulture, out var ownerId)
            || !DvergrTowerQuest.TryParsePosition(fields[BossShareField.Origin], out var origin)
            || !DvergrTowerQuest.TryParsePosition(fields[BossShareField.Site], out var site)
            || !DvergrTowerQuest.TryParsePosition(fields[BossShareField.SpawnPoint], out var spawnPoint))
        {
            return;
        }

        if (ownerId == player.GetPlayerID())
        {
            return;
        }

        // A ShareRadius of zero or less turns the distance check off. Otherwise the distance is
        // measured from the sender's position at send time. For example, with a radius of 50, a
        // player 60 units from that point is skipped.
        if (DvergrRedux.ShareRadius.Value > 0f
            && Vector3.Distance(player.transform.position, origin) > DvergrRedux.ShareRadius.Value)
        {
            return;
        }

        // Kind and detail are optional and may be missing from the payload.
        var kind = fields.Length > BossShareField.Kind ? fields[BossShareField.Kind] : String.Empty;
        var detail = fields.Length > BossShareField.Detail ? fields[BossShareField.Detail] : String.Empty;
        // The giver is handed on as its formatted ZDOID string, not parsed here.
        DvergrBossQuest.OnBossShared(player, ownerId, site, spawnPoint,
            fields[BossShareField.Giver], fields[BossShareField.PrefabKey],
            fields[BossShareField.BossName], fields[BossShareField.SenderName], kind, detail);
    }

    private static void OnQuestShare(long sender, string payload)
    {
        var player = Player.m_localPlayer;
        if (player == null || !DvergrRedux.ShareEnabled.Value || String.IsNullOrEmpty(payload))
        {
            return;
        }

        var fields = payload.Split(Separator);
        if (fields.Length < QuestShareField.Count
            || !Int64.TryParse(fields[QuestShareField.Sender], NumberStyles.Integer, CultureInfo.InvariantCulture, out var senderId)
            || !DvergrTowerQuest.TryParsePosition(fields[QuestShareField.Origin], out var origin)
            || !DvergrTowerQuest.TryParsePosition(fields[QuestShareField.Site], out var site))
        {
            return;
        }

        if (senderId == player.GetPlayerID())
        {
            return;
        }

        if (DvergrRedux.ShareRadius.Value > 0f
            && Vector3.Distance(player.transform.position, origin) > DvergrRedux.ShareRadius.Value)
        {
            return;
        }

        DvergrTowerQuest.OnQuestShared(player, site, fields[QuestShareField.SenderName]);
    }

    // Broadcast a mine veteran's death so quest owners anywhere can count it.
    public static void SendMineKill(Vector3 position)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        // Server relays to every peer (including ourselves).
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, MineKillRpc, DvergrTowerQuest.FormatPosition(position));
    }

    /// <summary>
    /// Peers without a local player ignore the kill; the payload is a single position string.
    /// </summary>
    private static void OnMineKill(long sender, string payload)
    {
        if (Player.m_localPlayer == null)
        {
            return;
        }

        if (!DvergrTowerQuest.TryParsePosition(payload, out var position))
        {
            return;
        }

        DvergrBossQuest.HandleMineKill(position);
    }

    // Captor kills have no owner, so the killer broadcasts the prefab + position and every peer runs
    // the site match locally; the server's relay plus the locally-invoked send cover all clients, so
    // the quest is credited on whichever machine lands the killing blow.
    public static void SendCaptorKill(string prefab, Vector3 position)
    {
        if (ZRoutedRpc.instance == null || String.IsNullOrEmpty(prefab))
        {
            return;
        }

        var payload = prefab + Separator + DvergrTowerQuest.FormatPosition(position);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, CaptorKillRpc, payload);
    }

    private static void OnCaptorKill(long sender, string payload)
    {
        if (Player.m_localPlayer == null || String.IsNullOrEmpty(payload))
        {
            return;
        }

        var fields = payload.Split(Separator);
        if (fields.Length < CaptorKillField.Count
            || !DvergrTowerQuest.TryParsePosition(fields[CaptorKillField.Position], out var position))
        {
            return;
        }

        // Each receiving peer matches the kill against captive quest sites itself through
        // HandleCaptorKill.
        CaptiveQuest.HandleCaptorKill(fields[CaptorKillField.Prefab], position);
    }

    // Report the cleared site (owner + site key) to every peer.
    public static void SendMineCleared(string owner, string siteKey)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        // A null owner or site key is sent as an empty string, so both fields are still present
        // and the receiver's count check passes.
        var payload = (owner ?? String.Empty) + Separator + (siteKey ?? String.Empty);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, MineClearedRpc, payload);
    }

    private static void OnMineCleared(long sender, string payload)
    {
        if (Player.m_localPlayer == null || String.IsNullOrEmpty(payload))
        {
            return;
        }

        var fields = payload.Split(Separator);
        if (fields.Length < MineClearedField.Count)
        {
            return;
        }

        // The owner stays a string here; it is not parsed to a player id.
        DvergrBossQuest.HandleMineCleared(fields[MineClearedField.Owner], fields[MineClearedField.SiteKey]);
    }

    // Server-only: destroy the boss ZDO so it cannot respawn.
    public static void SendBossRemove(string bossId)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        // Goes to every peer, but only the server acts on it, so this is how any peer asks the
        // server to destroy a boss.
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, BossRemoveRpc, bossId);
    }

    private static void OnBossRemove(long sender, string bossId)
    {
        // Clients ignore the request, and so does a server whose ZDO manager is not up.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
        {
            return;
        }

        if (!DvergrBossQuest.TryParseZdoId(bossId, out var zdoId))
        {
            return;
        }

        var zdo = ZDOMan.instance.GetZDO(zdoId);
        if (zdo != null)
        {
            // An id that no longer maps to a ZDO is skipped, so a repeated removal does nothing.
            ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    public static void SendBossDied(long playerId, string siteKey)
    {
        if (ZRoutedRpc.instance == null)
        {
            return;
        }

        // Player id first, then the site key; a null key becomes an empty second field.
        var payload = playerId.ToString(CultureInfo.InvariantCulture) + Separator + (siteKey ?? String.Empty);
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

    /// <summary>
    /// Unlike most handlers, this one needs no local player, so a dedicated server also passes the
    /// death on.
    /// </summary>
    private static void OnBossDied(long sender, string payload)
    {
        if (String.IsNullOrEmpty(payload))
        {
            return;
        }

        var fields = payload.Split(Separator);
        // Split always returns at least one element, so fields[0] exists; only the player id is
        // required.
        if (!Int64.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var playerId))
        {
            return;
        }

        // A payload with no separator, such as "123", gives an empty site key.
        var siteKey = fields.Length > 1 ? fields[1] : String.Empty;
        DvergrBossQuest.HandleBossDied(playerId, siteKey);
    }

    /// <summary>
    /// Only the server answers, replying to the asking peer alone by using its sender id as the RPC
    /// target instead of 0.
    /// </summary>
    private static void OnBossCheck(long sender, string bossId)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null)
        {
            return;
        }

        if (!DvergrBossQuest.TryParseZdoId(bossId, out var zdoId))
        {
            return;
        }

        // Existence means only that the ZDO manager still holds this id.
        var exists = ZDOMan.instance.GetZDO(zdoId) != null;
        ZRoutedRpc.instance.InvokeRoutedRPC(sender, BossCheckResultRpc, bossId, exists);
    }

    private static void OnBossCheckResult(long sender, string bossId, bool exists)
    {
        // Runs on the peer that asked; the reply carries the boss id back unchanged alongside the
        // answer.
        DvergrBossQuest.HandleBossCheck(bossId, exists);
    }
}
