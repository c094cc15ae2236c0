/*
 * Runs a full-tunnel WireGuard client on Windows. Start, holding _lock, resolves the server's IPv4
 * address and, when asked, disables other VPNs. It then creates the Wintun adapter and session,
 * sets the address, MTU and routes through netsh, applies DNS, IPv6 and kill-switch changes,
 * connects UDP and handshakes, and finally starts two background threads. Outbound moves adapter
 * packets to the server and runs the timers, while Inbound moves server datagrams onto the
 * adapter. Both threads share the engine, socket and session and exchange timestamps through
 * Interlocked. A failure inside Start runs Stop and rethrows, so Stop copes with a half-built
 * state.
 */
using System.ComponentModel;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using LorvoVio.Core.Tunnel;
using LorvoVio.Core.WireGuard;

namespace LorvoVio.Tunnel.Win;

/// <summary>
/// The WireGuard tunnel: a Wintun adapter "LorvoVio" that takes the default route in two halves,
/// ManagedTunnelEngine over one UDP socket to the server, NetGuard's leak hardening and, when
/// asked, the KillSwitch. Stop puts back everything Start changed and is safe to call at any time.
/// </summary>
public sealed class WireGuardTunnel
{
    /// <summary>
    /// Used as both the adapter's name and its tunnel type; netsh and DefaultGateway find the
    /// adapter by this name.
    /// </summary>
    private const string AdapterName = "LorvoVio";
    // WireGuard's timers.
    private static readonly TimeSpan RekeyTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan KeepaliveTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Renewal starts at 120 s, before the session expires at 180 s.
    /// </summary>
    private static readonly TimeSpan RekeyAfterTime = TimeSpan.FromSeconds(120);
    // The app's ServiceClient waits 20 s for connect, so the handshake gives up 15 s after Start began.
    private static readonly TimeSpan HandshakeBound = TimeSpan.FromSeconds(15);
    /// <summary>
    /// This is the socket receive timeout and the adapter wait, and it bounds how long each thread
    /// takes to notice that _running went false.
    /// </summary>
    private const int PollMs = 250;
    /// <summary>
    /// Win32 ERROR_NO_MORE_ITEMS, which here means the adapter's ring holds no packet right now.
    /// </summary>
    private const int ErrorNoMoreItems = 259;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

    private readonly string _host;
    private readonly int _port;
    private readonly TunnelConfig _config;
    private readonly string _assignedIp, _dns;
    private readonly bool _killSwitch, _kickOtherVpns;

    /// <summary>
    /// Serialises Start and Stop. Start calls Stop while holding the lock, which works because C#
    /// locks are re-entrant.
    /// </summary>
    private readonly object _lock = new();
    private IntPtr _adapter, _session;
    private Socket? _udp;
    private ManagedTunnelEngine? _engine;
    /// <summary>
    /// The names NetGuard disabled, handed back to it on Stop; null when nothing was kicked.
    /// </summary>
    private List<string>? _kicked;
    /// <summary>
    /// Route arguments that netsh accepted, stored without store=active, so that Stop deletes
    /// exactly these.
    /// </summary>
    private readonly List<string> _routes = new();
    /// <summary>
    /// Each flag is set before its change is applied, so a change that fails halfway is still
    /// undone.
    /// </summary>
    private bool _netGuardApplied, _killSwitchApplied;
    private Thread? _outbound, _inbound;
    private volatile bool _running;
    /// <summary>
    /// DateTime ticks, shared by Handshake and both worker threads.
    /// </summary>
    private long _lastHandshakeTicks, _lastInitiationTicks, _lastSendTicks;

    public event Action<string>? Log;

    public WireGuardTunnel(string host, int port, byte[] clientPrivateKey, byte[] serverPublicKey, string assignedIp,
        string dns, bool killSwitch, bool kickOtherVpns, byte[]? presharedKey)
    {
        _host = host;
        _port = port;
        _config = new TunnelConfig(clientPrivateKey, serverPublicKey, presharedKey);
        _assignedIp = assignedIp;
        _dns = dns;
        _killSwitch = killSwitch;
        _kickOtherVpns = kickOtherVpns;
    }

