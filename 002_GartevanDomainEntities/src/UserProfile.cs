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
    PinnedScope? Pinned = null);
