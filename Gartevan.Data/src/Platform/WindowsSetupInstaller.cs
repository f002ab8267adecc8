using System.Diagnostics;

namespace Gartevan.Data.Platform;

/// <summary>Runs a verified setup program; the shell asks for elevation when it needs it.</summary>
public sealed class WindowsSetupInstaller
{
    public void Start(string installerPath)
    {
        using var process = Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true })
            ?? throw new InvalidOperationException("The installer did not start.");
    }
}
