/*
 * Wraps the WireGuardProtocol handshake and transport calls behind ITunnelEngine, keeping all
 * mutable state behind one lock. A caller builds an initiation from a config, passes the server's
 * reply to ConsumeHandshakeResponse, and then encrypts, decrypts or builds keepalives. Each
 * transport call swaps in the session record the protocol returns. After Dispose, every member
 * except IsEstablished and Dispose throws ObjectDisposedException.
 */
using LorvoVio.Core.Tunnel;

namespace LorvoVio.Core.WireGuard;

public sealed class ManagedTunnelEngine : ITunnelEngine
{
    private readonly object _lock = new();
    private TunnelConfig? _config;
    private PendingHandshake? _pending;
    private WireGuardSession? _session;
    private bool _disposed;

    public bool IsEstablished
    {
        get
        {
            // An expired session is not cleared here, so this can report false while EncryptPacket
            // still accepts calls.
            lock (_lock)
                return _session is not null && _session.ExpiresAt > DateTime.UtcNow;
        }
    }

    public byte[] BuildHandshakeInitiation(TunnelConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        lock (_lock)
        {
            ThrowIfDisposed();
            // The config is kept because ConsumeHandshakeResponse needs its private and preshared
            // keys.
            _config = config;
            var clientPublic = WireGuardProtocol.DerivePublicKey(config.ClientPrivateKey);
            _pending = WireGuardProtocol.CreateHandshakeInitiation(config.ClientPrivateKey, clientPublic, config.ServerPublicKey);
            return _pending.Packet;
        }
    }

    public bool ConsumeHandshakeResponse(ReadOnlySpan<byte> datagram)
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            // A reply with no outstanding initiation is rejected, so a repeated reply after
            // success returns false.
            if (_pending is null || _config is null)
                return false;

            // A missing preshared key is passed as an empty span.
            var preshared = _config.PresharedKey is null ? ReadOnlySpan<byte>.Empty : _config.PresharedKey;
            if (!WireGuardProtocol.TryCompleteHandshake(datagram, _config.ClientPrivateKey, _pending, out var session, out _, preshared))
                return false;

            _session = session;
            // Clearing the pending state makes the initiation single-use.
            _pending = null;
            return true;
        }
    }

    public byte[] EncryptPacket(ReadOnlySpan<byte> ipPacket)
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            if (_session is null)
                throw new InvalidOperationException("No established WireGuard session.");

            var encrypted = WireGuardProtocol.EncryptTransport(ipPacket, _session, out var next);
            // The returned record carries the advanced sending state, and storing it keeps the
            // next packet from reusing it.
            _session = next;
            return encrypted;
        }
    }

    public byte[]? DecryptDatagram(ReadOnlySpan<byte> datagram)
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            if (_session is null)
                return null;

            if (!WireGuardProtocol.TryDecryptTransport(datagram, _session, out var next, out var payload))
                return null;

            _session = next;
            // An empty payload (a received keepalive) yields null, the same as a failed
            // decryption, but the session still advances.
            return payload is { Length: > 0 } ? payload : null;
        }
    }

    public byte[] BuildKeepAlive()
    {
        lock (_lock)
        {
            ThrowIfDisposed();
            if (_session is null)
                throw new InvalidOperationException("No established WireGuard session.");

            // A keepalive is an ordinary transport message with an empty payload.
            var encrypted = WireGuardProtocol.EncryptTransport(ReadOnlySpan<byte>.Empty, _session, out var next);
            _session = next;
            return encrypted;
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            _disposed = true;
            _config = null;
            _pending = null;
            _session = null;
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
            throw new ObjectDisposedException(nameof(ManagedTunnelEngine));
    }
}

/// <summary>
/// Holds the initiator's handshake state between sending the initiation and receiving the reply.
/// </summary>
internal sealed record PendingHandshake(
    byte[] ChainKey,
    byte[] Hash,
    byte[] EphemeralPrivate,
    byte[] EphemeralPublic,
    uint LocalIndex,
    DateTime CreatedAt,
    byte[] Packet);

/// <summary>
/// Immutable; updates come back as new records from the protocol calls.
/// </summary>
internal sealed record WireGuardSession(
    uint LocalIndex,
    uint RemoteIndex,
    byte[] SendingKey,
    byte[] ReceivingKey,
    ulong SendingCounter,
    ulong ReceivingCounter,
    DateTime ExpiresAt,
    ulong ReceivingBitmap = 0);
