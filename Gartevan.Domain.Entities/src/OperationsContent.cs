/*
 * Immutable records carry paged operations content, support tickets and their messages, invite
 * summaries and orders, and Order maps its status and settlement codes to display labels.
 */
using System;
using System.Collections.Generic;

namespace Gartevan.Domain.Entities;

public sealed record OperationsPage(IReadOnlyList<OperationsContent> Items, string? NextCursor);

public sealed record TicketMessage(string Role, string Text, DateTimeOffset At)
{
    /// <summary>
    /// Replaces the record's built-in rendering, which would list Role, Text and At, with a fixed
    /// string, so message text never appears in ToString output.
    /// </summary>
    public override string ToString() => "TicketMessage(redacted)";
}

public sealed record SupportTicket(string Id, string Title, string Status, DateTimeOffset UpdatedAt, IReadOnlyList<TicketMessage> Messages)
{
    /// <summary>Default rendering omits Title/Messages bodies.</summary>
    public override string ToString() => "SupportTicket(redacted)";
}

public sealed record SupportTickets(IReadOnlyList<SupportTicket> Items, string? NextCursor);

public sealed record InviteOverview(string Code, int InvitedCount, bool CountCapped, IReadOnlyList<OperationsContent> Campaigns);

/// <summary>
/// Settlement defaults to null, and StatusName reads it only for expired orders.
/// </summary>
public sealed record Order(string Id, string Number, string PlanName, string Status, long AmountCents, string Currency, int DurationDays, int BonusDays, DateTimeOffset CreatedAt, string? Settlement = null)
{
    /// <summary>
    /// Status is matched first; only "expired" then consults Settlement. For example, Status
    /// "expired" with Settlement null gives the plain expired label, and any unlisted Status gives
    /// the catch-all label.
    /// </summary>
    public string StatusName => Status switch
    {
        // Expired orders whose paid funds arrived late:
        // late_applied = fully covered and restored; partially_received = underpayment still pending.
        "expired" => Settlement switch
        {
            "late_applied" => "已过期 · 已补发",
            "partially_received" => "已过期 · 部分到账，待处理",
            _ => "已过期"
        },
        "created" or "pending" => "待支付",
        "paid" => "已支付，待开通",
        "applied" => "已开通",
        "underpaid" => "支付金额不足",
        "failed" => "支付失败",
        "cancelled" => "已取消",
        _ => "状态待确认"
    };
}
