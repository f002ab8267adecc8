using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Gartevan.Data.Platform;

/// <summary>
/// <see cref="ITunnelService"/> over the local named pipe of GartevanService.exe (default name "gartevan-service").
/// Each command is one connection: the client writes one line of UTF-8 JSON
///   {"command": "connect", "ipc_version": 1, "payload": {...}}
/// and the service answers with one line and closes:
///   {"ok": true, "reply": {...}}   or   {"ok": false, "error": {"code": "busy", "message": "..."}}
/// The error becomes a <see cref="TunnelServiceException"/> with its code. A pipe that cannot be reached within three
/// seconds, or that breaks, is "not_installed" when the service executable is missing, else "unavailable".
/// </summary>
public sealed class TunnelPipeClient(string serviceExecutablePath, string pipeName = TunnelPipeClient.DefaultPipeName) : ITunnelService
{
    public const string DefaultPipeName = "gartevan-service";
    public const int IpcVersion = 1;
    private const int ConnectTimeoutMilliseconds = 3000;

    public async Task<JsonElement> SendAsync(string command, object? payload = null, CancellationToken cancellationToken = default)
    {
        JsonElement answer;
        try
        {
            await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(ConnectTimeoutMilliseconds, cancellationToken);
            var request = JsonSerializer.SerializeToUtf8Bytes(new { command, ipc_version = IpcVersion, payload });
            await pipe.WriteAsync(request, cancellationToken);
            await pipe.WriteAsync("\n"u8.ToArray(), cancellationToken);
            await pipe.FlushAsync(cancellationToken);
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync(cancellationToken) ?? throw new IOException("The tunnel service closed the pipe.");
            answer = JsonDocument.Parse(line).RootElement.Clone();
        }
        catch (Exception e) when (e is TimeoutException or IOException or UnauthorizedAccessException)
        {
            throw File.Exists(serviceExecutablePath)
                ? new TunnelServiceException("unavailable", "VPN 服务未运行", e)
                : new TunnelServiceException("not_installed", "VPN 服务未安装", e);
        }
        if (answer.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return answer.TryGetProperty("reply", out var reply) ? reply : default;
        var error = answer.TryGetProperty("error", out var errorValue) && errorValue.ValueKind == JsonValueKind.Object ? errorValue : default;
        var code = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("code", out var codeValue) && codeValue.ValueKind == JsonValueKind.String ? codeValue.GetString()! : "protocol";
        var message = error.ValueKind == JsonValueKind.Object && error.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String ? messageValue.GetString()! : "VPN 服务返回了无法识别的结果";
        throw new TunnelServiceException(code, message);
    }
}
