using System.Text.Json;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Local;

/// <summary>
/// The window and connection preferences in one plain JSON file (no secrets in it). A missing file gives the
/// defaults; a file that is not JSON, or not an object, throws, and the caller keeps its defaults with a notice.
/// A language or theme that is no longer offered reads as the default one, and is refused on write.
/// </summary>
public sealed class DesktopPreferencesStore(string path)
{
    private readonly SemaphoreSlim gate = new(1, 1);

    public async Task<DesktopPreferences> ReadAsync(CancellationToken cancellationToken = default)
    {
        var data = await LocalFiles.ReadOrNullAsync(path, cancellationToken);
        if (data is null) return new DesktopPreferences();
        var read = JsonSerializer.Deserialize<DesktopPreferences>(data, LocalFiles.Json)
            ?? throw new InvalidDataException("Preferences file holds no object.");
        var defaults = new DesktopPreferences();
        return read with
        {
            Language = read.Language is { } language && DesktopAppearance.ValidLanguage(language) ? language : defaults.Language,
            Theme = read.Theme is { } theme && DesktopAppearance.ValidTheme(theme) ? theme : defaults.Theme,
        };
    }

    public async Task WriteAsync(DesktopPreferences preferences, CancellationToken cancellationToken = default)
    {
        if (!DesktopAppearance.ValidLanguage(preferences.Language)) throw new ArgumentException("Unknown language.", nameof(preferences));
        if (!DesktopAppearance.ValidTheme(preferences.Theme)) throw new ArgumentException("Unknown theme.", nameof(preferences));
        await gate.WaitAsync(cancellationToken);
        try { await LocalFiles.WriteAtomicAsync(path, JsonSerializer.SerializeToUtf8Bytes(preferences, LocalFiles.Json), cancellationToken); }
        finally { gate.Release(); }
    }
}
