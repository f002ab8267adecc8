using System.Runtime.InteropServices;
using Gartevan.Domain.Entities;

namespace Gartevan.Data.Native;

/// <summary>
/// Registers the global hotkeys of the preferences on the main window (RegisterHotKey) and turns
/// the window's WM_HOTKEY messages into actions. A new set is prepared first and made live only
/// by Commit, so a chord another program holds changes nothing.
/// </summary>
public sealed class DesktopHotkeyRegistrar : IDisposable
{
    private const uint WmHotkey = 0x0312;
    private const uint ModNoRepeat = 0x4000;
    private readonly nint window;
    private readonly Action<DesktopHotkeyAction> command;
    private readonly WindowSubclass messages;
    // Live registrations: hotkey id -> action and chord.
    private Dictionary<int, (DesktopHotkeyAction Action, DesktopHotkeyChord Chord)> live = [];
    private int nextId;
    private bool disposed;

    public DesktopHotkeyRegistrar(nint window, Action<DesktopHotkeyAction> command)
    {
        this.window = window;
        this.command = command;
        messages = new WindowSubclass(window, OnMessage);
    }

    /// <summary>While true, hotkeys run no action (a recording dialog is open).</summary>
    public bool Suppressed { get; set; }

    /// <summary>While set, each registered chord pressed is handed here instead of running.</summary>
    public Action<DesktopHotkeyChord>? RecordingChord { get; set; }

    /// <summary>
    /// Registers every chord of the preferences that is not live already (nothing when they are
    /// disabled). Throws DesktopHotkeyConflictException, with nothing changed, when one is taken.
    /// </summary>
    public Plan Prepare(DesktopHotkeyPreferences preferences)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        var next = new Dictionary<int, (DesktopHotkeyAction, DesktopHotkeyChord)>();
        var added = new List<int>();
        try
        {
            if (preferences.Enabled)
                foreach (var (action, chord) in preferences.Bindings)
                {
                    // A chord that is live already cannot be registered twice, so its id is kept
                    // and only the action it runs may change.
                    var kept = live.FirstOrDefault(x => x.Value.Chord == chord);
                    if (kept.Value.Chord == chord) { next[kept.Key] = (action, chord); continue; }
                    var id = ++nextId;
                    if (!RegisterHotKey(window, id, chord.Modifiers | ModNoRepeat, chord.Key)) throw new DesktopHotkeyConflictException(chord.ToString());
                    added.Add(id);
                    next[id] = (action, chord);
                }
        }
        catch
        {
            foreach (var id in added) UnregisterHotKey(window, id);
            throw;
        }
        return new Plan(this, next, added);
    }

    private nint? OnMessage(uint message, nuint wParam, nint lParam)
    {
        if (message != WmHotkey || !live.TryGetValue((int)wParam, out var hotkey)) return null;
        if (RecordingChord is { } recording) recording(hotkey.Chord);
        else if (!Suppressed) command(hotkey.Action);
        return 0;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        foreach (var id in live.Keys) UnregisterHotKey(window, id);
        live = [];
        messages.Dispose();
    }

    /// <summary>A prepared set: Commit makes it live; disposing it uncommitted undoes it.</summary>
    public sealed class Plan : IDisposable
    {
        private readonly DesktopHotkeyRegistrar owner;
        private readonly Dictionary<int, (DesktopHotkeyAction, DesktopHotkeyChord)> next;
        private readonly List<int> added;
        private bool done;

        internal Plan(DesktopHotkeyRegistrar owner, Dictionary<int, (DesktopHotkeyAction, DesktopHotkeyChord)> next, List<int> added)
        {
            this.owner = owner;
            this.next = next;
            this.added = added;
        }

        public void Commit()
        {
            if (done) throw new InvalidOperationException("The plan was already used.");
            ObjectDisposedException.ThrowIf(owner.disposed, owner);
            done = true;
            foreach (var id in owner.live.Keys.Except(next.Keys)) UnregisterHotKey(owner.window, id);
            owner.live = next;
        }

        public void Dispose()
        {
            if (done) return;
            done = true;
            foreach (var id in added) UnregisterHotKey(owner.window, id);
        }
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint virtualKey);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint window, int id);
}
