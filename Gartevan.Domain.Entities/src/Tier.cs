/*
 * Subscription tiers with fixed values; default(Tier) is Free, because Unknown is 3, not 0.
 */
namespace Gartevan.Domain.Entities;

/// <summary>订阅等级。Unknown 是兜底值。</summary>
public enum Tier
{
    Free = 0,
    Vip = 1,
    Platinum = 2,
    Unknown = 3,
}