    public void Start()
    {
        lock (_lock)
        {
            // Taken before the DNS lookup, so HandshakeBound counts the whole of Start.
            var began = DateTime.UtcNow;
            try
            {
                // First throws when the host has no IPv4 address, and that leads to Stop and a
                // rethrow.
                var serverIp = Dns.GetHostAddresses(_host).First(a => a.AddressFamily == AddressFamily.InterNetwork);
                Say($"server {_host} is {serverIp}:{_port}");
                if (_kickOtherVpns)
                {
                    _kicked = NetGuard.KickOtherVpns();
                    Say("other VPNs disabled: " + (_kicked.Count == 0 ? "none" : string.Join(", ", _kicked)));
                }

                _adapter = WinTun.WintunCreateAdapter(AdapterName, AdapterName, IntPtr.Zero);
                if (_adapter == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError(), "WintunCreateAdapter failed");
                _session = WinTun.WintunStartSession(_adapter, WinTun.RingCapacity);
                if (_session == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastPInvokeError(), "WintunStartSession failed");
                Say("adapter " + AdapterName + " created");

                var mtu = NetGuard.ProbeTunnelMtu(serverIp.ToString());
                var (address, mask) = ParseAddress(_assignedIp);
                Netsh($"interface ipv4 set address name=\"{AdapterName}\" static {address} {mask}", required: true);
                Netsh($"interface ipv4 set subinterface \"{AdapterName}\" mtu={mtu} store=active", required: true);
                Say($"address {address} mask {mask}, MTU {mtu}");
                // The server itself stays reachable through the previous default gateway.
                var gateway = DefaultGateway();
                if (gateway != null)
                    AddRoute($"prefix={serverIp}/32 interface=\"{gateway.Value.Interface}\" nexthop={gateway.Value.Address}", required: false);
                AddRoute($"prefix=0.0.0.0/1 interface=\"{AdapterName}\"", required: true);
                AddRoute($"prefix=128.0.0.0/1 interface=\"{AdapterName}\"", required: true);

                _netGuardApplied = true;
                NetGuard.ApplyDns(_dns);
                NetGuard.DisableIpv6();
                Say("DNS " + _dns + " applied, IPv6 disabled");
                if (_killSwitch)
                {
                    _killSwitchApplied = true;
                    KillSwitch.Apply(serverIp.ToString(), _port, address.ToString());
                    Say("kill switch on");
                }

                // The receive timeout lets Handshake check its deadline and Inbound check
                // _running.
                _udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = PollMs };
                _udp.Connect(serverIp, _port);
                _engine = new ManagedTunnelEngine();
                Handshake(began + HandshakeBound);

                // Set only after the handshake, so both threads start with an established engine.
                _running = true;
                _outbound = new Thread(Outbound) { IsBackground = true, Name = "LorvoVio adapter->UDP" };
                _inbound = new Thread(Inbound) { IsBackground = true, Name = "LorvoVio UDP->adapter" };
                _outbound.Start();
                _inbound.Start();
                Say("tunnel up");
            }
            catch (Exception e)
            {
                Say("start failed: " + e.Message);
                Stop();
                throw;
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // Clearing this makes both threads leave their loops, and each thread is waited on for
            // up to 2 s before the socket and engine they use are disposed.
            _running = false;
            _outbound?.Join(2000);
            _inbound?.Join(2000);
            _outbound = _inbound = null;
            _udp?.Dispose();
            _udp = null;
            _engine?.Dispose();
            _engine = null;
            // Routes are removed while the adapter still exists, and a failed delete only logs.
            foreach (var route in _routes)
                Netsh("interface ipv4 delete route " + route, required: false);
            _routes.Clear();
            if (_session != IntPtr.Zero) { WinTun.WintunEndSession(_session); _session = IntPtr.Zero; }
            if (_adapter != IntPtr.Zero) { WinTun.WintunCloseAdapter(_adapter); _adapter = IntPtr.Zero; Say("adapter closed"); }
            // The firewall, DNS and IPv6, and then other VPNs are put back in the reverse of the
            // order Start changed them.
            if (_killSwitchApplied) { KillSwitch.Remove(); _killSwitchApplied = false; Say("kill switch off"); }
            if (_netGuardApplied) { NetGuard.RemoveDns(); NetGuard.RestoreIpv6(); _netGuardApplied = false; }
            if (_kicked != null) { NetGuard.RestoreOtherVpns(_kicked); _kicked = null; }
            Say("stopped");
        }
    }

