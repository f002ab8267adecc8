using System.Net.Mail;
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
/// Paths: POST /api/auth/device {fingerprint, new_account}, POST /api/auth/login {email, password} and
/// POST /api/auth/logout; GET /api/auth/rules {requires_email_code, resend_interval}; GET /api/account/profile;
/// POST /api/account/email/code {email, purpose}, POST /api/account/email/bind {email, password, code};
/// POST /api/account/password {old_password, new_password}; POST /api/auth/password-reset/code {email},
/// POST /api/auth/password-reset {email, code, new_password}; POST and GET /api/account/deletion {state};
/// GET /api/account/devices, DELETE /api/account/devices/{id}; GET /api/account/overview?devices=.
/// A reply that opens a session is {"token", "profile"}.
/// </summary>
public sealed partial class AccountRepository
{
    private const string SessionName = "account-session";
    private readonly DeviceIdentity identity;
    private readonly ISecureStore secure;
    private readonly Lock sync = new();
    /// <summary>Held while the session changes, and by an update install for as long as it runs.</summary>
    private readonly SemaphoreSlim sessionGate = new(1, 1);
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

    // ---- start, restore, sign-in ----

    /// <summary>At launch: resumes the stored session (or only its pending deletion); with none, signs in this machine's device account.</summary>
    public async Task StartupAsync(MachineFingerprint fingerprint)
    {
        var stored = await ReadStoredAsync(default);
        if (stored is { PendingDeletion: true })
        {
            lock (sync)
            {
                token = stored.Token;
                HasPendingDeletion = true;
                Client.SetSession(token, ++SessionGeneration);
            }
            return;
        }
        if (stored is not null)
        {
            try { await ResumeAsync(stored, default); return; }
            catch (ApiException error) when (error.Code == 1001) { }
        }
        try { await DeviceSessionAsync(fingerprint, false, null, default); }
        catch (ApiException error) when (error.Code == 1005) { }
    }

    /// <summary>Refreshes Current from the service. A revoked session ends here too, and the error is thrown.</summary>
    public async Task RestoreAsync(CancellationToken ct = default)
    {
        var generation = SessionGeneration;
        if (token is null) return;
        try { ApplyProfile(await SessionSendAsync(HttpMethod.Get, "/api/account/profile", null, generation, null, ct), generation); }
        catch (ApiException error) when (error.Code == 1001 && generation == SessionGeneration)
        {
            await ClearSessionAsync();
            throw;
        }
    }

    public async Task<bool> HasRetainedSessionAsync(CancellationToken ct) => await ReadStoredAsync(ct) is not null;

    public async Task RestoreRetainedSessionAsync(CancellationToken ct)
    {
        var stored = await ReadStoredAsync(ct) ?? throw new InvalidOperationException("这台电脑没有可恢复的登录信息");
        await ResumeAsync(stored, ct);
    }

    public async Task LoginAsync(string email, string password, CancellationToken ct)
    {
        if (!ValidEmail(email.Trim()) || password.Length == 0) throw new ArgumentException("email or password");
        if (HasPendingDeletion) throw new AccountDeletionPendingException();
        await ChangeSessionAsync(async () => await AdoptSessionAsync(
            await Client.SendAsync(HttpMethod.Post, "/api/auth/login", new { email = email.Trim(), password }, null, null, ct), ct));
    }

    /// <summary>Signs in (or creates) the email-less account of this machine; a 1005 reply marks that consent to a new account is needed.</summary>
    public Task DeviceSignInAsync(MachineFingerprint fingerprint, CancellationToken ct) => DeviceSessionAsync(fingerprint, false, null, ct);

    /// <summary>After consent: a new device account, refused if the session changed since <paramref name="generation"/> was read.</summary>
    public Task ContinueWithNewAccountAsync(MachineFingerprint fingerprint, int generation, CancellationToken ct) =>
        DeviceSessionAsync(fingerprint, true, generation, ct);

