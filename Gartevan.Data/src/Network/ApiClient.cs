using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Gartevan.Data.Platform;

namespace Gartevan.Data.Network;

/// <summary>
/// JSON over HTTP to the service's API at the base address.
///
/// Every request carries these headers:
///   X-Device-Id       the per-install id from <see cref="DeviceIdentity"/>
///   X-Client-Version  the app version, X-Client-Build the app build
///   X-Client-Platform "windows", X-Device-Model the machine name, X-OS-Version the OS description
///                     (what the devices list shows for this device)
///   Accept-Language   <see cref="LanguageTag"/> (the service localises its messages with it)
///   Authorization     "Bearer {token}" while a session token is held (set by AccountRepository)
///   Idempotency-Key   when the caller passes one: the service does the work once per key
/// Bodies are JSON with snake_case names. A success reply is any JSON value (an empty reply reads as null).
/// An error reply has a non-2xx status and this body, which becomes an <see cref="ApiException"/>:
///   {"error": {"code": 3001, "reason": "email_taken", "message": "该邮箱已注册", "retry_after": 60}}
/// (reason and retry_after may be absent; retry_after is whole seconds).
/// Codes: 1001 no or revoked session, 1002 bad input (reason "required" = an email code is required,
/// "code" = wrong or expired code, "invalid" = malformed input), 1003 wrong email or password,
/// 1004 not found, 1005 device account needs a new-account confirmation, 2011 rate limited or a task
/// already running (with retry_after), 3001 email already registered, 3002 account deletion pending,
/// 3801-3806 invite codes (invalid, own code, already bound, not eligible, deadline passed, nothing to claim).
/// 3101 trial refused (used by the account or the device), 3201 order no longer open, 3301 redeem code wrong or used, 3401 channel already bound.
/// The Date header of each reply corrects <see cref="Now"/>.
/// </summary>
public sealed partial class ApiClient : IDisposable
{
    private readonly HttpClient http;
    private readonly DeviceIdentity identity;
    private readonly string version;
    private readonly string build;
    private long clockOffsetTicks;

    public ApiClient(Uri baseAddress, DeviceIdentity identity, string version, string build)
    {
        http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(30) };
        this.identity = identity;
        this.version = version;
        this.build = build;
    }

    public string LanguageTag { get; set; } = "zh-CN";

    /// <summary>The service's clock: local UTC time plus the offset seen in the last reply's Date header.</summary>
    public DateTimeOffset Now => DateTimeOffset.UtcNow + TimeSpan.FromTicks(Interlocked.Read(ref clockOffsetTicks));

    /// <summary>The session token sent as a bearer token and its generation; the repository sets and clears them.</summary>
    internal string? SessionToken { get; private set; }
    internal int SessionGeneration { get; private set; }

    internal void SetSession(string? token, int generation) => (SessionToken, SessionGeneration) = (token, generation);

    public Task<JsonElement> GetAsync(string path, CancellationToken cancellationToken = default) =>
        SendAsync(HttpMethod.Get, path, null, null, cancellationToken);

    public Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, string? idempotencyKey, CancellationToken cancellationToken = default) =>
        SendAsync(method, path, body, idempotencyKey, SessionToken, cancellationToken);

    /// <summary>Sends with the given session token rather than the one held, so a call stays bound to its session.</summary>
    internal async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body, string? idempotencyKey, string? token, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path.TrimStart('/'));
        request.Headers.Add("X-Device-Id", await identity.GetAsync(cancellationToken));
        request.Headers.Add("X-Client-Version", version);
        request.Headers.Add("X-Client-Build", build);
        request.Headers.Add("X-Client-Platform", "windows");
        request.Headers.Add("X-Device-Model", Environment.MachineName);
        request.Headers.Add("X-OS-Version", System.Runtime.InteropServices.RuntimeInformation.OSDescription);
        if (!string.IsNullOrEmpty(LanguageTag)) request.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(LanguageTag));
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (idempotencyKey is not null) request.Headers.Add("Idempotency-Key", idempotencyKey);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options);
        using var response = await http.SendAsync(request, cancellationToken);
        if (response.Headers.Date is { } date) Interlocked.Exchange(ref clockOffsetTicks, (date - DateTimeOffset.UtcNow).Ticks);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        JsonElement reply;
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "null" : text);
            reply = document.RootElement.Clone();
        }
        catch (JsonException) when (!response.IsSuccessStatusCode) { reply = default; }
        if (response.IsSuccessStatusCode) return reply;
        throw ApiException.FromReply((int)response.StatusCode, reply);
    }

    public void Dispose() => http.Dispose();
}
