/*
 * Starts the service host the way the service itself is set up, with PipeWorker as its hosted
 * worker, and drives it through the app's ServiceClient over the named pipe. Each test builds and
 * stops its own host, and the host must be started before any client call. One test covers status,
 * connect and disconnect, another covers failure replies and a raw pipe exchange, and a third
 * covers a host starting over what a killed run left behind.
 */
using System.IO.Pipes;
using LorvoVio.App.Services;
using LorvoVio.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace LorvoVio.Tests;

/// <summary>The app's ServiceClient against PipeWorker, hosted as Program.cs hosts it.</summary>
public sealed class ServiceTests
{
    private readonly ServiceClient _client = new();

    private static async Task<IHost> StartService()
    {
        var builder = Host.CreateApplicationBuilder();
        // The service name is registered the same way as in the service, so the host under test
        // matches the real setup.
        builder.Services.AddWindowsService(o => o.ServiceName = "LorvoVioService");
        builder.Services.AddHostedService<PipeWorker>();
        var host = builder.Build();
        await host.StartAsync();
        return host;
    }

    /// <summary>
    /// The port is a parameter so a test can aim at a port with no server behind it. Each call
    /// registers a fresh peer key with the server, and the keys go over the pipe as Base64 strings.
    /// </summary>
    private Task<ServiceResult> Connect(int port) =>
        _client.ConnectAsync(VpnServer.Endpoint.Address.ToString(), port, Convert.ToBase64String(VpnServer.NewPeer()),
            Convert.ToBase64String(VpnServer.PublicKey), VpnServer.ClientIp, VpnServer.TunnelIp, false, false);

    /// <summary>
    /// When the link is missing, `ip` prints an error without "LorvoVio:", so this returns false.
    /// </summary>
    private static bool AdapterExists() => VpnServer.Run("ip", "link show LorvoVio").Contains("LorvoVio:");

    [Fact]
    public async Task StatusConnectDisconnectOverThePipe()
    {
        using var host = await StartService();
        var status = await _client.StatusAsync();
        Assert.True(status.Ok);
        Assert.Equal("off", status.State);

        var connected = await Connect(VpnServer.Endpoint.Port);
        Assert.True(connected.Ok, connected.Error);
        Assert.Equal("on", connected.State);
        Assert.Equal(VpnServer.Endpoint.Address.ToString(), connected.ServerIp);
        // The ping goes from the test machine to the server's tunnel address, so it succeeds only
        // if traffic crosses the tunnel.
        Assert.Contains(" 0% packet loss", VpnServer.Run("ping", $"-c 1 -W 3 {VpnServer.TunnelIp}"));
        // The wait of 1.5 s lets the connected-seconds counter reach at least 1.
        await Task.Delay(1500);
        Assert.True((await _client.StatusAsync()).Seconds >= 1);

        var off = await _client.DisconnectAsync();
        Assert.True(off.Ok);
        Assert.Equal("off", off.State);
        Assert.False(AdapterExists());

        // A service that stops takes its tunnel down.
        Assert.True((await Connect(VpnServer.Endpoint.Port)).Ok);
        // No disconnect is sent first, so the adapter can only disappear if stopping the host
        // tears the tunnel down.
        await host.StopAsync();
        Assert.False(AdapterExists());
    }

    [Fact]
    public async Task FailedConnectAndUnknownCommandAnswerErrors()
    {
        using var host = await StartService();
        // Nothing listens on Port + 1, so the handshake gets no answer and the reply carries an
        // error.
        var failed = await Connect(VpnServer.Endpoint.Port + 1);
        Assert.False(failed.Ok);
        Assert.Contains("no handshake response", failed.Error);
        Assert.Equal("off", (await _client.StatusAsync()).State);

        // A raw client checks the wire format: one JSON line per request and one JSON line back.
        using var pipe = new NamedPipeClientStream(".", PipeWorker.PipeName, PipeDirection.InOut);
        await pipe.ConnectAsync(4000);
        // leaveOpen keeps the pipe open for the read after the writer is disposed, and AutoFlush
        // sends the line at once.
        using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync("{\"cmd\":\"reboot\"}");
        Assert.Equal("{\"ok\":false,\"error\":\"unknown command\"}", await new StreamReader(pipe).ReadLineAsync());
        await host.StopAsync();
    }

    [Fact]
    public async Task StartRecoversWhatAKilledRunLeft()
    {
        // These steps recreate a killed run: a leftover adapter, a firewall that blocks both
        // directions, and a saved policy that allows outbound.
        VpnServer.Run("ip", "tuntap add dev LorvoVio mode tun");
        VpnServer.Run("netsh", "advfirewall set allprofiles firewallpolicy blockinbound,blockoutbound");
        Directory.CreateDirectory(@"C:\ProgramData\LorvoVio");
        File.WriteAllText(Path.Combine(@"C:\ProgramData\LorvoVio", "firewallpolicy.txt"), "allowoutbound");

        using var host = await StartService();
        Assert.True((await _client.StatusAsync()).Ok);
        Assert.False(AdapterExists());
        // Outbound is allowed again, which shows startup restored the policy from the saved file.
        Assert.Contains("AllowOutbound", VpnServer.Run("netsh", "advfirewall show currentprofile firewallpolicy"));
        await host.StopAsync();
    }
}
