// Stand-in for the service's HTTP API: the in-memory state every endpoint reads and changes.
// Other areas add their own state in their own partial part of ApiState (and of Account or Session).
using System.Security.Cryptography;

namespace Gartevan.Stubs.ApiServer;

public sealed partial class ApiState
{
    public readonly Lock Sync = new();
    private TimeSpan skew;

    /// <summary>The service's clock; tests move it on with Advance instead of waiting.</summary>
    public DateTimeOffset Now => DateTimeOffset.UtcNow + skew;
    public void Advance(TimeSpan by) { lock (Sync) skew += by; }

    public Dictionary<string, Account> Accounts { get; } = [];
    /// <summary>Every session ever made, by token; revoked ones stay so that a deletion's outcome can still be asked.</summary>
    public Dictionary<string, Session> Sessions { get; } = [];
    /// <summary>The device account each machine fingerprint signed in with last.</summary>
    public Dictionary<string, string> Fingerprints { get; } = [];
    /// <summary>Fingerprints that have had a trial: a new account on the same machine gets none.</summary>
    public HashSet<string> TrialFingerprints { get; } = [];

    public Session? SessionOf(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && Sessions.TryGetValue(header[7..], out var session) ? session : null;
    }

    public Account? AccountByEmail(string email) =>
        Accounts.Values.FirstOrDefault(a => !a.Deleted && string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

    public Account NewAccount(bool trialEligible)
    {
        var uid = RandomNumberGenerator.GetInt32(10_000_000, 99_999_999).ToString();
        var account = new Account { Uid = uid, DisplayId = uid, TrialStatus = trialEligible ? "not_started" : "ineligible", CreatedAt = Now };
        Accounts[uid] = account;
        return account;
    }

    /// <summary>
    /// Opens a session for the calling device. A new device over the account's device limit signs out the
    /// device used least recently.
    /// </summary>
    public Session Open(Account account, HttpRequest request)
    {
        var deviceId = request.Headers["X-Device-Id"].ToString();
        foreach (var old in Live(account.Uid).Where(s => s.DeviceId == deviceId)) old.Revoked = true;
        var devices = Live(account.Uid).GroupBy(s => s.DeviceId).OrderBy(g => g.Max(s => s.LastActiveAt)).ToList();
        foreach (var evicted in devices.Take(Math.Max(0, devices.Count + 1 - account.DeviceLimit)).SelectMany(g => g))
            evicted.Revoked = true;
        var session = new Session
        {
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)), Uid = account.Uid, DeviceId = deviceId,
            Platform = request.Headers["X-Client-Platform"].ToString(), Model = request.Headers["X-Device-Model"].ToString(),
            OsVersion = request.Headers["X-OS-Version"].ToString(), AppVersion = request.Headers["X-Client-Version"].ToString(),
            CreatedAt = Now, LastActiveAt = Now,
        };
        Sessions[session.Token] = session;
        return session;
    }

    public IEnumerable<Session> Live(string uid) => Sessions.Values.Where(s => s.Uid == uid && !s.Revoked);

    /// <summary>The reply that opens a session: {"token", "profile"}.</summary>
    public object SessionReply(Account account, Session session) => new { token = session.Token, profile = Profile(account) };

    /// <summary>The profile as the client reads it (UserProfile in 002, snake_case).</summary>
    public object Profile(Account account)
    {
        var trialActive = account.TrialStatus == "active" && account.TrialExpiresAt > Now;
        var trialStatus = account.TrialStatus == "active" && !trialActive ? "ended" : account.TrialStatus;
        var member = account.ExpireAt > Now;
        return new
        {
            uid = account.Uid, display_id = account.DisplayId, email = account.Email, email_bound = account.Email is not null,
            status = account.Status,
            subscription = new
            {
                tier = member ? account.Tier : "free", plan_id = member ? account.PlanId : null, expire_at = account.ExpireAt,
                device_limit = account.DeviceLimit, pinned_node_id = account.PinnedNodeId,
            },
            trial = new
            {
                status = trialStatus, expires_at = account.TrialExpiresAt,
                remaining_seconds = trialActive ? (long)(account.TrialExpiresAt!.Value - Now).TotalSeconds : 0,
                end_reason = trialStatus == "ended" ? account.TrialEndReason ?? "expired" : null,
            },
            pinned = account.Pin,
            id_conflict = account.IdConflict, offering_code = account.OfferingCode,
            vpn_used = account.VpnUsed, vpn_limit = account.VpnLimit,
        };
    }
}

public sealed partial class Account
{
    public required string Uid { get; init; }
    public required string DisplayId { get; init; }
    public string? Email { get; set; }
    public string? PasswordHash { get; set; }
    public string Status { get; set; } = "active";
    public string Tier { get; set; } = "free";
    public string? PlanId { get; set; }
    public DateTimeOffset? ExpireAt { get; set; }
    public int DeviceLimit { get; set; } = 1;
    public string? PinnedNodeId { get; set; }
    public string TrialStatus { get; set; } = "not_started";
    public DateTimeOffset? TrialExpiresAt { get; set; }
    public string? TrialEndReason { get; set; }
    public bool IdConflict { get; set; }
    public string OfferingCode { get; set; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(3));
    public long? VpnUsed { get; set; }
    public long? VpnLimit { get; set; }
    public DateTimeOffset CreatedAt { get; init; }
    /// <summary>Set while a deletion request waits to take effect.</summary>
    public DateTimeOffset? DeletionDueAt { get; set; }
    public bool Deleted { get; set; }
}

public sealed partial class Session
{
    public required string Token { get; init; }
    public required string Uid { get; init; }
    public required string DeviceId { get; init; }
    public string Platform { get; init; } = "";
    public string Model { get; init; } = "";
    public string OsVersion { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset LastActiveAt { get; set; }
    public bool Revoked { get; set; }
}
