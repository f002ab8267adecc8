// Stand-in for the service's HTTP API: sign-in, sessions, e-mail codes, binding, passwords, deletion and devices.
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;

namespace Gartevan.Stubs.ApiServer;

public sealed partial class ApiState
{
    /// <summary>Whether binding an e-mail needs a code sent to it first.</summary>
    public bool BindCodeRequired { get; set; } = true;
    public int ResendIntervalSeconds { get; set; } = 60;
    /// <summary>How long a deletion request waits before it takes effect (zero: at once).</summary>
    public TimeSpan DeletionDelay { get; set; } = TimeSpan.Zero;
    /// <summary>The last code sent to each address (lower case), in place of an e-mail.</summary>
    public Dictionary<string, Mail> Outbox { get; } = [];

    /// <summary>Consent to content processing, by account and purpose: "granted" (absent = "none").</summary>
    public Dictionary<(string Uid, string Purpose), string> Consents { get; } = [];

    public sealed record Mail(string Code, string Purpose, DateTimeOffset SentAt);

    /// <summary>Sends a code unless one went to the address within the resend interval; mails only when deliver.</summary>
    public IResult SendCode(string email, string purpose, bool deliver)
    {
        var key = email.ToLowerInvariant();
        if (Outbox.TryGetValue(key, out var last) && Now - last.SentAt < TimeSpan.FromSeconds(ResendIntervalSeconds))
            return ApiReplies.RateLimited(last.SentAt + TimeSpan.FromSeconds(ResendIntervalSeconds) - Now);
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Outbox[key] = new Mail(deliver ? code : "", purpose, Now);
        return Results.NoContent();
    }

    /// <summary>Takes a code sent for the purpose within ten minutes; a used code is gone.</summary>
    public bool TakeCode(string email, string purpose, string? code)
    {
        var key = email.ToLowerInvariant();
        if (code is null || !Outbox.TryGetValue(key, out var mail) || mail.Code.Length == 0 || mail.Code != code
            || mail.Purpose != purpose || Now - mail.SentAt > TimeSpan.FromMinutes(10)) return false;
        Outbox[key] = mail with { Code = "" };
        return true;
    }

    /// <summary>A deletion whose time has come takes effect: the account is gone, its sessions end, its e-mail is free.</summary>
    public void Settle(Account account)
    {
        if (account.DeletionDueAt is not { } due || due > Now) return;
        account.Deleted = true;
        account.DeletionDueAt = null;
        account.Email = null;
        foreach (var session in Live(account.Uid)) session.Revoked = true;
    }

    public static string Hash(string uid, string password) =>
        Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Encoding.UTF8.GetBytes(uid), 10_000, HashAlgorithmName.SHA256, 32));
}

public static class AccountEndpoints
{
    public record DeviceSignIn(string Fingerprint, bool NewAccount);
    public record Login(string Email, string Password);
    public record CodeRequest(string Email, string Purpose);
    public record Bind(string Email, string Password, string? Code);
    public record PasswordChange(string OldPassword, string NewPassword);
    public record ResetRequest(string Email);
    public record Reset(string Email, string Code, string NewPassword);

