using System.Text.Json;

namespace Gartevan.Data.Local;

/// <summary>
/// The browser's own settings, %LOCALAPPDATA%\BYDvpn\Windows\browser-settings.json as {"searchTemplate": "..."}:
/// the external search engine the user chose for the address bar (null: no choice, the service's default
/// applies). A missing or unreadable file reads as no choice.
/// </summary>
public sealed record BrowserSettings(string? SearchTemplate)
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "browser-settings.json");

    public static BrowserSettings Load()
    {
        try { return JsonSerializer.Deserialize<BrowserSettings>(File.ReadAllBytes(FilePath), LocalFiles.Json) ?? new BrowserSettings((string?)null); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return new BrowserSettings((string?)null); }
    }
}
