// Stand-in for the service's HTTP API: the VPN's state (nodes, pins, issued tunnel profiles, speed-test batches).
using System.Security.Cryptography;
using System.Text;

namespace Gartevan.Stubs.ApiServer;

public sealed partial class ApiState
{
    /// <summary>The nodes this stand-in offers; every one is reached at the stand-in's own loopback address.</summary>
    public List<Node> Nodes { get; } =
    [
        new("hk-1", "香港 01", "HK", "香港", "香港"),
        new("jp-1", "东京 01", "JP", "日本", "东京"),
        new("jp-2", "大阪 01", "JP", "日本", "大阪"),
        new("us-1", "洛杉矶 01", "US", "美国", "洛杉矶"),
        new("sg-1", "新加坡 01", "SG", "新加坡", "新加坡"),
        new("cn-gd-1", "广州 01", "CN", "中国大陆", "广州", "inbound_cn", "south", "华南", "GD", "广东"),
        new("cn-sh-1", "上海 01", "CN", "中国大陆", "上海", "inbound_cn", "east", "华东", "SH", "上海"),
        new("cn-bj-1", "北京 01", "CN", "中国大陆", "北京", "inbound_cn", "north", "华北", "BJ", "北京"),
    ];

    /// <summary>Every tunnel profile issued, by its handle (the probe URL's last segment).</summary>
    public Dictionary<string, TunnelGrant> Grants { get; } = [];
    public TimeSpan ProfileLifetime { get; set; } = TimeSpan.FromHours(2);

    public int SpeedtestDownloadSeconds { get; set; } = 10;
    public int SpeedtestUploadSeconds { get; set; } = 10;
    public long SpeedtestMaxBytes { get; set; } = 250_000_000;
    public int SpeedtestLossPackets { get; set; } = 50;
    public TimeSpan SpeedtestLifetime { get; set; } = TimeSpan.FromMinutes(5);
    /// <summary>Speed-test batches by token.</summary>
    public Dictionary<string, SpeedtestGrant> Speedtests { get; } = [];
    /// <summary>The UDP port that echoes loss packets (set when the endpoints are mapped).</summary>
    public int LossPort { get; set; }

    public bool Platinum(Account account) => account.Tier == "platinum" && account.ExpireAt > Now;

    /// <summary>A membership, or a trial still running with traffic left.</summary>
    public bool VpnAllowed(Account account) =>
        account.Status == "active" && (account.ExpireAt > Now
            || account.TrialStatus == "active" && account.TrialExpiresAt > Now && !(account.VpnLimit is { } limit && account.VpnUsed >= limit));

    /// <summary>A profile still works while it is the newest of its session, unexpired, and the account may use the VPN.</summary>
    public bool Live(TunnelGrant grant) =>
        !grant.Superseded && grant.ExpiresAt > Now && Sessions.TryGetValue(grant.SessionToken, out var session) && !session.Revoked
        && Accounts.TryGetValue(grant.Uid, out var account) && !account.Deleted && VpnAllowed(account);

    /// <summary>Live profiles on a node against its capacity, in percent.</summary>
    public int LoadPercent(Node node) =>
        Math.Min(100, Grants.Values.Count(g => g.NodeId == node.Id && Live(g)) * 100 / node.Capacity);

    public static string LoadLevel(Node node, int load) =>
        node.Maintenance ? "maintenance" : load >= 100 ? "full" : load >= 70 ? "busy" : load >= 30 ? "normal" : "light";

    /// <summary>Answers a valid loss packet (see SpeedtestTransport) of a live batch: true when it is to be echoed.</summary>
    public bool LossPacketValid(byte[] packet)
    {
        if (packet.Length != 32) return false;
        lock (Sync)
            foreach (var grant in Speedtests.Values.Where(g => g.ExpiresAt > Now))
            {
                var key = Encoding.UTF8.GetBytes(grant.UdpKey);
                if (!SHA256.HashData(key).AsSpan(0, 8).SequenceEqual(packet.AsSpan(0, 8))) continue;
                return CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, packet.AsSpan(8, 8)).AsSpan(0, 16), packet.AsSpan(16, 16));
            }
        return false;
    }
}

public sealed record Node(string Id, string Name, string CountryCode, string CountryName, string City,
    string RouteType = "standard", string? AreaCode = null, string? AreaName = null, string? ProvinceCode = null, string? ProvinceName = null)
{
    public int Capacity { get; init; } = 100;
    public bool Maintenance { get; set; }
    /// <summary>The port the node is reached at instead of the stand-in's own (a closed one takes the node down).</summary>
    public int? Port { get; set; }
}

/// <summary>The pinned route, as the profile answers it.</summary>
public sealed record Pin(string Scope, string? NodeId, string? CountryCode, string? ProvinceCode);

public sealed class TunnelGrant
{
    public required string Handle { get; init; }
    public required string Uid { get; init; }
    public required string SessionToken { get; init; }
    public required string NodeId { get; init; }
    public DateTimeOffset IssuedAt { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public bool Superseded { get; set; }
}

public sealed class SpeedtestGrant
{
    public required string Token { get; init; }
    public required string UdpKey { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }
    public long MaxBytes { get; init; }
    /// <summary>Bytes downloaded and uploaded so far; the endpoints stop at MaxBytes.</summary>
    public long Used { get; set; }
}

public sealed partial class Account
{
    public Pin? Pin { get; set; }
    /// <summary>"rule" or "global", as the tunnel profile's routing.mode.</summary>
    public string RoutingMode { get; set; } = "rule";
}
