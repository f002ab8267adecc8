#pragma warning disable CS1591
using System.Text.Json;
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;

namespace Gartevan;

internal sealed class VpnController
{
    private readonly ITunnelService pipe;
    private readonly Func<AccountRepository?> account;
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Guards PollAsync against overlapping runs; it is set on entry and cleared in the finally
    /// block.
    /// </summary>
    private bool polling;
    /// <summary>
    /// Set only by BeginUpdateMaintenance and cleared only when its lease is disposed. While set,
    /// connect, disconnect and poll refuse to start, and EnsureSessionCurrent aborts a connect
    /// already in progress.
    /// </summary>
    private bool updateMaintenance;
    /// <summary>
    /// Holds ConnectAsync's linked token source while a connect runs, so BeginUpdateMaintenance can
    /// cancel it; it is null at all other times.
    /// </summary>
    private CancellationTokenSource? connectingCancellation;
    /// <summary>
    /// ConnectAsync and DisconnectAsync each replace this with a fresh source and complete it in
    /// their finally blocks, so ConfirmDisconnectedForUpdateAsync can await the latest operation.
    /// RunContinuationsAsynchronously keeps that waiter from running inline inside the finally.
    /// </summary>
    private TaskCompletionSource? activeOperation;
    /// <summary>
    /// PollAsync's counterpart to activeOperation; it is completed in PollAsync's finally block.
    /// </summary>
    private TaskCompletionSource? activePoll;
    /// <summary>
    /// Zero disables health probes in PollAsync. ConfigureHealth resets it to zero before reading
    /// the profile, so a profile without health_check turns probing off.
    /// </summary>
    private int healthInterval;
    private int healthTimeout;
    private string healthUrl;
    private TunnelHealthState health;
    /// <summary>
    /// This is the UtcNow time at or after which PollAsync sends the next health probe.
    /// </summary>
    private DateTimeOffset nextHealth;

    public VpnController(ITunnelService pipe, Func<AccountRepository?> account, Func<DateTimeOffset> now)
    { this.pipe = pipe; this.account = account; this.now = now; StatusConfirmed = true; RoutingMode = "rule"; healthUrl = "http://health.node.invalid/generate_204"; health = new(2, 6); }
    public bool Connected { get; private set; }
    public bool Busy { get; private set; }
    public bool StatusConfirmed { get; private set; }
    public DateTimeOffset? Since { get; private set; }
    public string? Notice { get; private set; }
    public string? NodeName { get; private set; }
    public bool NodeNameIsLocalFallback { get; private set; }
    public string? NodeId { get; private set; }
    public string RoutingMode { get; private set; }
    public event Action? Changed;

    public bool UpdateMaintenance => updateMaintenance;