    private Task DeviceSessionAsync(MachineFingerprint fingerprint, bool newAccount, int? generation, CancellationToken ct) =>
        ChangeSessionAsync(async () =>
        {
            if (generation is { } expected && expected != SessionGeneration) throw new InvalidOperationException("登录状态已变化，请重试");
            if (HasPendingDeletion) throw new AccountDeletionPendingException();
            var wire = FingerprintText(fingerprint);
            if (string.IsNullOrWhiteSpace(wire)) throw new ArgumentException("machine fingerprint");
            try
            {
                await AdoptSessionAsync(await Client.SendAsync(HttpMethod.Post, "/api/auth/device", new { fingerprint = wire, new_account = newAccount }, null, null, ct), ct);
            }
            catch (ApiException error) when (error.Code == 1005)
            {
                DeviceRecoveryRequired = true;
                throw;
            }
        });

    // ---- e-mail binding ----

    public async Task<bool> EmailBindCodeRequiredAsync(int session, CancellationToken ct) =>
        (await SessionSendAsync(HttpMethod.Get, "/api/auth/rules", null, session, null, ct)).GetProperty("requires_email_code").GetBoolean();

    public Task SendBindEmailCodeAsync(string email, int session, CancellationToken ct = default) =>
        SessionSendAsync(HttpMethod.Post, "/api/account/email/code", new { email = email.Trim(), purpose = "EmailBind" }, session, null, ct);

    /// <summary>Binds an email and password to the current account; the code goes only when given.</summary>
    public async Task BindEmailAsync(string email, string password, string? code, int session, CancellationToken ct = default)
    {
        if (!ValidEmail(email.Trim()) || !ValidPassword(password)) throw new ArgumentException("email or password");
        code = string.IsNullOrWhiteSpace(code) ? null : code.Trim();
        var reply = await SessionSendAsync(HttpMethod.Post, "/api/account/email/bind", new { email = email.Trim(), password, code }, session, null, ct);
        ApplyProfile(reply, session);
    }

    // ---- sign-out ----

    /// <summary>Revokes this session on the service, then ends it here.</summary>
    public Task LogoutAsync() => ChangeSessionAsync(async () =>
    {
        try { await SessionSendAsync(HttpMethod.Post, "/api/auth/logout", null, SessionGeneration, null, default); }
        catch (ApiException error) when (error.Code == 1001) { }
        await ClearSessionAsync();
    });

    // ---- passwords ----

    /// <summary>Changes the password; other signed-in devices stay signed in.</summary>
    public Task ChangePasswordAsync(string oldPassword, string newPassword, int generation, CancellationToken ct)
    {
        if (oldPassword.Length == 0 || !ValidPassword(newPassword)) throw new ArgumentException("password");
        return SessionSendAsync(HttpMethod.Post, "/api/account/password", new { old_password = oldPassword, new_password = newPassword }, generation, null, ct);
    }

    public async Task<int> VerificationResendIntervalAsync(int generation, CancellationToken ct) =>
        (await SessionSendAsync(HttpMethod.Get, "/api/auth/rules", null, generation, null, ct)).GetProperty("resend_interval").GetInt32();

    /// <summary>Asks for a reset code; the service answers the same whether or not the address has an account.</summary>
    public Task RequestPasswordResetAsync(string email, int generation, CancellationToken ct)
    {
        if (!ValidEmail(email.Trim())) throw new ArgumentException("email");
        return SessionSendAsync(HttpMethod.Post, "/api/auth/password-reset/code", new { email = email.Trim() }, generation, null, ct);
    }

    /// <summary>Sets a new password with the e-mailed code; every other device of that account is signed out.</summary>
    public Task ConfirmPasswordResetAsync(string email, string code, string newPassword, int generation, CancellationToken ct)
    {
        if (!IsValidPasswordResetInput(email.Trim(), code.Trim(), newPassword)) throw new ArgumentException("reset input");
        return ChangeSessionAsync(() => SessionSendAsync(HttpMethod.Post, "/api/auth/password-reset",
            new { email = email.Trim(), code = code.Trim(), new_password = newPassword }, generation, null, ct));
    }

