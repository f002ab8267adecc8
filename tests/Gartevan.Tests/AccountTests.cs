/*
 * Runs AccountRepository's account jobs over HTTP against an ApiServerHost that xUnit starts fresh
 * for each test, on a free loopback port with its own ApiState. Each installation is an
 * AccountRepository built over a MemorySecureStore. Handing a second repository the same store
 * models a restart, and a new store models a separate installation. Tests reach into the server's
 * ApiState between calls to change its rules or clock: code requirement, device limit, deletion
 * delay, Advance. They read e-mailed codes through /test/outbox instead of an inbox.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Stubs.ApiServer;

namespace Gartevan.Tests;

/// <summary>The account jobs through AccountRepository, as the app calls it, against the stand-in service.</summary>
public sealed class AccountTests : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync. xUnit makes a new instance of this class and runs InitializeAsync
    /// for every test, so no server or account state leaks between tests.
    /// </summary>
    private RunningApiServer server = null!;
    /// <summary>
    /// The same ApiState object the server registered as its singleton, so a change made here
    /// applies to the very next request.
    /// </summary>
    private ApiState State => server.State;

    /// <summary>
    /// Port 0 lets the OS choose a free port; BaseAddress then carries the one actually bound.
    /// </summary>
    public async Task InitializeAsync() => server = await ApiServerHost.StartAsync();
    public async Task DisposeAsync() => await server.DisposeAsync();

    private static MachineFingerprint Fp(string id) => new(id);

    /// <summary>One installation: its own secure store (kept across "restarts") and device id.</summary>
    private AccountRepository App(MemorySecureStore store)
    {
        // One identity object is shared by the ApiClient and the repository, and both read the
        // same store.
        var identity = new DeviceIdentity(store);
        return new AccountRepository(new ApiClient(server.BaseAddress, identity, "1.0.0", "1"), identity, store);
    }

    private async Task<string> MailedCode(string email)
    {
        // GetFromJsonAsync throws on the endpoint's 404, so calling this before any code was sent
        // to the address fails the test.
        using var http = new HttpClient { BaseAddress = server.BaseAddress };
        return (await http.GetFromJsonAsync<JsonElement>("test/outbox/" + email)).GetProperty("code").GetString()!;
    }

    /// <summary>A device account with the email bound (no code asked).</summary>
    private async Task<AccountRepository> Bound(MemorySecureStore store, string email, string fingerprint = "pc-1")
    {
        // Switched off only for this one bind and switched back on at once, so later steps of the
        // calling test need a code again.
        State.BindCodeRequired = false;
        var repo = App(store);
        await repo.StartupAsync(Fp(fingerprint));
        // No code is passed, since none is required at this point.
        await repo.BindEmailAsync(email, "secret123", null, repo.SessionGeneration);
        State.BindCodeRequired = true;
        return repo;
    }

    [Fact]
    public async Task SignInBindWithoutCodeAndRestoreAfterRestart()
    {
        var store = new MemorySecureStore();
        var repo = App(store);
        await repo.StartupAsync(Fp("pc-1"));
        Assert.False(repo.Current!.EmailBound);
        State.BindCodeRequired = false;
        // With the rule switched off, the repository reports that no code is needed before
        // binding.
        Assert.False(await repo.EmailBindCodeRequiredAsync(repo.SessionGeneration, default));
        await repo.BindEmailAsync("a@example.com", "secret123", null, repo.SessionGeneration);
        Assert.Equal("a@example.com", repo.Current!.Email);

        // Same store, new repository: the session is found retained before startup, and startup
        // comes back as the same account.
        var restarted = App(store);
        Assert.True(await restarted.HasRetainedSessionAsync(default));
        await restarted.StartupAsync(Fp("pc-1"));
        Assert.Equal(repo.Current.Uid, restarted.Current?.Uid);

        // A fresh store has no session, so only the e-mail and password lead back to the same Uid.
        var other = App(new MemorySecureStore());
        await other.LoginAsync("a@example.com", "secret123", default);
        Assert.Equal(repo.Current.Uid, other.Current?.Uid);
        // A wrong password is refused with code 1003.
        Assert.Equal(1003, (await Assert.ThrowsAsync<ApiException>(() => other.LoginAsync("a@example.com", "wrong1234", default))).Code);
    }

    [Fact]
    public async Task BindWithCodeAndRateLimitedResend()
    {
        var repo = App(new MemorySecureStore());
        await repo.StartupAsync(Fp("pc-1"));
        var session = repo.SessionGeneration;
        // With codes required, binding without one fails with code 1002 and reason "required".
        var missing = await Assert.ThrowsAsync<ApiException>(() => repo.BindEmailAsync("b@example.com", "secret123", null, session));
        Assert.Equal((1002, "required"), (missing.Code, missing.Reason));

        await repo.SendBindEmailCodeAsync("b@example.com", session);
        // An immediate resend is refused with 2011; the retry-after range 59–60 allows up to a
        // second to pass between the two sends.
        var again = await Assert.ThrowsAsync<ApiException>(() => repo.SendBindEmailCodeAsync("b@example.com", session));
        Assert.Equal(2011, again.Code);
        Assert.InRange(again.RetryAfterSeconds ?? 0, 59, 60);
        var wrong = await Assert.ThrowsAsync<ApiException>(() => repo.BindEmailAsync("b@example.com", "secret123", "000000", session));
        Assert.Equal("code", wrong.Reason);

        // Binding with the code read from the outbox succeeds where the guessed one did not.
        await repo.BindEmailAsync("b@example.com", "secret123", await MailedCode("b@example.com"), session);
        Assert.True(repo.Current!.EmailBound);
        var taken = App(new MemorySecureStore());
        await taken.StartupAsync(Fp("pc-2"));
        // Another installation asking a code for an already bound address gets 3001.
        Assert.Equal(3001, (await Assert.ThrowsAsync<ApiException>(() => taken.SendBindEmailCodeAsync("b@example.com", taken.SessionGeneration))).Code);
    }

    [Fact]
    public async Task PasswordResetRefusesWrongCodeThenSignsOutOtherDevices()
    {
        var here = await Bound(new MemorySecureStore(), "c@example.com");
        var there = App(new MemorySecureStore());
        // Raised to 2 before the second login; at limit 1 that login would sign out the first
        // device, as DeviceRevokeAndDeviceLimit shows.
        State.Accounts[here.Current!.Uid].DeviceLimit = 2;
        await there.LoginAsync("c@example.com", "secret123", default);

        await here.RequestPasswordResetAsync("c@example.com", here.SessionGeneration, default);
        // A reset for an unknown address must not throw, the same as for a known one.
        await here.RequestPasswordResetAsync("nobody@example.com", here.SessionGeneration, default);
        Assert.False(AccountRepository.IsValidPasswordResetInput("c@example.com", "12345", "newsecret9"));
        var code = await MailedCode("c@example.com");
        // Guarantees a different code: if the mailed code is 000000 the guess is 111111, otherwise
        // 000000.
        var wrong = code == "000000" ? "111111" : "000000";
        var refused = await Assert.ThrowsAsync<ApiException>(() => here.ConfirmPasswordResetAsync("c@example.com", wrong, "newsecret9", here.SessionGeneration, default));
        Assert.Equal((1002, "code"), (refused.Code, refused.Reason));

        // After the reset the device that asked keeps its session, while the other one fails
        // restore with 1001, loses Current, and needs the new password.
        await here.ConfirmPasswordResetAsync("c@example.com", code, "newsecret9", here.SessionGeneration, default);
        await here.RestoreAsync();
        Assert.NotNull(here.Current);
        Assert.Equal(1001, (await Assert.ThrowsAsync<ApiException>(() => there.RestoreAsync())).Code);
        Assert.Null(there.Current);
        await there.LoginAsync("c@example.com", "newsecret9", default);
    }

    [Fact]
    public async Task DeletionPendingAcrossRestartThenConfirmed()
    {
        var store = new MemorySecureStore();
        var repo = await Bound(store, "d@example.com");
        // A one-hour delay makes the request pending; in DeletionAnsweredAtOnceOrRetained no delay
        // is set and deletion is immediate.
        State.DeletionDelay = TimeSpan.FromHours(1);
        Assert.Equal(AccountDeletionResult.Pending, await repo.RequestDeletionAsync(repo.SessionGeneration));
        // While deletion is pending, account calls throw AccountDeletionPendingException rather
        // than an ApiException.
        await Assert.ThrowsAsync<AccountDeletionPendingException>(() => repo.DevicesAsync(repo.SessionGeneration));

        var restarted = App(store);
        // The pending state survives the restart, blocks login, and confirming still answers
        // Pending before the due time.
        await restarted.StartupAsync(Fp("pc-1"));
        Assert.True(restarted.HasPendingDeletion);
        await Assert.ThrowsAsync<AccountDeletionPendingException>(() => restarted.LoginAsync("d@example.com", "secret123", default));
        Assert.Equal(AccountDeletionResult.Pending, await restarted.ConfirmPendingDeletionAsync());
        // Moves the service clock two hours, past the one-hour delay, so the next confirm answers
        // Deleted and clears both the flag and the retained session.
        State.Advance(TimeSpan.FromHours(2));
        Assert.Equal(AccountDeletionResult.Deleted, await restarted.ConfirmPendingDeletionAsync());
        Assert.False(restarted.HasPendingDeletion);
        Assert.False(await restarted.HasRetainedSessionAsync(default));

        // The machine's deleted account cannot come back: a new one needs consent and gets no new trial.
        Assert.Equal(1005, (await Assert.ThrowsAsync<ApiException>(() => restarted.DeviceSignInAsync(Fp("pc-1"), default))).Code);
        Assert.True(restarted.DeviceRecoveryRequired);
        await restarted.ContinueWithNewAccountAsync(Fp("pc-1"), restarted.SessionGeneration, default);
        Assert.Equal("ineligible", restarted.Current!.Trial.Status);
    }

    [Fact]
    public async Task DeletionAnsweredAtOnceOrRetained()
    {
        var repo = await Bound(new MemorySecureStore(), "e@example.com");
        Assert.Equal(AccountDeletionResult.Deleted, await repo.RequestDeletionAsync(repo.SessionGeneration));
        Assert.Null(repo.Current);

        var kept = await Bound(new MemorySecureStore(), "f@example.com", "pc-2");
        State.DeletionDelay = TimeSpan.FromHours(1);
        await kept.RequestDeletionAsync(kept.SessionGeneration);
        State.Accounts[kept.Current!.Uid].DeletionDueAt = null; // the service dropped the request
        // With the due time cleared, confirming answers Retained and the account stays signed in.
        Assert.Equal(AccountDeletionResult.Retained, await kept.ConfirmPendingDeletionAsync());
        Assert.False(kept.HasPendingDeletion);
        Assert.NotNull(kept.Current);
    }

    [Fact]
    public async Task DeviceRevokeAndDeviceLimit()
    {
        var here = await Bound(new MemorySecureStore(), "g@example.com");
        State.Accounts[here.Current!.Uid].DeviceLimit = 2;
        var there = App(new MemorySecureStore());
        await there.LoginAsync("g@example.com", "secret123", default);

        var devices = await here.DevicesAsync(here.SessionGeneration);
        // Both installations are listed against a limit of 2.
        Assert.Equal((2, 2), (devices.Devices.Count, devices.DeviceLimit));
        // The predicate picks out the one entry that is not this installation.
        var other = Assert.Single(devices.Devices, d => !d.IsCurrent);
        await here.KickDeviceAsync(other.Id, here.SessionGeneration);
        // The revoked installation fails restore with 1001, and only one device remains.
        Assert.Equal(1001, (await Assert.ThrowsAsync<ApiException>(() => there.RestoreAsync())).Code);
        Assert.Single((await here.DevicesAsync(here.SessionGeneration)).Devices);

        // Over the limit, a new sign-in signs out the device used least recently.
        State.Accounts[here.Current!.Uid].DeviceLimit = 1;
        // At limit 1, this login is the one over the limit, so the earlier device, here, is the
        // one signed out.
        await there.LoginAsync("g@example.com", "secret123", default);
        await Assert.ThrowsAsync<ApiException>(() => here.RestoreAsync());
        Assert.Null(here.Current);
    }

    [Fact]
    public async Task StaleSessionGenerationIsRefused()
    {
        var repo = await Bound(new MemorySecureStore(), "h@example.com");
        // Logging in again issues a new SessionGeneration; every call still holding the old one,
        // down to the client's SecuritySettingsAsync, throws InvalidOperationException.
        var old = repo.SessionGeneration;
        await repo.LoginAsync("h@example.com", "secret123", default);
        Assert.NotEqual(old, repo.SessionGeneration);
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.DevicesAsync(old));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.ChangePasswordAsync("secret123", "newsecret9", old, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.ContinueWithNewAccountAsync(Fp("pc-1"), old, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.Client.SecuritySettingsAsync(old, default));

        // Logout clears both the in-memory account and the retained session in the store.
        await repo.LogoutAsync();
        Assert.Null(repo.Current);
        Assert.False(await repo.HasRetainedSessionAsync(default));
    }

    [Fact]
    public void InviteCodeNormalisation()
    {
        // Spaces are dropped and case kept for "aB3dE9", hyphens are dropped and letters
        // uppercased for the 16-character form, and "abc12" throws ArgumentException.
        Assert.Equal("aB3dE9", AccountRepository.NormalizeInviteCode(" aB3 dE9 "));
        Assert.Equal("ABCD1234EFGH5678", AccountRepository.NormalizeInviteCode("abcd-1234-efgh-5678"));
        Assert.Throws<ArgumentException>(() => AccountRepository.NormalizeInviteCode("abc12"));
    }
}
