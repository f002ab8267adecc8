// Stand-in for GartevanService.exe, the Windows service that drives the real tunnel device (VLESS + REALITY), which
// cannot be had. A console program serving the same named pipe as TunnelPipeClient (Gartevan.Data/src/Platform/
// TunnelPipeClient.cs has the framing): one JSON line in, one JSON line out, per connection. It keeps the tunnel's
// connected/idle state and answers the five commands VpnController sends. With no tunnel device, "connect" checks that
// the profile's outbound address takes a TCP connection, and "probe" fetches the URL directly from this machine.
// Run: dotnet run --project stubs/TunnelService [-- --pipe gartevan-service]
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Gartevan.Stubs.TunnelService;

public static class TunnelServiceHost
{
    public const string DefaultPipeName = "gartevan-service";

    public static async Task Main(string[] args)
    {
        var at = Array.IndexOf(args, "--pipe");
        var name = at >= 0 && at + 1 < args.Length ? args[at + 1] : DefaultPipeName;
        await using var service = Start(name);
        Console.WriteLine($"tunnel service stand-in on pipe \"{name}\"; Ctrl+C stops it");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }

    /// <summary>Starts serving <paramref name="pipeName"/> in this process.</summary>
    public static RunningTunnelService Start(string pipeName)
    {
        var state = new TunnelState();
        var stopping = new CancellationTokenSource();
        var loop = Task.Run(() => ServeAsync(pipeName, state, stopping.Token));
        return new RunningTunnelService(state, stopping, loop);
    }

    private static async Task ServeAsync(string pipeName, TunnelState state, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try { await pipe.WaitForConnectionAsync(ct); }
            catch (OperationCanceledException) { await pipe.DisposeAsync(); return; }
            _ = Task.Run(() => AnswerAsync(pipe, state, ct), CancellationToken.None);
        }
    }

    private static async Task AnswerAsync(NamedPipeServerStream pipe, TunnelState state, CancellationToken ct)
    {
        await using var _ = pipe;
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync(ct);
            if (line is null) return;
            JsonNode answer;
            try
            {
                var request = JsonNode.Parse(line)!.AsObject();
                var reply = await state.HandleAsync(request, ct);
                answer = new JsonObject { ["ok"] = true, ["reply"] = reply };
            }
            catch (TunnelError error)
            {
                answer = new JsonObject { ["ok"] = false, ["error"] = new JsonObject { ["code"] = error.Code, ["message"] = error.Message } };
            }
            catch (Exception error) when (error is JsonException or InvalidOperationException or NullReferenceException or FormatException)
            {
                answer = new JsonObject { ["ok"] = false, ["error"] = new JsonObject { ["code"] = "bad_request", ["message"] = error.Message } };
            }
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(answer.ToJsonString() + "\n"), ct);
            await pipe.FlushAsync(ct);
        }
        catch (IOException) { }
        catch (OperationCanceledException) { }
    }
}

public sealed class RunningTunnelService(TunnelState state, CancellationTokenSource stopping, Task loop) : IAsyncDisposable
{
    public TunnelState State { get; } = state;

    public async ValueTask DisposeAsync()
    {
        await stopping.CancelAsync();
        await loop;
        stopping.Dispose();
    }
}

