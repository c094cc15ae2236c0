using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace LorvoVio.Tunnel.Win;

/// <summary>
/// Leak hardening:
///   1) IPv6 binding disabled on physical adapters (restored from ipv6.txt)
///   2) DNS forced to the tunnel servers via an NRPT rule for the '.' namespace, plus
///      DisableSmartNameResolution (each only if not already present; markers nrpt.txt / smartdns.txt)
///   3) other active VPN adapters (matched by description) are disabled (restored from kicked.txt)
/// Every change is recorded on disk before or after it is made, so RecoverOnStart can undo
/// what a hard-killed previous run left behind.
/// </summary>
internal static class NetGuard
{
    private static readonly string StateDir = @"C:\ProgramData\LorvoVio";
    private static readonly string KickFile = Path.Combine(StateDir, "kicked.txt");
    private static readonly string Ipv6File = Path.Combine(StateDir, "ipv6.txt");
    private static readonly string NrptFile = Path.Combine(StateDir, "nrpt.txt");
    private static readonly string SmartFile = Path.Combine(StateDir, "smartdns.txt");

    /// <summary>
    /// Binary-searches the largest ICMP payload (1200..1472 bytes) that reaches the server with
    /// the don't-fragment bit set, then derives the tunnel MTU (payload + 28 bytes IP/ICMP header
    /// - 60 bytes tunnel overhead), clamped to 1280..1420. Returns 1320 when the probe fails.
    /// </summary>
    public static int ProbeTunnelMtu(string serverIp)
    {
        try
        {
            using var ping = new Ping();
            var df = new PingOptions(64, true);
            if (ping.Send(serverIp, 400, new byte[1200], df).Status != IPStatus.Success)
                return 1320; // some ISPs block ICMP outright — keep the conservative default
            // A 1200-byte DF payload already passed, so the search starts at 1201 and best begins
            // at 1200.
            int lo = 1201, hi = 1472, best = 1200;
            while (lo <= hi) // DF binary search over the 1201-1472 range
            {
                // Each probe halves the range, so about nine pings cover 1201..1472; with 400 ms
                // timeouts the worst case stays near four seconds.
                int mid = (lo + hi) / 2;
                if (ping.Send(serverIp, 400, new byte[mid], df).Status == IPStatus.Success)
                {
                    best = mid;
                    lo = mid + 1;
                }
                else hi = mid - 1;
            }
            // With a 1472-byte payload, 1472 + 28 - 60 = 1440 is clamped to 1420; with 1200, the
            // result is 1168, clamped to 1280.
            return Math.Clamp(best + 28 - 60, 1280, 1420);
        }
        catch { return 1320; }
    }

    public static void DisableIpv6()
    {
        var names = PsLines("Get-NetAdapter -Physical | Get-NetAdapterBinding -ComponentID ms_tcpip6 | Where-Object {$_.Enabled} | ForEach-Object {$_.Name}");
        // With no enabled bindings, no ipv6.txt is written, so an older file from a crashed run is
        // kept for RestoreIpv6.
        if (names.Count == 0) return; // nothing was enabled — nothing to restore later
        try
        {
            Directory.CreateDirectory(StateDir);
            // The names are saved before any binding is disabled, so a crash part-way still leaves
            // a full restore list.
            File.WriteAllLines(Ipv6File, names);
        }
        catch { }
        foreach (var n in names)
            Ps("Disable-NetAdapterBinding -Name '" + PsQuote(n) + "' -ComponentID ms_tcpip6 -Confirm:$false");
    }

    public static void RestoreIpv6()
    {
        List<string> names;
        // Blank lines are skipped; a missing or unreadable file yields an empty list, and
        // RewriteOrDelete then deletes the file.
        try { names = File.Exists(Ipv6File) ? File.ReadAllLines(Ipv6File).Where(l => l.Length > 0).ToList() : new(); } catch { names = new(); }
        var failed = new List<string>();
        foreach (var n in names)
            if (!Ps("Enable-NetAdapterBinding -Name '" + PsQuote(n) + "' -ComponentID ms_tcpip6 -Confirm:$false")) failed.Add(n);
        // Only adapters whose enable failed stay in the file, so a later start retries just those.
        RewriteOrDelete(Ipv6File, failed);
    }

    public static void ApplyDns(string dns)
    {
        var servers = ParseDnsServers(dns);
        // Without a valid IP address, neither the NRPT rule nor the registry value is touched.
        if (servers.Count == 0) return;
        var list = string.Join("','", servers);
        // Only add the catch-all NRPT rule when none exists, so an existing one is never removed later
        if (PsLines("(Get-DnsClientNrptRule | Where-Object {$_.Namespace -eq '.'} | Measure-Object).Count").FirstOrDefault() == "0"
            && Ps("Add-DnsClientNrptRule -Namespace '.' -NameServers '" + list + "'"))
        {
            // The marker is written only after the rule is added, so RemoveDns never deletes a '.'
            // rule it did not create.
            try { Directory.CreateDirectory(StateDir); File.WriteAllText(NrptFile, "1"); } catch { }
        }
        // Stop Windows from querying all adapters' DNS servers in parallel (only if not already set)
        if (RegRead(@"HKLM\SOFTWARE\Policies\Microsoft\Windows NT\DnsClient", "DisableSmartNameResolution") == null)
        {
            // The marker is written even when reg add fails, since Run's result is not checked
            // here.
            Run("reg", "add \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DnsClient\" /v DisableSmartNameResolution /t REG_DWORD /d 1 /f");
            try { Directory.CreateDirectory(StateDir); File.WriteAllText(SmartFile, "1"); } catch { }
        }
    }

