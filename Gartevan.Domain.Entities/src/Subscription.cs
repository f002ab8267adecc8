/*
 * Maps wire tier strings to Tier values and display names, and derives a subscription's rights:
 * Vip and Platinum count as members, and only Platinum may pin a node or use inbound China.
 */
namespace Gartevan.Domain.Entities;

public static class TierValues
{
    /// <summary>
    /// Matching is exact, so unknown or differently cased strings give Tier.Unknown instead of
    /// throwing.
    /// </summary>
    public static Tier FromWire(string value) =>
        value switch
        {
            "free" => Tier.Free,
            "vip" => Tier.Vip,
            "platinum" => Tier.Platinum,
            _ => Tier.Unknown,
        };

    public static string DisplayName(this Tier tier) =>
        tier switch
        {
            Tier.Free => "免费试用",
            Tier.Vip => "普通会员",
            Tier.Platinum => "铂金会员",
            _ => "未知等级",
        };
}

public sealed record Subscription(
    Tier Tier, string? PlanId = null, DateTimeOffset? ExpireAt = null, int DeviceLimit = 1, string? PinnedNodeId = null)
{
    public bool IsMember => Tier is Tier.Vip or Tier.Platinum;

    public bool IsPlatinum => Tier == Tier.Platinum;

    public bool CanPinNode => IsPlatinum;

    public bool CanUseInboundChina => IsPlatinum;

    public string? EffectivePinnedNodeId =>
        CanPinNode && !string.IsNullOrEmpty(PinnedNodeId) ? PinnedNodeId : null;

    public int? RemainingDays(DateTimeOffset now)
    {
        if (ExpireAt is not { } expire)
        {
            return null;
        }

        // Partial days round up and a past expiry clamps to zero: 1.2 days left gives 2, and -3
        // gives 0.
        return (int)Math.Max(0, Math.Ceiling((expire - now).TotalDays));
    }
}