    /// <summary>Puts back what a killed earlier run left changed, and closes its adapter.</summary>
    public static void RecoverOnStart()
    {
        // The kill switch is removed without checking whether its rules exist, and any error while
        // opening or closing a leftover adapter is ignored.
        NetGuard.RecoverOnStart();
        KillSwitch.Remove();
        try
        {
            var stale = WinTun.WintunOpenAdapter(AdapterName);
            if (stale != IntPtr.Zero) WinTun.WintunCloseAdapter(stale);
        }
        catch (Exception) { }
    }

    /// <summary>Sends the initiation, again after each Rekey-Timeout, until a response authenticates or the deadline passes.</summary>
    private void Handshake(DateTime deadline)
    {
        var buffer = new byte[2048];
        // Each round sends a new initiation, then polls in 250 ms receives until RekeyTimeout or
        // the deadline. Under the 15 s bound at most three initiations go out, 5 s apart.
        while (DateTime.UtcNow < deadline)
        {
            SendInitiation();
            var resend = DateTime.UtcNow + RekeyTimeout;
            while (DateTime.UtcNow < resend && DateTime.UtcNow < deadline)
            {
                var n = Receive(buffer);
                if (n >= 0 && AcceptResponse(buffer.AsSpan(0, n), "handshake complete"))
                    return;
            }
        }
        throw new TimeoutException($"no handshake response from {_host}:{_port}");
    }

