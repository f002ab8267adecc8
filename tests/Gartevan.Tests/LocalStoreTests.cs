/*
 * Tests the local persistence layer. It covers a file-backed WindowsSecureStore and the
 * preference, hotkey, shortcut, download-history and speedtest stores, which sit either on a JSON
 * file or on an ISecureStore. Each test instance gets its own temporary folder and in-memory
 * secure store, and the folder is deleted in Dispose. Tests usually write through one store and
 * read through a new instance to show data survives re-creation. They then seed damaged or
 * out-of-range content directly to pin down which faults throw, which values are dropped and which
 * fall back to defaults.
 */
using System.Text;
using System.Text.Json;
using Gartevan.Data.Local;
using Gartevan.Data.Platform;
using Gartevan.Domain.Entities;

namespace Gartevan.Tests;

public sealed class LocalStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own empty folder.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("gartevan-local-").FullName;
    private readonly MemorySecureStore secure = new();

    /// <summary>
    /// The recursive delete removes everything the stores created under the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Seeds raw UTF-8 bytes under an item name, bypassing the stores' writers so malformed or
    /// old-format content can be tested.
    /// </summary>
    private void Put(string name, string text) => secure.Items[name] = Encoding.UTF8.GetBytes(text);

    [Fact]
    public async Task SecureStoreReadsMissingAsNullAndRefusesForeignFilesAndBadNames()
    {
        // A missing item reads as null. A "device-id.bin" file the store did not write itself
        // raises InvalidDataException instead of returning its bytes. Deleting returns the item to
        // missing, and a name with ".." and a backslash is refused with ArgumentException.
        var store = new WindowsSecureStore(folder);
        Assert.Null(await store.ReadAsync("device-id"));
        File.WriteAllText(Path.Combine(folder, "device-id.bin"), "not protected");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ReadAsync("device-id"));
        await store.DeleteAsync("device-id");
        Assert.Null(await store.ReadAsync("device-id"));
        await Assert.ThrowsAsync<ArgumentException>(() => store.ReadAsync(@"..\Secure\device-id"));
    }

    [Fact]
    public async Task DeviceIdentityIsMadeOnceAndKept()
    {
        // Two DeviceIdentity objects over the same store give the same id, so the first call must
        // persist it and later calls read it back.
        var first = await new DeviceIdentity(secure).GetAsync();
        Assert.Equal(first, await new DeviceIdentity(secure).GetAsync());
    }

    [Fact]
    public async Task DesktopPreferencesRoundTripAndFallBack()
    {
        var path = Path.Combine(folder, "Windows", "preferences.json");
        var store = new DesktopPreferencesStore(path);
        // A missing file reads as default preferences. The path's "Windows" subfolder doesn't
        // exist yet, so the write below succeeds only because the store creates it.
        Assert.Equal(new DesktopPreferences(), await store.ReadAsync());
        var chosen = new DesktopPreferences(AutoConnect: true, CloseToTray: false, Language: "ja", Theme: "dark");
        await store.WriteAsync(chosen);
        Assert.Equal(chosen, await new DesktopPreferencesStore(path).ReadAsync());

        // The invalid theme is refused before anything is written: the next read still returns the
        // earlier choice.
        await Assert.ThrowsAsync<ArgumentException>(() => store.WriteAsync(chosen with { Theme = "neon" }));
        Assert.Equal(chosen, await store.ReadAsync());
        // An unknown language and theme fall back one field at a time while autoConnect is kept.
        // Text that isn't JSON at all throws instead of falling back.
        File.WriteAllText(path, """{"autoConnect":true,"language":"xx","theme":"neon"}""");
        Assert.Equal(new DesktopPreferences(AutoConnect: true), await store.ReadAsync());
        File.WriteAllText(path, "{broken");
        await Assert.ThrowsAnyAsync<JsonException>(() => store.ReadAsync());
    }

    [Fact]
    public async Task HotkeysRoundTripAndDropOnlyInvalidBindings()
    {
        var store = new DesktopHotkeyStore(secure);
        // With nothing stored, hotkeys read back disabled but with the default bindings.
        var read = await store.ReadAsync();
        Assert.False(read.Enabled);
        Assert.Equal("Ctrl + Alt + B", read.Bindings[DesktopHotkeyAction.ToggleWindow].ToString());

        // 2 | 4 is Ctrl plus Shift, and 116 prints as F5. Removing the ToggleConnection default
        // shows a removed binding stays removed after a round trip instead of being restored.
        var chosen = DesktopHotkeyPreferences.Default.WithEnabled(true)
            .WithBinding(DesktopHotkeyAction.Speedtest, new DesktopHotkeyChord(2 | 4, 116))
            .WithBinding(DesktopHotkeyAction.ToggleConnection, null);
        await store.WriteAsync(chosen);
        read = await new DesktopHotkeyStore(secure).ReadAsync();
        Assert.True(read.Enabled);
        Assert.Equal(chosen.Bindings, read.Bindings);
        Assert.Equal("Ctrl + Shift + F5", read.Bindings[DesktopHotkeyAction.Speedtest].ToString());

        // The settings page tests a recorded chord by parsing it: Shift alone, F12, an unknown action and a
        // chord already taken are dropped, the rest stays.
        var parsed = DesktopHotkeyPreferences.Parse("""
            {"version":1,"enabled":true,"bindings":{"OpenSearch":"Shift + K","NewPrivateTab":"Ctrl + F12","Nope":"Ctrl + Alt + N",
            "toggleWindow":"Alt + W","AutoFastest":"Alt + W","Speedtest":"Ctrl + Alt + 7"}}
            """);
        // The lowercase "toggleWindow" key still binds, so action names match without regard to
        // case. ToggleWindow, not AutoFastest, keeps Alt + W.
        Assert.Equal([DesktopHotkeyAction.ToggleWindow, DesktopHotkeyAction.Speedtest], parsed.Bindings.Keys.Order());

        // Unlike Parse, which drops bad bindings one by one, the store read throws on an unknown
        // version number or on text that isn't JSON.
        Put("desktop-hotkeys", """{"version":2,"enabled":true}""");
        await Assert.ThrowsAnyAsync<JsonException>(() => store.ReadAsync());
        Put("desktop-hotkeys", "garbage");
        await Assert.ThrowsAnyAsync<JsonException>(() => store.ReadAsync());
    }

    [Fact]
    public async Task ShortcutsRoundTripAndRefuseUnreadableData()
    {
        var store = new BrowserShortcutStore(secure);
        Assert.True((await store.ReadAsync()) is { User.Count: 0, Hidden.Count: 0 });
        // Save adds a user shortcut and Hide records a URL to suppress. Both lists must come back
        // equal after a round trip.
        var saved = BrowserShortcutPreferences.Empty.Save(new("站点", "https://example.org/a")).Hide("https://default.example/");
        await store.WriteAsync(saved);
        var read = await new BrowserShortcutStore(secure).ReadAsync();
        Assert.Equal(saved.User, read.User);
        Assert.Equal(saved.Hidden, read.Hidden);

        // A stored ftp shortcut is refused with InvalidDataException instead of being dropped,
        // while broken JSON surfaces as a JsonException.
        Put("browser-shortcuts", """{"user":[{"title":"x","url":"ftp://example.org/"}],"hidden":[]}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ReadAsync());
        Put("browser-shortcuts", "[");
        await Assert.ThrowsAnyAsync<JsonException>(() => store.ReadAsync());
    }

    /// <summary>
    /// Defaults make a completed entry with a drive-absolute path. Tests vary the state and path to
    /// reach the validation rules.
    /// </summary>
    private static DownloadHistoryEntry Entry(string id, string state = "completed", string? path = @"C:\Users\me\Downloads\a.zip") =>
        new(id, "a.zip", state, DateTimeOffset.UnixEpoch, path, "https://example.org/a.zip", null);

    [Fact]
    public async Task DownloadHistoryUpsertsInOrderAndRemoves()
    {
        var store = new DownloadHistoryStore(secure);
        // Upserting "one" a second time leaves a single entry carrying the later completed state.
        // "three" is accepted as interrupted with no path, and "two" is removed, so two entries
        // remain.
        await store.UpsertAsync(Entry("one", "active"));
        await store.UpsertAsync(Entry("two"));
        await store.UpsertAsync(Entry("one"));
        await store.UpsertAsync(Entry("three", "interrupted", null));
        await store.RemoveAsync("two");
        var read = await new DownloadHistoryStore(secure).ReadAsync();
        Assert.Equal(["one", "three"], read.Select(x => x.Id));
        Assert.Equal(Entry("one"), read[0]);

        // "paused" isn't an accepted state and a UNC path isn't a local path. Neither failed call
        // changes the stored count.
        await Assert.ThrowsAsync<ArgumentException>(() => store.UpsertAsync(Entry("x", "paused")));
        await Assert.ThrowsAsync<ArgumentException>(() => store.UpsertAsync(Entry("x", path: @"\\server\share\a.zip")));
        Assert.Equal(2, (await store.ReadAsync()).Count);
    }

    [Fact]
    public async Task DownloadHistoryClearRecoversFromDamageAndLegacyIsImportedOnce()
    {
        var store = new DownloadHistoryStore(secure);
        // Corrupt JSON gives JsonException, while a well-formed document holding an unaccepted
        // state gives InvalidDataException. ClearAsync still succeeds over the damaged item, which
        // makes clearing the way to recover.
        Put("download-history", "{not json");
        await Assert.ThrowsAnyAsync<JsonException>(() => store.ReadAsync());
        Put("download-history", """{"version":1,"entries":[{"id":"a","fileName":"a","state":"done"}]}""");
        await Assert.ThrowsAsync<InvalidDataException>(() => store.ReadAsync());
        await store.ClearAsync();
        Assert.Empty(await store.ReadAsync());

        var legacy = Path.Combine(folder, "downloads.json");
        // Importing from a file that doesn't exist leaves the history empty.
        await store.ImportLegacyAsync(legacy);
        Assert.Empty(await store.ReadAsync());
        await store.UpsertAsync(Entry("new"));
        // The legacy file is a bare array. The second entry has no id and uses PascalCase names
        // yet still imports, so names match without regard to case.
        File.WriteAllText(legacy, """[{"id":"old1","fileName":"old.pdf","state":"completed"},{"FileName":"half.iso","State":"active"}]""");
        await store.ImportLegacyAsync(legacy);
        var read = await store.ReadAsync();
        // Imported entries come before the entry written earlier. The active entry becomes
        // interrupted, and no paths or URLs are carried over.
        Assert.Equal(["old.pdf", "half.iso", "a.zip"], read.Select(x => x.FileName));
        Assert.Equal(["completed", "interrupted"], read.Take(2).Select(x => x.State));
        Assert.All(read.Take(2), x => Assert.True(x.FilePath is null && x.SourceUrl is null));

        // After removing old1, a second import doesn't bring it back, so the legacy file is
        // imported only once.
        await store.RemoveAsync("old1");
        await store.ImportLegacyAsync(legacy);
        Assert.Equal(2, (await store.ReadAsync()).Count);

        // After ClearAsync the import runs again and throws on a file that isn't an array.
        // Clearing therefore also resets the once-only import.
        File.WriteAllText(legacy, """{"old":1}""");
        await store.ClearAsync();
        await Assert.ThrowsAnyAsync<JsonException>(() => store.ImportLegacyAsync(legacy));
    }

    /// <summary>
    /// Accepted paths begin with a drive letter and colon and may use either slash. UNC paths, the
    /// \\?\ prefix, relative paths, a stream colon, a wildcard and null are refused.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\me\Downloads\a.zip", true)]
    [InlineData("d:/data/b.txt", true)]
    [InlineData(@"\\server\share\a.zip", false)]
    [InlineData(@"\\?\C:\a.zip", false)]
    [InlineData(@"Downloads\a.zip", false)]
    [InlineData(@"C:\a.zip:stream", false)]
    [InlineData(@"C:\a*.zip", false)]
    [InlineData(null, false)]
    public void LocalFilePathsAreDriveAbsolute(string? path, bool local) => Assert.Equal(local, DownloadHistoryStore.IsLocalFilePath(path!));

    /// <summary>
    /// Only absolute http or https addresses without user info are kept. The second row shows the
    /// scheme and host lowercased and a root slash added, as Uri normalizes them. blob, data,
    /// relative and null all give null.
    /// </summary>
    [Theory]
    [InlineData("https://example.org/file.zip?x=1", "https://example.org/file.zip?x=1")]
    [InlineData("HTTP://Example.org", "http://example.org/")]
    [InlineData("https://user:pw@example.org/a", null)]
    [InlineData("blob:https://example.org/1234", null)]
    [InlineData("data:text/plain,hi", null)]
    [InlineData("/relative", null)]
    [InlineData(null, null)]
    public void RetryUrlKeepsOnlyReplayableAddresses(string? url, string? expected) => Assert.Equal(expected, DownloadHistoryStore.RetryUrl(url));

    /// <summary>
    /// The last argument follows whether upload is null, so equal inputs build equal values for the
    /// sequence comparison below.
    /// </summary>
    private static SpeedtestMeasurement Measurement(string server, double? upload = 12.5) =>
        new(DateTimeOffset.UnixEpoch, server, true, 95.2, upload, 21, 3, null, 1_000_000, false, upload is null);

    [Fact]
    public async Task SpeedtestHistoryKeepsEachAccountNewestFirst()
    {
        // A read before any write is empty. Measurements are kept per account and newest first, so
        // 大阪, added second, reads first. u2's entry survives clearing u1, and an empty account id
        // is refused.
        var history = new SpeedtestHistory(Path.Combine(folder, "Speedtest"));
        Assert.Empty(await history.ReadAsync("u1"));
        await history.AddAsync("u1", Measurement("东京"), default);
        await history.AddAsync("u1", Measurement("大阪", null), default);
        await history.AddAsync("u2", Measurement("首尔"), default);
        var read = await new SpeedtestHistory(Path.Combine(folder, "Speedtest")).ReadAsync("u1");
        Assert.Equal([Measurement("大阪", null), Measurement("东京")], read);

        await history.ClearAsync("u1", default);
        Assert.Empty(await history.ReadAsync("u1"));
        Assert.Single(await history.ReadAsync("u2"));
        await Assert.ThrowsAsync<ArgumentException>(() => history.AddAsync("", Measurement("x"), default));
    }

    [Fact]
    public async Task SpeedtestHistoryDamageThrowsUntilCleared()
    {
        var directory = Path.Combine(folder, "Speedtest");
        var history = new SpeedtestHistory(directory);
        await history.AddAsync("u1", Measurement("东京"), default);
        // The test corrupts the account's only file. Both read and add then throw, so add won't
        // write over damaged data, and only ClearAsync recovers.
        File.WriteAllText(Directory.GetFiles(directory).Single(), "[{]");
        await Assert.ThrowsAnyAsync<JsonException>(() => history.ReadAsync("u1"));
        await Assert.ThrowsAnyAsync<JsonException>(() => history.AddAsync("u1", Measurement("大阪"), default));
        await history.ClearAsync("u1", default);
        Assert.Empty(await history.ReadAsync("u1"));
    }
}
