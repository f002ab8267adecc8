using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;

namespace Gartevan;

/// <summary>
/// The entry point the XAML compiler would have generated, plus the single-instance check: a second
/// launch hands its activation to the running instance and exits without starting XAML.
/// </summary>
public static class Program
{
    const string InstanceKey = "Gartevan.MainWindow";

    [STAThread]
    static int Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        var keyInstance = AppInstance.FindOrRegisterForKey(InstanceKey);
        if (!keyInstance.IsCurrent)
        {
            // The redirect runs on a pool thread so this STA thread only waits for it.
            var activation = AppInstance.GetCurrent().GetActivatedEventArgs();
            Task.Run(() => keyInstance.RedirectActivationToAsync(activation).AsTask()).Wait();
            return 0;
        }
        App? app = null;
        // Raised on a background thread; ActivateWindow queues the restore onto the window's
        // dispatcher.
        keyInstance.Activated += (_, _) => app?.ActivateWindow();
        Application.Start(_ =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            app = new App(args);
        });
        return 0;
    }
}
