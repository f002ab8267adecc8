namespace Gartevan.Data.Platform;

/// <summary>The Windows tunnel service (GartevanService.exe): one command with an optional JSON payload, one JSON reply.</summary>
public interface ITunnelService
{
    /// <summary>
    /// Sends <paramref name="command"/> (version, connect, probe, disconnect, status) with <paramref name="payload"/>
    /// serialised as JSON, and returns the reply object. An error the service reports, or a service that cannot be
    /// reached, throws <see cref="TunnelServiceException"/>.
    /// </summary>
    Task<System.Text.Json.JsonElement> SendAsync(string command, object? payload = null, CancellationToken cancellationToken = default);
}

/// <summary>
/// An error reply of the tunnel service, by its code: "tunnel_failed" (this node cannot be reached), "busy" (a tunnel
/// is already up), "peer_rejected" (the service refused this client), others; or, from the client itself,
/// "not_installed" / "unavailable" when the service cannot be reached.
/// </summary>
public sealed class TunnelServiceException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    public string Code { get; } = code;
}
