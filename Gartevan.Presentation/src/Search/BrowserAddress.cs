/*
 * Turns typed text into a web address when it can be read as one, returning null otherwise. The
 * text is first tried as an absolute http or https URI. Failing that, it is retried with an https
 * prefix and accepted only when its host is an IP literal or a dotted DNS name.
 */
namespace Gartevan.Presentation.Search;

public static class BrowserAddress
{
    public static Uri? Parse(string value)
    {
        value = value.Trim();
        if (value.Length is 0 or > 4096 || value.Any(char.IsControl) || value.Contains('\\')) return null;
        if (Uri.TryCreate(value, UriKind.Absolute, out var direct) && IsAllowed(direct)) return direct;
        if (value.StartsWith("//", StringComparison.Ordinal)) value = value[2..];
        if (value.Contains("://", StringComparison.Ordinal) || value.Any(char.IsWhiteSpace) || !Uri.TryCreate("https://" + value, UriKind.Absolute, out var uri) || !IsAllowed(uri)) return null;
        var authority = value.Split('/', '?', '#')[0];
        // A colon in the authority of a non-IP host must introduce a digit-only port, otherwise
        // the input is refused.
        if (authority.Contains(':') && uri.HostNameType is not (UriHostNameType.IPv4 or UriHostNameType.IPv6) && !authority[(authority.LastIndexOf(':') + 1)..].All(char.IsAsciiDigit)) return null;
        // Single words such as "localhost" have no dot and return null, which lets Resolve treat
        // them as searches.
        if (uri.HostNameType is not (UriHostNameType.IPv4 or UriHostNameType.IPv6) && (uri.HostNameType != UriHostNameType.Dns || !uri.Host.Contains('.'))) return null;
        return uri;
    }

    /// <summary>
    /// Rejects other schemes, empty hosts and any embedded user info such as "user@host".
    /// </summary>
    public static bool IsAllowed(Uri uri) => uri.Scheme is "http" or "https" && !string.IsNullOrEmpty(uri.Host) && string.IsNullOrEmpty(uri.UserInfo);
}
