using System.Text.Json;

namespace Gartevan.Data.Network;

/// <summary>An error reply of the service: its code, reason, retry-after seconds and the text to show.</summary>
public sealed class ApiException(int code, string? reason, int? retryAfterSeconds, string userMessage)
    : Exception(userMessage)
{
    public int Code { get; } = code;
    public string? Reason { get; } = reason;
    public int? RetryAfterSeconds { get; } = retryAfterSeconds;
    public string UserMessage { get; } = userMessage;

    /// <summary>Builds the exception from an error body; a reply without one keeps the HTTP status as its code.</summary>
    internal static ApiException FromReply(int status, JsonElement reply)
    {
        if (reply.ValueKind == JsonValueKind.Object && reply.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
        {
            var code = error.TryGetProperty("code", out var c) && c.TryGetInt32(out var n) ? n : status;
            var reason = error.TryGetProperty("reason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            int? retry = error.TryGetProperty("retry_after", out var a) && a.TryGetInt32(out var s) ? s : null;
            var message = error.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()! : "服务暂时不可用，请稍后重试";
            return new ApiException(code, reason, retry, message);
        }
        return new ApiException(status, null, null, "服务暂时不可用，请稍后重试");
    }
}
