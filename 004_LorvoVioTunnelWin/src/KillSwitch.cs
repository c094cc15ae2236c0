using System.Diagnostics;

namespace LorvoVio.Tunnel.Win;

/// <summary>
/// Windows Kill Switch via the stock Windows Defender Firewall (netsh).
/// All outbound except the VPN needs (server endpoint, loopback, DHCP, tunnel adapter)
/// is blocked — IPv6/DNS/browsers can no longer leak over Wi-Fi/Ethernet.
///
/// Crash safety: the previous outbound policy is persisted BEFORE block mode is set,
/// so Remove() can restore it even after the process that applied it is gone.
/// </summary>
internal static class KillSwitch
{
    private const string RuleAllowVpn = "LorvoVio_KS_AllowVPN";
    private const string RuleLoopback = "LorvoVio_KS_Loopback";
    private const string RuleDhcp = "LorvoVio_KS_DHCP";
    private const string RuleTunnel = "LorvoVio_KS_Tunnel";

    private static readonly string PolicyFile = Path.Combine(@"C:\ProgramData\LorvoVio", "firewallpolicy.txt");

    public static void Apply(string serverIp, int serverPort, string tunnelLocalIp)
    {
        // Remove first restores any policy persisted by an earlier run and deletes all four rules,
        // so a second Apply starts from the pre-VPN state.
        Remove(); // defensive: never stack duplicate rules

        // Persist previous policy FIRST (best effort)
        var previous = ReadCurrentOutboundPolicy() ?? "allowoutbound";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PolicyFile)!);
            File.WriteAllText(PolicyFile, previous);
        }
        catch { }

        // Every allow rule is added before the block policy, so the tunnel and its server are
        // reachable from the moment outbound is blocked.
        Netsh("advfirewall firewall add rule name=\"" + RuleLoopback + "\" dir=out action=allow remoteip=127.0.0.0/8 enable=yes");
        Netsh("advfirewall firewall add rule name=\"" + RuleDhcp + "\" dir=out action=allow protocol=UDP remoteport=67 enable=yes");
        Netsh("advfirewall firewall add rule name=\"" + RuleAllowVpn + "\" dir=out action=allow remoteip=" + NetshValue(serverIp) + " remoteport=" + serverPort + " protocol=UDP enable=yes");
        Netsh("advfirewall firewall add rule name=\"" + RuleTunnel + "\" dir=out action=allow localip=" + NetshValue(tunnelLocalIp) + " enable=yes");

        // LAST step: lock everything down
        Netsh("advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
    }

    public static void Remove()
    {
        // Without the policy file, Remove leaves the firewall policy untouched and only deletes
        // the rules.
        if (File.Exists(PolicyFile))
        {
            string previous;
            try { previous = File.ReadAllText(PolicyFile).Trim(); } catch { previous = "allowoutbound"; }
            // An empty or unreadable file falls back to allowoutbound rather than writing a policy
            // with no outbound part.
            if (string.IsNullOrWhiteSpace(previous)) previous = "allowoutbound";
            // Inbound stays blocked; only the outbound half of the policy is put back.
            Netsh("advfirewall set allprofiles firewallpolicy blockinbound," + previous);
            try { File.Delete(PolicyFile); } catch { }
        }
        // Deleting a rule that does not exist only makes netsh exit non-zero, which Netsh ignores.
        foreach (var rule in new[] { RuleAllowVpn, RuleLoopback, RuleDhcp, RuleTunnel })
            Netsh("advfirewall firewall delete rule name=\"" + rule + "\"");
    }

    /// <summary>
    /// Read the outbound policy of the current profile. Returns null when neither
    /// blockoutbound nor allowoutbound can be found in the output.
    /// </summary>
    private static string? ReadCurrentOutboundPolicy()
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", "advfirewall show currentprofile firewallpolicy")
                { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p == null) return null;
            var output = p.StandardOutput.ReadToEnd();
            // ReadToEnd returns only once netsh closes its output, so the 4-second wait rarely
            // limits anything.
            p.WaitForExit(4000);
            var t = output.ToLowerInvariant();
            // blockoutbound is checked first so output that mentions both values is read as
            // blocked.
            if (t.Contains("blockoutbound")) return "blockoutbound";
            if (t.Contains("allowoutbound")) return "allowoutbound";
            return null;
        }
        catch { return null; }
    }

    // Addresses never contain whitespace or quotes; dropping them keeps a value from adding netsh parameters.
    private static string NetshValue(string s) => string.Concat((s ?? "").Where(c => !char.IsWhiteSpace(c) && c != '"'));

    private static void Netsh(string args)
    {
        try
        {
            // Errors and exit codes are ignored, so a failed rule or policy change is not reported
            // to the caller.
            var psi = new ProcessStartInfo("netsh", args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            p?.WaitForExit(4000);
        }
        catch { }
    }
}