    /// <summary>The next datagram's length, or -1 when none came within the poll interval or the socket reported an error.</summary>
    private int Receive(byte[] buffer)
    {
        // A timeout is the normal poll result. Any other socket error logs and sleeps one
        // interval, so a repeating error does not spin the thread.
        try { return _udp!.Receive(buffer); }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.TimedOut) { return -1; }
        catch (SocketException e) { Say("receive failed: " + e.SocketErrorCode); Thread.Sleep(PollMs); return -1; }
    }

    private bool AcceptResponse(ReadOnlySpan<byte> datagram, string message)
    {
        if (!_engine!.ConsumeHandshakeResponse(datagram)) return false;
        // Resets the 120 s rekey clock that Maintain reads.
        Interlocked.Exchange(ref _lastHandshakeTicks, DateTime.UtcNow.Ticks);
        Say(message);
        return true;
    }

    private void SendInitiation()
    {
        Send(_engine!.BuildHandshakeInitiation(_config));
        // Maintain waits RekeyTimeout after this before sending another initiation.
        Interlocked.Exchange(ref _lastInitiationTicks, DateTime.UtcNow.Ticks);
        Say("handshake initiation sent");
    }

    private void Send(byte[] datagram)
    {
        _udp!.Send(datagram);
        // Every datagram sent, initiations included, resets the keepalive clock.
        Interlocked.Exchange(ref _lastSendTicks, DateTime.UtcNow.Ticks);
    }

    /// <summary>Adapter to server: encrypts each packet the adapter gives; keeps the session alive and renews it.</summary>
    private unsafe void Outbound()
    {
        var readEvent = WinTun.WintunGetReadWaitEvent(_session);
        while (_running)
        {
            // Socket errors and InvalidOperationException are logged and the loop goes on; other
            // exceptions are not caught here.
            try
            {
                // The timers run on every loop, which on an idle adapter is about every 250 ms.
                Maintain();
                var packet = WinTun.WintunReceivePacket(_session, out var size);
                if (packet == null)
                {
                    var error = Marshal.GetLastPInvokeError();
                    // Any error other than an empty ring ends this thread.
                    if (error != ErrorNoMoreItems) { Say($"adapter read failed ({error})"); return; }
                    WaitForSingleObject(readEvent, PollMs);
                    continue;
                }
                // The packet is released in finally, so its ring slot is returned even when
                // encryption or the send throws.
                try { Send(_engine!.EncryptPacket(new ReadOnlySpan<byte>(packet, (int)size))); }
                finally { WinTun.WintunReleaseReceivePacket(_session, packet); }
            }
            catch (Exception e) when (e is SocketException or InvalidOperationException) { Say("send failed: " + e.Message); }
        }
    }

    /// <summary>
    /// Example: with the last handshake 130 s old and the last initiation 6 s old, an initiation is
    /// sent. With the handshake 30 s old and nothing sent for 10 s, an established engine sends a
    /// keep-alive. While renewal is due, no keep-alive goes out.
    /// </summary>
    private void Maintain()
    {
        var now = DateTime.UtcNow.Ticks;
        if (now - Interlocked.Read(ref _lastHandshakeTicks) >= RekeyAfterTime.Ticks)
        {
            if (now - Interlocked.Read(ref _lastInitiationTicks) >= RekeyTimeout.Ticks) SendInitiation();
        }
        else if (now - Interlocked.Read(ref _lastSendTicks) >= KeepaliveTimeout.Ticks && _engine!.IsEstablished)
            Send(_engine!.BuildKeepAlive());
    }

    /// <summary>Server to adapter: a handshake response renews the session; transport data is decrypted onto the adapter.</summary>
    private unsafe void Inbound()
    {
        var buffer = new byte[65536];
        while (_running)
        {
            var n = Receive(buffer);
            if (n < 0) continue;
            var datagram = buffer.AsSpan(0, n);
            // Type 2 is a handshake response, and n > 0 stops an empty datagram from being
            // indexed.
            if (n > 0 && datagram[0] == 2)
            {
                AcceptResponse(datagram, "handshake renewed");
                continue;
            }
            // Datagrams the engine refuses come back as null and are dropped.
            var packet = _engine!.DecryptDatagram(datagram);
            if (packet == null) continue;
            var target = WinTun.WintunAllocateSendPacket(_session, (uint)packet.Length);
            if (target == null) continue; // ring full: the packet is dropped, as a full NIC would
            packet.CopyTo(new Span<byte>(target, packet.Length));
            WinTun.WintunSendPacket(_session, target);
        }
    }

    private void AddRoute(string route, bool required)
    {
        if (Netsh("interface ipv4 add route " + route + " store=active", required)) _routes.Add(route);
    }

    /// <summary>Runs netsh; a required command that fails throws.</summary>
    private bool Netsh(string args, bool required)
    {
        var ok = NetGuard.Run("netsh", args);
        if (!ok && required) throw new InvalidOperationException("netsh " + args + " failed");
        if (!ok) Say("netsh " + args + " failed");
        return ok;
    }

    /// <summary>"10.0.0.2" or "10.0.0.2/24": the address and its netmask (a bare address is a /32).</summary>
    private static (IPAddress Address, IPAddress Mask) ParseAddress(string assigned)
    {
        var parts = assigned.Split('/', 2);
        var bits = parts.Length == 2 ? int.Parse(parts[1]) : 32;
        if (bits is < 0 or > 32) throw new FormatException("bad prefix length in " + assigned);
        // A /0 is handled apart because a uint shift by 32 is masked to 0, which would give all
        // ones.
        var m = bits == 0 ? 0u : uint.MaxValue << (32 - bits);
        return (IPAddress.Parse(parts[0]), new IPAddress(new[] { (byte)(m >> 24), (byte)(m >> 16), (byte)(m >> 8), (byte)m }));
    }

    private static (string Interface, IPAddress Address)? DefaultGateway()
    {
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.Name == AdapterName || ni.OperationalStatus != OperationalStatus.Up) continue;
            var gw = ni.GetIPProperties().GatewayAddresses.Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gw != null) return (ni.Name, gw);
        }
        return null;
    }

    /// <summary>
    /// The Log handlers run on the calling thread, which can be either worker thread.
    /// </summary>
    private void Say(string message) => Log?.Invoke(message);
}
