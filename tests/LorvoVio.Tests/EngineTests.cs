/*
 * Drives ManagedTunnelEngine by hand against a wireguard-go server at VpnServer.Endpoint: each
 * test sends the datagrams the engine builds over its own UdpClient and feeds the replies back in.
 * xUnit builds a new instance for each test, so every test gets a fresh client key, socket and
 * engine. The tests cover a handshake with an echo round trip, refused handshake responses, the
 * replay window, and use after Dispose.
 */
using System.Net.Sockets;
using LorvoVio.Core.Tunnel;
using LorvoVio.Core.WireGuard;

namespace LorvoVio.Tests;

/// <summary>ManagedTunnelEngine against the wireguard-go server.</summary>
public sealed class EngineTests : IDisposable
{
    private readonly UdpClient _udp = new();
    private readonly ManagedTunnelEngine _engine = new();
    /// <summary>
    /// A new client private key for each instance, with no preshared key.
    /// </summary>
    private readonly TunnelConfig _config = new(VpnServer.NewPeer(), VpnServer.PublicKey);

    public EngineTests()
    {
        _udp.Connect(VpnServer.Endpoint);
        // With a 5 s timeout, a missing reply fails the test with a SocketException instead of
        // hanging it.
        _udp.Client.ReceiveTimeout = 5000;
    }

    public void Dispose() { _engine.Dispose(); _udp.Dispose(); }

    /// <summary>
    /// Returns the next datagram whose first byte is the given message type and drops any other.
    /// </summary>
    private byte[] Receive(byte type)
    {
        while (true)
        {
            var ep = VpnServer.Endpoint;
            var d = _udp.Receive(ref ep);
            if (d[0] == type) return d;
        }
    }

    private byte[] Handshake()
    {
        var init = _engine.BuildHandshakeInitiation(_config);
        Assert.Equal(148, init.Length);
        _udp.Send(init);
        var response = Receive(2);
        Assert.Equal(92, response.Length);
        return response;
    }

    private string Transfer() => VpnServer.Run("ip", "netns exec lvsrv wg show wg0 transfer");

    [Fact]
    public void HandshakeThenPingThroughWireGuardGoServer()
    {
        Assert.True(_engine.ConsumeHandshakeResponse(Handshake()));
        Assert.True(_engine.IsEstablished);

        var request = VpnServer.EchoRequest(1);
        _udp.Send(_engine.EncryptPacket(request));
        var reply = _engine.DecryptDatagram(Receive(4));
        Assert.NotNull(reply);
        Assert.Equal(request.Length, reply!.Length);
        Assert.Equal(0, reply[20]);                       // ICMP echo reply
        // In an IPv4 header, bytes 12-16 hold the source address and bytes 16-20 the destination.
        Assert.Equal(request[12..16], reply[16..20]);     // back to the client's address

        var before = Transfer();
        _udp.Send(_engine.BuildKeepAlive());
        // Gives the server time to count the keep-alive before the counters are read again.
        Thread.Sleep(300);
        Assert.NotEqual(before, Transfer());               // the server authenticated it
    }

    [Fact]
    public void RefusedResponsesLeaveTheEngineUnchanged()
    {
        var response = Handshake();
        var tampered = (byte[])response.Clone();
        // Byte 50 lies inside the 60 bytes that mac1 covers.
        tampered[50] ^= 1;
        Assert.False(_engine.ConsumeHandshakeResponse(tampered));
        // One byte short of the 92-byte response.
        Assert.False(_engine.ConsumeHandshakeResponse(response[..91]));
        Assert.False(_engine.IsEstablished);

        Assert.True(_engine.ConsumeHandshakeResponse(response));
        // Once the engine is established, the same response a second time has to be refused.
        Assert.False(_engine.ConsumeHandshakeResponse(response));
    }

    [Fact]
    public void TransportRefusesReplayedAndTamperedDatagrams()
    {
        Assert.Null(_engine.DecryptDatagram(new byte[48]));   // nothing established yet
        Assert.True(_engine.ConsumeHandshakeResponse(Handshake()));
        _udp.Send(_engine.EncryptPacket(VpnServer.EchoRequest(1)));
        var first = Receive(4);
        _udp.Send(_engine.EncryptPacket(VpnServer.EchoRequest(2)));
        var second = Receive(4);

        var tampered = (byte[])first.Clone();
        // The last byte belongs to the Poly1305 tag.
        tampered[^1] ^= 1;
        Assert.Null(_engine.DecryptDatagram(tampered));
        // Out of order within the window is accepted once; a repeat is not.
        Assert.NotNull(_engine.DecryptDatagram(second));
        Assert.NotNull(_engine.DecryptDatagram(first));
        Assert.Null(_engine.DecryptDatagram(first));
        Assert.Null(_engine.DecryptDatagram(second));
    }

    [Fact]
    public void OperationsAfterDisposeThrow()
    {
        Assert.True(_engine.ConsumeHandshakeResponse(Handshake()));
        _engine.Dispose();
        Assert.False(_engine.IsEstablished);
        Assert.Throws<ObjectDisposedException>(() => _engine.EncryptPacket(new byte[20]));
        Assert.Throws<ObjectDisposedException>(() => _engine.DecryptDatagram(new byte[48]));
        Assert.Throws<ObjectDisposedException>(() => _engine.BuildKeepAlive());
        Assert.Throws<ObjectDisposedException>(() => _engine.BuildHandshakeInitiation(_config));
    }
}
