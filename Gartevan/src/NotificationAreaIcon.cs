using System.Runtime.InteropServices;
using Gartevan.Data.Native;

namespace Gartevan;

/// <summary>
/// The app's icon in the notification area (Shell_NotifyIcon, identified by its GUID), with a
/// menu of five commands: 1 show the window, 2 connect or disconnect the VPN, 3 personal center,
/// 4 settings, 5 quit. Its texts follow the VPN state and the active language. When Explorer
/// restarts the icon is added again; if that fails the unavailable callback runs.
/// </summary>
internal sealed class NotificationAreaIcon : IDisposable
{
    private const uint CallbackMessage = 0x8000 + 0x4B; // WM_APP + 75
    private const uint NimAdd = 0, NimModify = 1, NimDelete = 2, NimSetVersion = 4;
    private const uint NifMessage = 0x1, NifIcon = 0x2, NifTip = 0x4, NifGuid = 0x20, NifShowTip = 0x80;
    private const uint WmContextMenu = 0x007B, WmLButtonDblClk = 0x0203, NinSelect = 0x0400, NinKeySelect = 0x0401;
    private readonly nint window;
    private readonly Guid id;
    private readonly Action<uint> command;
    private readonly Func<bool> vpnConnected;
    private readonly Action unavailable;
    private readonly nint icon;
    private readonly uint taskbarCreated = RegisterWindowMessage("TaskbarCreated");
    private readonly WindowSubclass messages;
    private bool disposed;

    public NotificationAreaIcon(nint window, string iconPath, Guid id, Action<uint> command, Func<bool> vpnConnected, Action unavailable)
    {
        this.window = window;
        this.id = id;
        this.command = command;
        this.vpnConnected = vpnConnected;
        this.unavailable = unavailable;
        icon = LoadImage(0, iconPath, 1, GetSystemMetrics(49), GetSystemMetrics(50), 0x10);
        if (icon == 0) throw new FileNotFoundException("The tray icon cannot be loaded.", iconPath);
        messages = new WindowSubclass(window, OnMessage);
        // An icon left behind by an earlier run holds the GUID, so it is removed before adding.
        if (!Add())
        {
            Shell_NotifyIcon(NimDelete, Data(0));
            if (!Add())
            {
                messages.Dispose();
                DestroyIcon(icon);
                throw new InvalidOperationException("The notification area icon cannot be added.");
            }
        }
    }

    /// <summary>True while the icon is shown, so closing the window can hide it to the tray.</summary>
    public bool Installed { get; private set; }

    /// <summary>Re-reads the VPN state and language for the tooltip; the menu is built when opened.</summary>
    public void Refresh()
    {
        if (Installed && !disposed) Shell_NotifyIcon(NimModify, Data(NifTip | NifShowTip));
    }

    private bool Add()
    {
        var data = Data(NifMessage | NifIcon | NifTip | NifShowTip);
        if (!Shell_NotifyIcon(NimAdd, data)) return Installed = false;
        data.VersionOrTimeout = 4; // NOTIFYICON_VERSION_4
        Shell_NotifyIcon(NimSetVersion, data);
        return Installed = true;
    }

    private IconData Data(uint flags) => new()
    {
        Size = (uint)Marshal.SizeOf<IconData>(),
        Window = window,
        Flags = flags | NifGuid,
        CallbackMessage = CallbackMessage,
        Icon = icon,
        Tip = WindowsClientText.Get("BYD VPN") + " · " + WindowsClientText.Get(vpnConnected() ? "已连接" : "未连接"),
        Info = "",
        InfoTitle = "",
        Guid = id,
    };

    private nint? OnMessage(uint message, nuint wParam, nint lParam)
    {
        if (message == taskbarCreated && !disposed)
        {
            if (!Add()) unavailable();
            return null;
        }
        if (message != CallbackMessage) return null;
        // With version 4 the low word of lParam is the event and wParam holds the anchor point.
        switch ((uint)(lParam & 0xFFFF))
        {
            case NinSelect or NinKeySelect or WmLButtonDblClk: command(1); break;
            case WmContextMenu: ShowMenu((short)(wParam & 0xFFFF), (short)((wParam >> 16) & 0xFFFF)); break;
        }
        return 0;
    }

    private void ShowMenu(int x, int y)
    {
        var menu = CreatePopupMenu();
        try
        {
            AppendMenu(menu, 0, 1, WindowsClientText.Get("显示主窗口"));
            AppendMenu(menu, 0, 2, WindowsClientText.Get(vpnConnected() ? "断开 VPN" : "连接 VPN"));
            AppendMenu(menu, 0, 3, WindowsClientText.Get("个人中心"));
            AppendMenu(menu, 0, 4, WindowsClientText.Get("设置"));
            AppendMenu(menu, 0x800, 0, null); // separator
            AppendMenu(menu, 0, 5, WindowsClientText.Get("退出"));
            // The window must be foreground or the menu does not close when the user clicks away.
            SetForegroundWindow(window);
            var chosen = TrackPopupMenuEx(menu, 0x0100 | 0x0002 | 0x0080, x, y, window, 0); // RETURNCMD | RIGHTBUTTON | NONOTIFY
            PostMessage(window, 0, 0, 0);
            if (chosen is >= 1 and <= 5) command((uint)chosen);
        }
        finally { DestroyMenu(menu); }
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        if (Installed) Shell_NotifyIcon(NimDelete, Data(0));
        Installed = false;
        messages.Dispose();
        DestroyIcon(icon);
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct IconData
    {
        public uint Size;
        public nint Window;
        public uint Id;
        public uint Flags;
        public uint CallbackMessage;
        public nint Icon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
        public uint State;
        public uint StateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
        public uint VersionOrTimeout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
        public uint InfoFlags;
        public Guid Guid;
        public nint BalloonIcon;
    }

    [DllImport("shell32.dll", EntryPoint = "Shell_NotifyIconW", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(uint message, in IconData data);

    [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string name);

    [DllImport("user32.dll", EntryPoint = "LoadImageW", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint instance, string name, uint type, int width, int height, uint load);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32.dll", EntryPoint = "AppendMenuW", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    [DllImport("user32.dll")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    [DllImport("user32.dll")]
    private static extern int TrackPopupMenuEx(nint menu, uint flags, int x, int y, nint window, nint parameters);

    [DllImport("user32.dll", EntryPoint = "PostMessageW")]
    private static extern bool PostMessage(nint window, uint message, nuint wParam, nint lParam);
}
