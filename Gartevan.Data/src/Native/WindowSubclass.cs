using System.Runtime.InteropServices;

namespace Gartevan.Data.Native;

/// <summary>
/// Receives the messages of a window the app already owns (comctl32 SetWindowSubclass), so the
/// tray icon and the global hotkeys can each listen on the main window without a window of their
/// own. Create and dispose it on the thread that owns the window.
/// </summary>
public sealed class WindowSubclass : IDisposable
{
    /// <summary>Returns a result to stop the message here, or null to pass it on.</summary>
    public delegate nint? MessageHandler(uint message, nuint wParam, nint lParam);

    private delegate nint SubclassProcedure(nint window, uint message, nuint wParam, nint lParam, nuint id, nuint data);

    private static nuint nextId;
    private readonly nint window;
    private readonly nuint id;
    // Kept in a field so the collector never frees the callback while Windows still calls it.
    private readonly SubclassProcedure procedure;
    private readonly MessageHandler handler;
    private bool disposed;

    public WindowSubclass(nint window, MessageHandler handler)
    {
        this.window = window;
        this.handler = handler;
        id = ++nextId;
        procedure = Procedure;
        if (!SetWindowSubclass(window, procedure, id, 0)) throw new InvalidOperationException("The window cannot be subclassed.");
    }

    private nint Procedure(nint hwnd, uint message, nuint wParam, nint lParam, nuint subclassId, nuint data) =>
        handler(message, wParam, lParam) ?? DefSubclassProc(hwnd, message, wParam, lParam);

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        RemoveWindowSubclass(window, procedure, id);
    }

    [DllImport("comctl32.dll", ExactSpelling = true)]
    private static extern bool SetWindowSubclass(nint window, SubclassProcedure procedure, nuint id, nuint data);

    [DllImport("comctl32.dll", ExactSpelling = true)]
    private static extern bool RemoveWindowSubclass(nint window, SubclassProcedure procedure, nuint id);

    [DllImport("comctl32.dll", ExactSpelling = true)]
    private static extern nint DefSubclassProc(nint window, uint message, nuint wParam, nint lParam);
}
