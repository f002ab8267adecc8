// Stand-in for the service's HTTP API: plans, payment channels, orders, redeem codes, the trial, invites, the
// channel code, usage, promotions, operations content and support tickets, answered from the catalog
// (data/catalog.json) and the in-memory state of MembershipState.cs. No money moves: the test-only calls at the end
// mark an order paid and make redeem codes, as a payment provider and a card printer would.
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gartevan.Stubs.ApiServer;

public static partial class MembershipEndpoints
{
    public record OrderRequest(string PlanId, string Channel);
    public record RedeemRequest(string Number, string Secret);
    public record CodeBody(string Code);
    public record UsageReport(bool Vpn, long Ms, string? VpnSession);
    public record PromotionEvent(string Slot, bool Clicked);
    public record DeliveryReport(string PromotionId, string Slot, string Outcome, bool Claimed);
    public record TicketWrite(string? Title, string Message);
    public record Paid(long? AmountMicro);
    public record NewRedeemCode(string Tier, int Days, int BonusDays);
    public record InstallChannel(string DeviceId, string Code);

    [GeneratedRegex("^[A-Z]{2}[0-9]{10}$")] private static partial Regex CardNumber();
    [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")] private static partial Regex ChannelCode();

    private static IResult Json(object value) => Results.Json(value);
    private static IResult NotFound(string message) => ApiReplies.Error(404, 1004, message);

    public static void Map(WebApplication app)
    {
        app.MapGet("/app/v1/plans", (ApiState state) => Json(new { plans = state.Catalog.Root.GetProperty("plans") }));
        app.MapGet("/api/payment/channels", (HttpRequest request, ApiState state) => state.WithSession(request, (_, _) =>
            Json(new { channels = state.Catalog.Channels.Select(c => new { c.Id, c.Name, c.Enabled, c.MinimumAmountCents }) })));

        // ---- orders ----
        app.MapPost("/api/orders", (OrderRequest body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
            state.Once(account, request, "order", () =>
            {
                if (state.Catalog.Plans.FirstOrDefault(p => p.PlanId == body.PlanId) is not { } plan) return NotFound("套餐不存在");
                if (state.Catalog.Channels.FirstOrDefault(c => c.Id == body.Channel && c.Enabled) is not { } channel)
                    return ApiReplies.Invalid("该支付方式暂不可用");
                if (plan.PriceCents < (channel.MinimumAmountCents ?? 0)) return ApiReplies.Invalid("金额低于该支付方式的最低限额");
                foreach (var old in state.Orders) old.Settle(state.Now);
                // An open order for the same plan and channel is handed back rather than a second one made.
                if (state.Orders.LastOrDefault(o => o.Uid == account.Uid && o.IsOpen && o.Plan == plan && o.Channel == channel) is { } open)
                    return Json(Payable(open, true));
                var seq = state.Orders.Count + 1;
                var id = Guid.NewGuid().ToString("N");
                var order = new BillingOrder
                {
                    Id = id, Number = $"{state.Now:yyyyMMdd}{seq:D6}", Uid = account.Uid, Plan = plan, Channel = channel,
                    CreatedAt = state.Now, ExpiresAt = state.Now + TimeSpan.FromMinutes(state.Catalog.Int("order_minutes")),
                    // USDT: an exact amount per order (the price at the channel's rate plus the order's sequence in
                    // micro-units), so a transfer identifies its order.
                    Address = channel.Kind == "usdt" ? "T" + ApiState.RandomText("123456789ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz", 33) : null,
                    AmountMicro = channel.Kind == "usdt" ? (long)Math.Ceiling(plan.PriceCents * 10_000m / decimal.Parse(channel.Rate!, System.Globalization.CultureInfo.InvariantCulture)) + seq % 1000 : 0,
                    PayUrl = channel.Kind == "web" ? new Uri($"{request.Scheme}://{request.Host}/pay/{id}") : null,
                };
                state.Orders.Add(order);
                return Json(Payable(order, false));
            })));
        app.MapGet("/api/orders/{id}/payment", (string id, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
            OrderOf(state, account, id) is { } order ? Json(Payable(order, false)) : NotFound("订单不存在")));
        app.MapPost("/api/orders/{id}/cancel", (string id, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
            state.Once(account, request, "cancel:" + id, () =>
            {
                if (OrderOf(state, account, id) is not { } order) return NotFound("订单不存在");
                if (!order.IsOpen) return ApiReplies.Error(409, 3201, "订单已不能取消");
                order.Status = "cancelled";
                return Results.NoContent();
            })));
        app.MapGet("/api/orders", (string? cursor, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var mine = state.Orders.Where(o => o.Uid == account.Uid).Reverse().ToList();
            foreach (var order in mine) order.Settle(state.Now);
            var (page, next) = Page(mine, cursor, state.Catalog.Int("page_size"));
            return Json(new { orders = page.Select(Snapshot), next_cursor = next });
        }));

        // ---- redeem and trial ----
        app.MapPost("/api/redeem", (RedeemRequest body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
            state.Once(account, request, "redeem", () =>
            {
                if (!CardNumber().IsMatch(body.Number) || body.Secret.Length is 0 or > 15) return ApiReplies.Invalid("请输入正确的卡号和卡密");
                if (!state.RedeemCodes.TryGetValue(body.Number, out var card) || card.Secret != body.Secret || card.UsedBy is not null)
                    return ApiReplies.Error(409, 3301, "卡号或卡密错误，或已被使用");
                card.UsedBy = account.Uid;
                var converted = state.Grant(account, card.Tier, TimeSpan.FromDays(card.Days + card.BonusDays), out var added);
                return Json(new
                {
                    receipt = new { added_days = card.Days, bonus_days = card.BonusDays, added_seconds = (long)added.TotalSeconds, converted },
                    profile = state.Profile(account),
                });
            })));
        app.MapPost("/api/trial", (HttpRequest request, ApiState state) => state.WithSession(request, (account, session) =>
        {
            if (account.TrialStatus != "not_started" || state.IsMember(account)) return ApiReplies.Error(409, 3101, "该账号不能再开始试用");
            if (!state.TrialDevices.Add(session.DeviceId)) return ApiReplies.Error(409, 3101, "这台设备已使用过免费试用", "device");
            account.TrialStatus = "active";
            account.TrialExpiresAt = state.Now + TimeSpan.FromMinutes(state.Catalog.Int("trial_minutes"));
            return Json(state.Profile(account));
        }));

        // ---- invite ----
        app.MapGet("/api/invite", (HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var invited = state.Accounts.Values.Count(a => a.InvitedBy == account.Uid);
            var cap = state.Catalog.Root.GetProperty("invite").GetProperty("count_cap").GetInt32();
            return Json(new
            {
                code = account.OfferingCode, invited_count = Math.Min(invited, cap), count_capped = invited > cap,
                campaigns = Active(state).Select(c => new { c.Id, c.Title, c.Body, c.UpdatedAt, read = false, c.Link, c.Category }),
            });
        }));
        app.MapPost("/api/invite/bind", (CodeBody body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var inviter = state.Accounts.Values.FirstOrDefault(a => !a.Deleted && a.OfferingCode == body.Code);
            if (inviter is null) return ApiReplies.Error(400, 3801, "邀请码无效");
            if (inviter == account) return ApiReplies.Error(400, 3802, "不能填写自己的邀请码");
            if (account.InvitedBy is not null) return ApiReplies.Error(409, 3803, "已绑定邀请人");
            // A repeat device account (no trial) is not a new user.
            if (account.TrialStatus == "ineligible") return ApiReplies.Error(403, 3804, "当前账号不符合绑定条件");
            if (state.Now - account.CreatedAt > TimeSpan.FromDays(state.Catalog.Root.GetProperty("invite").GetProperty("bind_days").GetInt32()))
                return ApiReplies.Error(403, 3805, "已超过可填写邀请码的期限");
            account.InvitedBy = inviter.Uid;
            return Json(state.Profile(account));
        }));
        app.MapPost("/api/invite/claim", (HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var due = state.Accounts.Values.Where(a => a.InvitedBy == account.Uid && !account.ClaimedInvites.Contains(a.Uid)).ToList();
            if (Active(state).FirstOrDefault() is not { } campaign || due.Count == 0) return ApiReplies.Error(409, 3806, "当前没有可领取的奖励");
            foreach (var friend in due) account.ClaimedInvites.Add(friend.Uid);
            state.Grant(account, campaign.RewardTier, TimeSpan.FromSeconds(campaign.RewardSeconds * due.Count), out var added);
            return Json(new
            {
                reward_amount = campaign.RewardAmount * due.Count, reward_unit = campaign.RewardUnit,
                reward_seconds = (long)added.TotalSeconds, profile = state.Profile(account),
            });
        }));

        // ---- channel and usage ----
        app.MapGet("/api/account/channel", (HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
            Json(new { channel_code = account.ChannelCode ?? "" })));
        app.MapPost("/api/account/channel", (CodeBody body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var code = body.Code.Trim();
            if (!ChannelCode().IsMatch(code)) return ApiReplies.Invalid("渠道码格式不正确");
            if (account.ChannelCode is not null) return ApiReplies.Error(409, 3401, "渠道已绑定，不可更改");
            account.ChannelCode = code;
            return Json(new { channel_code = code });
        }));
        app.MapPost("/api/account/channel/installation", (HttpRequest request, ApiState state) => state.WithSession(request, (account, session) =>
        {
            if (account.ChannelCode is null && state.InstallChannels.TryGetValue(session.DeviceId, out var code)) account.ChannelCode = code;
            return Json(new { channel_code = account.ChannelCode ?? "" });
        }));
        app.MapPost("/api/usage", (UsageReport body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            if (body.Ms is <= 0 or > 86_400_000 * 7L || body.Vpn && string.IsNullOrEmpty(body.VpnSession)) return ApiReplies.Invalid("用量数据不正确");
            if (!state.UsageByUid.TryGetValue(account.Uid, out var usage)) state.UsageByUid[account.Uid] = usage = new ApiState.Usage();
            if (!body.Vpn) usage.AppMs += body.Ms;
            else usage.VpnSessions[body.VpnSession!] = Math.Max(usage.VpnSessions.GetValueOrDefault(body.VpnSession!), body.Ms);
            return Results.NoContent();
        }));

        // ---- promotions ----
        app.MapGet("/api/promotions", (HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var promotions = state.Catalog.Root.GetProperty("promotions");
            return Json(new
            {
                shortcuts = promotions.GetProperty("shortcuts"), ads = promotions.GetProperty("ads"),
                launch = promotions.GetProperty("launch").EnumerateArray()
                    .Where(item => state.Deliveries.GetValueOrDefault(DeliveryKey(account, item.GetProperty("id").GetString()!, item.GetProperty("slot").GetString()!)) is not { Claimed: true }),
            });
        }));
        app.MapGet("/api/promotions/assets/{asset}", (string asset, HttpRequest request, ApiState state) => state.WithSession(request, (_, _) =>
            state.Catalog.Root.GetProperty("assets").TryGetProperty(asset, out var data) ? Json(new { content_type = "image/png", data }) : NotFound("素材不存在")));
        app.MapPost("/api/promotions/{id}/events", (string id, PromotionEvent body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            if (!state.Catalog.Root.GetProperty("promotions").GetProperty("ads").EnumerateArray().Any(a => a.GetProperty("id").GetString() == id)) return NotFound("推广不存在");
            state.PromotionEvents.Add((account.Uid, id, body.Slot, body.Clicked, state.Now));
            return Results.NoContent();
        }));
        // The launch delivery ledger: a launch item is delivered at most daily_max times a day (UTC+8) and claimed once;
        // a claim or dismissal needs a delivery open for it, else the client's promotion state is missing.
        app.MapPost("/api/promotions/deliveries", (DeliveryReport body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var item = state.Catalog.Root.GetProperty("promotions").GetProperty("launch").EnumerateArray()
                .FirstOrDefault(i => i.GetProperty("id").GetString() == body.PromotionId && i.GetProperty("slot").GetString() == body.Slot);
            if (item.ValueKind != JsonValueKind.Object) return NotFound("推广不存在");
            var key = DeliveryKey(account, body.PromotionId, body.Slot);
            if (!state.Deliveries.TryGetValue(key, out var delivery)) state.Deliveries[key] = delivery = new ApiState.Delivery();
            var day = state.Now.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd");
            if (body.Outcome is "claimed" or "dismissed" && !delivery.Open)
                return Json(new { recorded = false, state = "missing", recovery_key = "PSM-" + body.PromotionId, recovery_url = state.Catalog.Root.GetProperty("update_url").GetString() });
            switch (body.Outcome)
            {
                case "delivered":
                    if (delivery.Day != day) (delivery.Day, delivery.Count) = (day, 0);
                    if (delivery.Claimed || delivery.Count >= item.GetProperty("daily_max").GetInt32()) return Json(new { recorded = false });
                    delivery.Count++;
                    delivery.Open = true;
                    return Json(new { recorded = true });
                case "claimed":
                    delivery.Open = false;
                    delivery.Claimed = true;
                    return Json(new { recorded = true });
                case "dismissed":
                    delivery.Open = false;
                    return Json(new { recorded = true });
                default:
                    return ApiReplies.Invalid("未知的推广结果");
            }
        }));

        // ---- operations content and support ----
        app.MapGet("/api/content/{kind}", (string kind, string? cursor, HttpRequest request, ApiState state) => state.WithSession(request, (_, _) =>
        {
            if (!state.Catalog.Root.GetProperty("content").TryGetProperty(kind, out var items)) return NotFound("内容不存在");
            var (page, next) = Page(items.EnumerateArray().ToList(), cursor, state.Catalog.Int("page_size"));
            return Json(new { items = page, next_cursor = next });
        }));
        app.MapGet("/api/support/tickets", (string? cursor, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var (page, next) = Page(state.Tickets.Where(t => t.Uid == account.Uid).OrderByDescending(t => t.UpdatedAt).ToList(), cursor, state.Catalog.Int("page_size"));
            return Json(new
            {
                items = page.Select(t => new { t.Id, t.Title, t.Status, t.UpdatedAt, messages = t.Messages.Select(m => new { m.Role, m.Text, m.At }) }),
                next_cursor = next,
            });
        }));
        app.MapPost("/api/support/tickets", (TicketWrite body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
            state.Once(account, request, "ticket", () =>
            {
                var title = body.Title?.Trim() ?? "";
                var message = body.Message.Trim();
                if (title.Length is 0 or > 100 || message.Length is 0 or > 4000) return ApiReplies.Invalid("请填写标题和问题内容");
                var ticket = new ApiState.Ticket { Id = "T" + (state.Tickets.Count + 1).ToString("D6"), Uid = account.Uid, Title = title, UpdatedAt = state.Now };
                ticket.Messages.Add(("user", message, state.Now));
                state.Tickets.Add(ticket);
                return Json(new { id = ticket.Id });
            })));
        app.MapPost("/api/support/tickets/{id}/messages", (string id, TicketWrite body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
            state.Once(account, request, "ticket", () =>
            {
                if (state.Tickets.FirstOrDefault(t => t.Id == id && t.Uid == account.Uid) is not { } ticket) return NotFound("工单不存在");
                var message = body.Message.Trim();
                if (message.Length is 0 or > 4000) return ApiReplies.Invalid("请填写问题内容");
                ticket.Messages.Add(("user", message, state.Now));
                (ticket.Status, ticket.UpdatedAt) = ("open", state.Now);
                return Json(new { id = ticket.Id });
            })));

        // ---- test-only: what the payment provider and the card printer would do ----
        // Marks an order paid with amount_micro (USDT; absent: the whole amount). Short of the amount it is underpaid.
        app.MapPost("/test/orders/{id}/paid", (string id, Paid body, ApiState state) =>
        {
            lock (state.Sync)
            {
                if (state.Orders.FirstOrDefault(o => o.Id == id) is not { } order) return NotFound("订单不存在");
                order.Settle(state.Now);
                if (!order.IsOpen) return ApiReplies.Error(409, 3201, "订单已不能付款");
                var due = order.Channel.Kind == "usdt" ? order.AmountMicro : 0;
                if (order.Channel.Kind == "usdt") order.ReceivedMicro = (order.ReceivedMicro ?? 0) + (body.AmountMicro ?? due - (order.ReceivedMicro ?? 0));
                if (order.ReceivedMicro < due) { order.Status = "underpaid"; return Results.NoContent(); }
                order.Status = "applied";
                state.Apply(state.Accounts[order.Uid], order.Plan);
                return Results.NoContent();
            }
        });
        // Makes a redeem code: {"number", "secret"}.
        app.MapPost("/test/redeem-codes", (NewRedeemCode body, ApiState state) =>
        {
            lock (state.Sync)
            {
                var card = new ApiState.RedeemCode(ApiState.RandomText("ABCDEFGHJKLMNPQRSTUVWXYZ", 2) + ApiState.RandomText("0123456789", 10),
                    ApiState.RandomText("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789", 15), body.Tier, body.Days, body.BonusDays);
                state.RedeemCodes[card.Number] = card;
                return Json(new { number = card.Number, secret = card.Secret });
            }
        });
        // Records the channel an installation was downloaded from, as the download page would.
        app.MapPost("/test/install-channels", (InstallChannel body, ApiState state) =>
        {
            lock (state.Sync) state.InstallChannels[body.DeviceId] = body.Code;
            return Results.NoContent();
        });
    }

    private static BillingOrder? OrderOf(ApiState state, Account account, string id)
    {
        var order = state.Orders.FirstOrDefault(o => o.Id == id && o.Uid == account.Uid);
        order?.Settle(state.Now);
        return order;
    }

    private static object Snapshot(BillingOrder o) => new
    {
        o.Id, o.Number, plan_name = o.Plan.Name, o.Status, amount_cents = o.Plan.PriceCents, o.Plan.Currency,
        o.Plan.DurationDays, o.Plan.BonusDays, o.CreatedAt, o.Settlement,
    };

    /// <summary>The order with what to pay: {"snapshot", "channel", "expires_at", "reused", "payment"}.</summary>
    private static object Payable(BillingOrder o, bool reused) => new
    {
        snapshot = Snapshot(o), channel = o.Channel.Id, expires_at = o.ExpiresAt, reused,
        payment = o.Channel.Kind == "usdt"
            ? (object)new
            {
                type = "usdt", address = o.Address, amount_micro = o.AmountMicro, rate = o.Channel.Rate, rate_locked_until = o.ExpiresAt,
                required_confirmations = o.Channel.RequiredConfirmations, confirmations = o.ReceivedMicro is null ? 0 : o.Channel.RequiredConfirmations ?? 0,
                received_micro = o.ReceivedMicro,
            }
            : new { type = "web", url = o.PayUrl },
    };

    private static IEnumerable<Campaign> Active(ApiState state) =>
        state.Catalog.Campaigns.Where(c => (c.StartsAt is null || c.StartsAt <= state.Now) && (c.EndsAt is null || state.Now < c.EndsAt));

    private static string DeliveryKey(Account account, string id, string slot) => $"{account.Uid}\n{id}\n{slot}";

    /// <summary>A page from an offset cursor; the next cursor is null after the last page.</summary>
    private static (List<T> Page, string? Next) Page<T>(List<T> all, string? cursor, int size)
    {
        var from = int.TryParse(cursor, out var at) && at > 0 ? at : 0;
        var page = all.Skip(from).Take(size).ToList();
        return (page, from + size < all.Count ? (from + size).ToString() : null);
    }
}
