using System.Text.Json;
using System.Text.Json.Nodes;
using Gartevan.Data.Network;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Repositories;

/// <summary>
/// The membership and content calls: payment channels, orders and their payment, redeem codes, the trial,
/// invites, the channel code, usage, promotions, operations content (FAQ, messages) and support tickets.
/// Every call is bound to a session generation (the one passed, or the current one where the caller passes
/// none) and is refused before it is sent when that session is gone. The keys callers pass (order request id,
/// cancel key, redeem key, ticket write key) go out as Idempotency-Key, so the service does that work once.
/// A reply that changes the account carries the profile, and Current is replaced from it.
/// </summary>
public sealed partial class AccountRepository
{
    private readonly HashSet<string> committedPromotions = [];
    private readonly HashSet<string> installationChannelDone = [];
    private (string Uid, DateTimeOffset Started, string Key)? vpnUsage;

    // ---- payment and orders ----

    public async Task<IReadOnlyList<PaymentChannel>> PaymentChannelsAsync() =>
        ApiJson.Read<List<PaymentChannel>>((await SessionSendAsync(HttpMethod.Get, "/api/payment/channels", null, SessionGeneration, null, default)).GetProperty("channels"));

    /// <summary>Creates an unpaid order for the plan; the same requestId gives back the same order.</summary>
    public async Task<PayableOrder> CreateOrderAsync(string planId, string channelId, string requestId, int generation, CancellationToken ct) =>
        ReadPayable(await SessionSendAsync(HttpMethod.Post, "/api/orders", new { plan_id = planId, channel = channelId }, generation, requestId, ct));

    /// <summary>The order as it stands now, with what to pay and until when.</summary>
    public async Task<PayableOrder> GetPayableOrderAsync(string orderId, int generation, CancellationToken ct = default) =>
        ReadPayable(await SessionSendAsync(HttpMethod.Get, $"/api/orders/{Uri.EscapeDataString(orderId)}/payment", null, generation, null, ct));

    public Task CancelOrderAsync(string orderId, string idempotencyKey, int generation, CancellationToken ct) =>
        SessionSendAsync(HttpMethod.Post, $"/api/orders/{Uri.EscapeDataString(orderId)}/cancel", null, generation, idempotencyKey, ct);

    /// <summary>One page of orders, newest first; NextCursor is null on the last page.</summary>
    public async Task<OrderPage> OrdersAsync(string? cursor) =>
        ApiJson.Read<OrderPage>(await SessionSendAsync(HttpMethod.Get, "/api/orders" + Cursor(cursor), null, SessionGeneration, null, default));

    private static PayableOrder ReadPayable(JsonElement reply)
    {
        var payment = reply.GetProperty("payment");
        PaymentPayload read = payment.GetProperty("type").GetString() switch
        {
            "web" => ApiJson.Read<WebPayment>(payment),
            "usdt" => ApiJson.Read<UsdtPayment>(payment),
            var other => throw new JsonException($"payment type {other}"),
        };
        return new PayableOrder(ApiJson.Read<Order>(reply.GetProperty("snapshot")), reply.GetProperty("channel").GetString()!,
            reply.GetProperty("expires_at").GetDateTimeOffset(), reply.GetProperty("reused").GetBoolean(), read);
    }

    // ---- redeem and trial ----

    /// <summary>Redeems a card; the same key replays the first answer instead of redeeming twice.</summary>
    public async Task<RedeemReceipt> RedeemAsync(string cardNumber, string secret, string idempotencyKey)
    {
        var generation = SessionGeneration;
        var reply = await SessionSendAsync(HttpMethod.Post, "/api/redeem", new { number = cardNumber, secret }, generation, idempotencyKey, default);
        ApplyProfile(reply.GetProperty("profile"), generation);
        return ApiJson.Read<RedeemReceipt>(reply.GetProperty("receipt"));
    }

    /// <summary>Starts the free trial of this account; the service allows one per account and one per device.</summary>
    public async Task StartTrialAsync(CancellationToken ct)
    {
        var generation = SessionGeneration;
        ApplyProfile(await SessionSendAsync(HttpMethod.Post, "/api/trial", null, generation, null, ct), generation);
    }

    // ---- invite ----

    public async Task<InviteOverview> InviteOverviewAsync(int generation, CancellationToken ct) =>
        ApiJson.Read<InviteOverview>(await SessionSendAsync(HttpMethod.Get, "/api/invite", null, generation, null, ct));

