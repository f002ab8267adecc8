/*
 * Starts the app by creating and activating the main window with the launch arguments. Unhandled
 * UI exceptions are logged to a file under local app data. Other code can bring the window back
 * from the tray.
 */
using Gartevan;
using Microsoft.UI.Xaml;
using System;
using System.IO;

namespace Gartevan;
public partial class App : Application
{
    private readonly string[] args;
    private MainWindow? window;

    public App(string[] args)
    {
        this.args = args;
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows");
            Directory.CreateDirectory(folder);
            // Each unhandled exception appends one line: a UTC round-trip timestamp, the exception
            // type name and its stack trace. The exception message is not written.
            File.AppendAllText(Path.Combine(folder, "ui-errors.log"), $"{DateTimeOffset.UtcNow:O} {e.Exception.GetType().Name}: {e.Exception.StackTrace}\n");
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs e)
    {
        window = new MainWindow(args);
        window.Activate();
    }

    internal void ActivateWindow()
    {
        // Does nothing until OnLaunched has created the window. The restore is queued onto the
        // window's dispatcher, so callers on other threads can use it.
        window?.DispatcherQueue.TryEnqueue(() => window.RestoreFromTray());
    }
}
