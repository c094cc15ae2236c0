/*
 * Drives WireGuardTunnel directly against the test server. It snapshots the machine state before
 * Start, checks every change while the tunnel is up, then checks that Stop restores an identical
 * snapshot. A failed Start must throw TimeoutException within a time bound and change nothing.
 */
using System.Diagnostics;
using LorvoVio.Tunnel.Win;

namespace LorvoVio.Tests;

/// <summary>WireGuardTunnel on the stand-ins, against the wireguard-go server.</summary>
public sealed class TunnelTests
{
    /// <summary>
    /// The directory under which the rules, nrpt and reg entries are kept as files, so MachineState
    /// can list them.
    /// </summary>
    private const string StubState = "/run/lorvovio-stub";
    /// <summary>
    /// These are the tunnel's own saved-state files. Listing the ones that exist makes any leftover
    /// show up as a snapshot difference.
    /// </summary>
    private static readonly string[] OwnStateFiles = { "kicked.txt", "ipv6.txt", "nrpt.txt", "smartdns.txt", "firewallpolicy.txt" };

    /// <summary>
    /// The command is wrapped in double quotes, so it must not contain double quotes itself.
    /// </summary>
    private static string Sh(string command) => VpnServer.Run("sh", $"-c \"{command}\"");

    /// <summary>Everything Start may change: links and their state, routes, IPv6, firewall, NRPT, registry, state files.</summary>
    private static string MachineState() =>
        Sh("ip -br link; ip route; cat /proc/sys/net/ipv6/conf/*/disable_ipv6; netsh advfirewall show currentprofile firewallpolicy; " +
           $"find {StubState}/rules {StubState}/nrpt {StubState}/reg -type f") +
        string.Join(",", OwnStateFiles.Where(f => File.Exists(Path.Combine(@"C:\ProgramData\LorvoVio", f))));

    /// <summary>
    /// Kill switch and VPN kicking are both on, so Start makes every change MachineState checks
    /// for. Log lines are collected into the given list.
    /// </summary>
    private static WireGuardTunnel NewTunnel(int port, string assignedIp, List<string> log)
    {
        var t = new WireGuardTunnel(VpnServer.Endpoint.Address.ToString(), port, VpnServer.NewPeer(), VpnServer.PublicKey,
            assignedIp, VpnServer.TunnelIp, killSwitch: true, kickOtherVpns: true, null);
        t.Log += log.Add;
        return t;
    }

    [Fact]
    public void StartCarriesPingsAndStopPutsEverythingBack()
    {
        // Another VPN's adapter, up, for the kick.
        Sh("ip link add NordLynx type veth peer name nordlynx-peer && ip link set NordLynx up && ip link set nordlynx-peer up");
        // The extra adapter pair is removed even when an assertion fails.
        try
        {
            var before = MachineState();
            var log = new List<string>();
            var tunnel = NewTunnel(VpnServer.Endpoint.Port, VpnServer.ClientIp, log);
            tunnel.Start();
            try
            {
                Assert.Contains("dev LorvoVio", Sh($"ip route get {VpnServer.TunnelIp}"));
                Assert.Contains(" 0% packet loss", Sh($"ping -c 2 -W 3 {VpnServer.TunnelIp}"));
                // The kick set the other VPN's adapter down.
                Assert.Contains(" DOWN ", Sh("ip -br link show NordLynx"));
                // The kill switch adds exactly four rules with the LorvoVio_KS_ prefix.
                Assert.Equal(4, Directory.GetFiles(Path.Combine(StubState, "rules"), "LorvoVio_KS_*").Length);
                Assert.Contains("BlockOutbound", Sh("netsh advfirewall show currentprofile firewallpolicy"));
                Assert.Single(Directory.GetFiles(Path.Combine(StubState, "nrpt")));
                Assert.Equal("1", Sh("cat /proc/sys/net/ipv6/conf/lv-cli/disable_ipv6").Trim());
            }
            finally
            {
                tunnel.Stop();
                // A second Stop must neither throw nor undo anything, because the snapshot is
                // compared after it.
                tunnel.Stop();
            }
            // The snapshots are compared as exact strings, so any leftover link, route, setting or
            // file fails the test.
            Assert.Equal(before, MachineState());
            Assert.Contains("handshake complete", log);
        }
        finally { Sh("ip link del NordLynx"); }
    }

    [Fact]
    public void StartWithoutAnswerThrowsWithinTheBoundAndLeavesNothing()
    {
        var before = MachineState();
        var log = new List<string>();
        // No server answers on Port + 1. The address is given with a /24 prefix, unlike the other
        // test.
        var tunnel = NewTunnel(VpnServer.Endpoint.Port + 1, VpnServer.ClientIp + "/24", log);
        var clock = Stopwatch.StartNew();
        Assert.Throws<TimeoutException>(tunnel.Start);
        // The start attempt must give up between 10 and 20 seconds.
        Assert.InRange(clock.Elapsed.TotalSeconds, 10, 20);
        Assert.Equal(before, MachineState());
        // Stop after a failed Start must not throw.
        tunnel.Stop();
        Assert.Contains(log, l => l.StartsWith("start failed"));
    }
}
