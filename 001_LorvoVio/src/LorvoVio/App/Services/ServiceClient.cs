/*
 * Sends one command at a time to a local service over a named pipe and turns its reply into a
 * ServiceResult. Each call opens a new pipe connection and writes the command as one
 * newline-terminated UTF-8 JSON line. It then reads one reply line and disposes the connection.
 * Errors are not thrown to callers. They come back as results with Ok false and an Error message.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvoVio.App.Services;

public sealed class ServiceResult
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("error")] public string? Error { get; set; }
    [JsonPropertyName("state")] public string? State { get; set; }
    [JsonPropertyName("serverIp")] public string? ServerIp { get; set; }
    [JsonPropertyName("seconds")] public int Seconds { get; set; }
}

/// <summary>Klient pro pipe Windows služby.</summary>
public sealed class ServiceClient
{
    private const string PipeName = "LorvoVioPipe";

    public async Task<ServiceResult> ConnectAsync(string host, int port, string clientPrivB64,
        string serverPubB64, string assignedIp, string dns, bool killSwitch, bool kickOthers)
        => await SendAsync(new { cmd = "connect", host, port, clientPrivB64, serverPubB64,
                                 assignedIp, dns, killSwitch, kickOthers }, timeoutMs: 20000);

    public Task<ServiceResult> DisconnectAsync() => SendAsync(new { cmd = "disconnect" }, 20000);
    public Task<ServiceResult> StatusAsync() => SendAsync(new { cmd = "status" }, 4000);

    /// <summary>
    /// One cancellation token, created before connecting, limits the whole exchange. A slow reply
    /// is cut off once timeoutMs has passed in total, not per step.
    /// </summary>
    private static async Task<ServiceResult> SendAsync(object command, int timeoutMs = 20000)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            using var cts = new CancellationTokenSource(timeoutMs);
            await pipe.ConnectAsync(timeoutMs, cts.Token);

            var json = JsonSerializer.Serialize(command);
            // The encoder writes no byte-order mark, so the line starts with the JSON itself. The
            // trailing newline ends the message, which fits the line-based reply read below.
            var bytes = new UTF8Encoding(false).GetBytes(json + "\n");
            await pipe.WriteAsync(bytes, cts.Token);
            await pipe.FlushAsync(cts.Token);

            // leaveOpen stops the reader from closing the pipe. The pipe's own using statement
            // disposes it after the reader.
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            var line = await reader.ReadLineAsync(cts.Token);
            if (line == null) return new ServiceResult { Ok = false, Error = "služba neodpověděla" };
            return JsonSerializer.Deserialize<ServiceResult>(line) ?? new ServiceResult { Ok = false, Error = "neplatná odpověď služby" };
        }
        catch (TimeoutException)
        {
            return new ServiceResult { Ok = false, Error = "služba LorvoVio neběží (timeout)" };
        }
        catch (Exception ex)
        {
            return new ServiceResult { Ok = false, Error = $"služba nedostupná: {ex.Message}" };
        }
    }
}
