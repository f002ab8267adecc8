using System.Text.Json;
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Repositories;

/// <summary>
/// The signed-in account and every call made in its name. A session is a token from the service plus the
/// profile it belongs to; each change of session (sign-in, switch, sign-out, reset, deletion) bumps
/// <see cref="SessionGeneration"/>, and a session-bound call made for an older generation is refused before
/// it is sent. The session is kept in the secure store under "account-session" as JSON
/// {"token", "uid", "pending_deletion"}, so a restart restores it and a pending deletion survives it.
/// </summary>
public sealed partial class AccountRepository
{
    private const string SessionName = "account-session";
    private readonly DeviceIdentity identity;
    private readonly ISecureStore secure;
    private readonly Lock sync = new();
    private string? token;
    private Task storeTail = Task.CompletedTask;

    public AccountRepository(ApiClient client, DeviceIdentity identity, ISecureStore secure)
    {
        Client = client;
        this.identity = identity;
        this.secure = secure;
    }

    public ApiClient Client { get; }

    public UserProfile? Current { get; private set; }

    public int SessionGeneration { get; private set; }

    /// <summary>A deletion was sent and its outcome is not known yet; kept across restarts.</summary>
    public bool HasPendingDeletion { get; private set; }

    /// <summary>This machine's previous device account cannot be reused: continuing needs consent to a new account.</summary>
    public bool DeviceRecoveryRequired { get; private set; }

    /// <summary>
    /// Sends a call bound to the session of <paramref name="sessionGeneration"/>. A stale generation is refused
    /// with InvalidOperationException, and while a deletion is pending with AccountDeletionPendingException.
    /// </summary>
    internal Task<JsonElement> SessionSendAsync(HttpMethod method, string path, object? body, int sessionGeneration, string? idempotencyKey, CancellationToken ct)
    {
        string? bound;
        lock (sync)
        {
            if (sessionGeneration != SessionGeneration) throw new InvalidOperationException("登录状态已变化，请重试");
            if (HasPendingDeletion) throw new AccountDeletionPendingException();
            bound = token;
        }
        return Client.SendAsync(method, path, body, idempotencyKey, bound, ct);
    }

    /// <summary>Replaces Current with a profile reply, if the session is still the one of <paramref name="sessionGeneration"/>.</summary>
    internal bool ApplyProfile(JsonElement profile, int sessionGeneration)
    {
        var read = ApiJson.Read<UserProfile>(profile);
        lock (sync)
        {
            if (sessionGeneration != SessionGeneration) return false;
            Current = read;
            return true;
        }
    }

    /// <summary>Takes a session reply {"token", "profile"} as the new session, bumps the generation and keeps it.</summary>
    private async Task AdoptSessionAsync(JsonElement reply, CancellationToken ct)
    {
        var made = reply.GetProperty("token").GetString() ?? throw new JsonException("token");
        var profile = ApiJson.Read<UserProfile>(reply.GetProperty("profile"));
        lock (sync)
        {
            token = made;
            Client.SessionToken = made;
            Current = profile;
            HasPendingDeletion = false;
            DeviceRecoveryRequired = false;
            SessionGeneration++;
        }
        await KeepAsync(new StoredSession(made, profile.Uid, false), ct);
    }

    /// <summary>Drops the session here (not on the service) and forgets it in the secure store.</summary>
    private Task ClearSessionAsync()
    {
        lock (sync)
        {
            token = null;
            Client.SessionToken = null;
            Current = null;
            HasPendingDeletion = false;
            SessionGeneration++;
        }
        return KeepAsync(null, CancellationToken.None);
    }

    /// <summary>Writes (or with null deletes) the stored session, one write after another.</summary>
    private Task KeepAsync(StoredSession? session, CancellationToken ct)
    {
        lock (sync)
        {
            var previous = storeTail;
            return storeTail = Write();

            async Task Write()
            {
                try { await previous; } catch { /* the earlier write reported its own failure */ }
                if (session is null) await secure.DeleteAsync(SessionName, ct);
                else await secure.WriteAsync(SessionName, JsonSerializer.SerializeToUtf8Bytes(session, ApiJson.Options), ct);
            }
        }
    }

    private async Task<StoredSession?> ReadStoredAsync(CancellationToken ct)
    {
        Task previous;
        lock (sync) previous = storeTail;
        try { await previous; } catch { }
        var data = await secure.ReadAsync(SessionName, ct);
        if (data is not { Length: > 0 }) return null;
        var stored = JsonSerializer.Deserialize<StoredSession>(data, ApiJson.Options);
        return stored is { Token.Length: > 0 } ? stored : throw new InvalidDataException("account session");
    }

    private sealed record StoredSession(string Token, string Uid, bool PendingDeletion);
}

/// <summary>Thrown by account calls while a deletion is pending: sign-in, purchase and VPN wait for its outcome.</summary>
public sealed class AccountDeletionPendingException() : Exception("账号删除结果确认中，暂时不能进行此操作");
