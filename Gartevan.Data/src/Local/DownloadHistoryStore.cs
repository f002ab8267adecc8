using System.Text.Json;
using Gartevan.Presentation.Search;

namespace Gartevan.Data.Local;

/// <summary>
/// One saved download. <paramref name="State"/> is "active", "completed" or "interrupted"; <paramref name="FilePath"/>
/// is the local file (null when unknown), <paramref name="SourceUrl"/> the http(s) address it can be fetched again
/// from (null when it cannot), and <paramref name="ResourceKind"/> is set for a resource saved by the app's own
/// download queue (null for a browser download).
/// </summary>
public sealed record DownloadHistoryEntry(string Id, string FileName, string State, DateTimeOffset UpdatedAt, string? FilePath, string? SourceUrl, string? ResourceKind);

/// <summary>
/// The browser's download history, as JSON in the secure store, shared by the browser view and the background
/// download queue. An upsert replaces the entry with the same id and puts it last, so the stored order is the
/// order the view shows. Data that cannot be read throws; <see cref="ClearAsync"/> always succeeds over it. The
/// old plain downloads.json is merged in once by <see cref="ImportLegacyAsync"/>.
/// </summary>
public sealed class DownloadHistoryStore(ISecureStore store)
{
    private const string Name = "download-history";
    private static readonly string[] States = ["active", "completed", "interrupted"];
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<IReadOnlyList<DownloadHistoryEntry>> ReadAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try { return (await LoadAsync(cancellationToken)).Entries; }
        finally { gate.Release(); }
    }

    public Task UpsertAsync(DownloadHistoryEntry entry, CancellationToken cancellationToken = default)
    {
        if (!Valid(entry)) throw new ArgumentException("Invalid download history entry.", nameof(entry));
        return EditAsync(document => document with { Entries = [.. document.Entries.Where(x => x.Id != entry.Id), entry] }, cancellationToken);
    }

    public Task RemoveAsync(string id, CancellationToken cancellationToken = default) =>
        EditAsync(document => document with { Entries = [.. document.Entries.Where(x => x.Id != id)] }, cancellationToken);

    /// <summary>Drops the whole history, readable or not. The legacy file is the caller's to delete.</summary>
    public async Task ClearAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try { await store.DeleteAsync(Name, cancellationToken); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Merges the old plain history file (a JSON array of {"id", "fileName", "state", "updatedAt"}) into the store,
    /// once: the store remembers the import, so entries removed later do not come back. The old file kept neither
    /// the saved location nor the download address, so imported entries have neither, and one that was not
    /// completed is "interrupted". A missing file does nothing; a file that is not that JSON throws.
    /// </summary>
    public async Task ImportLegacyAsync(string legacyJsonPath, CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken);
        try
        {
            var document = await LoadAsync(cancellationToken);
            if (document.LegacyImported) return;
            var data = await LocalFiles.ReadOrNullAsync(legacyJsonPath, cancellationToken);
            if (data is null) return;
            var legacy = JsonSerializer.Deserialize<List<LegacyEntry?>>(data, LocalFiles.Json) ?? [];
            var imported = legacy.Select(x => x is { FileName: { } name }
                ? new DownloadHistoryEntry(string.IsNullOrEmpty(x.Id) ? Guid.NewGuid().ToString("N") : x.Id, name,
                    x.State == "completed" ? "completed" : "interrupted", x.UpdatedAt ?? DateTimeOffset.UnixEpoch, null, null, null)
                : throw new InvalidDataException("Legacy download history is damaged."));
            var known = document.Entries.Select(x => x.Id).ToHashSet();
            await SaveAsync(document with { LegacyImported = true, Entries = [.. imported.Where(x => !known.Contains(x.Id)), .. document.Entries] }, cancellationToken);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// A fully qualified path on a local drive ("C:\Downloads\file.zip"); false for null, relative, UNC and device
    /// paths, alternate data streams and names with wildcard or control characters.
    /// </summary>
    public static bool IsLocalFilePath(string path) =>
        path is { Length: > 3 } && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/'
        && path[3] is not ('\\' or '/') && path.IndexOf(':', 2) < 0
        && !path.Any(c => char.IsControl(c) || c is '<' or '>' or '"' or '|' or '?' or '*');

    /// <summary>The address to fetch again, when it is an absolute http(s) address without user info; else null.</summary>
    public static string? RetryUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) && BrowserAddress.IsAllowed(uri) ? uri.AbsoluteUri : null;

    private static bool Valid(DownloadHistoryEntry? entry) =>
        entry is { Id.Length: > 0, FileName: not null } && States.Contains(entry.State)
        && (entry.FilePath is null || IsLocalFilePath(entry.FilePath)) && (entry.SourceUrl is null || RetryUrl(entry.SourceUrl) is not null);

    private async Task EditAsync(Func<Document, Document> edit, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken);
        try { await SaveAsync(edit(await LoadAsync(cancellationToken)), cancellationToken); }
        finally { gate.Release(); }
    }

    private async Task<Document> LoadAsync(CancellationToken cancellationToken)
    {
        var data = await store.ReadAsync(Name, cancellationToken);
        if (data is null) return new Document(1, false, []);
        var document = JsonSerializer.Deserialize<Document>(data, LocalFiles.Json);
        return document is { Version: 1, Entries: { } entries } && entries.All(Valid) && entries.DistinctBy(x => x.Id).Count() == entries.Count
            ? document : throw new InvalidDataException("Download history is damaged.");
    }

    private Task SaveAsync(Document document, CancellationToken cancellationToken) =>
        store.WriteAsync(Name, JsonSerializer.SerializeToUtf8Bytes(document, LocalFiles.Json), cancellationToken);

    private sealed record Document(int Version, bool LegacyImported, List<DownloadHistoryEntry> Entries);

    private sealed record LegacyEntry(string? Id, string? FileName, string? State, DateTimeOffset? UpdatedAt);
}
