/*
 * Tests VpnController against a signed-in AccountRepository and a service reached through Pipe().
 * State holds the accounts, nodes and grants that the tests set up and inspect. Each test signs in
 * and connects, then compares the controller's properties with the tunnel state the service
 * reports.
 */
using System.Reflection;
using Gartevan.Data.Repositories;

namespace Gartevan.Tests;

/// <summary>VpnController from the app assembly, joined as MainWindow joins it, against both stand-ins.</summary>
public sealed partial class VpnDataTests
{
    /// <summary>
    /// The repository is passed as a getter and the clock is read from repo.Client.Now, so the
    /// controller and the account data share one time source.
    /// </summary>
    private VpnController Controller(AccountRepository repo) => new(Pipe(), () => repo, () => repo.Client.Now);

    /// <summary>
    /// Reads tunnel.state from the service's status reply, independent of the controller's own
    /// flags.
    /// </summary>
    private async Task<string?> ServiceState() => (await Pipe().SendAsync("status")).GetProperty("tunnel").GetProperty("state").GetString();

    /// <summary>
    /// Holds State.Sync while counting the grants that belong to the current user's uid.
    /// </summary>
    private int Profiles(AccountRepository repo) { lock (State.Sync) return State.Grants.Values.Count(g => g.Uid == repo.Current!.Uid); }

    [Fact]
    public async Task ConnectStartsTheTrialOfANonMemberAndDisconnectEndsTheTunnel()
    {
        var repo = await SignedIn("vip", member: false);
        var vpn = Controller(repo);
        await vpn.ConnectAsync();

        Assert.True(vpn.Connected);
        Assert.Equal(("hk-1", "香港", false), (vpn.NodeId, vpn.NodeName, vpn.NodeNameIsLocalFallback));
        Assert.NotNull(vpn.Since);
        // Connecting as a non-member activates the trial on the account record.
        Assert.Equal("active", State.Accounts[repo.Current!.Uid].TrialStatus);
        Assert.Equal("connected", await ServiceState());

        await vpn.DisconnectAsync();
        Assert.False(vpn.Connected);
        Assert.Null(vpn.NodeId);
        Assert.Equal("idle", await ServiceState());
    }

    [Fact]
    public async Task AFailedNodeIsSkippedButAPinnedNodeIsTriedOnce()
    {
        // With hk-1 on a closed port its attempt fails and the controller moves to jp-1. Two
        // profiles are issued, one per node tried.
        State.Nodes.Single(n => n.Id == "hk-1").Port = ClosedPort();
        var repo = await SignedIn("vip");
        var vpn = Controller(repo);
        await vpn.ConnectAsync();
        Assert.Equal("jp-1", vpn.NodeId);
        Assert.Equal(2, Profiles(repo));
        await vpn.DisconnectAsync();

        var platinum = await SignedIn("platinum");
        var pinned = Controller(platinum);
        // Pinning hk-1 removes the fallback: the single attempt throws IOException, one profile is
        // issued, and the service stays idle with a notice set.
        await platinum.PinAsync(new("node", "hk-1", "HK", null), platinum.SessionGeneration);
        await Assert.ThrowsAsync<IOException>(() => pinned.ConnectAsync());
        Assert.Equal(1, Profiles(platinum));
        Assert.False(pinned.Connected);
        Assert.Equal("连接未成功，请检查网络后重试。", pinned.Notice);
        Assert.Equal("idle", await ServiceState());
    }

    [Fact]
    public async Task PollMarksAnIdleServiceDisconnected()
    {
        var vpn = Controller(await SignedIn("vip"));
        await vpn.ConnectAsync();
        await vpn.PollAsync();
        Assert.True(vpn.Connected);

        // Disconnecting through the pipe leaves the controller showing connected until the next
        // poll sees the idle service.
        await Pipe().SendAsync("disconnect");
        await vpn.PollAsync();
        Assert.False(vpn.Connected);
        Assert.Equal("VPN 已断开。", vpn.Notice);
    }

    [Fact]
    public async Task RejectedHealthProbesDisconnectAtTheThreshold()
    {
        var repo = await SignedIn("vip");
        var vpn = Controller(repo);
        await vpn.ConnectAsync();
        // A newer profile for the session supersedes the connected one's credential, so its health URL answers rejected.
        await repo.TunnelProfileAsync(false, [], default);
        // The profile's 30-second interval is not waited out: the next check is moved to now.
        var next = typeof(VpnController).GetField("nextHealth", BindingFlags.Instance | BindingFlags.NonPublic)!;

        // Moving nextHealth back forces a probe on this poll. The following poll is not due, so
        // one rejection alone leaves the tunnel up.
        next.SetValue(vpn, DateTimeOffset.MinValue);
        await vpn.PollAsync();
        Assert.True(vpn.Connected);
        await vpn.PollAsync();
        Assert.True(vpn.Connected);

        // A second forced probe gives a second rejection, and the controller then disconnects,
        // sets a notice and the service goes idle.
        next.SetValue(vpn, DateTimeOffset.MinValue);
        await vpn.PollAsync();
        Assert.False(vpn.Connected);
        Assert.Equal("连接已失效，请重新连接。", vpn.Notice);
        Assert.Equal("idle", await ServiceState());
    }

    [Fact]
    public async Task UpdateMaintenanceRefusesAConnectUntilTheLeaseIsDisposed()
    {
        var vpn = Controller(await SignedIn("vip"));
        await vpn.ConnectAsync();
        // While the lease is held, a second lease and a plain disconnect both throw;
        // ConfirmDisconnectedForUpdateAsync takes the tunnel down instead.
        var lease = vpn.BeginUpdateMaintenance();
        Assert.Throws<InvalidOperationException>(() => vpn.BeginUpdateMaintenance());
        await Assert.ThrowsAsync<InvalidOperationException>(() => vpn.DisconnectAsync());

        await vpn.ConfirmDisconnectedForUpdateAsync(default);
        Assert.False(vpn.Connected);
        Assert.Equal("idle", await ServiceState());
        await Assert.ThrowsAsync<InvalidOperationException>(() => vpn.ConnectAsync());

        // Disposing the lease twice is harmless; afterwards maintenance is off and connecting
        // works again.
        lease.Dispose();
        lease.Dispose();
        Assert.False(vpn.UpdateMaintenance);
        await vpn.ConnectAsync();
        Assert.True(vpn.Connected);
    }
}