    /// <summary>A valid email, a 6-digit code and a password of 8-64 characters with letters and digits.</summary>
    public static bool IsValidPasswordResetInput(string email, string code, string newPassword) =>
        ValidEmail(email) && code.Length == 6 && code.All(char.IsAsciiDigit) && ValidPassword(newPassword);

    /// <summary>
    /// An invite code as the service takes it: spaces and dashes dropped; the 6-character form keeps its case,
    /// the older 16-character form is upper-cased. Anything else is refused with ArgumentException.
    /// </summary>
    public static string NormalizeInviteCode(string input)
    {
        var code = string.Concat(input.Where(c => !char.IsWhiteSpace(c) && c != '-'));
        if (!code.All(char.IsAsciiLetterOrDigit)) throw new ArgumentException("invite code", nameof(input));
        return code.Length switch
        {
            6 => code,
            16 => code.ToUpperInvariant(),
            _ => throw new ArgumentException("invite code", nameof(input)),
        };
    }

    // ---- deletion ----

    /// <summary>
    /// Asks the service to delete the account. Pending is kept (and stored) before the request, so an answer
    /// lost on the way leaves a deletion to confirm rather than a second request.
    /// </summary>
    public Task<AccountDeletionResult> RequestDeletionAsync(int generation) => ChangeSessionAsync(async () =>
    {
        StoredSession pending;
        lock (sync)
        {
            if (generation != SessionGeneration) throw new InvalidOperationException("登录状态已变化，请重试");
            if (HasPendingDeletion) throw new AccountDeletionPendingException();
            if (token is null || Current is null) throw new InvalidOperationException("尚未登录");
            pending = new StoredSession(token, Current.Uid, true);
            HasPendingDeletion = true;
        }
        await WriteStoredAsync(pending, default);
        JsonElement reply;
        try { reply = await Client.SendAsync(HttpMethod.Post, "/api/account/deletion", null, null, pending.Token, default); }
        catch (ApiException error) when (error.Code != 3002)
        {
            // The service answered and did not take the request: nothing is pending.
            lock (sync) HasPendingDeletion = false;
            await WriteStoredAsync(pending with { PendingDeletion = false }, default);
            throw;
        }
        return await SettleDeletionAsync(reply, pending);
    });

    /// <summary>Asks the outcome of a pending deletion: Deleted ends the session, Retained resumes it, Pending stays.</summary>
    public Task<AccountDeletionResult> ConfirmPendingDeletionAsync() => ChangeSessionAsync(async () =>
    {
        var pending = await ReadStoredAsync(default);
        if (!HasPendingDeletion || pending is not { PendingDeletion: true }) return AccountDeletionResult.Retained;
        var reply = await Client.SendAsync(HttpMethod.Get, "/api/account/deletion", null, null, pending.Token, default);
        return await SettleDeletionAsync(reply, pending);
    });

    private async Task<AccountDeletionResult> SettleDeletionAsync(JsonElement reply, StoredSession pending)
    {
        switch (reply.GetProperty("state").GetString())
        {
            case "deleted":
                await ClearSessionAsync();
                return AccountDeletionResult.Deleted;
            case "retained":
                await ResumeAsync(pending with { PendingDeletion = false }, default);
                return AccountDeletionResult.Retained;
            default:
                return AccountDeletionResult.Pending;
        }
    }

    // ---- devices and overview ----

    public async Task<AccountDevices> DevicesAsync(int session) =>
        ApiJson.Read<AccountDevices>(await SessionSendAsync(HttpMethod.Get, "/api/account/devices", null, session, null, default));

    /// <summary>Signs one device out of this account.</summary>
    public Task KickDeviceAsync(string deviceId, int session) =>
        SessionSendAsync(HttpMethod.Delete, "/api/account/devices/" + Uri.EscapeDataString(deviceId), null, session, null, default);

    /// <summary>Revokes this device's own session on the service; the caller signs out here afterwards.</summary>
    public Task RevokeCurrentAsync(string uid, int session)
    {
        if (Current?.Uid != uid) throw new InvalidOperationException("登录状态已变化，请重试");
        return SessionSendAsync(HttpMethod.Post, "/api/auth/logout", null, session, null, default);
    }

