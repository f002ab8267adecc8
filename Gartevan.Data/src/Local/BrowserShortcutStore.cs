using System.Text.Json;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Local;

/// <summary>
/// The user's own website shortcuts and the hidden defaults, as JSON in the secure store. Missing data reads as
/// <see cref="BrowserShortcutPreferences.Empty"/>. Data that cannot be read throws (JsonException,
/// InvalidDataException, or the store's CryptographicException), so the browser can refuse to overwrite it.
/// </summary>
public sealed class BrowserShortcutStore(ISecureStore store)
{
    private const string Name = "browser-shortcuts";

    public async Task<BrowserShortcutPreferences> ReadAsync(CancellationToken cancellationToken = default)
    {
        var data = await store.ReadAsync(Name, cancellationToken);
        if (data is null) return BrowserShortcutPreferences.Empty;
        var read = JsonSerializer.Deserialize<BrowserShortcutPreferences>(data, LocalFiles.Json);
        // Every stored entry must still pass the rules a save applies.
        if (read?.User is not { Count: <= 10 } user || read.Hidden is not { Count: <= 1000 } hidden
            || hidden.Any(x => x is null) || user.Any(x => x?.Title is null || x.Url is null))
            throw new InvalidDataException("Shortcut preferences are damaged.");
        try { return new BrowserShortcutPreferences([.. user.Select(x => BrowserShortcutPreferences.Validate(x.Title, x.Url))], hidden); }
        catch (ArgumentException error) { throw new InvalidDataException("Shortcut preferences are damaged.", error); }
    }

    public Task WriteAsync(BrowserShortcutPreferences preferences, CancellationToken cancellationToken = default) =>
        store.WriteAsync(Name, JsonSerializer.SerializeToUtf8Bytes(preferences, LocalFiles.Json), cancellationToken);
}
