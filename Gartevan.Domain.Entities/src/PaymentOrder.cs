/*
 * Describes payment channels and the payload a payable order carries, which is either a web
 * payment page or a USDT transfer.
 */
namespace Gartevan.Domain.Entities;

public sealed record PaymentChannel(string Id, string Name, bool Enabled, long? MinimumAmountCents);

public abstract record PaymentPayload;

/// <summary>Authorization, when set, is the same-window grant the payment page was issued with.</summary>
public sealed record WebPayment(Uri Url, string? Authorization = null) : PaymentPayload {
    /// <summary>
    /// Replaces the generated record text so the URL and grant are not printed.
    /// </summary>
    public override string ToString() => "WebPayment(redacted)";
}

public sealed record UsdtPayment(string Address, long AmountMicro, string Rate, DateTimeOffset RateLockedUntil,
    int? RequiredConfirmations, int Confirmations, long? ReceivedMicro) : PaymentPayload {
    /// <summary>
    /// Amounts are in millionths, so 12_500_000 shows as "12.500000" in every culture.
    /// </summary>
    public string AmountText => (AmountMicro / 1_000_000m).ToString("0.000000",
        System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Null until some amount is received, and again once the received amount reaches the total.
    /// With 12_500_000 due and 10_000_000 received it shows "2.500000".
    /// </summary>
    public string? RemainingText => ReceivedMicro is { } received && received < AmountMicro
        ? ((AmountMicro - received) / 1_000_000m).ToString("0.000000",
            System.Globalization.CultureInfo.InvariantCulture)
        : null;
    /// <summary>
    /// Keeps the address and amounts out of the record's text form.
    /// </summary>
    public override string ToString() => "UsdtPayment(redacted)";
}

public sealed record PayableOrder(Order Snapshot, string Channel, DateTimeOffset ExpiresAt,
    bool Reused, PaymentPayload Payment);
