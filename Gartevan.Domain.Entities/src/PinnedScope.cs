namespace Gartevan.Domain.Entities;

/// <summary>鎖定狀態（普通用戶只能令牌連接的線路範圍）。覆蓋：country / province 兩層。</summary>
public sealed record PinnedScope(
    string Scope,
    string? NodeId,
    string? CountryCode,
    string? ProvinceCode);