    /// <summary>Binds a friend's code, already normalised (see NormalizeInviteCode). Errors 3801-3805.</summary>
    public async Task BindInviteAsync(string code, int generation, CancellationToken ct) =>
        ApplyProfile(await SessionSendAsync(HttpMethod.Post, "/api/invite/bind", new { code }, generation, null, ct), generation);

    /// <summary>Binds a friend's code as typed: malformed input is refused here with ArgumentException.</summary>
    public Task BindInviteFriendCodeAsync(string code, int generation, CancellationToken ct) =>
        BindInviteAsync(NormalizeInviteCode(code), generation, ct);

    /// <summary>Claims the invite rewards due; 3806 when there is nothing to claim.</summary>
    public async Task<InviteReward> ClaimInviteRewardAsync(int generation, CancellationToken ct)
    {
        var reply = await SessionSendAsync(HttpMethod.Post, "/api/invite/claim", null, generation, null, ct);
        ApplyProfile(reply.GetProperty("profile"), generation);
        return ApiJson.Read<InviteReward>(reply);
    }

    /// <summary>Claims the invite rewards due and answers the membership seconds granted, 0 when nothing was due.</summary>
    public async Task<long> ClaimInviteAsync(int generation, CancellationToken ct)
    {
        try { return (await ClaimInviteRewardAsync(generation, ct)).RewardSeconds; }
        catch (ApiException error) when (error.Code == 3806) { return 0; }
    }

    public async Task RefreshInviteProfileAsync(int generation, CancellationToken ct) =>
        ApplyProfile(await SessionSendAsync(HttpMethod.Get, "/api/account/profile", null, generation, null, ct), generation);

    // ---- channel and usage ----

    /// <summary>{"channel_code": ""} while none is bound.</summary>
    public Task<JsonElement> ChannelAsync(int generation, CancellationToken ct) =>
        SessionSendAsync(HttpMethod.Get, "/api/account/channel", null, generation, null, ct);

    /// <summary>Binds a referral channel code (at most 64 characters); once bound it cannot change.</summary>
    public Task BindChannelAsync(string code, int generation, CancellationToken ct) =>
        SessionSendAsync(HttpMethod.Post, "/api/account/channel", new { code }, generation, null, ct);

    /// <summary>
    /// Binds the channel this installation was downloaded from (the service knows it by the device id) to the
    /// account. Sent once per account for the life of the repository.
    /// </summary>
    public async Task BindInstallationChannelAsync(int generation)
    {
        var uid = Current?.Uid;
        lock (sync) if (uid is null || installationChannelDone.Contains(uid)) return;
        await SessionSendAsync(HttpMethod.Post, "/api/account/channel/installation", null, generation, null, default);
        lock (sync) installationChannelDone.Add(uid);
    }

    /// <summary>
    /// Reports app time in the foreground (vpn false: an interval, added up) or the VPN session's length so far
    /// (vpn true: the whole duration since it began, sent again as it grows). The reports of one VPN session share
    /// a key, found from the start time the duration implies, so the service keeps one length per session.
    /// </summary>
    public Task TrackUsageAsync(bool vpn, long ms, int generation)
    {
        string? session = null;
        if (vpn)
        {
            var uid = Current?.Uid ?? "";
            var started = DateTimeOffset.UtcNow - TimeSpan.FromMilliseconds(ms);
            lock (sync)
            {
                if (vpnUsage is not { } last || last.Uid != uid || (last.Started - started).Duration() > TimeSpan.FromSeconds(5))
                    vpnUsage = last = (uid, started, Guid.NewGuid().ToString("N"));
                session = last.Key;
            }
        }
        return SessionSendAsync(HttpMethod.Post, "/api/usage", new { vpn, ms, vpn_session = session }, generation, null, default);
    }

    // ---- promotions ----

    /// <summary>{"shortcuts", "ads", "launch"}; launch items committed here are left out until the service drops them too.</summary>
    public async Task<JsonElement> PromotionsAsync()
    {
        var uid = Current?.Uid;
        var reply = await SessionSendAsync(HttpMethod.Get, "/api/promotions", null, SessionGeneration, null, default);
        lock (sync) if (!committedPromotions.Any(k => k.StartsWith(uid + "\n", StringComparison.Ordinal))) return reply;
        var data = JsonNode.Parse(reply.GetRawText())!.AsObject();
        if (data["launch"] is JsonArray launch)
            lock (sync)
                foreach (var item in launch.ToList())
                    if (committedPromotions.Contains($"{uid}\n{item?["id"]}\n{item?["slot"]}")) launch.Remove(item);
        return JsonSerializer.SerializeToElement(data);
    }

