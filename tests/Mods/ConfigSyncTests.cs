/*
 * Adds the lock test to ConfigSyncTests. As server, it records what a connected client is sent
 * with the lock on, then again after the lock is turned off. As a client, it replays both in that
 * order. While locked, the client's own change to a synced setting or to the lock itself does not
 * stick; after the unlock arrives, both follow the client's changes.
 */
using System.Collections.Generic;
using StandIn;
using Xunit;

namespace DvergrRedux.Tests
{
    public partial class ConfigSyncTests
    {
        // The server's "Lock Configuration" decides whether a client (no admin) keeps a change of its own to a synced setting.
        [Fact]
        public void LockKeepsClientsToServerValues()
        {
            Host.NewWorld();
            float radius = DvergrRedux.SiteRadius.Value;
            bool lockOn = ServerSync.ConfigLocked.Value;
            try
            {
                ServerSync.ConfigLocked.Value = true;
                DvergrRedux.SiteRadius.Value = 120f;
                Host.ConnectPeer(ClientPeer);
                // The calls sent on connect carry the lock as on.
                List<ZRoutedRpc.RoutedRPCData> locked = SentTo(ClientPeer, 0);
                int sent = Host.SentRpcs.Count;
                ServerSync.ConfigLocked.Value = false;
                // Turning the lock off sends its new state as well.
                List<ZRoutedRpc.RoutedRPCData> unlocked = SentTo(ClientPeer, sent);

                JoinServer();
                Receive(locked);
                // A client without admin rights can't change a synced value while locked, so the
                // radius stays 120.
                DvergrRedux.SiteRadius.Value = 60f;
                Assert.Equal(120f, DvergrRedux.SiteRadius.Value);
                // Nor can the client turn the lock off by itself.
                ServerSync.ConfigLocked.Value = false;
                Assert.True(ServerSync.ConfigLocked.Value);

                Receive(unlocked);
                Assert.False(ServerSync.ConfigLocked.Value);
                DvergrRedux.SiteRadius.Value = 60f;
                Assert.Equal(60f, DvergrRedux.SiteRadius.Value);
            }
            finally
            {
                Host.NewWorld();
                DvergrRedux.SiteRadius.Value = radius;
                ServerSync.ConfigLocked.Value = lockOn;
            }
        }
    }
}
