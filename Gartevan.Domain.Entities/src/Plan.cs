/*
 * Describes a priced plan with optional bonus days and derives its per-day price.
 */
using System;

namespace Gartevan.Domain.Entities;

public sealed record Plan(
    string PlanId,
    Tier Tier,
    int DurationDays,
    long PriceCents,
    string Currency,
    int BonusDays = 0,
    DateTimeOffset? BonusEndsAt = null)
{
    /// <summary>
    /// Null for zero or negative duration or negative price; otherwise decimal division, so 1000
    /// cents over 30 days gives 33.33…, not 33.
    /// </summary>
    public decimal? DailyPriceCents =>
        DurationDays <= 0 || PriceCents < 0
            ? null
            : (decimal)PriceCents / DurationDays;
}