    public static bool ValidEmail(string email) => MailAddress.TryCreate(email, out var parsed) && parsed.Address == email && email.Contains('.');
    public static bool ValidPassword(string password) =>
        password.Length is >= 8 and <= 64 && password.Any(char.IsAsciiLetter) && password.Any(char.IsAsciiDigit);

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/auth/device", (DeviceSignIn body, HttpRequest request, ApiState state) =>
        {
            if (string.IsNullOrWhiteSpace(body.Fingerprint)) return ApiReplies.Invalid("无法识别这台电脑");
            lock (state.Sync)
            {
                if (state.Fingerprints.TryGetValue(body.Fingerprint, out var uid) && state.Accounts[uid] is var previous)
                {
                    state.Settle(previous);
                    if (!previous.Deleted && previous.Email is null && previous.DeletionDueAt is null)
                        return Results.Json(state.SessionReply(previous, state.Open(previous, request)));
                    if (!body.NewAccount) return ApiReplies.Error(409, 1005, "本机原账号无法恢复，继续将使用新账号", "recovery_required");
                }
                var account = state.NewAccount(trialEligible: state.TrialFingerprints.Add(body.Fingerprint));
                state.Fingerprints[body.Fingerprint] = account.Uid;
                return Results.Json(state.SessionReply(account, state.Open(account, request)));
            }
        });
        app.MapPost("/api/auth/login", (Login body, HttpRequest request, ApiState state) =>
        {
            lock (state.Sync)
            {
                if (state.AccountByEmail(body.Email.Trim()) is not { } account || account.PasswordHash != ApiState.Hash(account.Uid, body.Password))
                    return ApiReplies.Error(401, 1003, "邮箱或密码错误");
                state.Settle(account);
                if (account.Deleted) return ApiReplies.Error(401, 1003, "邮箱或密码错误");
                return Results.Json(state.SessionReply(account, state.Open(account, request)));
            }
        });
        app.MapPost("/api/auth/logout", (HttpRequest request, ApiState state) =>
            state.WithSession(request, (_, session) => { session.Revoked = true; return Results.NoContent(); }, allowPendingDeletion: true));
        app.MapGet("/api/auth/rules", (ApiState state) =>
            Results.Json(new { requires_email_code = state.BindCodeRequired, resend_interval = state.ResendIntervalSeconds }));
        app.MapGet("/api/account/profile", (HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) => Results.Json(state.Profile(account))));

        app.MapPost("/api/account/email/code", (CodeRequest body, HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) =>
            {
                var email = body.Email.Trim();
                if (body.Purpose != "EmailBind" || !ValidEmail(email)) return ApiReplies.Invalid("请输入正确的邮箱");
                if (state.AccountByEmail(email) is { } owner && owner != account) return ApiReplies.Error(409, 3001, "该邮箱已注册");
                return state.SendCode(email, body.Purpose, deliver: true);
            }));
        app.MapPost("/api/account/email/bind", (Bind body, HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) =>
            {
                var email = body.Email.Trim();
                if (account.Email is not null) return ApiReplies.Invalid("已绑定邮箱");
                if (!ValidEmail(email)) return ApiReplies.Invalid("请输入正确的邮箱");
                if (!ValidPassword(body.Password)) return ApiReplies.Invalid("密码需 8-64 位，包含字母和数字");
                if (state.AccountByEmail(email) is not null) return ApiReplies.Error(409, 3001, "该邮箱已注册");
                if (state.BindCodeRequired && body.Code is null) return ApiReplies.Invalid("请先获取邮箱验证码", "required");
                if (state.BindCodeRequired && !state.TakeCode(email, "EmailBind", body.Code)) return ApiReplies.Invalid("验证码错误或已过期", "code");
                account.Email = email;
                account.PasswordHash = ApiState.Hash(account.Uid, body.Password);
                return Results.Json(state.Profile(account));
            }));
        app.MapPost("/api/account/password", (PasswordChange body, HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) =>
            {
                if (account.PasswordHash != ApiState.Hash(account.Uid, body.OldPassword)) return ApiReplies.Error(400, 1003, "原密码错误");
                if (!ValidPassword(body.NewPassword)) return ApiReplies.Invalid("密码需 8-64 位，包含字母和数字");
                account.PasswordHash = ApiState.Hash(account.Uid, body.NewPassword);
                return Results.NoContent();
            }));
        // Answers the same whether or not the address has an account; only a real account gets a code.
        app.MapPost("/api/auth/password-reset/code", (ResetRequest body, ApiState state) =>
        {
            var email = body.Email.Trim();
            if (!ValidEmail(email)) return ApiReplies.Invalid("请输入正确的邮箱");
            lock (state.Sync) return state.SendCode(email, "PasswordReset", deliver: state.AccountByEmail(email) is not null);
        });
        // Every session of the account ends except the caller's own, when the caller is that account.
        app.MapPost("/api/auth/password-reset", (Reset body, HttpRequest request, ApiState state) =>
        {
            var email = body.Email.Trim();
            if (!ValidPassword(body.NewPassword)) return ApiReplies.Invalid("密码需 8-64 位，包含字母和数字");
            lock (state.Sync)
            {
                if (!state.TakeCode(email, "PasswordReset", body.Code) || state.AccountByEmail(email) is not { } account)
                    return ApiReplies.Invalid("验证码错误或已过期", "code");
                account.PasswordHash = ApiState.Hash(account.Uid, body.NewPassword);
                var caller = state.SessionOf(request);
                foreach (var session in state.Live(account.Uid).Where(s => s != caller).ToList()) session.Revoked = true;
                return Results.NoContent();
            }
        });

        app.MapPost("/api/account/deletion", (HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) =>
            {
                account.DeletionDueAt = state.Now + state.DeletionDelay;
                state.Settle(account);
                return Results.Json(new { state = account.Deleted ? "deleted" : "pending" });
            }));
        // Asked with the token the deletion was requested with, which a finished deletion has already revoked.
        app.MapGet("/api/account/deletion", (HttpRequest request, ApiState state) =>
        {
            lock (state.Sync)
            {
                if (state.SessionOf(request) is not { } session) return ApiReplies.NoSession();
                var account = state.Accounts[session.Uid];
                state.Settle(account);
                return Results.Json(new { state = account.Deleted ? "deleted" : account.DeletionDueAt is null ? "retained" : "pending" });
            }
        });

        app.MapGet("/api/account/devices", (HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, current) => Results.Json(new
            {
                device_limit = account.DeviceLimit,
                devices = state.Live(account.Uid).GroupBy(s => s.DeviceId).Select(g => g.OrderByDescending(s => s.LastActiveAt).First())
                    .Select(s => new
                    {
                        id = s.DeviceId, platform = s.Platform, model = s.Model, os_version = s.OsVersion, app_version = s.AppVersion,
                        last_active_at = s.LastActiveAt, created_at = s.CreatedAt, is_current = s.DeviceId == current.DeviceId,
                    }),
            })));
        app.MapDelete("/api/account/devices/{id}", (string id, HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) =>
            {
                var sessions = state.Live(account.Uid).Where(s => s.DeviceId == id).ToList();
                if (sessions.Count == 0) return ApiReplies.Error(404, 1004, "设备已下线");
                foreach (var session in sessions) session.Revoked = true;
                return Results.NoContent();
            }));
        app.MapGet("/api/account/consents/{purpose}", (string purpose, HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) => Results.Json(new { state = state.Consents.GetValueOrDefault((account.Uid, purpose), "none") })));
        app.MapDelete("/api/account/consents/{purpose}", (string purpose, HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) => { state.Consents.Remove((account.Uid, purpose)); return Results.NoContent(); }));
        app.MapGet("/api/account/overview", (bool devices, HttpRequest request, ApiState state) =>
            state.WithSession(request, (account, _) => devices
                ? Results.Json(new { device_limit = account.DeviceLimit, devices = state.Live(account.Uid).Select(s => new { s.DeviceId, model = s.Model }).DistinctBy(d => d.DeviceId).Select(d => new { d.model }) })
                : Results.Json(new { code = account.OfferingCode, invited_count = state.Accounts.Values.Count(a => a.InvitedBy == account.Uid) })));
    }
}

public sealed partial class Account
{
    /// <summary>The account whose invite code this one bound.</summary>
    public string? InvitedBy { get; set; }
}
