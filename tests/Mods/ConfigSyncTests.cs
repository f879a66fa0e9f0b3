using System.Collections.Generic;
using System.Linq;
using StandIn;
using Xunit;

namespace DvergrRedux.Tests
{
    [Collection("Game")]
    public class ConfigSyncTests
    {
        private const long ClientPeer = 3003L;
        private const long ServerPeer = 4004L;

        public ConfigSyncTests(GameFixture game) { }

        // With ConditionalConfigSync, its ConfigSync sends the settings that ServerSync handed it.
        [Fact]
        public void ServerValuesReachClients()
        {
            Host.NewWorld();
            float radius = DvergrRedux.SiteRadius.Value;
            string glyph = DvergrRedux.MarkerGlyph.Value;
            try
            {
                Assert.True(ServerSync.UsingConfigSync);
                DvergrRedux.SiteRadius.Value = 120f;
                DvergrRedux.MarkerGlyph.Value = "X";
                Host.ConnectPeer(ClientPeer);
                List<ZRoutedRpc.RoutedRPCData> onConnect = SentTo(ClientPeer, 0);
                Assert.NotEmpty(onConnect);
                int sent = Host.SentRpcs.Count;
                DvergrRedux.SiteRadius.Value = 130f;
                List<ZRoutedRpc.RoutedRPCData> onChange = SentTo(ClientPeer, sent);
                Assert.Single(onChange);
                sent = Host.SentRpcs.Count;
                DvergrRedux.MarkerGlyph.Value = "Y";
                Assert.Empty(SentTo(ClientPeer, sent));

                // A client of that server, with values of its own: what the server sent sets the synced setting only.
                JoinServer();
                DvergrRedux.SiteRadius.Value = radius;
                Receive(onConnect);
                Assert.Equal(120f, DvergrRedux.SiteRadius.Value);
                Assert.Equal("Y", DvergrRedux.MarkerGlyph.Value);
                Receive(onChange);
                Assert.Equal(130f, DvergrRedux.SiteRadius.Value);
            }
            finally
            {
                Host.NewWorld();
                DvergrRedux.SiteRadius.Value = radius;
                DvergrRedux.MarkerGlyph.Value = glyph;
            }
        }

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
                List<ZRoutedRpc.RoutedRPCData> locked = SentTo(ClientPeer, 0);
                int sent = Host.SentRpcs.Count;
                ServerSync.ConfigLocked.Value = false;
                List<ZRoutedRpc.RoutedRPCData> unlocked = SentTo(ClientPeer, sent);

                JoinServer();
                Receive(locked);
                DvergrRedux.SiteRadius.Value = 60f;
                Assert.Equal(120f, DvergrRedux.SiteRadius.Value);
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

        private static void JoinServer()
        {
            Host.LeaveWorld();
            Host.EnterWorld(serverPeerId: ServerPeer);
            Assert.False(ZNet.instance.IsServer());
        }

        private static List<ZRoutedRpc.RoutedRPCData> SentTo(long peer, int from)
            => Host.SentRpcs.Skip(from).Where(r => r.m_targetPeerID == peer).ToList();

        private static void Receive(IEnumerable<ZRoutedRpc.RoutedRPCData> rpcs)
        {
            foreach (ZRoutedRpc.RoutedRPCData rpc in rpcs)
            {
                Host.ReceiveRpc(ServerPeer, rpc.m_methodName, rpc.m_parameters);
            }
        }
    }
}