    public static void RemoveDns()
    {
        if (File.Exists(NrptFile))
        {
            // This removes every rule for the '.' namespace, which ApplyDns added only when none
            // existed.
            Ps("Get-DnsClientNrptRule | Where-Object {$_.Namespace -eq '.'} | Remove-DnsClientNrptRule -Force -ErrorAction SilentlyContinue");
            try { File.Delete(NrptFile); } catch { }
        }
        if (File.Exists(SmartFile))
        {
            Run("reg", "delete \"HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows NT\\DnsClient\" /v DisableSmartNameResolution /f");
            try { File.Delete(SmartFile); } catch { }
        }
    }

    /// <summary>Temporarily disable other active VPN adapters (matched by description); returns their names for restore.</summary>
    public static List<string> KickOtherVpns()
    {
        var kicked = new List<string>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Our own adapter is named LorvoVio and is never disabled.
            if (ni.Name == "LorvoVio") continue;
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            // The match is on Description, not Name, so renamed adapters from other clients are
            // still found.
            if (VpnAdapter.IsMatch(ni.Description)) kicked.Add(ni.Name);
        }
        if (kicked.Count == 0) return kicked;
        // Persist BEFORE disabling (crash resilience)
        try { Directory.CreateDirectory(StateDir); File.WriteAllLines(KickFile, kicked); } catch { }
        var disabled = new List<string>();
        foreach (var name in kicked)
            if (Run("netsh", "interface set interface name=\"" + NetshName(name) + "\" admin=disable")) disabled.Add(name);
        // Only adapters netsh actually disabled are returned, while kicked.txt holds all
        // candidates; re-enabling one that was never disabled does no harm.
        return disabled;
    }

    /// <summary>Re-enables the given adapters; kicked.txt keeps only those that could not be re-enabled.</summary>
    public static void RestoreOtherVpns(IEnumerable<string> names)
    {
        var failed = new List<string>();
        foreach (var name in names)
            if (!Run("netsh", "interface set interface name=\"" + NetshName(name) + "\" admin=enable")) failed.Add(name);
        // The file is rewritten from the failures of this call only, so names in it that were not
        // passed in are dropped.
        RewriteOrDelete(KickFile, failed);
    }

    /// <summary>Start-time crash recovery: put back IPv6, DNS and kicked adapters that a previous
    /// hard-killed run left changed, as recorded in the state files.</summary>
    public static void RecoverOnStart()
    {
        // Each step has its own try, so one failure does not stop the others.
        try { RestoreIpv6(); } catch { }
        try { RemoveDns(); } catch { }
        try
        {
            if (File.Exists(KickFile))
                RestoreOtherVpns(File.ReadAllLines(KickFile));
        }
        catch { }
    }

    private static List<string> ParseDnsServers(string dns)
    {
        var list = new List<string>();
        if (string.IsNullOrWhiteSpace(dns)) return list;
        foreach (var tok in dns.Split(new[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries))
            if (IPAddress.TryParse(tok.Trim(), out _)) list.Add(tok.Trim());
        return list;
    }

    /// <summary>
    /// Doubling a single quote escapes it inside a PowerShell single-quoted string.
    /// </summary>
    private static string PsQuote(string s) => s.Replace("'", "''");

    // A quote in a name would end the quoted netsh argument early.
    private static string NetshName(string s) => s.Replace("\"", "");

    private static void RewriteOrDelete(string file, List<string> remaining)
    {
        try
        {
            if (remaining.Count == 0) File.Delete(file);
            else File.WriteAllLines(file, remaining);
        }
        catch { }
    }

    private static string? RegRead(string key, string value)
    {
        try
        {
            var psi = new ProcessStartInfo("reg", "query \"" + key + "\" /v " + value) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p == null) return null;
            var o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(5000);
            // The key and value must both be present; a missing value makes reg exit non-zero.
            return p.ExitCode == 0 && o.Contains(value) ? o : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Success means powershell exited with 0.
    /// </summary>
    private static bool Ps(string command) => Run("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"" + command + "\"");

    private static List<string> PsLines(string command)
    {
        var result = new List<string>();
        try
        {
            var psi = new ProcessStartInfo("powershell", "-NoProfile -ExecutionPolicy Bypass -Command \"" + command + "\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p == null) return result;
            var o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(8000);
            // Splitting on \n leaves \r on Windows output; Trim removes it together with blank
            // lines.
            foreach (var l in o.Split('\n'))
                if (l.Trim().Length > 0) result.Add(l.Trim());
        }
        catch { }
        return result;
    }

    internal static bool Run(string exe, string args)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using var p = Process.Start(psi);
            if (p == null) return false;
            p.WaitForExit(8000);
            // Reading ExitCode throws if the process is still running after the timeout; the catch
            // turns that into false.
            return p.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// IgnoreCase lets case variants of these descriptions match too.
    /// </summary>
    private static readonly Regex VpnAdapter = new(@"NordLynx|NordVPN|TAP-NordVPN|TAP-Windows Adapter V9|OpenVPN Data Channel Offload|WireGuard Tunnel|Wintun Userspace", RegexOptions.IgnoreCase);
}
