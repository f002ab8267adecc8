using System.Reflection;

namespace Gartevan.Data.Platform;

/// <summary>The app's version and build number, read from the running app's assembly version (major.minor.patch.build).</summary>
public static class ClientBuild
{
    private static readonly Version AppVersion = (Assembly.GetEntryAssembly() ?? typeof(ClientBuild).Assembly).GetName().Version ?? new Version(0, 0);

    public static string Version { get; } = AppVersion.ToString(3 - (AppVersion.Build < 0 ? 1 : 0));

    public static string Build { get; } = Math.Max(0, AppVersion.Revision).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
