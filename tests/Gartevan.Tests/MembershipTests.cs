/*
 * End-to-end tests drive AccountRepository through ApiClient against an in-process API server
 * started for each test. The server's ApiState lets tests move its clock and read or edit accounts
 * while holding State.Sync. SignedIn ties a repository to a device identity in an in-memory store
 * and runs startup with a machine fingerprint. A second HttpClient calls test-only endpoints to
 * mark orders paid, create redeem codes and register install channels. Tests assert both results
 * and the numeric ApiException codes the server returns.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Gartevan.Stubs.ApiServer;

namespace Gartevan.Tests;

/// <summary>The membership and content jobs through AccountRepository, as the app calls it, against the stand-in service.</summary>
public sealed class MembershipTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync, which runs before each test body, so the null-forgiving
    /// defaults are replaced before use.
    /// </summary>
    private RunningApiServer server = null!;
    private HttpClient test = null!;
    private ApiState State => server.State;

    public async Task InitializeAsync()
    {
        server = await ApiServerHost.StartAsync();
        test = new HttpClient { BaseAddress = server.BaseAddress };
    }

    /// <summary>
    /// The test client is disposed before the server it points at.
    /// </summary>
    public async Task DisposeAsync() { test.Dispose(); await server.DisposeAsync(); }

    /// <summary>One installation signed in with this machine's device account.</summary>
    private async Task<AccountRepository> SignedIn(string machine, MemorySecureStore? store = null)
    {
        // Passing a shared store lets two sign-ins reuse one device id. A new store means a new
        // device.
        store ??= new MemorySecureStore();
        var identity = new DeviceIdentity(store);
        // ApiClient and the repository share one identity, so requests and local state use the
        // same device id.
        var repo = new AccountRepository(new ApiClient(server.BaseAddress, identity, "1.0.0", "1"), identity, store);
        await repo.StartupAsync(new MachineFingerprint(machine));
        return repo;
    }

    private async Task<JsonElement> TestCall(string path, object body)
    {
        using var reply = await test.PostAsJsonAsync(path, body);
        reply.EnsureSuccessStatusCode();
        // An empty reply body gives default(JsonElement), so calls that return nothing don't fail
        // while reading JSON.
        return reply.Content.Headers.ContentLength == 0 ? default : await reply.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Asserts that the call throws ApiException and returns its numeric code for comparison.
    /// </summary>
    private static async Task<int> Code(Func<Task> call) => (await Assert.ThrowsAsync<ApiException>(call)).Code;

    [Fact]
    public async Task BuyPlanUnpaidUntilPaidThenMembershipOnRestore()
    {
        var repo = await SignedIn("pc-1");
        // The generation is captured once and passed to later calls. The last test shows an older
        // generation is refused.
        var generation = repo.SessionGeneration;
        Assert.Contains(await repo.PaymentChannelsAsync(), c => c is { Id: "usdt", Enabled: true, MinimumAmountCents: 3000 });
        // Sending the same request id twice returns the same order id, so order creation is
        // idempotent per key.
        var request = Guid.NewGuid().ToString("N");
        var order = await repo.CreateOrderAsync("platinum-30", "usdt", request, generation, default);
        // platinum-30 costs 5000 cents, above the 3000 minimum the usdt channel reports.
        Assert.Equal(("created", 5000L), (order.Snapshot.Status, order.Snapshot.AmountCents));
        var usdt = Assert.IsType<UsdtPayment>(order.Payment);
        Assert.Equal(order.Snapshot.Id, (await repo.CreateOrderAsync("platinum-30", "usdt", request, generation, default)).Snapshot.Id);

        await repo.RestoreAsync();
        Assert.False(repo.Current!.Subscription.IsMember);
        // Paying 500,000 millionths short leaves the order underpaid with 0.500000 remaining, and
        // a restore still shows no membership.
        await TestCall($"test/orders/{order.Snapshot.Id}/paid", new { amount_micro = usdt.AmountMicro - 500_000 });
        var under = await repo.GetPayableOrderAsync(order.Snapshot.Id, generation);
        Assert.Equal(("underpaid", "0.500000"), (under.Snapshot.Status, ((UsdtPayment)under.Payment).RemainingText));
        await repo.RestoreAsync();
        Assert.False(repo.Current!.Subscription.IsMember);

        // Marking the order paid with no amount moves it to applied.
        await TestCall($"test/orders/{order.Snapshot.Id}/paid", new { });
        Assert.Equal("applied", (await repo.GetPayableOrderAsync(order.Snapshot.Id, generation)).Snapshot.Status);
        await repo.RestoreAsync();
        // Restoring then shows Platinum, a device limit of 2 and 30 remaining days. Order history
        // holds that single applied order with no next cursor.
        Assert.Equal((Tier.Platinum, 2), (repo.Current!.Subscription.Tier, repo.Current.Subscription.DeviceLimit));
        Assert.Equal(30, repo.Current.Subscription.RemainingDays(DateTimeOffset.UtcNow));
        var page = await repo.OrdersAsync(null);
        Assert.Equal(("applied", null), (Assert.Single(page.Orders).Status, page.NextCursor));
    }

    [Fact]
    public async Task CancelUnpaidOrderOncePerKeyAndNotAfterExpiry()
    {
        var repo = await SignedIn("pc-1");
        var generation = repo.SessionGeneration;
        // usdt is refused for vip-30 with 1002, while alipay returns a WebPayment.
        Assert.Equal(1002, await Code(() => repo.CreateOrderAsync("vip-30", "usdt", "r0", generation, default)));
        var order = await repo.CreateOrderAsync("vip-30", "alipay", "r1", generation, default);
        Assert.IsType<WebPayment>(order.Payment);
        // Cancelling twice with the same key succeeds both times. A new key on the already
        // cancelled order gives 3201.
        await repo.CancelOrderAsync(order.Snapshot.Id, "cancel-1", generation, default);
        await repo.CancelOrderAsync(order.Snapshot.Id, "cancel-1", generation, default);
        Assert.Equal("cancelled", (await repo.GetPayableOrderAsync(order.Snapshot.Id, generation)).Snapshot.Status);
        Assert.Equal(3201, await Code(() => repo.CancelOrderAsync(order.Snapshot.Id, "cancel-2", generation, default)));

        // A new key gives a new order. r3, sent while that order is still open, comes back marked
        // Reused.
        var late = await repo.CreateOrderAsync("vip-30", "alipay", "r2", generation, default);
        Assert.NotEqual(order.Snapshot.Id, late.Snapshot.Id);
        Assert.True((await repo.CreateOrderAsync("vip-30", "alipay", "r3", generation, default)).Reused);
        // Moving the server clock 16 minutes expires the open order. An expired order also refuses
        // cancellation with 3201 and never granted membership.
        State.Advance(TimeSpan.FromMinutes(16));
        Assert.Equal("expired", (await repo.GetPayableOrderAsync(late.Snapshot.Id, generation)).Snapshot.Status);
        Assert.Equal(3201, await Code(() => repo.CancelOrderAsync(late.Snapshot.Id, "cancel-3", generation, default)));
        await repo.RestoreAsync();
        Assert.False(repo.Current!.Subscription.IsMember);
    }

    [Fact]
    public async Task RedeemOnlyCreatedCodeAndOnlyOnce()
    {
        var repo = await SignedIn("pc-1");
        // An unknown card fails with 3301, and a too-short number fails validation with 1002.
        Assert.Equal(3301, await Code(() => repo.RedeemAsync("AB1234567890", "unknownSecret1", Guid.NewGuid().ToString("D"))));
        Assert.Equal(1002, await Code(() => repo.RedeemAsync("AB12", "x", Guid.NewGuid().ToString("D"))));
        var card = await TestCall("test/redeem-codes", new { tier = "vip", days = 30, bonus_days = 3 });
        var (number, secret) = (card.GetProperty("number").GetString()!, card.GetProperty("secret").GetString()!);
        // Keeps the first 14 characters of the real secret and replaces the 15th with one that
        // differs, dropping the rest. A wrong secret for a real card also gives 3301.
        Assert.Equal(3301, await Code(() => repo.RedeemAsync(number, secret[..14] + (secret[14] == 'x' ? 'y' : 'x'), Guid.NewGuid().ToString("D"))));

        var key = Guid.NewGuid().ToString("D");
        var receipt = await repo.RedeemAsync(number, secret, key);
        // 30 days plus a 3-day bonus make 33 × 86400 seconds. Repeating with the same key returns
        // the same receipt, a restore leaves the expiry where it was, and a new key on the used
        // card gives 3301.
        Assert.Equal(new RedeemReceipt(30, 3, 33 * 86400, false), receipt);
        var expiry = repo.Current!.Subscription.ExpireAt;
        Assert.Equal(Tier.Vip, repo.Current.Subscription.Tier);
        Assert.Equal(receipt, await repo.RedeemAsync(number, secret, key));
        await repo.RestoreAsync();
        Assert.Equal(expiry, repo.Current.Subscription.ExpireAt);
        Assert.Equal(3301, await Code(() => repo.RedeemAsync(number, secret, Guid.NewGuid().ToString("D"))));
    }

    [Fact]
    public async Task TrialOncePerAccountAndPerDevice()
    {
        var store = new MemorySecureStore();
        var repo = await SignedIn("pc-1", store);
        Assert.Equal("not_started", repo.Current!.Trial.Status);
        await repo.StartTrialAsync(default);
        Assert.Equal("active", repo.Current!.Trial.Status);
        // The range allows for time elapsed since the trial started. A second start on the same
        // account gives 3101.
        Assert.InRange(repo.Current.Trial.Remaining(DateTimeOffset.UtcNow), 3590, 3600);
        Assert.Equal(3101, await Code(() => repo.StartTrialAsync(default)));

        // Signing in as machine pc-2 with the same store gives an account whose trial is
        // not_started. The shared device id still makes the start fail with 3101 and reason
        // "device".
        await repo.LogoutAsync();
        await repo.DeviceSignInAsync(new MachineFingerprint("pc-2"), default);
        Assert.Equal("not_started", repo.Current!.Trial.Status);
        var device = await Assert.ThrowsAsync<ApiException>(() => repo.StartTrialAsync(default));
        Assert.Equal((3101, "device"), (device.Code, device.Reason));
    }

    [Fact]
    public async Task InviteBindRefusalsAndClaim()
    {
        var inviter = await SignedIn("pc-1");
        var friend = await SignedIn("pc-2");
        var code = (await inviter.InviteOverviewAsync(inviter.SessionGeneration, default)).Code;
        var mine = (await friend.InviteOverviewAsync(friend.SessionGeneration, default)).Code;
        var g = friend.SessionGeneration;
        // A malformed code throws ArgumentException. Any code other than the inviter's gives 3801
        // (ZZZZZZ, or YYYYYY if that is the inviter's code), and the friend's own code gives 3802.
        // Claiming before any friend has bound gives 3806.
        await Assert.ThrowsAsync<ArgumentException>(() => friend.BindInviteFriendCodeAsync("abc", g, default));
        Assert.Equal(3801, await Code(() => friend.BindInviteFriendCodeAsync(code == "ZZZZZZ" ? "YYYYYY" : "ZZZZZZ", g, default)));
        Assert.Equal(3802, await Code(() => friend.BindInviteFriendCodeAsync(mine, g, default)));
        Assert.Equal(3806, await Code(() => inviter.ClaimInviteRewardAsync(inviter.SessionGeneration, default)));
        // Server state is edited under its lock. An ineligible trial gives 3804, and once it is
        // restored, moving the clock 8 days gives 3805. The clock is then moved back.
        lock (State.Sync) State.Accounts[friend.Current!.Uid].TrialStatus = "ineligible";
        Assert.Equal(3804, await Code(() => friend.BindInviteFriendCodeAsync(code, g, default)));
        lock (State.Sync) State.Accounts[friend.Current!.Uid].TrialStatus = "not_started";
        State.Advance(TimeSpan.FromDays(8));
        Assert.Equal(3805, await Code(() => friend.BindInviteFriendCodeAsync(code, g, default)));
        State.Advance(TimeSpan.FromDays(-8));

        // Spaces around the code are trimmed before binding. Binding again through BindInviteAsync
        // gives 3803.
        await friend.BindInviteFriendCodeAsync(" " + code + " ", g, default);
        Assert.Equal(3803, await Code(() => friend.BindInviteAsync(code, g, default)));
        var overview = await inviter.InviteOverviewAsync(inviter.SessionGeneration, default);
        Assert.Equal((1, false), (overview.InvitedCount, overview.CountCapped));
        Assert.Equal("invite-2025", Assert.Single(overview.Campaigns).Id);
        // The claim grants 3 days in seconds and leaves the inviter at Vip. A second claim returns
        // 0.
        Assert.Equal(3 * 86400L, await inviter.ClaimInviteAsync(inviter.SessionGeneration, default));
        Assert.Equal(Tier.Vip, inviter.Current!.Subscription.Tier);
        Assert.Equal(0, await inviter.ClaimInviteAsync(inviter.SessionGeneration, default));
    }

    [Fact]
    public async Task ChannelBoundOnceAndInstallationChannel()
    {
        var repo = await SignedIn("pc-1");
        var g = repo.SessionGeneration;
        // A new account has an empty channel code. A 65-character code fails with 1002, the first
        // bind sticks, and a second bind gives 3401.
        Assert.Equal("", (await repo.ChannelAsync(g, default)).GetProperty("channel_code").GetString());
        Assert.Equal(1002, await Code(() => repo.BindChannelAsync(new string('x', 65), g, default)));
        await repo.BindChannelAsync("partner-01", g, default);
        Assert.Equal(3401, await Code(() => repo.BindChannelAsync("partner-02", g, default)));
        Assert.Equal("partner-01", (await repo.ChannelAsync(g, default)).GetProperty("channel_code").GetString());

        var store = new MemorySecureStore();
        // Registers store-7 for a device id made in a new store. Signing in with that same store
        // lets BindInstallationChannelAsync apply it.
        await TestCall("test/install-channels", new { device_id = await new DeviceIdentity(store).GetAsync(), code = "store-7" });
        var installed = await SignedIn("pc-2", store);
        await installed.BindInstallationChannelAsync(installed.SessionGeneration);
        Assert.Equal("store-7", (await installed.ChannelAsync(installed.SessionGeneration, default)).GetProperty("channel_code").GetString());
    }

    [Fact]
    public async Task UsageOfOneVpnSessionCountedOnce()
    {
        var repo = await SignedIn("pc-1");
        var g = repo.SessionGeneration;
        var started = DateTimeOffset.UtcNow - TimeSpan.FromMinutes(1);
        // Both VPN reports measure elapsed time from one start and count once, keeping the total
        // within 60–65 seconds. The two 1000 ms app reports add up to 2000.
        await repo.TrackUsageAsync(vpn: true, (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds, g);
        await repo.TrackUsageAsync(vpn: true, (long)(DateTimeOffset.UtcNow - started).TotalMilliseconds, g);
        await repo.TrackUsageAsync(vpn: false, 1000, g);
        await repo.TrackUsageAsync(vpn: false, 1000, g);
        lock (State.Sync)
        {
            var usage = State.UsageByUid[repo.Current!.Uid];
            Assert.Equal(2000, usage.AppMs);
            Assert.InRange(usage.VpnMs, 60_000, 65_000);
        }
        // A 500 ms report doesn't continue the earlier session, so the server then holds two VPN
        // sessions.
        await repo.TrackUsageAsync(vpn: true, 500, g);
        lock (State.Sync) Assert.Equal(2, State.UsageByUid[repo.Current!.Uid].VpnSessions.Count);
    }

    [Fact]
    public async Task LaunchPromotionDeliveryLedger()
    {
        var repo = await SignedIn("pc-1");
        var g = repo.SessionGeneration;
        var data = await repo.PromotionsAsync();
        Assert.Equal(2, data.GetProperty("ads").GetArrayLength());
        var asset = await repo.PromotionAssetAsync(data.GetProperty("ads")[0].GetProperty("image").GetProperty("asset").GetString()!);
        // Bytes 1 to 3 of a PNG file spell "PNG", which confirms the asset reply carries the image
        // bytes.
        Assert.Equal("PNG"u8.ToArray(), asset[1..4]);
        var launch = data.GetProperty("launch")[0];
        var item = new PromotionItem(launch.GetProperty("id").GetString()!, "popup", repo.Current!.Uid, null, 720, 1080, "membership", null);

        // Recording "claimed" before any delivery throws with a recovery key that ends in the
        // item's "membership" value.
        var missing = await Assert.ThrowsAsync<PromotionStateMissingException>(() => repo.RecordLaunchDeliveryAsync(g, item, "claimed", true));
        Assert.Equal("PSM-launch-membership", missing.RecoveryKey);
        // "delivered" and "dismissed" are accepted, but a second "delivered" the same day returns
        // false. A day later, delivery and then "claimed" succeed.
        Assert.True(await repo.RecordLaunchDeliveryAsync(g, item, "delivered", false));
        Assert.True(await repo.RecordLaunchDeliveryAsync(g, item, "dismissed", false));
        Assert.False(await repo.RecordLaunchDeliveryAsync(g, item, "delivered", false));
        State.Advance(TimeSpan.FromDays(1));
        Assert.True(await repo.RecordLaunchDeliveryAsync(g, item, "delivered", false));
        Assert.True(await repo.RecordLaunchDeliveryAsync(g, item, "claimed", true));
        // Once the claim is committed, the server lists no launch items.
        repo.CommitPromotion(item);
        Assert.Equal(0, (await repo.PromotionsAsync()).GetProperty("launch").GetArrayLength());
        await repo.TrackPromotionAsync("ad-platinum", "popup", true, g);
        lock (State.Sync) Assert.Contains(State.PromotionEvents, e => e is { Id: "ad-platinum", Clicked: true });
    }

    [Fact]
    public async Task SupportFaqAndTicketWrittenOncePerKey()
    {
        var repo = await SignedIn("pc-1");
        var g = repo.SessionGeneration;
        // faqs return four items with no next cursor, messages are not empty, and a blank subject
        // fails with 1002.
        var faqs = await repo.OperationsContentAsync("faqs", null, g);
        Assert.Equal((4, null), (faqs.Items.Count, faqs.NextCursor));
        Assert.NotEmpty((await repo.OperationsContentAsync("messages", null, g)).Items);
        Assert.Equal(1002, await Code(() => repo.WriteTicketAsync(null, " ", "无法连接", "k0", g)));

        // The same key returns the same ticket id. Writing with that id adds a reply, and
        // repeating key k2 adds nothing more, leaving two messages.
        var id = await repo.WriteTicketAsync(null, "连接问题", "无法连接", "k1", g);
        Assert.Equal(id, await repo.WriteTicketAsync(null, "连接问题", "无法连接", "k1", g));
        Assert.Equal(id, await repo.WriteTicketAsync(id, "", "补充：已重启", "k2", g));
        await repo.WriteTicketAsync(id, "", "补充：已重启", "k2", g);
        var ticket = Assert.Single((await repo.TicketsAsync(null, g)).Items);
        Assert.Equal(("open", 2), (ticket.Status, ticket.Messages.Count));
        // A generation one below the current one is refused with InvalidOperationException rather
        // than an ApiException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.TicketsAsync(null, g - 1));
    }
}
