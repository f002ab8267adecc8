using System.Runtime.InteropServices;

namespace Gartevan.Data.Native;

/// <summary>
/// Modifier keys of a global hotkey, with the bit values of RegisterHotKey and
/// DesktopHotkeyChord (Alt 1, Control 2, Windows 8).
/// </summary>
[Flags]
public enum DesktopHotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Window = 8,
    // The recorder accepts only a modifier set that is one defined value; Ctrl + Alt is the set
    // the default chords use.
    ControlAlt = Control | Alt,
}

/// <summary>Reads which modifier keys are held down right now.</summary>
public static class DesktopHotkeyModifierReader
{
    public static DesktopHotkeyModifiers Current() =>
        (Down(0x12) ? DesktopHotkeyModifiers.Alt : 0)
        | (Down(0x11) ? DesktopHotkeyModifiers.Control : 0)
        | (Down(0x5B) || Down(0x5C) ? DesktopHotkeyModifiers.Window : 0);

    // The high bit of GetKeyState is set while the key is down.
    private static bool Down(int virtualKey) => (GetKeyState(virtualKey) & 0x8000) != 0;

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int virtualKey);
}

/// <summary>A chord could not be registered because another program holds it.</summary>
public sealed class DesktopHotkeyConflictException(string chord)
    : Exception($"The hotkey {chord} is registered by another program.")
{
    public string Chord { get; } = chord;
}
