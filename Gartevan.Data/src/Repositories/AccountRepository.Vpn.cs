using System.Text.Json;
using Gartevan.Data.Network;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Repositories;

/// <summary>
/// The VPN's calls: node catalogue and areas, pinning, tunnel profiles and speed-test servers. All are made in the
/// session's name (refused while a deletion is pending). Wire, beyond the rules at the top of ApiClient:
///   GET  api/vpn/nodes                       {"countries": [...], "nodes": [...]} (nodes only for Platinum)
///   GET  api/vpn/nodes/{country}/areas       {"province_count", "areas": [{"area_code", "name", "locked", "provinces": [...]}]}
///   PUT  api/vpn/pin                         {"pinned": {"scope", "node_id", "country_code", "province_code"}} or {} for
///                                            automatic; answers the profile
///   POST api/vpn/profile                     {"pinned", "excluded_node_ids"}; answers the tunnel profile
///   POST api/speedtest/servers               {"node_id", "routing_mode"}; answers a SpeedtestBatch
/// Codes: 2101 Platinum only (pinning, return-to-mainland routes), 2102 VPN needs a membership or an active trial,
/// 2103 no node is available.
/// </summary>
public sealed partial class AccountRepository
{
    public Task<JsonElement> NodeCatalogAsync() =>
        SessionSendAsync(HttpMethod.Get, "/api/vpn/nodes", null, SessionGeneration, null, default);

    public Task<JsonElement> NodeAreasAsync(string countryCode) =>
        SessionSendAsync(HttpMethod.Get, $"/api/vpn/nodes/{Uri.EscapeDataString(countryCode)}/areas", null, SessionGeneration, null, default);

    /// <summary>Pins a country, province or node (null: automatic) and takes the profile the service answers.</summary>
    public async Task PinAsync(PinnedScope? scope, int sessionGeneration)
    {
        var reply = await SessionSendAsync(HttpMethod.Put, "/api/vpn/pin", new PinRequest(scope), sessionGeneration, null, default);
        ApplyProfile(reply, sessionGeneration);
    }

    /// <summary>A tunnel profile for a node other than <paramref name="excludedNodeIds"/>; within the pin when <paramref name="pinned"/>.</summary>
    public Task<JsonElement> TunnelProfileAsync(bool pinned, IReadOnlyCollection<string> excludedNodeIds, CancellationToken ct) =>
        SessionSendAsync(HttpMethod.Post, "/api/vpn/profile", new { pinned, excluded_node_ids = excludedNodeIds }, SessionGeneration, null, ct);

    /// <summary>Speed-test servers for a test through <paramref name="nodeId"/> (null: the local network).</summary>
    public async Task<SpeedtestBatch> SpeedtestServersAsync(string? nodeId, string routingMode, int sessionGeneration, CancellationToken ct) =>
        ApiJson.Read<SpeedtestBatch>(await SessionSendAsync(HttpMethod.Post, "/api/speedtest/servers",
            new { node_id = nodeId, routing_mode = routingMode }, sessionGeneration, null, ct));

    private sealed record PinRequest(PinnedScope? Pinned);
}
