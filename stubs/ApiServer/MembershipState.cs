// Stand-in for the service's HTTP API: the billing and content state. Plans, payment channels, invite campaigns,
// promotions, assets, FAQ entries and messages come from data/catalog.json; orders, redeem codes, trials, tickets,
// usage and promotion deliveries live in memory. It answers as a billing service that takes no money: an order
// stays unpaid until a test marks it paid (TestEndpoints in MembershipEndpoints.cs), and only codes a test made redeem.
using System.Security.Cryptography;
using System.Text.Json;

namespace Gartevan.Stubs.ApiServer;

public sealed partial class ApiState
{
    public Catalog Catalog { get; } = Catalog.Load();
    public List<BillingOrder> Orders { get; } = [];
    /// <summary>Redeem codes by card number; only a test's own call adds one.</summary>
    public Dictionary<string, RedeemCode> RedeemCodes { get; } = [];
    /// <summary>Device ids (X-Device-Id) that have started a trial: one trial per device.</summary>
    public HashSet<string> TrialDevices { get; } = [];
    /// <summary>The channel each installation (device id) was downloaded from.</summary>
    public Dictionary<string, string> InstallChannels { get; } = [];
    public Dictionary<string, Usage> UsageByUid { get; } = [];
    public List<Ticket> Tickets { get; } = [];
    public Dictionary<string, Delivery> Deliveries { get; } = [];
    public List<(string Uid, string Id, string Slot, bool Clicked, DateTimeOffset At)> PromotionEvents { get; } = [];
    /// <summary>Successful replies by account, operation and Idempotency-Key, answered again for the same key.</summary>
    private readonly Dictionary<string, IResult> replays = [];

    public sealed record RedeemCode(string Number, string Secret, string Tier, int Days, int BonusDays)
    {
        public string? UsedBy { get; set; }
    }

    public sealed class Usage
    {
        public long AppMs { get; set; }
        /// <summary>Each VPN session's length by its key; a later report of the same session replaces the earlier.</summary>
        public Dictionary<string, long> VpnSessions { get; } = [];
        public long VpnMs => VpnSessions.Values.Sum();
    }

    public sealed class Ticket
    {
        public required string Id { get; init; }
        public required string Uid { get; init; }
        public required string Title { get; init; }
        public string Status { get; set; } = "open";
        public DateTimeOffset UpdatedAt { get; set; }
        public List<(string Role, string Text, DateTimeOffset At)> Messages { get; } = [];
    }

    public sealed class Delivery
    {
        public string Day { get; set; } = "";
        public int Count { get; set; }
        public bool Open { get; set; }
        public bool Claimed { get; set; }
    }

    /// <summary>Runs work once per Idempotency-Key of the account and operation; a success is answered again as it was.</summary>
    public IResult Once(Account account, HttpRequest request, string operation, Func<IResult> work)
    {
        var key = request.Headers["Idempotency-Key"].ToString();
        if (key.Length == 0) return work();
        var id = $"{account.Uid}\n{operation}\n{key}";
        if (replays.TryGetValue(id, out var done)) return done;
        var result = work();
        if (result is not IStatusCodeHttpResult { StatusCode: >= 300 }) replays[id] = result;
        return result;
    }

    /// <summary>The cheapest price per day of a tier's plans, the rate at which time of one tier converts to another.</summary>
    public decimal DailyCents(string tier) => Catalog.Plans.Where(p => p.Tier == tier).Min(p => (decimal)p.PriceCents / p.DurationDays);

    public bool IsMember(Account account) => account.ExpireAt > Now && account.Tier != "free";

    /// <summary>A bought plan: its tier takes over (time left of another tier converts into it) and its days are added.</summary>
    public void Apply(Account account, CatalogPlan plan)
    {
        var left = IsMember(account) ? account.ExpireAt!.Value - Now : TimeSpan.Zero;
        if (left > TimeSpan.Zero && account.Tier != plan.Tier) left *= (double)(DailyCents(account.Tier) / DailyCents(plan.Tier));
        account.Tier = plan.Tier;
        account.PlanId = plan.PlanId;
        account.ExpireAt = Now + left + TimeSpan.FromDays(plan.DurationDays + plan.BonusDays);
        account.DeviceLimit = Catalog.DeviceLimit(plan.Tier);
    }

    /// <summary>Adds time of a tier; a member of another tier keeps it and gets the time converted. True when converted.</summary>
    public bool Grant(Account account, string tier, TimeSpan time, out TimeSpan added)
    {
        var converted = IsMember(account) && account.Tier != tier;
        added = converted ? time * (double)(DailyCents(tier) / DailyCents(account.Tier)) : time;
        if (!converted)
        {
            if (!IsMember(account)) account.PlanId = null;
            account.Tier = tier;
            account.DeviceLimit = Catalog.DeviceLimit(tier);
        }
        account.ExpireAt = (IsMember(account) ? account.ExpireAt!.Value : Now) + added;
        return converted;
    }

    public static string RandomText(string alphabet, int length) =>
        string.Concat(Enumerable.Range(0, length).Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]));
}

public sealed partial class Account
{
    public string? ChannelCode { get; set; }
    /// <summary>Invited accounts whose reward this account has claimed.</summary>
    public HashSet<string> ClaimedInvites { get; } = [];
}

public sealed class BillingOrder
{
    public required string Id { get; init; }
    public required string Number { get; init; }
    public required string Uid { get; init; }
    public required CatalogPlan Plan { get; init; }
    public required CatalogChannel Channel { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public string Status { get; set; } = "created";
    public string? Settlement { get; set; }
    public string? Address { get; init; }
    public long AmountMicro { get; init; }
    public long? ReceivedMicro { get; set; }
    public Uri? PayUrl { get; init; }

    public bool IsOpen => Status is "created" or "pending" or "underpaid";

    /// <summary>An open order past its time expires.</summary>
    public void Settle(DateTimeOffset now) { if (IsOpen && now >= ExpiresAt) Status = "expired"; }
}

public sealed record CatalogPlan(string PlanId, string Tier, string Name, int DurationDays, long PriceCents, string Currency, int BonusDays);
public sealed record CatalogChannel(string Id, string Name, bool Enabled, long? MinimumAmountCents, string Kind, string? Rate, int? RequiredConfirmations);
public sealed record Campaign(string Id, string Title, string Body, DateTimeOffset UpdatedAt, string Link, string Category,
    DateTimeOffset? StartsAt, DateTimeOffset? EndsAt, long RewardAmount, string RewardUnit, long RewardSeconds, string RewardTier);

/// <summary>data/catalog.json, read once at start.</summary>
public sealed class Catalog
{
    private static readonly JsonSerializerOptions Snake = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    public required JsonElement Root { get; init; }
    public required IReadOnlyList<CatalogPlan> Plans { get; init; }
    public required IReadOnlyList<CatalogChannel> Channels { get; init; }
    public required IReadOnlyList<Campaign> Campaigns { get; init; }

    public int Int(string name) => Root.GetProperty(name).GetInt32();
    public int DeviceLimit(string tier) => Root.GetProperty("tiers").GetProperty(tier).GetProperty("device_limit").GetInt32();

    public static Catalog Load()
    {
        var root = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "catalog.json"))).RootElement;
        return new Catalog
        {
            Root = root,
            Plans = root.GetProperty("plans").Deserialize<List<CatalogPlan>>(Snake)!,
            Channels = root.GetProperty("channels").Deserialize<List<CatalogChannel>>(Snake)!,
            Campaigns = root.GetProperty("invite").GetProperty("campaigns").Deserialize<List<Campaign>>(Snake)!,
        };
    }
}
