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
            var code = error.TryGetProperty("code", out var codeValue) && codeValue.TryGetInt32(out var number) ? number : status;
            var reason = error.TryGetProperty("reason", out var reasonValue) && reasonValue.ValueKind == JsonValueKind.String ? reasonValue.GetString() : null;
            int? retry = error.TryGetProperty("retry_after", out var retryValue) && retryValue.TryGetInt32(out var seconds) ? seconds : null;
            var message = error.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String ? messageValue.GetString()! : "服务暂时不可用，请稍后重试";
            return new ApiException(code, reason, retry, message);
        }
        return new ApiException(status, null, null, "服务暂时不可用，请稍后重试");
    }
}