    /// <summary>The image bytes of a promotion asset.</summary>
    public async Task<byte[]> PromotionAssetAsync(string asset) =>
        Convert.FromBase64String((await SessionSendAsync(HttpMethod.Get, "/api/promotions/assets/" + Uri.EscapeDataString(asset), null, SessionGeneration, null, default))
            .GetProperty("data").GetString()!);

    /// <summary>Reports an impression (clicked false) or a click of an ad in a slot.</summary>
    public Task TrackPromotionAsync(string id, string slot, bool clicked, int generation) =>
        SessionSendAsync(HttpMethod.Post, $"/api/promotions/{Uri.EscapeDataString(id)}/events", new { slot, clicked }, generation, null, default);

    /// <summary>
    /// Records a launch promotion's outcome ("delivered", "claimed", "dismissed") in the service's delivery
    /// ledger. False: the service refuses it (already delivered or claimed), and it is not to be shown or acted on.
    /// Throws PromotionStateMissingException when the service has no delivery state for it.
    /// </summary>
    public async Task<bool> RecordLaunchDeliveryAsync(int generation, PromotionItem item, string outcome, bool claimed)
    {
        var reply = await SessionSendAsync(HttpMethod.Post, "/api/promotions/deliveries",
            new { promotion_id = item.Id, slot = item.Slot, outcome, claimed }, generation, null, default);
        if (reply.TryGetProperty("state", out var state) && state.GetString() == "missing")
            throw new PromotionStateMissingException(reply.GetProperty("recovery_key").GetString(),
                Uri.TryCreate(reply.GetProperty("recovery_url").GetString(), UriKind.Absolute, out var url) ? url : null);
        return reply.GetProperty("recorded").GetBoolean();
    }

    /// <summary>Marks a claimed launch promotion as used here, so PromotionsAsync no longer offers it.</summary>
    public void CommitPromotion(PromotionItem item)
    {
        lock (sync) committedPromotions.Add($"{item.Uid}\n{item.Id}\n{item.Slot}");
    }

    // ---- operations content and support ----

    /// <summary>A page of operations content of one kind ("faqs", "messages").</summary>
    public async Task<OperationsPage> OperationsContentAsync(string kind, string? cursor, int session) =>
        ApiJson.Read<OperationsPage>(await SessionSendAsync(HttpMethod.Get, "/api/content/" + Uri.EscapeDataString(kind) + Cursor(cursor), null, session, null, default));

    public async Task<SupportTickets> TicketsAsync(string? cursor, int session) =>
        ApiJson.Read<SupportTickets>(await SessionSendAsync(HttpMethod.Get, "/api/support/tickets" + Cursor(cursor), null, session, null, default));

    /// <summary>Opens a ticket (ticketId null; title needed) or replies to one; one write per key. Answers the ticket id.</summary>
    public async Task<string> WriteTicketAsync(string? ticketId, string title, string message, string writeKey, int session)
    {
        var path = ticketId is null ? "/api/support/tickets" : $"/api/support/tickets/{Uri.EscapeDataString(ticketId)}/messages";
        return (await SessionSendAsync(HttpMethod.Post, path, new { title, message }, session, writeKey, default)).GetProperty("id").GetString()!;
    }

    private static string Cursor(string? cursor) => string.IsNullOrEmpty(cursor) ? "" : "?cursor=" + Uri.EscapeDataString(cursor);
}

/// <summary>What an invite claim granted: the amount in its unit ("day", "hour"...) and the membership seconds.</summary>
public sealed record InviteReward(long RewardAmount, string RewardUnit, long RewardSeconds);

/// <summary>A launch promotion due for a slot ("splash", "popup") and the account it was picked for.</summary>
public sealed record PromotionItem(string Id, string Slot, string Uid, string? ImageUrl, int? ImageWidth, int? ImageHeight,
    string? TargetRoute, string? TargetUrl);

/// <summary>The service keeps no delivery state for a promotion this client records: the client is too old for it.</summary>
public sealed class PromotionStateMissingException(string? recoveryKey, Uri? recoveryUrl)
    : Exception("promotion state missing")
{
    public string? RecoveryKey { get; } = recoveryKey;
    public Uri? RecoveryUrl { get; } = recoveryUrl;
}
