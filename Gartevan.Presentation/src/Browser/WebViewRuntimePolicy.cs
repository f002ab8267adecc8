/*
 * Holds fixed user-facing messages and a download location for the browser runtime, plus a check
 * that a reported runtime version string looks like a real installed version.
 */
namespace Gartevan.Presentation.Browser;

public static class WebViewRuntimePolicy
{
    public const string DownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/#download-section";
    public const string MissingMessage = "缺少浏览组件。请安装 Microsoft WebView2 运行库，再重试打开网页。";
    public const string RepairMessage = "浏览组件无法启动。请修复或重新安装 Microsoft WebView2 运行库，再重试。";

    public static bool IsInstalledVersion(string? value) =>
        value is { Length: > 0 and <= 64 }
        && value.Split('.').Length == 4
        && value.All(character => character is >= '0' and <= '9' or '.')
        && Version.TryParse(value, out var version)
        && version > new Version(0, 0, 0, 0);
}
