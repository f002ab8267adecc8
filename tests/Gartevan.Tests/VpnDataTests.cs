/*
 * Integration tests that start an in-process stub API server and a stub tunnel service on a named
 * pipe, then drive the account repository, the tunnel pipe client and the speed-test transport
 * against them. Each test creates its account by writing directly into the server's shared state,
 * then logs in through the real API client. Pipe tests send commands such as connect, status and
 * probe, and check either the JSON reply or the code of the exception thrown. xUnit calls
 * InitializeAsync before each test and DisposeAsync after it, so no server or service outlives its
 * test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Gartevan.Stubs.ApiServer;
using Gartevan.Stubs.TunnelService;

namespace Gartevan.Tests;

/// <summary>The VPN's data: the repository's node, pin, profile and speed-test calls, the tunnel pipe and the speed test.</summary>
public sealed partial class VpnDataTests : IAsyncLifetime
{
    /// <summary>
    /// A new random twelve-hex-character suffix per test-class instance, so each test's service
    /// listens on its own pipe.
    /// </summary>
    private readonly string pipeName = "gartevan-test-" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs, hence the null-forgiving initializer.
    /// </summary>
    private RunningApiServer server = null!;
    private RunningTunnelService service = null!;
    private ApiState State => server.State;

    public async Task InitializeAsync()
    {
        server = await ApiServerHost.StartAsync();
        service = TunnelServiceHost.Start(pipeName);
    }

    public async Task DisposeAsync()
    {
        // Stops the two hosts in the reverse order of their start.
        await service.DisposeAsync();
        await server.DisposeAsync();
    }

    /// <summary>
    /// Points the client at a service executable beside the test binaries. Without a name it uses
    /// the stub's pipe; any other name reaches no listener, which the not_installed case relies on.
    /// </summary>
    private TunnelPipeClient Pipe(string? name = null) => new(Path.Combine(AppContext.BaseDirectory, "GartevanService.exe"), name ?? pipeName);

    /// <summary>A signed-in account of the tier, a member for 30 days unless <paramref name="member"/> is false (then the trial is open).</summary>
    private async Task<AccountRepository> SignedIn(string tier, bool member = true)
    {
        Account account;
        // Account fields are set while holding the state's own lock object.
        lock (State.Sync)
        {
            // Members get an expiry 30 days out and no trial; non-members get a null expiry and an
            // open trial.
            account = State.NewAccount(trialEligible: !member);
            account.Email = account.Uid + "@example.com";
            // Hashed with the account's uid and the same password that the login below sends.
            account.PasswordHash = ApiState.Hash(account.Uid, "secret123");
            account.Tier = tier;
            account.ExpireAt = member ? State.Now.AddDays(30) : null;
        }
        // Each sign-in builds its own store, identity and client, so the vip and platinum
        // repositories in one test are separate instances.
        var store = new MemorySecureStore();
        var identity = new DeviceIdentity(store);
        var repo = new AccountRepository(new ApiClient(server.BaseAddress, identity, "1.0.0", "1"), identity, store);
        await repo.LoginAsync(account.Email, "secret123", default);
        return repo;
    }

    /// <summary>
    /// The profile plus a local expiry one hour ahead, written in round-trip ISO 8601 form.
    /// </summary>
    private static object ConnectPayload(JsonElement profile) =>
        new { profile, local_expires_at = DateTimeOffset.UtcNow.AddHours(1).ToString("O") };

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port. Stopping the listener leaves that port
    /// most likely closed, so connecting to it is refused.
    /// </summary>
    private static int ClosedPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task ConnectStatusAndDisconnectThroughThePipe()
    {
        var repo = await SignedIn("vip");
        var pipe = Pipe();
        var version = await pipe.SendAsync("version");
        Assert.Equal("gartevan-service", version.GetProperty("service").GetString());
        Assert.Equal(1, version.GetProperty("ipc_version").GetInt32());
        Assert.False(version.GetProperty("dev_peer_compiled").GetBoolean());

        var profile = await repo.TunnelProfileAsync(false, [], default);
        await pipe.SendAsync("connect", ConnectPayload(profile));
        var tunnel = (await pipe.SendAsync("status")).GetProperty("tunnel");
        Assert.Equal("connected", tunnel.GetProperty("state").GetString());
        Assert.Equal(profile.GetProperty("node").GetProperty("node_id").GetString(), tunnel.GetProperty("node_id").GetString());

        await pipe.SendAsync("disconnect");
        // A second disconnect while already idle must not throw, and the state stays idle.
        await pipe.SendAsync("disconnect");
        Assert.Equal("idle", (await pipe.SendAsync("status")).GetProperty("tunnel").GetProperty("state").GetString());
    }

    [Fact]
    public async Task ProbesAreClassedByWhatTheUrlAnswers()
    {
        var repo = await SignedIn("vip");
        var pipe = Pipe();
        var profile = await repo.TunnelProfileAsync(false, [], default);
        await pipe.SendAsync("connect", ConnectPayload(profile));
        async Task<string?> Probe(string url) => (await pipe.SendAsync("probe", new { url, timeout_ms = 3000 })).GetProperty("class").GetString();

        Assert.Equal("success", await Probe(profile.GetProperty("probe").GetProperty("urls")[0].GetString()!));
        var health = profile.GetProperty("health_check").GetProperty("url").GetString()!;
        Assert.StartsWith("http://localhost:", health);
        Assert.Equal("success", await Probe(health));
        // Replacing the last path segment with /unknown still gives success, so the class depends
        // on what the server answers, not on the path.
        Assert.Equal("success", await Probe(health[..health.LastIndexOf('/')] + "/unknown"));
        // A newer profile for the same session supersedes the old credential.
        await repo.TunnelProfileAsync(false, [], default);
        // Fetching a newer profile makes the connected tunnel's credential stale, and the same
        // health URL is now rejected.
        Assert.Equal("rejected", await Probe(health));
        Assert.Equal("unreachable", await Probe($"http://localhost:{ClosedPort()}/generate_204"));
    }

    [Fact]
    public async Task ServiceErrorsRaiseTheirCode()
    {
        var repo = await SignedIn("vip");
        var pipe = Pipe();
        var profile = await repo.TunnelProfileAsync(false, [], default);
        var unreachable = JsonNode.Parse(profile.GetRawText())!;
        // A mutable copy of the profile whose outbound port is refused, so connect fails with
        // tunnel_failed.
        unreachable["outbound"]!["port"] = ClosedPort();
        var failed = await Assert.ThrowsAsync<TunnelServiceException>(() =>
            pipe.SendAsync("connect", ConnectPayload(JsonSerializer.SerializeToElement(unreachable))));
        Assert.Equal("tunnel_failed", failed.Code);

        await pipe.SendAsync("connect", ConnectPayload(profile));
        // A second connect while one is already up is refused with busy.
        var busy = await Assert.ThrowsAsync<TunnelServiceException>(() => pipe.SendAsync("connect", ConnectPayload(profile)));
        Assert.Equal("busy", busy.Code);

        // A pipe name that nobody serves maps to not_installed.
        var missing = await Assert.ThrowsAsync<TunnelServiceException>(() => Pipe("gartevan-absent-" + Guid.NewGuid().ToString("N")[..8]).SendAsync("version"));
        Assert.Equal("not_installed", missing.Code);
    }

    [Fact]
    public async Task PinningAndReturnRoutesArePlatinumOnly()
    {
        var vip = await SignedIn("vip");
        var catalog = await vip.NodeCatalogAsync();
        // The vip catalog lists no nodes, and CN is marked locked. Pinning is refused with 2101,
        // and four profile requests never return an inbound_cn route.
        Assert.Empty(catalog.GetProperty("nodes").EnumerateArray());
        Assert.True(catalog.GetProperty("countries").EnumerateArray().Single(c => c.GetProperty("country_code").GetString() == "CN").GetProperty("locked").GetBoolean());
        var refused = await Assert.ThrowsAsync<ApiException>(() => vip.PinAsync(new PinnedScope("country", null, "JP", null), vip.SessionGeneration));
        Assert.Equal(2101, refused.Code);
        for (var i = 0; i < 4; i++)
            Assert.NotEqual("inbound_cn", (await vip.TunnelProfileAsync(true, [], default)).GetProperty("node").GetProperty("route_type").GetString());

        var platinum = await SignedIn("platinum");
        Assert.NotEmpty((await platinum.NodeCatalogAsync()).GetProperty("nodes").EnumerateArray());
        var areas = await platinum.NodeAreasAsync("CN");
        // Platinum sees three CN provinces. Pinning SH yields node cn-sh-1 on an inbound_cn route.
        Assert.Equal(3, areas.GetProperty("province_count").GetInt32());
        await platinum.PinAsync(new PinnedScope("province", null, "CN", "SH"), platinum.SessionGeneration);
        Assert.Equal("SH", platinum.Current!.Pinned?.ProvinceCode);
        var node = (await platinum.TunnelProfileAsync(true, [], default)).GetProperty("node");
        Assert.Equal(("cn-sh-1", "inbound_cn"), (node.GetProperty("node_id").GetString(), node.GetProperty("route_type").GetString()));
        // Excluding the only node in the pinned province leaves nothing to pick, which gives 2103.
        // Pinning null then clears the scope.
        var none = await Assert.ThrowsAsync<ApiException>(() => platinum.TunnelProfileAsync(true, ["cn-sh-1"], default));
        Assert.Equal(2103, none.Code);
        await platinum.PinAsync(null, platinum.SessionGeneration);
        Assert.Null(platinum.Current!.Pinned);
    }

    [Fact]
    public async Task ProfilesSkipExcludedNodesAndNeedMembership()
    {
        var repo = await SignedIn("vip");
        // With these four nodes excluded, sg-1 is the node the profile is expected to pick.
        string[] excluded = ["hk-1", "jp-1", "jp-2", "us-1"];
        Assert.Equal("sg-1", (await repo.TunnelProfileAsync(false, excluded, default)).GetProperty("node").GetProperty("node_id").GetString());

        // A member flag of false leaves ExpireAt null, so the profile request fails with 2102.
        var lapsed = await SignedIn("vip", member: false);
        var error = await Assert.ThrowsAsync<ApiException>(() => lapsed.TunnelProfileAsync(false, [], default));
        Assert.Equal(2102, error.Code);
    }

    [Fact]
    public async Task SpeedtestMeasuresWithinTheBatchLimits()
    {
        var repo = await SignedIn("vip");
        (State.SpeedtestDownloadSeconds, State.SpeedtestUploadSeconds, State.SpeedtestMaxBytes, State.SpeedtestLossPackets) = (1, 1, 24_000_000, 20);
        var batch = await repo.SpeedtestServersAsync(null, "rule", repo.SessionGeneration, default);
        var stages = new List<SpeedtestStage>();
        // The transport reads time from the API client's clock. The second transport below uses a
        // clock one second past the batch expiry, which must throw.
        using var transport = new SpeedtestTransport(null, () => repo.Client.Now);
        var result = await transport.RunAsync(batch, false, p => { lock (stages) stages.Add(p.Stage); }, default);

        Assert.InRange(result.TransferredBytes, 1, batch.MaxBytes);
        Assert.True(result.DownloadMbps > 0 && result.LatencyMs > 0);
        // Upload may be missing only when the download figure is flagged as a lower bound.
        Assert.True(result.UploadMbps is not null || result.DownloadLowerBound);
        Assert.Equal(0, result.LossPercent);
        // The first two progress stages must be SelectingServer, then SelectedServer.
        Assert.Equal([SpeedtestStage.SelectingServer, SpeedtestStage.SelectedServer], stages.Take(2));
        Assert.Contains(SpeedtestStage.Loss, stages);
        // The server-side record of the single speed test must not exceed the batch byte cap.
        Assert.True(State.Speedtests.Values.Single().Used <= batch.MaxBytes);

        using var late = new SpeedtestTransport(null, () => batch.ExpiresAt.AddSeconds(1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => late.RunAsync(batch, false, _ => { }, default));
    }
}
