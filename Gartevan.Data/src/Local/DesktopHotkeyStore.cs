using System.Text;
using System.Text.Json;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Local;

/// <summary>
/// The global hotkey settings, kept in the secure store as
/// <c>{"version":1,"enabled":bool,"bindings":{"ToggleWindow":"Ctrl + Alt + B",...}}</c> and read back through
/// <see cref="DesktopHotkeyPreferences.Parse"/>, the same parser the settings page tests a recorded chord with.
/// Missing data gives <see cref="DesktopHotkeyPreferences.Default"/>; data that is not that JSON throws.
/// </summary>
public sealed class DesktopHotkeyStore(ISecureStore store)
{
    private const string Name = "desktop-hotkeys";

    public async Task<DesktopHotkeyPreferences> ReadAsync(CancellationToken cancellationToken = default)
    {
        var data = await store.ReadAsync(Name, cancellationToken);
        return data is null ? DesktopHotkeyPreferences.Default : DesktopHotkeyPreferences.Parse(Encoding.UTF8.GetString(data));
    }

    public Task WriteAsync(DesktopHotkeyPreferences preferences, CancellationToken cancellationToken = default)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = 1,
            enabled = preferences.Enabled,
            bindings = preferences.Bindings.ToDictionary(x => x.Key.ToString(), x => x.Value.ToString()),
        });
        return store.WriteAsync(Name, json, cancellationToken);
    }
}
