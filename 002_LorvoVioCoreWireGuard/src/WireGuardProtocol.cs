/*
 * Builds and checks WireGuard messages for the client side. CreateHandshakeInitiation returns a
 * PendingHandshake that carries the chaining key, transcript hash and ephemeral key, and
 * TryCompleteHandshake continues that same chain over a 92-byte response to produce a
 * WireGuardSession with two transport keys. EncryptTransport and TryDecryptTransport never change
 * the session they are given; they return the next one, with the send counter or the 64-wide
 * receive window moved on, and the caller must keep it. All hashing, MACs, key derivation and
 * ChaCha20-Poly1305 go through the BouncyCastle helpers at the end.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using LorvoVio.Core.Crypto;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace LorvoVio.Core.WireGuard;

/// <summary>
/// WireGuard's handshake (Noise_IKpsk2_25519_ChaChaPoly_BLAKE2s) and transport messages, initiator
/// side. Every Try method that refuses a datagram returns false and leaves its inputs untouched.
/// </summary>
internal static class WireGuardProtocol
{
    /// <summary>
    /// Initiation layout: the type and three zero bytes, sender index at 4, ephemeral key at 8,
    /// sealed static key (32+16) at 40, sealed timestamp (12+16) at 88, mac1 at 116 and mac2 at
    /// 132.
    /// </summary>
    public const int InitiationSize = 148;
    /// <summary>
    /// Response layout: the type at 0, sender index at 4, receiver index at 8, responder ephemeral
    /// at 12, the tag of an empty payload at 44, mac1 at 60 and mac2 at 76.
    /// </summary>
    public const int ResponseSize = 92;
    public const int TransportHeaderSize = 16;
    private const int TagSize = 16;
    private const byte TypeInitiation = 1, TypeResponse = 2, TypeTransport = 4;

    /// <summary>
    /// The session expires this long after PendingHandshake.CreatedAt, that is, after the
    /// initiation was built and not after the response arrived.
    /// </summary>
    public static readonly TimeSpan RejectAfterTime = TimeSpan.FromSeconds(180);
    // WireGuard's Reject-After-Messages: 2^64 - 2^13 - 1.
    public const ulong RejectAfterMessages = ulong.MaxValue - (1UL << 13);
    private const int WindowSize = 64;

    private static readonly byte[] Construction = Encoding.ASCII.GetBytes("Noise_IKpsk2_25519_ChaChaPoly_BLAKE2s");
    private static readonly byte[] Identifier = Encoding.ASCII.GetBytes("WireGuard v1 zx2c4 Jason@zx2c4.com");
    private static readonly byte[] LabelMac1 = Encoding.ASCII.GetBytes("mac1----");

    public static byte[] DerivePublicKey(byte[] privateKey) => Curve25519.ScalarMultiplicationBase(privateKey);

    /// <summary>
    /// Each step mixes into h (the transcript hash) and ck (the chaining key) in a fixed order that
    /// the responder repeats, so moving any step breaks authentication of the response.
    /// </summary>
    public static PendingHandshake CreateHandshakeInitiation(byte[] clientPrivate, byte[] clientPublic, byte[] serverPublic)
    {
        var ck = Hash(Construction);
        var h = Hash(ck, Identifier);
        h = Hash(h, serverPublic);

        var ephemeralPrivate = RandomNumberGenerator.GetBytes(Curve25519.KeySize);
        Curve25519.Clamp(ephemeralPrivate);
        var ephemeralPublic = Curve25519.ScalarMultiplicationBase(ephemeralPrivate);
        // A random index for each initiation; a response has to echo it at offset 8.
        var localIndex = BinaryPrimitives.ReadUInt32LittleEndian(RandomNumberGenerator.GetBytes(4));

        var msg = new byte[InitiationSize];
        msg[0] = TypeInitiation;
        BinaryPrimitives.WriteUInt32LittleEndian(msg.AsSpan(4), localIndex);
        ephemeralPublic.CopyTo(msg, 8);

        ck = Kdf(ck, ephemeralPublic, 1)[0];
        h = Hash(h, ephemeralPublic);

        // Each derived key seals only one message, so nonce counter 0 is used.
        var k = Kdf(ck, Curve25519.ScalarMultiplication(ephemeralPrivate, serverPublic), 2);
        ck = k[0];
        var encryptedStatic = Seal(k[1], 0, clientPublic, h);
        encryptedStatic.CopyTo(msg, 40);
        h = Hash(h, encryptedStatic);

        k = Kdf(ck, Curve25519.ScalarMultiplication(clientPrivate, serverPublic), 2);
        ck = k[0];
        var encryptedTimestamp = Seal(k[1], 0, Tai64N(DateTime.UtcNow), h);
        encryptedTimestamp.CopyTo(msg, 88);
        h = Hash(h, encryptedTimestamp);

        // mac1 is keyed by the receiver's public key; mac2 stays zero because no cookie was given.
        Mac(Hash(LabelMac1, serverPublic), msg.AsSpan(0, 116)).CopyTo(msg, 116);

        return new PendingHandshake(ck, h, ephemeralPrivate, ephemeralPublic, localIndex, DateTime.UtcNow, msg);
    }

    /// <summary>
    /// The cheap checks run first: size, type and zero bytes, then the index, then mac1. The
    /// Diffie-Hellman work only runs after all of them pass.
    /// </summary>
    public static bool TryCompleteHandshake(ReadOnlySpan<byte> datagram, byte[] clientPrivate, PendingHandshake pending,
        out WireGuardSession? session, out string? error, ReadOnlySpan<byte> presharedKey)
    {
        session = null;
        if (datagram.Length != ResponseSize || datagram[0] != TypeResponse || datagram[1] != 0 || datagram[2] != 0 || datagram[3] != 0)
        { error = "not a handshake response"; return false; }
        if (BinaryPrimitives.ReadUInt32LittleEndian(datagram[8..]) != pending.LocalIndex)
        { error = "response for another handshake"; return false; }

        var clientPublic = DerivePublicKey(clientPrivate);
        // The response's mac1 is keyed with a hash of the client's own public key and covers its
        // first 60 bytes.
        if (!CryptographicOperations.FixedTimeEquals(Mac(Hash(LabelMac1, clientPublic), datagram[..60]), datagram.Slice(60, 16)))
        { error = "bad mac1"; return false; }

        // Curve25519.ScalarMultiplication throws ArgumentException for an all-zero shared secret,
        // and that becomes a false return with the exception's message as the error.
        try
        {
            var remoteIndex = BinaryPrimitives.ReadUInt32LittleEndian(datagram[4..]);
            var responderEphemeral = datagram.Slice(12, 32).ToArray();

            var ck = Kdf(pending.ChainKey, responderEphemeral, 1)[0];
            var h = Hash(pending.Hash, responderEphemeral);
            ck = Kdf(ck, Curve25519.ScalarMultiplication(pending.EphemeralPrivate, responderEphemeral), 1)[0];
            ck = Kdf(ck, Curve25519.ScalarMultiplication(clientPrivate, responderEphemeral), 1)[0];

            // psk2: a missing preshared key is 32 zero bytes.
            var psk = presharedKey.Length == 32 ? presharedKey.ToArray() : new byte[32];
            // Of the three outputs, the first becomes the chaining key, the second is mixed into
            // h, and the third opens the empty payload, with h as the associated data.
            var k = Kdf(ck, psk, 3);
            ck = k[0];
            h = Hash(h, k[1]);
            if (Open(k[2], 0, datagram.Slice(44, TagSize), h) is null)
            { error = "response does not authenticate"; return false; }

            // As initiator, the first output is the sending key and the second the receiving key,
            // and both counters start at 0.
            var transport = Kdf(ck, Array.Empty<byte>(), 2);
            session = new WireGuardSession(pending.LocalIndex, remoteIndex, transport[0], transport[1], 0, 0,
                pending.CreatedAt + RejectAfterTime);
            error = null;
            return true;
        }
        catch (ArgumentException e) { error = e.Message; return false; }
    }

    /// <summary>
    /// The counter is the AEAD nonce, so the caller must keep next for the following call; reusing
    /// the old session would send the same counter again.
    /// </summary>
    public static byte[] EncryptTransport(ReadOnlySpan<byte> payload, WireGuardSession session, out WireGuardSession next)
    {
        if (DateTime.UtcNow >= session.ExpiresAt)
            throw new InvalidOperationException("The WireGuard session has expired.");
        if (session.SendingCounter >= RejectAfterMessages)
            throw new InvalidOperationException("The WireGuard session has used up its counters.");

        // The payload is zero-padded to a multiple of 16 bytes.
        var padded = new byte[(payload.Length + 15) & ~15];
        // Example: a 45-byte packet pads to (45+15)&~15 = 48 bytes and seals to 64, giving an
        // 80-byte datagram. An empty keep-alive gives 32 bytes.
        payload.CopyTo(padded);
        var sealedPayload = Seal(session.SendingKey, session.SendingCounter, padded, ReadOnlySpan<byte>.Empty);

        var msg = new byte[TransportHeaderSize + sealedPayload.Length];
        msg[0] = TypeTransport;
        BinaryPrimitives.WriteUInt32LittleEndian(msg.AsSpan(4), session.RemoteIndex);
        BinaryPrimitives.WriteUInt64LittleEndian(msg.AsSpan(8), session.SendingCounter);
        sealedPayload.CopyTo(msg, TransportHeaderSize);

        next = session with { SendingCounter = session.SendingCounter + 1 };
        return msg;
    }

    public static bool TryDecryptTransport(ReadOnlySpan<byte> datagram, WireGuardSession session,
        out WireGuardSession next, out byte[]? payload)
    {
        next = session;
        payload = null;
        // 32 bytes is the minimum: the header plus the tag of an empty payload.
        if (datagram.Length < TransportHeaderSize + TagSize || datagram[0] != TypeTransport
            || datagram[1] != 0 || datagram[2] != 0 || datagram[3] != 0)
            return false;
        if (BinaryPrimitives.ReadUInt32LittleEndian(datagram[4..]) != session.LocalIndex)
            return false;
        if (DateTime.UtcNow >= session.ExpiresAt)
            return false;

        var counter = BinaryPrimitives.ReadUInt64LittleEndian(datagram[8..]);
        if (counter >= RejectAfterMessages || !InWindow(counter, session))
            return false;

        var plain = Open(session.ReceivingKey, counter, datagram[TransportHeaderSize..], ReadOnlySpan<byte>.Empty);
        if (plain is null)
            return false;

        // The window moves only after the tag has verified, so a forged datagram cannot mark a
        // counter as seen.
        next = Advance(counter, session);
        payload = plain[..PacketLength(plain)];
        return true;
    }

    // ReceivingCounter is one past the highest counter accepted; bit i of ReceivingBitmap stands
    // for counter ReceivingCounter - 1 - i.
    private static bool InWindow(ulong counter, WireGuardSession s)
    {
        // This case also covers a fresh session with ReceivingCounter 0, so age below never
        // underflows.
        if (counter >= s.ReceivingCounter)
            return true;
        // Example: with ReceivingCounter 100, counter 97 has age 2 and passes only if bit 2 is
        // clear. Counter 35 has age 64 and is refused.
        var age = s.ReceivingCounter - 1 - counter;
        return age < WindowSize && (s.ReceivingBitmap & (1UL << (int)age)) == 0;
    }

    private static WireGuardSession Advance(ulong counter, WireGuardSession s)
    {
        if (counter < s.ReceivingCounter)
            return s with { ReceivingBitmap = s.ReceivingBitmap | (1UL << (int)(s.ReceivingCounter - 1 - counter)) };
        // Example: with ReceivingCounter 10 and counter 12 the shift is 3, so the bit for counter
        // 9 moves from bit 0 to bit 3, bit 0 marks 12, and ReceivingCounter becomes 13.
        var shift = counter + 1 - s.ReceivingCounter;
        // C# masks a ulong shift count to six bits, so a shift of 64 or more would leave the
        // bitmap unchanged. The bitmap is cleared instead.
        var bitmap = shift >= WindowSize ? 0 : s.ReceivingBitmap << (int)shift;
        return s with { ReceivingCounter = counter + 1, ReceivingBitmap = bitmap | 1 };
    }

    /// <summary>The length an IPv4 or IPv6 header gives, so the padding is cut off; 0 for a keep-alive.</summary>
    private static int PacketLength(byte[] plain)
    {
        if (plain.Length == 0) return 0;
        // The high nibble is the IP version. IPv4 keeps its total length at bytes 2-3; IPv6 keeps
        // its payload length at 4-5, which leaves out its 40-byte header. Example: an 84-byte IPv4
        // packet padded to 96 returns 84.
        int length = (plain[0] >> 4) switch
        {
            4 when plain.Length >= 20 => BinaryPrimitives.ReadUInt16BigEndian(plain.AsSpan(2)),
            6 when plain.Length >= 40 => 40 + BinaryPrimitives.ReadUInt16BigEndian(plain.AsSpan(4)),
            _ => plain.Length,
        };
        // The result is capped at the decrypted length whatever the header claims, and other
        // versions keep the full padded plaintext.
        return Math.Min(length, plain.Length);
    }

    private static byte[] Tai64N(DateTime utc)
    {
        var t = new byte[12];
        var since = utc - DateTime.UnixEpoch;
        BinaryPrimitives.WriteUInt64BigEndian(t, 0x400000000000000AUL + (ulong)since.Ticks / TimeSpan.TicksPerSecond);
        // A tick is 100 ns, so the leftover ticks times 100 gives nanoseconds: 0.5 s is 5,000,000
        // ticks and 500,000,000 ns.
        BinaryPrimitives.WriteUInt32BigEndian(t.AsSpan(8), (uint)(since.Ticks % TimeSpan.TicksPerSecond * 100));
        return t;
    }

    private static byte[] Hash(params byte[][] parts)
    {
        var d = new Blake2sDigest(256);
        foreach (var p in parts) d.BlockUpdate(p, 0, p.Length);
        var r = new byte[32];
        d.DoFinal(r, 0);
        return r;
    }

    private static byte[] Mac(byte[] key, ReadOnlySpan<byte> data)
    {
        var d = new Blake2sDigest(key, 16, null, null);
        d.BlockUpdate(data);
        var r = new byte[16];
        d.DoFinal(r, 0);
        return r;
    }

    private static byte[] Hmac(byte[] key, ReadOnlySpan<byte> data)
    {
        var m = new HMac(new Blake2sDigest(256));
        m.Init(new KeyParameter(key));
        m.BlockUpdate(data);
        var r = new byte[32];
        m.DoFinal(r, 0);
        return r;
    }

    /// <summary>WireGuard's KDF_n: HKDF over HMAC-BLAKE2s, giving n 32-byte outputs.</summary>
    private static byte[][] Kdf(byte[] chainKey, byte[] input, int n)
    {
        // The chaining key is the HMAC key for the extract step. The expand step builds T1 =
        // HMAC(prk, 0x01) and Ti = HMAC(prk, Ti-1 || i), so n = 2 gives T1 and HMAC(prk, T1 ||
        // 0x02).
        var prk = Hmac(chainKey, input);
        var outputs = new byte[n][];
        var previous = Array.Empty<byte>();
        for (int i = 0; i < n; i++)
        {
            previous = Hmac(prk, [.. previous, (byte)(i + 1)]);
            outputs[i] = previous;
        }
        return outputs;
    }

    private static Org.BouncyCastle.Crypto.Modes.IAeadCipher Aead(bool encrypt, byte[] key, ulong counter, ReadOnlySpan<byte> ad)
    {
        var nonce = new byte[12];
        // The nonce is four zero bytes, then the counter as a little-endian 64-bit value.
        BinaryPrimitives.WriteUInt64LittleEndian(nonce.AsSpan(4), counter);
        var c = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
        c.Init(encrypt, new AeadParameters(new KeyParameter(key), TagSize * 8, nonce, ad.ToArray()));
        return c;
    }

    private static byte[] Seal(byte[] key, ulong counter, ReadOnlySpan<byte> plain, ReadOnlySpan<byte> ad)
    {
        var c = Aead(true, key, counter, ad);
        var output = new byte[c.GetOutputSize(plain.Length)];
        var n = c.ProcessBytes(plain, output);
        c.DoFinal(output.AsSpan(n));
        return output;
    }

    private static byte[]? Open(byte[] key, ulong counter, ReadOnlySpan<byte> sealedData, ReadOnlySpan<byte> ad)
    {
        var c = Aead(false, key, counter, ad);
        // The output is the sealed length minus the 16-byte tag, so the handshake response's
        // 16-byte field opens to nothing.
        var output = new byte[c.GetOutputSize(sealedData.Length)];
        // A wrong tag makes DoFinal throw InvalidCipherTextException, and that is returned as
        // null.
        try
        {
            var n = c.ProcessBytes(sealedData, output);
            c.DoFinal(output.AsSpan(n));
            return output;
        }
        catch (InvalidCipherTextException) { return null; }
    }
}