    /// <summary>Raw overview JSON: devices {device_limit, devices[{model}]}, else the invite code {code, invited_count}.</summary>
    public Task<JsonElement> AccountOverviewAsync(bool devices, CancellationToken ct) =>
        SessionSendAsync(HttpMethod.Get, "/api/account/overview?devices=" + (devices ? "true" : "false"), null, SessionGeneration, null, ct);

    /// <summary>Holds off every change of session (sign-in, switch, sign-out, reset, deletion) until disposed.</summary>
    public async Task<IAsyncDisposable> AcquireUpdateMaintenanceAsync(CancellationToken ct)
    {
        await sessionGate.WaitAsync(ct);
        return new Release(sessionGate);
    }

    // ---- session plumbing ----

    private async Task ChangeSessionAsync(Func<Task> change) => await ChangeSessionAsync(async () => { await change(); return 0; });

    private async Task<T> ChangeSessionAsync<T>(Func<Task<T>> change)
    {
        await sessionGate.WaitAsync();
        try { return await change(); }
        finally { sessionGate.Release(); }
    }

    /// <summary>Takes a session reply {"token", "profile"} as the new session, bumps the generation and keeps it.</summary>
    private async Task AdoptSessionAsync(JsonElement reply, CancellationToken ct)
    {
        var sessionToken = reply.GetProperty("token").GetString() ?? throw new JsonException("token");
        await BeginSessionAsync(sessionToken, ApiJson.Read<UserProfile>(reply.GetProperty("profile")), ct);
    }

    /// <summary>Resumes a stored session once the service confirms it; a revoked one is forgotten and 1001 thrown.</summary>
    private async Task ResumeAsync(StoredSession stored, CancellationToken ct)
    {
        JsonElement profile;
        try { profile = await Client.SendAsync(HttpMethod.Get, "/api/account/profile", null, null, stored.Token, ct); }
        catch (ApiException error) when (error.Code == 1001)
        {
            await WriteStoredAsync(null, ct);
            throw;
        }
        await BeginSessionAsync(stored.Token, ApiJson.Read<UserProfile>(profile), ct);
    }

    private async Task BeginSessionAsync(string sessionToken, UserProfile profile, CancellationToken ct)
    {
        lock (sync)
        {
            token = sessionToken;
            Current = profile;
            HasPendingDeletion = false;
            DeviceRecoveryRequired = false;
            Client.SetSession(sessionToken, ++SessionGeneration);
        }
        await WriteStoredAsync(new StoredSession(sessionToken, profile.Uid, false), ct);
    }

    /// <summary>Drops the session here (not on the service) and forgets it in the secure store.</summary>
    private Task ClearSessionAsync()
    {
        lock (sync)
        {
            token = null;
            Current = null;
            HasPendingDeletion = false;
            Client.SetSession(null, ++SessionGeneration);
        }
        return WriteStoredAsync(null, CancellationToken.None);
    }

    /// <summary>Writes (or with null deletes) the stored session, one write after another.</summary>
    private Task WriteStoredAsync(StoredSession? session, CancellationToken ct)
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

    /// <summary>What the service keys a machine's device account by.</summary>
    private static string FingerprintText(MachineFingerprint fingerprint) => fingerprint.Value;

    private static bool ValidEmail(string email) => MailAddress.TryCreate(email, out var parsed) && parsed.Address == email && email.Contains('.');

    private static bool ValidPassword(string password) =>
        password.Length is >= 8 and <= 64 && password.Any(char.IsAsciiLetter) && password.Any(char.IsAsciiDigit);

    private sealed record StoredSession(string Token, string Uid, bool PendingDeletion);

    private sealed class Release(SemaphoreSlim gate) : IAsyncDisposable
    {
        private int done;
        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref done, 1) == 0) gate.Release();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>The outcome of a deletion: still unknown, done, or the account kept.</summary>
public enum AccountDeletionResult { Pending, Deleted, Retained }

/// <summary>Thrown by account calls while a deletion is pending: sign-in, purchase and VPN wait for its outcome.</summary>
public sealed class AccountDeletionPendingException() : Exception("账号删除结果确认中，暂时不能进行此操作");
