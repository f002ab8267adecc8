namespace Gartevan.Domain.Entities;

/// <summary>
/// 用户资料 + 订阅 + 试用 输出 DTO。
/// SaaS 端 <c>profile_payload_v1()</c> 输出的 Rust 版本见
/// <c>ui/src-tauri/src/core/auth/model.rs::UserProfile</c>。
/// </summary>
public sealed record UserProfile(
    string Uid,
    string DisplayId,
    string? Email,
    bool EmailBound,
    string Status,
    Subscription Subscription,
    TrialState Trial,
    PinnedScope? Pinned = null)
{
    /// <summary>The email is bound, but the account that had it before still has membership (to be merged).</summary>
    public bool IdConflict { get; init; }

    /// <summary>This account's own invite code.</summary>
    public string? OfferingCode { get; init; }

    /// <summary>VPN traffic used this month and the month's allowance, in bytes (null when the service sends none).</summary>
    public long? VpnUsed { get; init; }
    public long? VpnLimit { get; init; }

    /// <summary>Whether <paramref name="other"/> is the same signed-in account.</summary>
    public bool MatchesSession(UserProfile? other) => other is not null && other.Uid == Uid;
}
