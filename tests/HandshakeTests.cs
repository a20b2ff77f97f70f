/*
 * Tests the connection handshake, in which each side must get a valid "MelteRo_Build" packet
 * before "PeerInfo". The first test generates a site and connects a real client. It checks that
 * both ends become ready and that a disturbed heightmap sample near the site ends back at the site
 * height. It then checks that spawning another instance sends a second build message. The second
 * test uses a fake peer to feed a bad or missing packet to each end, and expects a version error
 * and a peer that never becomes ready.
 */
using System.Linq;
using MelteRo;
using UnityEngine;
using Xunit;

public class HandshakeTests : GameTest
{
    [Fact]
    public void A_client_of_this_version_connects_takes_the_sites_and_gets_later_changes()
    {
        Start(Flat);
        string name = Unique("shared");
        Generate(name, new LocationOptions { PlatformRadius = 6f, SmoothTerrain = true }, Wall);
        Vector3 center = Assert.Single(Instances(name)).m_position;
        Heightmap map = Heightmap.FindHeightmap(center);
        // Writing 99 here lets the assertion after Simulation.Run show that this sample is brought
        // back to the site's center height rather than keeping the edited value.
        map.SetHeight(32, 32, 99f);
        ZNet server = ZNet.instance, client = GameHost.StartClient();
        ZNetPeer peer = client.Connect(server);
        Assert.Equal(ZNet.ConnectionStatus.Connected, client.m_connectionStatus);
        Assert.True(peer.IsReady());
        Assert.True(Assert.Single(server.GetPeers()).IsReady());
        // Assert.Equal compares in order, so the build packet must arrive before PeerInfo, and no
        // other RPC may reach the client during the handshake.
        Assert.Equal(new[] { "MelteRo_Build", "PeerInfo" }, peer.m_rpc.m_received);
        Simulation.Run(1.5f);
        Assert.Equal(center.y, map.GetHeight(32, 32));

        // The new instance lies in zone (4, 0). Spawning that zone must push one more build packet
        // to the already connected client, which raises the count from one to two.
        ZoneSystem.instance.RegisterLocation(Instances(name)[0].m_location, new Vector3(256f, 40f, 0f), false);
        ZoneSystem.instance.SpawnZone(new Vector2s(4, 0));
        Assert.Equal(2, peer.m_rpc.m_received.Count(call => call == "MelteRo_Build"));
    }

    /// <summary>
    /// Builds a handshake payload of a version string, a protocol number and the ints 3 and 0.
    /// "version" swaps 1.0.0 for 0.9.0, "protocol" writes 2 instead of 3, and "trailing" appends an
    /// extra int 7.
    /// </summary>
    private static ZPackage Packet(string kind)
    {
        ZPackage packet = new ZPackage();
        packet.Write(kind == "version" ? "0.9.0" : "1.0.0");
        packet.Write(kind == "protocol" ? 2 : 3);
        packet.Write(3);
        packet.Write(0);
        if (kind == "trailing") packet.Write(7);
        return packet;
    }

    /// <summary>
    /// Each case must be refused: wrong version, wrong protocol, extra trailing data, or no build
    /// packet at all before PeerInfo.
    /// </summary>
    [Theory]
    [InlineData("version")]
    [InlineData("protocol")]
    [InlineData("trailing")]
    [InlineData("none")]
    public void A_peer_with_another_packet_is_refused_on_both_sides(string kind)
    {
        Start(Flat);
        ZRpc fakeClient = new ZRpc(null), serverEnd = new ZRpc(ZNet.instance);
        // Joining the two ends routes Invoke calls on the fake end to the handlers registered on
        // the real end, and the reverse.
        fakeClient.Join(serverEnd);
        ZNetPeer atServer = ZNet.instance.AddPeer(serverEnd);
        int error = 0;
        fakeClient.Register<int>("Error", (rpc, code) => error = code);
        if (kind != "none") fakeClient.Invoke("MelteRo_Build", Packet(kind));
        // PeerInfo is sent with an empty package, so the refusal has to come from the build packet
        // check (or from its absence), not from parsing PeerInfo.
        fakeClient.Invoke("PeerInfo", new ZPackage());
        Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, error);
        Assert.False(atServer.IsReady());

        ZNet client = GameHost.StartClient();
        ZRpc fakeServer = new ZRpc(null), clientEnd = new ZRpc(client);
        fakeServer.Join(clientEnd);
        ZNetPeer atClient = client.AddPeer(clientEnd);
        if (kind != "none") fakeServer.Invoke("MelteRo_Build", Packet(kind));
        fakeServer.Invoke("PeerInfo", new ZPackage());
        // The client end reports the refusal through ZNet.m_externalError, while the server end
        // replies over the "Error" RPC that is captured above.
        Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.m_externalError);
        Assert.False(atClient.IsReady());
    }
}
