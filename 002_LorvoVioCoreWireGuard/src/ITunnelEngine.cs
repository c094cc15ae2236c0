namespace LorvoVio.Core.Tunnel;

/// <summary>A point-to-point tunnel protocol: handshake, then encrypted IP packets over UDP datagrams.</summary>
public interface ITunnelEngine : IDisposable
{
    bool IsEstablished { get; }

    byte[] BuildHandshakeInitiation(TunnelConfig config);

    bool ConsumeHandshakeResponse(ReadOnlySpan<byte> datagram);

    byte[] EncryptPacket(ReadOnlySpan<byte> ipPacket);

    byte[]? DecryptDatagram(ReadOnlySpan<byte> datagram);

    byte[] BuildKeepAlive();
}

/// <summary>The keys of one tunnel; PresharedKey is null when the server uses none.</summary>
public sealed record TunnelConfig(byte[] ClientPrivateKey, byte[] ServerPublicKey, byte[]? PresharedKey = null);
