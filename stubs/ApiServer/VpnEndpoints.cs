// Stand-in for the service's HTTP API: node catalogue and areas, pinning, tunnel profiles and their probe endpoints,
// speed-test batches and the speed-test endpoints themselves (HTTP download/upload/ping and a UDP echo for loss).
// Paths and codes are the ones written at the top of Gartevan.Data/src/Repositories/AccountRepository.Vpn.cs.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Gartevan.Stubs.ApiServer;

public static class VpnEndpoints
{
    public record PinBody(Pin? Pinned);
    public record ProfileRequest(bool Pinned, List<string>? ExcludedNodeIds);
    public record SpeedtestRequest(string? NodeId, string? RoutingMode);

    private static IResult VpnRefused() => ApiReplies.Error(403, 2102, "会员已到期，请续费或开始试用后连接", "membership_required");
    private static string Random(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    public static void Map(WebApplication app)
    {
        StartLossEcho(app);
        app.MapGet("/api/vpn/nodes", (HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var platinum = state.Platinum(account);
            var countries = state.Nodes.GroupBy(n => n.CountryCode).Select(g =>
            {
                var up = g.Where(n => !n.Maintenance).ToList();
                var inbound = g.Any(n => n.RouteType == "inbound_cn");
                return new
                {
                    country_code = g.Key, country_name = g.First().CountryName, route_type = inbound ? "inbound_cn" : "standard",
                    node_count = up.Count, locked = inbound && !platinum, load_level = Level(state, up), has_areas = g.Any(n => n.AreaCode is not null),
                };
            }).ToList();
            // Single servers are for pinning, which only Platinum may do.
            var nodes = (platinum ? state.Nodes : []).Select(n => new
            {
                node_id = n.Id, name = n.Name, country_code = n.CountryCode, city_name = n.City, load_pct = state.LoadPercent(n),
                load_level = ApiState.LoadLevel(n, state.LoadPercent(n)), available = !n.Maintenance && state.LoadPercent(n) < 100, area_code = n.AreaCode,
            }).ToList();
            return Results.Json(new { countries, nodes });
        }));
        app.MapGet("/api/vpn/nodes/{country}/areas", (string country, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            var nodes = state.Nodes.Where(n => n.CountryCode == country && n.AreaCode is not null).ToList();
            if (nodes.Count == 0) return ApiReplies.Error(404, 1004, "该地区暂无省份线路");
            var areas = nodes.GroupBy(n => n.AreaCode!).Select(a => new
            {
                area_code = a.Key, name = a.First().AreaName, locked = !state.Platinum(account),
                provinces = a.GroupBy(n => n.ProvinceCode!).Select(p => new
                {
                    name = p.First().ProvinceName, province_code = p.Key, node_count = p.Count(n => !n.Maintenance),
                    load_level = Level(state, p.Where(n => !n.Maintenance).ToList()),
                }).ToList(),
            }).ToList();
            return Results.Json(new { province_count = nodes.Select(n => n.ProvinceCode).Distinct().Count(), areas });
        }));
        app.MapPut("/api/vpn/pin", (PinBody body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            if (!state.Platinum(account)) return ApiReplies.Error(403, 2101, "固定线路仅限铂金会员", "platinum_required");
            if (body.Pinned is { } pin && !state.Nodes.Any(n => Within(n, pin))) return ApiReplies.Invalid("线路不存在，请刷新后重试");
            account.Pin = body.Pinned;
            account.PinnedNodeId = body.Pinned is { Scope: "node" } ? body.Pinned.NodeId : null;
            return Results.Json(state.Profile(account));
        }));
        // The pin counts only when asked for and while the account is Platinum; otherwise the least loaded ordinary
        // node is chosen, so return-to-mainland routes stay Platinum-only.
        app.MapPost("/api/vpn/profile", (ProfileRequest body, HttpRequest request, ApiState state) => state.WithSession(request, (account, session) =>
        {
            if (!state.VpnAllowed(account)) return VpnRefused();
            var pin = body.Pinned && state.Platinum(account) ? account.Pin : null;
            var node = state.Nodes
                .Where(n => !n.Maintenance && state.LoadPercent(n) < 100 && !(body.ExcludedNodeIds ?? []).Contains(n.Id))
                .Where(n => pin is null ? n.RouteType != "inbound_cn" : Within(n, pin))
                .MinBy(state.LoadPercent);
            if (node is null) return ApiReplies.Error(503, 2103, "暂无可用线路，请稍后重试", "no_node");
            foreach (var old in state.Grants.Values.Where(g => g.SessionToken == session.Token)) old.Superseded = true;
            var grant = new TunnelGrant
            {
                Handle = Random(16), Uid = account.Uid, SessionToken = session.Token, NodeId = node.Id,
                IssuedAt = state.Now, ExpiresAt = state.Now + state.ProfileLifetime,
            };
            state.Grants[grant.Handle] = grant;
            var port = request.Host.Port ?? 80;
            var probe = $"http://localhost:{port}/generate_204";
            return Results.Json(new
            {
                profile_id = grant.Handle, issued_at = grant.IssuedAt, expires_at = grant.ExpiresAt,
                node = new { node_id = node.Id, name = node.Name, country_code = node.CountryCode, country_name = node.CountryName, city_name = node.City, route_type = node.RouteType },
                outbound = new
                {
                    protocol = "vless", security = "reality", address = request.Host.Host, port = node.Port ?? port, uuid = new Guid(Convert.FromHexString(grant.Handle)),
                    flow = "xtls-rprx-vision", server_name = "localhost", public_key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), short_id = Random(4),
                },
                routing = new { mode = account.RoutingMode },
                probe = new { urls = new[] { probe }, timeout_ms = 3000, credential_grace_sec = 20 },
                health_check = new { interval_sec = 30, timeout_ms = 3000, url = $"{probe}/{grant.Handle}", rejected_threshold = 2, unreachable_threshold = 6 },
            });
        }));
        // What a node answers a probe: 204 while the profile works, 401 invalid_credential once it does not, and 404
        // not_the_issuer for a handle it never issued.
        app.MapGet("/generate_204", () => Results.NoContent());
        app.MapGet("/generate_204/{handle}", (string handle, ApiState state) =>
        {
            lock (state.Sync)
                return !state.Grants.TryGetValue(handle, out var grant) ? Results.Json(new { code = "not_the_issuer" }, statusCode: 404)
                    : state.Live(grant) ? Results.NoContent() : Results.Json(new { code = "invalid_credential" }, statusCode: 401);
        });

        // A test through the VPN uses its node's server (and needs VPN access); a local test gets every ordinary node's.
        app.MapPost("/api/speedtest/servers", (SpeedtestRequest body, HttpRequest request, ApiState state) => state.WithSession(request, (account, _) =>
        {
            List<Node> sites;
            if (body.NodeId is { } nodeId)
            {
                if (!state.VpnAllowed(account)) return VpnRefused();
                sites = state.Nodes.Where(n => n.Id == nodeId).ToList();
                if (sites.Count == 0) return ApiReplies.Error(404, 1004, "线路不存在，请刷新后重试");
            }
            else sites = state.Nodes.Where(n => n.RouteType != "inbound_cn" && !n.Maintenance).ToList();
            var grant = new SpeedtestGrant { Token = Random(24), UdpKey = Random(16), ExpiresAt = state.Now + state.SpeedtestLifetime, MaxBytes = state.SpeedtestMaxBytes };
            state.Speedtests[grant.Token] = grant;
            var origin = $"http://{request.Host}/speedtest";
            return Results.Json(new
            {
                download_seconds = state.SpeedtestDownloadSeconds, upload_seconds = state.SpeedtestUploadSeconds, max_bytes = grant.MaxBytes,
                loss_packets = state.SpeedtestLossPackets, expires_at = grant.ExpiresAt,
                servers = sites.Select(n => new
                {
                    id = n.Id, name = n.Name, region = n.City, country_code = n.CountryCode, download_url = origin + "/download",
                    upload_url = origin + "/upload", ping_url = origin + "/ping", token = grant.Token,
                    udp_host = request.Host.Host, udp_port = state.LossPort, udp_key = grant.UdpKey,
                }).ToList(),
            });
        }));
        app.MapGet("/speedtest/ping", (HttpRequest request, ApiState state) =>
        {
            lock (state.Sync) return Grant(request, state) is null ? TokenRefused() : Results.NoContent();
        });
        // Never more than the batch's bytes left, download and upload together.
        app.MapGet("/speedtest/download", (long bytes, HttpRequest request, ApiState state) =>
        {
            long allowed;
            lock (state.Sync)
            {
                if (Grant(request, state) is not { } grant) return TokenRefused();
                allowed = Math.Clamp(bytes, 0, grant.MaxBytes - grant.Used);
                grant.Used += allowed;
            }
            return Results.Stream(async body =>
            {
                var buffer = RandomNumberGenerator.GetBytes(81920);
                for (var left = allowed; left > 0; left -= Math.Min(left, buffer.Length))
                    await body.WriteAsync(buffer.AsMemory(0, (int)Math.Min(left, buffer.Length)));
            }, "application/octet-stream");
        });
        app.MapPost("/speedtest/upload", async (HttpRequest request, ApiState state) =>
        {
            SpeedtestGrant? grant;
            lock (state.Sync) grant = Grant(request, state);
            if (grant is null) return TokenRefused();
            var buffer = new byte[81920];
            long received = 0;
            try
            {
                int read;
                while ((read = await request.Body.ReadAsync(buffer, request.HttpContext.RequestAborted)) > 0)
                {
                    received += read;
                    lock (state.Sync)
                    {
                        if (grant.Used + read > grant.MaxBytes) return ApiReplies.Error(413, 1002, "测速流量已用尽", "budget");
                        grant.Used += read;
                    }
                }
            }
            catch (Exception e) when (e is IOException or OperationCanceledException) { return Results.Empty; }
            return Results.Json(new { received });
        });
    }

    private static bool Within(Node node, Pin pin) => pin.Scope switch
    {
        "node" => node.Id == pin.NodeId,
        "country" => node.CountryCode == pin.CountryCode,
        "province" => node.CountryCode == pin.CountryCode && node.ProvinceCode == pin.ProvinceCode,
        _ => false,
    };

    private static string Level(ApiState state, List<Node> up) =>
        up.Count == 0 ? "maintenance" : up.Select(n => ApiState.LoadLevel(n, state.LoadPercent(n))).MinBy(Rank)!;

    private static int Rank(string level) => Array.IndexOf(["light", "normal", "busy", "full", "maintenance"], level);

    private static SpeedtestGrant? Grant(HttpRequest request, ApiState state)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) && state.Speedtests.TryGetValue(header[7..], out var grant)
            && grant.ExpiresAt > state.Now ? grant : null;
    }

    private static IResult TokenRefused() => ApiReplies.Error(401, 1001, "测速参数已经过期");

    /// <summary>Echoes each valid loss packet on a loopback UDP port until the host stops.</summary>
    private static void StartLossEcho(WebApplication app)
    {
        var state = app.Services.GetRequiredService<ApiState>();
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        state.LossPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var stopping = app.Lifetime.ApplicationStopping;
        _ = Task.Run(async () =>
        {
            using var _ = udp;
            while (!stopping.IsCancellationRequested)
            {
                try
                {
                    var packet = await udp.ReceiveAsync(stopping);
                    if (state.LossPacketValid(packet.Buffer)) await udp.SendAsync(packet.Buffer, packet.RemoteEndPoint, stopping);
                }
                catch (OperationCanceledException) { break; }
                catch (SocketException) { }
            }
        });
    }
}