    /// <summary>
    /// ConnectAsync verifies the service version, fetches a profile, sends connect and probes the
    /// tunnel. If the probe fails, it disconnects and retries with that node excluded. After each
    /// await, EnsureSessionCurrent checks that the account has not changed underneath.
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancellationToken = default)
    {
        if (updateMaintenance) throw new InvalidOperationException("更新期间不能连接VPN。");
        // A second call while busy or connected returns without error instead of starting another
        // connect.
        if (Busy || Connected) return;
        var repo = account() ?? throw new InvalidOperationException("Sign in first.");
        _ = repo.Current ?? throw new InvalidOperationException("Sign in first.");
        // The session generation and UID are captured once, so every later EnsureSessionCurrent
        // compares against the account that started the connect.
        var session = repo.SessionGeneration;
        var uid = repo.Current.Uid;
        var pinned = repo.Current.Subscription.CanPinNode && repo.Current.Pinned is not null;
        activeOperation = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Busy = true;
        Notice = "正在连接…";
        // The linked source ends the connect after 60 seconds or when the caller cancels.
        // BeginUpdateMaintenance can also cancel it through connectingCancellation.
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var connecting = false;
        try
        {
            connectingCancellation = operation;
            operation.CancelAfter(TimeSpan.FromSeconds(60));
            Changed?.Invoke();
            var ct = operation.Token;
            EnsureSessionCurrent(repo, session, uid);
            ct.ThrowIfCancellationRequested();
            var version = await pipe.SendAsync("version", cancellationToken: ct);
            EnsureSessionCurrent(repo, session, uid);
            ct.ThrowIfCancellationRequested();
            if (version.GetProperty("service").GetString() != "gartevan-service" || version.GetProperty("ipc_version").GetInt32() != 1 || version.GetProperty("dev_peer_compiled").GetBoolean()) throw new InvalidDataException("Tunnel service does not match this app.");
            if (!repo.Current.Subscription.IsMember && repo.Current.Trial.Status == "not_started")
                await repo.StartTrialAsync(ct);
            List<string> excluded = [];
            // A pinned node gets a single attempt. Otherwise up to three profiles are requested,
            // each excluding the node IDs that failed so far.
            var maximum = pinned ? 1 : 3;
            for (var attempt = 0; attempt < maximum; attempt++)
            {
                var profile = await repo.TunnelProfileAsync(pinned, excluded, ct);
                EnsureSessionCurrent(repo, session, uid);
                ct.ThrowIfCancellationRequested();
                // Lifetime is measured against now(), then re-based onto UtcNow for
                // local_expires_at. For example, expires_at 10:05 with now() at 10:00 gives five
                // minutes, so the service receives UtcNow plus five minutes.
                var lifetime = profile.GetProperty("expires_at").GetDateTimeOffset() - now();
                if (lifetime <= TimeSpan.Zero) throw new InvalidDataException("Tunnel profile expired.");
                var node = profile.GetProperty("node");
                // This throws InvalidOperationException outside the inner try, so it ends the
                // whole connect instead of moving on to another node.
                if (node.TryGetProperty("route_type", out var route) && route.GetString() == "inbound_cn" && repo.Current?.Subscription.CanUseInboundChina != true) throw new InvalidOperationException("回国专线仅限铂金会员。");
                var nodeId = node.GetProperty("node_id").GetString() ?? throw new InvalidDataException("Missing node ID.");
                try
                {
                    EnsureSessionCurrent(repo, session, uid);
                    // This is set before connect is sent, so any later failure makes the outer
                    // catch send a cleanup disconnect.
                    connecting = true;
                    await pipe.SendAsync("connect", new { profile, local_expires_at = (DateTimeOffset.UtcNow + lifetime).ToString("O") }, ct);
                    var reached = await ProbeAsync(profile, ct);
                    if (!reached)
                    {
                        // An unreachable node is disconnected and excluded before the next
                        // attempt. If this disconnect throws, the outer catch handles it.
                        await pipe.SendAsync("disconnect", cancellationToken: ct);
                        excluded.Add(nodeId);
                        continue;
                    }
                    EnsureSessionCurrent(repo, session, uid);
                    Connected = true;
                    StatusConfirmed = true;
                    Since = DateTimeOffset.UtcNow;
                    Notice = null;
                    ConfigureHealth(profile);
                    NodeId = nodeId;
                    // Only an exact "global" value selects global routing; a missing or different
                    // value falls back to "rule".
                    RoutingMode = profile.TryGetProperty("routing", out var routing) && routing.TryGetProperty("mode", out var mode) && mode.GetString() == "global" ? "global" : "rule";
                    // When country_name is missing or not a string, a local fallback label is
                    // shown and this flag records that.
                    NodeNameIsLocalFallback = !node.TryGetProperty("country_name", out var nodeCountry) || nodeCountry.ValueKind != JsonValueKind.String;
                    NodeName = NodeNameIsLocalFallback ? "自动匹配线路" : nodeCountry.GetString();
                    return;
                }
                catch (TunnelServiceException ex) when (ex.Code == "tunnel_failed")
                {
                    // A tunnel_failed error excludes the node and continues the loop without
                    // sending a disconnect.
                    excluded.Add(nodeId);
                }
            }
            // Reached when every attempt either failed the probe or hit tunnel_failed.
            throw new IOException("No reachable tunnel node.");
        }
        catch (Exception ex)
        {
            // The cleanup disconnect is skipped for busy and peer_rejected errors. It uses
            // CancellationToken.None so it still runs after a timeout or cancellation, and any
            // failure from it is swallowed so the original exception is the one rethrown.
            if (connecting && ex is not TunnelServiceException { Code: "busy" or "peer_rejected" })
                try { await pipe.SendAsync("disconnect", cancellationToken: CancellationToken.None); }
                catch (Exception) { }
            // StatusConfirmed is left unchanged here, unlike the disconnect paths.
            Connected = false; Since = null; NodeId = null; NodeName = null; RoutingMode = "rule"; Notice = "连接未成功，请检查网络后重试。";
            throw;
        }
        finally { connectingCancellation = null; Busy = false; activeOperation?.TrySetResult(); Changed?.Invoke(); }
    }
    /// <summary>
    /// This throws if maintenance has begun, the session generation has changed, or the current UID
    /// differs. A signed-out account counts as a differing UID because Current is null.
    /// </summary>
    private void EnsureSessionCurrent(AccountRepository repo, int session, string uid)
    { if (updateMaintenance || repo.SessionGeneration != session || repo.Current?.Uid != uid) throw new InvalidOperationException("账号已退出或切换，请重新连接。"); }
    /// <summary>
    /// Each round tries the URLs in order and returns true on the first success. If any URL
    /// answered "rejected" and fewer than grace seconds have passed since issued_at, it waits two
    /// seconds and retries. With no rejection, or once the grace is spent, it returns false.
    /// </summary>
    private async Task<bool> ProbeAsync(JsonElement profile, CancellationToken cancellationToken)
    {
        var urls = new[] { "http://cp.cloudflare.com/generate_204", "http://www.gstatic.com/generate_204" };
        var timeout = 3000;
        var grace = 20;
        if (profile.TryGetProperty("probe", out var settings) && settings.ValueKind == JsonValueKind.Object)
        {
            if (settings.TryGetProperty("urls", out var configured) && configured.ValueKind == JsonValueKind.Array)
            {
                var candidates = configured.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() : null).ToArray();
                // Configured URLs replace the defaults only if there are one to four of them and
                // all pass AllowedProbe. A single bad entry keeps the defaults.
                if (candidates.Length is >= 1 and <= 4 && candidates.All(AllowedProbe))
                    urls = candidates.Select(x => x!).ToArray();
            }
            if (settings.TryGetProperty("timeout_ms", out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var configuredTimeout) && configuredTimeout is >= 1000 and <= 30000)
                timeout = configuredTimeout;
            if (settings.TryGetProperty("credential_grace_sec", out var graceValue) && graceValue.ValueKind == JsonValueKind.Number && graceValue.TryGetInt32(out var configuredGrace) && configuredGrace is >= 0 and <= 60)
                grace = configuredGrace;
        }
        var issued = profile.GetProperty("issued_at").GetDateTimeOffset();
        while (true)
        {
            var rejected = false;
            foreach (var url in urls)
            {
                var response = await pipe.SendAsync("probe", new { url, timeout_ms = timeout }, cancellationToken);
                var verdict = response.GetProperty("class").GetString();
                if (verdict == "success") return true;
                rejected |= verdict == "rejected";
            }
            if (!rejected || now() - issued >= TimeSpan.FromSeconds(grace)) return false;
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
        }
    }
    /// <summary>
    /// This accepts only absolute http URLs of at most 2048 characters with a DNS host name, no
    /// user info and no fragment. IP-literal hosts are rejected.
    /// </summary>
    private static bool AllowedProbe(string? value) => value is not null && value.Length <= 2048 && Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "http" && uri.HostNameType == UriHostNameType.Dns && uri.UserInfo == "" && uri.Fragment == "";
    /// <summary>
    /// Without a health_check object, this returns after zeroing the interval and keeps the
    /// previous timeout, URL and thresholds. Otherwise every value is range-checked and then
    /// ResetHealth schedules the first probe.
    /// </summary>
    private void ConfigureHealth(JsonElement profile)
    {
        healthInterval = 0;
        if (!profile.TryGetProperty("health_check", out var settings) || settings.ValueKind != JsonValueKind.Object) return;
        healthInterval = Setting(settings, "interval_sec", 30, x => x == 0 || x is >= 15 and <= 600);
        healthTimeout = Setting(settings, "timeout_ms", 3000, x => x is >= 1000 and <= 10000);
        // The timeout must stay under half the interval. For example, an interval of 15 allows up
        // to 7499 ms, so 8000 would fall back to 3000. No clamp applies when probing is disabled.
        if (healthInterval > 0 && healthTimeout >= healthInterval * 500) healthTimeout = 3000;
        healthUrl = settings.TryGetProperty("url", out var value) && value.ValueKind == JsonValueKind.String && AllowedProbe(value.GetString()) ? value.GetString()! : "http://health.node.invalid/generate_204";
        health = new(Setting(settings, "rejected_threshold", 2, x => x is >= 2 and <= 10), Setting(settings, "unreachable_threshold", 6, x => x is >= 3 and <= 20));
        ResetHealth();
    }
    /// <summary>
    /// Returns the fallback when the value is missing, not a number, not an Int32, or rejected by
    /// the predicate.
    /// </summary>
    private static int Setting(JsonElement settings, string name, int fallback, Func<int, bool> allowed)
        => settings.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var parsed) && allowed(parsed) ? parsed : fallback;
    /// <summary>
    /// This clears the accumulated health results and delays the next probe by one full interval
    /// from now.
    /// </summary>
    public void ResetHealth()
    { health.Reset(); nextHealth = DateTimeOffset.UtcNow.AddSeconds(healthInterval); }
    /// <summary>
    /// If disconnect throws, the connection fields are kept as they were, only Notice changes, and
    /// the exception propagates.
    /// </summary>
    public async Task DisconnectAsync()
    {
        if (updateMaintenance) throw new InvalidOperationException("更新正在核对VPN断开状态。");
        if (Busy) return;
        activeOperation = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Busy = true;
        Changed?.Invoke();
        try
        {
            await pipe.SendAsync("disconnect");
            Connected = false;
            StatusConfirmed = true;
            Since = null;
            NodeName = null;
            NodeId = null;
            RoutingMode = "rule";
            Notice = null;
        }
        catch { Notice = "断开状态尚未确认，请重试。"; throw; }
        finally { Busy = false; activeOperation?.TrySetResult(); Changed?.Invoke(); }
    }
    /// <summary>
    /// Interlocked.Exchange makes only the first Dispose clear maintenance; later calls do nothing.
    /// </summary>
    private sealed class MaintenanceLease(VpnController owner) : IDisposable
    {
        private VpnController? held = owner;
        public void Dispose()
        {
            var owner = Interlocked.Exchange(ref held, null);
            if (owner is null) return;
            owner.updateMaintenance = false;
            owner.Changed?.Invoke();
        }
    }
    /// <summary>
    /// This throws if maintenance is already held. It cancels an in-flight connect, which also
    /// fails at its next EnsureSessionCurrent check.
    /// </summary>
    public IDisposable BeginUpdateMaintenance()
    {
        if (updateMaintenance) throw new InvalidOperationException("更新操作已经进行中。");
        updateMaintenance = true;
        connectingCancellation?.Cancel();
        Changed?.Invoke();
        return new MaintenanceLease(this);
    }
    /// <summary>
    /// This waits for the last operation and poll, then verifies the service version, disconnects,
    /// and requires the status to be "idle". Any failure marks the status unconfirmed and rethrows.
    /// </summary>
    public async Task ConfirmDisconnectedForUpdateAsync(CancellationToken ct)
    {
        if (!updateMaintenance) throw new InvalidOperationException("更新连接门禁未持有。");
        var operation = activeOperation;
        // WaitAsync with ct cancels only this wait; the awaited operation keeps running.
        if (operation is not null) await operation.Task.WaitAsync(ct);
        var poll = activePoll;
        if (poll is not null) await poll.Task.WaitAsync(ct);
        // Busy is set directly without replacing activeOperation. This method does not check
        // whether Busy is already set.
        Busy = true;
        Changed?.Invoke();
        try
        {
            var version = await pipe.SendAsync("version", cancellationToken: ct);
            if (version.GetProperty("service").GetString() != "gartevan-service" || version.GetProperty("ipc_version").GetInt32() != 1 || version.GetProperty("dev_peer_compiled").GetBoolean()) throw new InvalidDataException("Tunnel service does not match this app.");
            await pipe.SendAsync("disconnect", cancellationToken: ct);
            var status = await pipe.SendAsync("status", cancellationToken: ct);
            if (status.GetProperty("tunnel").GetProperty("state").GetString() != "idle") throw new IOException("VPN断开尚未确认，未运行安装器。");
            Connected = false;
            StatusConfirmed = true;
            Since = null;
            NodeName = null;
            NodeId = null;
            RoutingMode = "rule";
            Notice = null;
        }
        catch
        {
            StatusConfirmed = false;
            Notice = "VPN断开尚未确认，未运行安装器。";
            throw;
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }
    /// <summary>
    /// A failed status or probe request is not rethrown; it is recorded as an unconfirmed status.
    /// </summary>
    public async Task PollAsync()
    {
        if (updateMaintenance || Busy || polling || !Connected) return;
        polling = true;
        activePoll = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            var status = await pipe.SendAsync("status");
            var tunnel = status.GetProperty("tunnel");
            // A successful status reply confirms the state and clears any earlier notice, even
            // when it reports a disconnect.
            StatusConfirmed = true;
            Notice = null;
            if (tunnel.GetProperty("state").GetString() != "connected")
            {
                Connected = false;
                Since = null;
                NodeId = null;
                NodeName = null;
                RoutingMode = "rule";
                Notice = "VPN 已断开。";
                Changed?.Invoke();
                return;
            }
            if (healthInterval > 0 && DateTimeOffset.UtcNow >= nextHealth)
            {
                // nextHealth advances before the probe, so a probe that throws still waits a full
                // interval before the next one.
                nextHealth = DateTimeOffset.UtcNow.AddSeconds(healthInterval);
                var response = await pipe.SendAsync("probe", new { url = healthUrl, timeout_ms = healthTimeout });
                // health accumulates consecutive results; the thresholds set in ConfigureHealth
                // decide when a verdict other than KeepConnected is returned.
                var verdict = health.Observe(response.GetProperty("class").GetString(), response.TryGetProperty("node_state", out var nodeState) ? nodeState.GetString() : null);
                if (verdict != TunnelHealthVerdict.KeepConnected)
                {
                    // If this disconnect throws, the catch marks the status unconfirmed and
                    // Connected stays true.
                    await pipe.SendAsync("disconnect");
                    Connected = false;
                    Since = null;
                    NodeId = null;
                    NodeName = null;
                    RoutingMode = "rule";
                    // Any verdict other than the two named ones gets the generic retry notice.
                    Notice = verdict switch
                    {
                        TunnelHealthVerdict.CredentialInvalid => "连接已失效，请重新连接。",
                        TunnelHealthVerdict.NodeRetired => "节点已退役，请重新连接以匹配其他节点。",
                        _ => "节点暂时无法连接，请重试。"
                    };
                    Changed?.Invoke();
                }
            }
        }
        catch {
            StatusConfirmed = false;
            Notice = "暂时无法确认 VPN 状态。";
            Changed?.Invoke();
        }
        finally { polling = false; activePoll?.TrySetResult(); }
    }
}
