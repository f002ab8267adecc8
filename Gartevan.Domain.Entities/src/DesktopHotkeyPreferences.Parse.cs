using System.Text.Json;

namespace Gartevan.Domain.Entities;

public sealed partial class DesktopHotkeyPreferences
{
    /// <summary>Hotkeys off, with the preset window (Ctrl + Alt + B) and VPN (Ctrl + Alt + V) chords.</summary>
    public static DesktopHotkeyPreferences Default => new(false, null);

    /// <summary>
    /// Reads the stored form <c>{"version":1,"enabled":bool,"bindings":{"&lt;action&gt;":"Ctrl + Alt + B"}}</c>,
    /// the chord text being what <see cref="DesktopHotkeyChord.ToString"/> writes. Text that is not that JSON
    /// object, or another version, throws JsonException. A single binding that is not valid (unknown action,
    /// unreadable chord, a chord the rules refuse, a chord already taken by an earlier binding) is dropped, so
    /// the settings page can test a recorded chord by parsing it.
    /// </summary>
    public static DesktopHotkeyPreferences Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out var version)
            || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var number) || number != 1)
            throw new JsonException("Unsupported hotkey settings.");
        var enabled = root.TryGetProperty("enabled", out var flag) && flag.ValueKind == JsonValueKind.True;
        var bindings = new Dictionary<DesktopHotkeyAction, DesktopHotkeyChord>();
        if (root.TryGetProperty("bindings", out var stored) && stored.ValueKind == JsonValueKind.Object)
        {
            foreach (var binding in stored.EnumerateObject())
            {
                var action = Enum.GetNames<DesktopHotkeyAction>().FirstOrDefault(x => x.Equals(binding.Name, StringComparison.OrdinalIgnoreCase));
                if (action is null || binding.Value.ValueKind != JsonValueKind.String || ParseChord(binding.Value.GetString()!) is not { } chord) continue;
                var key = Enum.Parse<DesktopHotkeyAction>(action);
                if (!bindings.ContainsKey(key) && !bindings.ContainsValue(chord)) bindings[key] = chord;
            }
        }
        return new(enabled, bindings);
    }

    /// <summary>"Ctrl + Alt + Shift + K" or "Alt + F5"; null when the text or the chord is not valid.</summary>
    private static DesktopHotkeyChord? ParseChord(string text)
    {
        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        uint modifiers = 0;
        foreach (var part in parts[..^1])
        {
            uint bit = part.ToUpperInvariant() switch { "CTRL" => 2, "ALT" => 1, "SHIFT" => 4, _ => 0 };
            if (bit == 0 || (modifiers & bit) != 0) return null;
            modifiers |= bit;
        }
        var last = parts[^1].ToUpperInvariant();
        uint key = last.Length == 1 ? last[0]
            : last.Length is 2 or 3 && last[0] == 'F' && uint.TryParse(last[1..], out var function) && function is >= 1 and <= 24 ? 111 + function
            : 0;
        try { return new DesktopHotkeyChord(modifiers, key); }
        catch (ArgumentException) { return null; }
    }
}
