using System.Runtime.Versioning;
using System.Text.Json;
using Gartevan.Data.Local;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Services;

/// <summary>
/// The browser's ad blocking: the fixed rule list that ships with the app (Rules/adblock-hosts.txt beside the
/// program, in the form <see cref="BrowserAdBlockRules.Read"/> reads) and the user's switch and site exceptions,
/// kept on this machine in the secure store under "browser-adblock" as JSON {"enabled", "exceptions"}. Both are
/// read once, in the background, from construction; <see cref="ReadyAsync"/> waits for that. Unreadable rules
/// leave blocking unavailable; unreadable preferences are never overwritten, so edits are refused until a restart
/// reads them. Every saved change raises <see cref="Changed"/>, so open tabs reapply it.
/// </summary>
public sealed class BrowserAdBlockService
{
    private const string Name = "browser-adblock";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ISecureStore store;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Task ready;
    private BrowserAdBlockRules? rules;

    public BrowserAdBlockService(ISecureStore store) : this(store, Path.Combine(AppContext.BaseDirectory, "Rules", "adblock-hosts.txt")) { }

    internal BrowserAdBlockService(ISecureStore store, string rulesPath)
    {
        this.store = store;
        ready = Task.Run(() => LoadAsync(rulesPath));
    }

    /// <summary>The service over the browser's secure store, %LOCALAPPDATA%\BYDvpn\Windows\browser-secure.</summary>
    [SupportedOSPlatform("windows")]
    public static BrowserAdBlockService CreateDefault() =>
        new(new WindowsSecureStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "browser-secure")));

    /// <summary>The fixed rule list was read.</summary>
    public bool Available => rules is not null;

    /// <summary>The saved switch and exceptions were read (or none were saved); false refuses every edit.</summary>
    public bool PreferencesReadable { get; private set; }

    public BrowserAdBlockPreferences Preferences { get; private set; } = new();

    /// <summary>Raised after a change is saved (or after the first read), on the thread that made it.</summary>
    public event Action? Changed;

    /// <summary>Completes when the rules and preferences have been read or have failed to read; never throws.</summary>
    public Task ReadyAsync() => ready;

    public Task SetEnabledAsync(bool enabled) => EditAsync(p => p.WithEnabled(enabled));

    /// <summary>Allows or again blocks ads on a site; an invalid host or the 201st exception throws ArgumentException.</summary>
    public Task SetSiteAllowedAsync(string host, bool allowed) => EditAsync(p => p.WithSiteAllowed(host, allowed));

    public Task RemoveExceptionAsync(string host) => SetSiteAllowedAsync(host, false);

    /// <summary>Whether the page on <paramref name="pageHost"/> is an allowed site.</summary>
    public bool IsSiteAllowed(string? pageHost) =>
        BrowserAdBlockRules.CanonicalHost(pageHost) is { } host && Preferences.Exceptions.Contains(host);

    /// <summary>The decision for one request of a page: false while unavailable, switched off or on an allowed site.</summary>
    public bool ShouldBlock(string scheme, string requestHost, string? pageHost, bool mainFrame, bool ownedPlayer) =>
        rules is { } fixedRules && fixedRules.ShouldBlock(scheme, requestHost, mainFrame, ownedPlayer, Preferences.Enabled, IsSiteAllowed(pageHost));

    private async Task LoadAsync(string rulesPath)
    {
        try
        {
            using var reader = File.OpenText(rulesPath);
            rules = BrowserAdBlockRules.Read(reader);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { rules = null; }
        try
        {
            var data = await store.ReadAsync(Name);
            if (data is not null)
            {
                var saved = JsonSerializer.Deserialize<Saved>(data, Json) ?? throw new InvalidDataException("Ad-block preferences are damaged.");
                Preferences = new BrowserAdBlockPreferences(saved.Enabled, saved.Exceptions ?? throw new InvalidDataException("Ad-block preferences are damaged."));
            }
            PreferencesReadable = true;
        }
        catch (Exception) { PreferencesReadable = false; }
        Changed?.Invoke();
    }

    /// <summary>One edit at a time: the new preferences are saved first and take effect only once written.</summary>
    private async Task EditAsync(Func<BrowserAdBlockPreferences, BrowserAdBlockPreferences> edit)
    {
        await ready;
        await gate.WaitAsync();
        try
        {
            if (!PreferencesReadable) throw new InvalidOperationException("广告屏蔽设置暂时无法读取，未保存更改。");
            var next = edit(Preferences);
            await store.WriteAsync(Name, JsonSerializer.SerializeToUtf8Bytes(new Saved(next.Enabled, [.. next.Exceptions.Order(StringComparer.Ordinal)]), Json));
            Preferences = next;
        }
        finally { gate.Release(); }
        Changed?.Invoke();
    }

    private sealed record Saved(bool Enabled, List<string>? Exceptions);
}
