/*
 * Runs the browser services against a local API server started for each test, with a temporary
 * folder for downloaded files that is deleted afterwards. The download tests drive
 * ResourceDownloadQueue through enqueue, pause, stop, restart and resume, and wait on its Changed
 * snapshots. They check the persisted DownloadHistoryStore state and the Range header the server
 * recorded. Other tests sign in through AccountRepository and check consent gating for search and
 * assist, the ad block service's persisted site exceptions, and the search template fallback.
 */
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Data.Platform;
using Gartevan.Data.Repositories;
using Gartevan.Data.Services;
using Gartevan.Domain.Entities;
using Gartevan.Stubs.ApiServer;

namespace Gartevan.Tests;

/// <summary>The browser's services (ad block, background downloads, search, assist, search template) against the stand-in.</summary>
public sealed class BrowserServiceTests : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync before any test body runs.
    /// </summary>
    private RunningApiServer server = null!;
    private readonly string folder = Directory.CreateTempSubdirectory("gartevan-downloads-").FullName;

    /// <summary>
    /// A fresh server for each test keeps recorded requests and the server-side state from leaking
    /// between tests.
    /// </summary>
    public async Task InitializeAsync() => server = await ApiServerHost.StartAsync();
    public async Task DisposeAsync() { await server.DisposeAsync(); Directory.Delete(folder, true); }

    /// <summary>
    /// Builds a device identity over the given store, signs in through StartupAsync with a fixed
    /// fingerprint, and returns the repository.
    /// </summary>
    private async Task<AccountRepository> SignedIn(MemorySecureStore store)
    {
        var identity = new DeviceIdentity(store);
        var repo = new AccountRepository(new ApiClient(server.BaseAddress, identity, "1.0.0", "1"), identity, store);
        await repo.StartupAsync(new MachineFingerprint("pc-browser"));
        return repo;
    }

    /// <summary>
    /// The server serves size bytes, with delayMs slowing the transfer so a test can pause or stop
    /// it mid-way.
    /// </summary>
    private Uri FileUrl(string name, int size, int delayMs = 0) => new(server.BaseAddress, $"files/{name}?size={size}&delayMs={delayMs}");

    /// <summary>Waits until the queue publishes a snapshot that satisfies <paramref name="done"/>.</summary>
    private static async Task Until(ResourceDownloadQueue queue, Func<ResourceQueueSnapshot, bool> done)
    {
        // Continuations run asynchronously, so the awaiting test does not resume inline inside the
        // queue's Changed event.
        var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void Check(ResourceQueueSnapshot snapshot) { if (done(snapshot)) reached.TrySetResult(); }
        queue.Changed += Check;
        // The current snapshot is checked after subscribing, so a state reached before the wait
        // began is not missed. Twenty seconds without a match raises TimeoutException.
        try { Check(queue.Snapshot()); await reached.Task.WaitAsync(TimeSpan.FromSeconds(20)); }
        finally { queue.Changed -= Check; }
    }

    /// <summary>
    /// Reads the persisted entry for id; Single throws if it is absent or duplicated.
    /// </summary>
    private static async Task<string> StateOf(DownloadHistoryStore history, string id) => (await history.ReadAsync()).Single(x => x.Id == id).State;

    [Fact]
    public async Task QueueDownloadsPausesAndResumesWithARangeRequest()
    {
        var store = new MemorySecureStore();
        var history = new DownloadHistoryStore(store);
        using var http = new HttpClient();
        var queue = new ResourceDownloadQueue(http, history, store);
        var path = Path.Combine(folder, "clip.bin");
        var url = FileUrl("clip", 512 * 1024, 40);

        await queue.EnqueueAsync(url, "video", path, null, default);
        var id = queue.Snapshot().Tasks.Single().Entry.Id;
        // The history records the task as active as soon as it is enqueued.
        Assert.Equal("active", await StateOf(history, id));
        // Waits until more than 64 KiB has arrived, so the pause leaves a real partial file.
        await Until(queue, s => s.Tasks.Any(t => t is { State: ResourceDownloadState.Active, Received: > 64 * 1024 }));
        await queue.PauseAsync(id);
        Assert.Equal(ResourceDownloadState.Paused, queue.Snapshot().Tasks.Single().State);
        // A pause is persisted as interrupted, unlike a stop, which leaves the entry active (see
        // the next test).
        Assert.Equal("interrupted", await StateOf(history, id));
        var kept = new FileInfo(path + ".part").Length;
        Assert.InRange(kept, 1, 512 * 1024 - 1);

        // Enqueuing again with the existing id resumes that task instead of creating a new one.
        await queue.EnqueueAsync(url, "video", path, id, default);
        await Until(queue, s => s.Tasks.Count == 0);
        Assert.Equal("completed", await StateOf(history, id));
        // The resumed request asks from the first missing byte. It is checked before the full GET
        // below, which would become the last recorded request.
        Assert.Equal($"bytes={kept}-", server.State.FileRequests.Last().Range);
        Assert.Equal(await http.GetByteArrayAsync(url), await File.ReadAllBytesAsync(path));
        // On completion the .part file is renamed to or replaced by the final path.
        Assert.False(File.Exists(path + ".part"));
    }

    [Fact]
    public async Task StopRefusesNewWorkUntilAdmissionResumesAndTheNextStartResumesTheTask()
    {
        var store = new MemorySecureStore();
        var history = new DownloadHistoryStore(store);
        using var http = new HttpClient();
        var queue = new ResourceDownloadQueue(http, history, store);
        var path = Path.Combine(folder, "song.bin");
        await queue.EnqueueAsync(FileUrl("song", 256 * 1024, 40), "audio", path, null, default);
        await Until(queue, s => s.Tasks.Any(t => t.Received > 0));

        await queue.StopAsync();
        // After StopAsync, new work is refused and the running task drops back to Pending instead
        // of Paused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => queue.EnqueueAsync(FileUrl("other", 10), "file", path + "2", null, default));
        Assert.Equal(ResourceDownloadState.Pending, queue.Snapshot().Tasks.Single().State);
        // Restoring admission lets the stopped task continue and accepts new ones; both files end
        // at their full sizes.
        await queue.ResumeAdmissionAsync();
        await queue.EnqueueAsync(FileUrl("other", 10), "file", path + "2", null, default);
        await Until(queue, s => s.Tasks.Count == 0);
        Assert.Equal(256 * 1024, new FileInfo(path).Length);
        Assert.Equal(10, new FileInfo(path + "2").Length);

        // A quit that goes ahead: the next start takes the stopped task up again with a range request.
        await queue.EnqueueAsync(FileUrl("film", 256 * 1024, 40), "video", path + "3", null, default);
        await Until(queue, s => s.Tasks.Any(t => t.Received > 0));
        await queue.StopAsync();
        var id = queue.Snapshot().Tasks.Single().Entry.Id;
        // A stop keeps the history entry active, which is what lets a new queue find and continue
        // it.
        Assert.Equal("active", await StateOf(history, id));
        var restarted = new ResourceDownloadQueue(http, history, store);
        // RestoreAsync on a fresh queue over the same history and store picks the task up and
        // finishes it with a range request.
        await restarted.RestoreAsync();
        await Until(restarted, s => s.Tasks.Count == 0);
        Assert.Equal("completed", await StateOf(history, id));
        Assert.StartsWith("bytes=", server.State.FileRequests.Last().Range);
    }

    [Fact]
    public async Task QueueStartsOverWhenTheServerTakesNoRanges()
    {
        var store = new MemorySecureStore();
        using var http = new HttpClient();
        var queue = new ResourceDownloadQueue(http, new DownloadHistoryStore(store), store);
        var path = Path.Combine(folder, "plain.bin");
        // The plain path serves the file without honouring range requests.
        var url = new Uri(server.BaseAddress, "files/plain/plain?size=262144&delayMs=40");
        await queue.EnqueueAsync(url, "file", path, null, default);
        await Until(queue, s => s.Tasks.Any(t => t.Received > 0));
        var id = queue.Snapshot().Tasks.Single().Entry.Id;
        await queue.PauseAsync(id);
        await queue.EnqueueAsync(url, "file", path, id, default);
        await Until(queue, s => s.Tasks.Count == 0);
        // The last recorded request carries no Range, and the file is exactly 262,144 bytes, so
        // the partial prefix was not kept and appended to.
        Assert.Equal("", server.State.FileRequests.Last().Range);
        Assert.Equal(262144, new FileInfo(path).Length);
    }

    [Fact]
    public async Task AdBlockKeepsASiteExceptionAndStopsBlockingOnThatSite()
    {
        var store = new MemorySecureStore();
        var service = new BrowserAdBlockService(store);
        // ReadyAsync loads the list and the stored preferences before Available and ShouldBlock
        // are used.
        await service.ReadyAsync();
        Assert.True(service.Available);
        // Arguments are scheme, request host, page host and two flags; the sample ad host is
        // blocked on an ordinary page.
        Assert.True(service.ShouldBlock("https", "ad.doubleclick.net", "news.example.com", false, false));
        // Setting the first flag spares the request.
        Assert.False(service.ShouldBlock("https", "ad.doubleclick.net", "news.example.com", true, false));
        var changes = 0;
        service.Changed += () => changes++;

        // The site is stored canonically, and Changed fires once for the edit.
        await service.SetSiteAllowedAsync("News.Example.com.", true);
        Assert.Equal(1, changes);
        Assert.False(service.ShouldBlock("https", "ad.doubleclick.net", "news.example.com", false, false));
        Assert.True(service.ShouldBlock("https", "ad.doubleclick.net", "other.example.com", false, false));

        // A second service over the same store reads the saved exception back.
        var reopened = new BrowserAdBlockService(store);
        await reopened.ReadyAsync();
        Assert.Equal(["news.example.com"], reopened.Preferences.Exceptions);
        await reopened.RemoveExceptionAsync("news.example.com");
        Assert.True(reopened.ShouldBlock("https", "ad.doubleclick.net", "news.example.com", false, false));
    }

    [Fact]
    public async Task AdBlockRefusesEditsOverUnreadablePreferences()
    {
        var store = new MemorySecureStore();
        // Stores bytes that cannot be parsed as the preferences.
        store.Items["browser-adblock"] = "not json"u8.ToArray();
        var service = new BrowserAdBlockService(store);
        await service.ReadyAsync();
        Assert.False(service.PreferencesReadable);
        // Edits are refused while the stored preferences are unreadable, and the stored bytes are
        // left as they were.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.SetEnabledAsync(false));
        Assert.Equal("not json"u8.ToArray(), store.Items["browser-adblock"]);
    }

    [Fact]
    public async Task SearchIsRefusedWithoutConsentAndPagedWithIt()
    {
        var repo = await SignedIn(new MemorySecureStore());
        // The user id and session generation go with each call so it is tied to this sign-in.
        var (uid, generation) = (repo.Current!.Uid, repo.SessionGeneration);
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => repo.BrowserSearchAsync("vpn", 1, false, uid, generation, default));
        // Without search consent the repository refuses with this message.
        Assert.Equal("请先明确同意网页检索。", refused.Message);

        // The two flags are search consent and summary consent.
        await repo.SetBrowserSearchConsentAsync(true, false, uid, generation, default);
        var first = await repo.BrowserSearchAsync("vpn", 1, false, uid, generation, default);
        var second = await repo.BrowserSearchAsync("vpn", 2, false, uid, generation, default);
        Assert.Equal(3, first.Items.Count);
        Assert.True(first.HasMore);
        Assert.NotEmpty(second.Items);
        // Page 2 shares no URL with page 1.
        Assert.Empty(first.Items.Select(x => x.Url).Intersect(second.Items.Select(x => x.Url)));
        Assert.Null(first.Answer);
        // A summary needs its own consent; with it the answer cites the page's items.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.BrowserSearchAsync("vpn", 1, true, uid, generation, default));
        await repo.SetBrowserSearchConsentAsync(true, true, uid, generation, default);
        var summarised = await repo.BrowserSearchAsync("vpn", 1, true, uid, generation, default);
        Assert.Equal("ok", summarised.AIStatus);
        // Source indexes are 1-based positions in this page's items.
        Assert.Equal([1, 2, 3], summarised.Answer!.SourceIndexes);

        await repo.SetBrowserSearchConsentAsync(false, false, uid, generation, default);
        // Withdrawing consent makes plain searches fail again.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repo.BrowserSearchAsync("vpn", 1, false, uid, generation, default));
    }

    [Fact]
    public async Task AssistNeedsConsentAndRefusesASecondRequestWhileOneRuns()
    {
        var store = new MemorySecureStore();
        var repo = await SignedIn(store);
        var generation = repo.SessionGeneration;
        Assert.False(await repo.BrowserAssistConsentAsync("translate", default));
        // Without consent the request is refused locally by BrowserAssistLocalException before
        // anything is sent.
        await Assert.ThrowsAsync<BrowserAssistLocalException>(() => repo.BrowserAssistAsync("translate", "Hello", "zh", null, generation, default));

        await repo.SetBrowserAssistConsentAsync("translate", true, generation, default);
        Assert.True(await repo.BrowserAssistConsentAsync("translate", default));
        // A 500 ms server delay keeps the first request running while the second is sent.
        server.State.AssistDelay = TimeSpan.FromMilliseconds(500);
        var first = repo.BrowserAssistAsync("translate", "Hello", "zh", null, generation, default);
        // The second request goes once the service holds the first, not after a guessed delay.
        while (!FirstRunning() && !first.IsCompleted) await Task.Delay(10);
        // Reads the server's running set under its lock.
        bool FirstRunning() { lock (server.State.Sync) return server.State.AssistRunning.Count != 0; }
        var busy = await Assert.ThrowsAsync<ApiException>(() => repo.BrowserAssistAsync("translate", "Again", "zh", null, generation, default));
        // The server refuses the concurrent request with code 2011, while the first still returns
        // the echoed "[zh] Hello".
        Assert.Equal(2011, busy.Code);
        Assert.Equal("[zh] Hello", await first);
    }

    [Fact]
    public async Task SettingsCardReadsAndWithdrawsTheConsentThatAssistGranted()
    {
        var repo = await SignedIn(new MemorySecureStore());
        var generation = repo.SessionGeneration;
        // As the settings card calls them: its row's tool name taken to the tool's consent purpose.
        foreach (var (tool, voice) in new[] { ("translate", false), ("transcribe", true) })
        {
            await repo.SetBrowserAssistConsentAsync(tool, true, generation, default);
            // The settings card maps its row's tool name to the consent purpose the same way.
            var purpose = BrowserAssistPolicy.Consent(tool).Purpose;
            Assert.Equal("granted", (await repo.Client.ContentConsentAsync(purpose)).State);
            // Revokes on the server directly, as the settings card does, leaving the local voice
            // record to be reset separately.
            await repo.Client.RevokeContentConsentAsync(purpose);
            // The reset returns true only for the voice input purpose used by transcription, and
            // false for translation.
            Assert.Equal(voice, await repo.ResetVoiceInputConsentForPurposeAsync(purpose, default));
            Assert.False(await repo.BrowserAssistConsentAsync(tool, default));
        }
        // The service refuses the withdrawn translation; the forgotten voice consent is refused before sending.
        var refused = await Assert.ThrowsAsync<ApiException>(() => repo.BrowserAssistAsync("translate", "Hello", "zh", null, generation, default));
        // The translation request passes the local checks and the server refuses it with code
        // 1002.
        Assert.Equal(1002, refused.Code);
        // The transcription request is refused locally, since its voice consent was reset above.
        await Assert.ThrowsAsync<BrowserAssistLocalException>(() => repo.BrowserAssistAsync("transcribe", null, null, BrowserAssistPolicyTests.Wav(), generation, default));
    }

    [Fact]
    public async Task SearchTemplateFallsBackToTheBuiltInOneOnABadTemplate()
    {
        var repo = await SignedIn(new MemorySecureStore());
        // With no server template, the default template is returned.
        Assert.Equal("https://duckduckgo.com/?q={query}", await repo.BrowserSearchTemplateAsync(default));
        server.State.SearchTemplate = "http://search.example.com/{query}";
        // An http template is rejected and the built-in template is used in its place.
        Assert.Equal(SearchTemplateResolver.BuiltIn, await repo.BrowserSearchTemplateAsync(default));
        // A template in the user's settings is used without fetching, since the fetch delegate
        // throws if called.
        var chosen = await SearchTemplateResolver.ResolveAsync(new BrowserSettings("https://www.bing.com/search?q={query}"),
            () => throw new HttpRequestException("not asked"), default);
        // Display shows only the template's host name.
        Assert.Equal("www.bing.com", SearchTemplateResolver.Display(chosen));
    }
}
