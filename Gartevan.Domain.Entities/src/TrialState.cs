/*
 * Computes the trial time left, counting any status other than active as none.
 */
namespace Gartevan.Domain.Entities;

/// <summary>
/// Derived trial status.
/// </summary>
public sealed record TrialState(
    string Status, DateTimeOffset? ExpiresAt, long RemainingSeconds, string? EndReason)
{
    public bool HasEnded => Status is "ended" or "ineligible";

    public long Remaining(DateTimeOffset now)
    {
        if (Status != "active")
        {
            return 0;
        }

        // ExpiresAt overrides the stored RemainingSeconds, so 9.1 seconds left rounds up to 10.
        long remaining = ExpiresAt is { } expires ? (long)Math.Ceiling((expires - now).TotalSeconds) : RemainingSeconds;
        return Math.Max(0, remaining);
    }
}
