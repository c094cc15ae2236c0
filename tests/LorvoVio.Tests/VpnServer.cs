/*
 * Reads the description of the test WireGuard server once, from /run/lorvovio-wg/server, and
 * exposes its key, endpoint and addresses. It also registers fresh client peers, runs system
 * commands, and builds ICMP echo packets. The assembly attribute below runs tests one at a time,
 * because they share adapter names, firewall state and the service pipe.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using LorvoVio.Core.Crypto;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorvoVio.Tests;

/// <summary>The wireguard-go server that stubs/vpn-server.sh started, and what a test needs of it.</summary>
internal static class VpnServer
{
    /// <summary>
    /// Each line is split at its first space into key and value. A duplicate key or a line without
    /// a space makes the class fail to load.
    /// </summary>
    private static readonly Dictionary<string, string> Info = File.ReadAllLines("/run/lorvovio-wg/server")
        .Select(l => l.Split(' ', 2)).ToDictionary(p => p[0], p => p[1]);

    public static byte[] PublicKey => Convert.FromBase64String(Info["pub"]);
    public static IPEndPoint Endpoint => IPEndPoint.Parse(Info["endpoint"]);
    public static string TunnelIp => Info["tunnel"];
    public static string ClientIp => Info["client"];

    /// <summary>A fresh client key, added to the server as a peer the way the backend's connect does.</summary>
    public static byte[] NewPeer()
    {
        // The key is clamped before use as a Curve25519 private key. The server gets only the
        // derived public key, bound to ClientIp/32.
        var priv = RandomNumberGenerator.GetBytes(32);
        Curve25519.Clamp(priv);
        var pub = Convert.ToBase64String(Curve25519.ScalarMultiplicationBase(priv));
        Run("ip", $"netns exec lvsrv wg set wg0 peer {pub} allowed-ips {ClientIp}/32");
        return priv;
    }

    public static string Run(string exe, string args)
    {
        var psi = new ProcessStartInfo(exe, args) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var p = Process.Start(psi)!;
        // Standard output and standard error come back as one string. The exit code is ignored, so
        // callers judge success by the text.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>An IPv4 ICMP echo request from the client's tunnel address to the server's.</summary>
    public static byte[] EchoRequest(ushort sequence)
    {
        var p = new byte[28 + 8];
        // 0x45 is IPv4 with a 20-byte header, 64 is the TTL, and 1 marks ICMP.
        p[0] = 0x45; p[8] = 64; p[9] = 1;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)p.Length);
        IPAddress.Parse(ClientIp).GetAddressBytes().CopyTo(p, 12);
        IPAddress.Parse(TunnelIp).GetAddressBytes().CopyTo(p, 16);
        // The header checksum is computed while its own field is still zero, as the standard
        // requires.
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(10), Checksum(p.AsSpan(0, 20)));
        p[20] = 8;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(24), 0x4c56);
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(26), sequence);
        // The ICMP checksum covers bytes 20 to the end and comes last, after the identifier and
        // sequence are written.
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(22), Checksum(p.AsSpan(20)));
        return p;
    }

    private static ushort Checksum(ReadOnlySpan<byte> data)
    {
        uint sum = 0;
        // Sums big-endian 16-bit words and pads an odd last byte with zero. For example, FF FF 00
        // 01 sums to 0x10000, which folds to 0x0001, and its complement is 0xFFFE.
        for (int i = 0; i < data.Length; i += 2)
            sum += (uint)(data[i] << 8 | (i + 1 < data.Length ? data[i + 1] : 0));
        while (sum > 0xffff) sum = (sum & 0xffff) + (sum >> 16);
        return (ushort)~sum;
    }
}