/// <summary>An error reply with its code.</summary>
public sealed class TunnelError(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

/// <summary>The tunnel: idle, or connected to one node until its local expiry.</summary>
public sealed class TunnelState
{
    private readonly Lock sync = new();
    private static readonly HttpClient Http = new(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false });

    public string? NodeId { get; private set; }
    public DateTimeOffset? Since { get; private set; }
    public DateTimeOffset? ExpiresAt { get; private set; }

    public bool Connected
    {
        get
        {
            lock (sync)
            {
                // The profile's lifetime ends the tunnel here, whether or not the app asked.
                if (ExpiresAt is { } end && end <= DateTimeOffset.UtcNow) (NodeId, Since, ExpiresAt) = (null, null, null);
                return NodeId is not null;
            }
        }
    }

    public async Task<JsonNode?> HandleAsync(JsonObject request, CancellationToken ct)
    {
        if (request["ipc_version"]?.GetValue<int>() != 1) throw new TunnelError("peer_rejected", "client IPC version is not 1");
        var payload = request["payload"] as JsonObject;
        switch (request["command"]?.GetValue<string>())
        {
            case "version":
                return new JsonObject { ["service"] = "gartevan-service", ["ipc_version"] = 1, ["dev_peer_compiled"] = false };
            case "connect":
                await ConnectAsync(payload ?? throw new TunnelError("bad_request", "connect needs a payload"), ct);
                return new JsonObject();
            case "probe":
                if (!Connected) throw new TunnelError("not_connected", "no tunnel is up");
                return await ProbeAsync(payload!["url"]!.GetValue<string>(), payload["timeout_ms"]!.GetValue<int>(), ct);
            case "disconnect":
                lock (sync) (NodeId, Since, ExpiresAt) = (null, null, null);
                return new JsonObject();
            case "status":
                var up = Connected;
                lock (sync)
                    return new JsonObject
                    {
                        ["tunnel"] = up
                            ? new JsonObject { ["state"] = "connected", ["node_id"] = NodeId, ["since"] = Since!.Value.ToString("O"), ["expires_at"] = ExpiresAt!.Value.ToString("O") }
                            : new JsonObject { ["state"] = "idle" },
                    };
            default:
                throw new TunnelError("unknown_command", "unknown command");
        }
    }

    /// <summary>
    /// Brings the tunnel up from {"profile", "local_expires_at"}: "busy" while one is up, "tunnel_failed" when the
    /// profile's outbound address does not take a TCP connection within five seconds.
    /// </summary>
    private async Task ConnectAsync(JsonObject payload, CancellationToken ct)
    {
        var profile = payload["profile"]!.AsObject();
        var nodeId = profile["node"]!["node_id"]!.GetValue<string>();
        var outbound = profile["outbound"]!.AsObject();
        var expires = DateTimeOffset.Parse(payload["local_expires_at"]!.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture);
        if (expires <= DateTimeOffset.UtcNow) throw new TunnelError("profile_expired", "the profile has expired");
        if (Connected) throw new TunnelError("busy", "a tunnel is already up");
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(TimeSpan.FromSeconds(5));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(outbound["address"]!.GetValue<string>(), outbound["port"]!.GetValue<int>(), wait.Token);
        }
        catch (Exception e) when (e is SocketException or OperationCanceledException && !ct.IsCancellationRequested)
        {
            throw new TunnelError("tunnel_failed", "the node cannot be reached");
        }
        lock (sync)
        {
            if (NodeId is not null) throw new TunnelError("busy", "a tunnel is already up");
            (NodeId, Since, ExpiresAt) = (nodeId, DateTimeOffset.UtcNow, expires);
        }
    }

    /// <summary>
    /// GETs the URL within the timeout and classes the outcome: "success" for 2xx, or 401/404 whose body code is
    /// not_the_issuer; "rejected" for 401/403 whose body code is invalid_credential; "unreachable" for 5xx, a refused or
    /// unresolved host, or a timeout; "handshake_failed" for a TLS failure; "failed" for anything else.
    /// </summary>
    private static async Task<JsonObject> ProbeAsync(string url, int timeoutMs, CancellationToken ct)
    {
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
        wait.CancelAfter(timeoutMs);
        string verdict;
        try
        {
            using var response = await Http.GetAsync(url, wait.Token);
            var status = (int)response.StatusCode;
            var code = BodyCode(await response.Content.ReadAsStringAsync(wait.Token));
            verdict = status is >= 200 and < 300 || status is 401 or 404 && code == "not_the_issuer" ? "success"
                : status is 401 or 403 && code == "invalid_credential" ? "rejected"
                : status >= 500 ? "unreachable" : "failed";
        }
        catch (HttpRequestException e) when (e.InnerException is System.Security.Authentication.AuthenticationException) { verdict = "handshake_failed"; }
        catch (HttpRequestException) { verdict = "unreachable"; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { verdict = "unreachable"; }
        return new JsonObject { ["class"] = verdict };
    }

    private static string? BodyCode(string body)
    {
        try { return JsonNode.Parse(body) is JsonObject o && o["code"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null; }
        catch (JsonException) { return null; }
    }
}
