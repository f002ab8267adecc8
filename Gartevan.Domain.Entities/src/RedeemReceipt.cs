/*
 * Reports days, bonus days and seconds added, and whether conversion happened.
 */
namespace Gartevan.Domain.Entities;

public sealed record RedeemReceipt(
    int AddedDays,
    int BonusDays,
    long AddedSeconds,
    bool Converted);
