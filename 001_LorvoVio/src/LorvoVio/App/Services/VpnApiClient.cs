/*
 * Talks to a REST backend through one shared HttpClient. A successful login stores a bearer token,
 * and every later request carries it. That is why login has to come first. Afterwards the client
 * can fetch the server list, or register the client public key for a node and get tunnel
 * parameters back.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace LorvoVio.App.Services;

public sealed class ServerInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string City { get; set; } = "";
    public string Country { get; set; } = "";
    /// <summary>"host:port" of the server's WireGuard endpoint.</summary>
    public string ServerEndpoint { get; set; } = "";
}

public sealed class LoginResponse
{
    public string? Token { get; set; }
}

public sealed class ConnectResponse
{
    public string ServerEndpoint { get; set; } = "";
    public string ServerPublicKey { get; set; } = "";
    public string AssignedIp { get; set; } = "";
    public string Dns { get; set; } = "";
}

/// <summary>Klient REST backendu (login, servery, connect...).</summary>
public sealed class VpnApiClient : IDisposable
{
    /// <summary>
    /// Every request shares this base address and a 15-second timeout.
    /// </summary>
    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri("https://vpnapp.example"),
        Timeout = TimeSpan.FromSeconds(15),
    };
    /// <summary>
    /// These options apply only to reading responses. Request bodies are serialized without them,
    /// so their snake_case field names are written out literally.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
    };

    public string? Token { get; private set; }

    public async Task<bool> LoginAsync(string username, string password)
    {
        var resp = await _http.PostAsJsonAsync("/api/auth/login", new { username, password });
        // A failed login returns false and leaves any earlier token and header as they were.
        if (!resp.IsSuccessStatusCode) return false;
        var body = await resp.Content.ReadFromJsonAsync<LoginResponse>(Json);
        Token = body?.Token;
        // The header is set on the shared client only when a token arrived, and it stays for all
        // later calls.
        if (Token != null)
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return Token != null;
    }

    public async Task<List<ServerInfo>> GetServersAsync()
        => await _http.GetFromJsonAsync<List<ServerInfo>>("/api/servers", Json) ?? new();

    public async Task<ConnectResponse?> ConnectAsync(string clientPublicKey, string nodeId)
    {
        var resp = await _http.PostAsJsonAsync("/api/connect", new { client_public_key = clientPublicKey, node_id = nodeId });
        // Unlike DisconnectAsync, this throws HttpRequestException on a non-success status, so
        // callers must handle that.
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<ConnectResponse>(Json);
    }

    public async Task DisconnectAsync(string clientPublicKey, string nodeId)
    {
        try
        {
            // Only exceptions are suppressed here. The response status is never checked.
            await _http.PostAsJsonAsync("/api/disconnect", new { client_public_key = clientPublicKey, node_id = nodeId });
        }
        catch { /* best-effort */ }
    }

    public void Dispose() => _http.Dispose();
}
