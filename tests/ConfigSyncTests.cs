/*
 * Checks how settings travel from a server to a client. The test first acts as the server and
 * records the routed calls sent to a connected peer, both on connect and on each change. It then
 * becomes a client of another server and replays those calls as if that server had sent them. The
 * partial class shares its peers and helpers with tests/Mods/ConfigSyncTests.cs. Each test
 * restores the world and the settings it touched in a finally block, because the "Game" collection
 * shares one game.
 */
using System.Collections.Generic;
using System.Linq;
using StandIn;
using Xunit;

namespace DvergrRedux.Tests
{
    [Collection("Game")]
    public partial class ConfigSyncTests
    {
        /// <summary>
        /// ClientPeer is the peer the server sends to; ServerPeer is the server the client later
        /// joins, and Receive attributes every replayed call to it.
        /// </summary>
        private const long ClientPeer = 3003L;
        private const long ServerPeer = 4004L;

        public ConfigSyncTests(GameFixture game) { }

        // Without ConditionalConfigSync, Jotunn syncs the settings that ServerSync tagged admin-only; with it (in
        // tests/Mods, which compiles this file too), its ConfigSync sends those that ServerSync handed it.
        [Fact]
        public void ServerValuesReachClients()
        {
            Host.NewWorld();
            float radius = DvergrRedux.SiteRadius.Value;
            string glyph = DvergrRedux.MarkerGlyph.Value;
            try
            {
                DvergrRedux.SiteRadius.Value = 120f;
                DvergrRedux.MarkerGlyph.Value = "X";
                Host.ConnectPeer(ClientPeer);
                // Starting at index 0 takes every call sent to the client, which works because
                // NewWorld has just run; connecting must send at least one.
                List<ZRoutedRpc.RoutedRPCData> onConnect = SentTo(ClientPeer, 0);
                Assert.NotEmpty(onConnect);
                // Counting the sent calls before each change lets SentTo pick out only the calls
                // that change produced.
                int sent = Host.SentRpcs.Count;
                DvergrRedux.SiteRadius.Value = 130f;
                List<ZRoutedRpc.RoutedRPCData> onChange = SentTo(ClientPeer, sent);
                Assert.Single(onChange);
                sent = Host.SentRpcs.Count;
                DvergrRedux.MarkerGlyph.Value = "Y";
                // A MarkerGlyph change sends nothing, so it is not synced; its client value "Y"
                // must then survive the server's sync.
                Assert.Empty(SentTo(ClientPeer, sent));

                // A client of that server, with values of its own: what the server sent sets the synced setting only.
                JoinServer();
                // Resets the local value, so the check after replay shows the server's 120 arrived
                // rather than a leftover.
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

        private static void JoinServer()
        {
            Host.LeaveWorld();
            Host.EnterWorld(serverPeerId: ServerPeer);
            // Guards that the replayed calls are handled the way a client handles them.
            Assert.False(ZNet.instance.IsServer());
        }

        /// <summary>
        /// With 5 calls recorded and from = 3, only the 4th and 5th are checked, and only those
        /// addressed to peer.
        /// </summary>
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
