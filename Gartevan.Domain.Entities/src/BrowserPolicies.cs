/*
 * Validates search input and decides whether a result link points at a public web host. PublicLink
 * rejects non-HTTP(S) URLs, embedded user info, ports other than 80 and 443, local names, private
 * or special IP literals and single-label host names.
 */
using System.Net;
namespace Gartevan.Domain.Entities;
public sealed record BrowserSearchItem(string Title, Uri Url, string Snippet);
public sealed record BrowserSearchAnswer(string Text,
                                         IReadOnlyList<int> SourceIndexes);
public sealed record BrowserSearchResponse(IReadOnlyList<BrowserSearchItem> Items,
                                           IReadOnlyList<string> Suggestions,
                                           bool HasMore, string AIStatus,
                                           BrowserSearchAnswer? Answer);
public static class BrowserSearchPolicy
{
    public const string SearchPath = "/app/v1/browser/search";
    public const string SuggestPath = "/app/v1/browser/suggest";
    public static void Validate(string query, int page = 1) {
        if (string.IsNullOrWhiteSpace(query)
            || query.EnumerateRunes().Count() > 512 || page is < 1 or > 10)
            throw new ArgumentException("请输入 1–512 字的关键词，页码为 1–10。");
    }
    /// <summary>
    /// The out Uri is assigned even when false is returned, and it is null if parsing failed.
    /// </summary>
    public static bool PublicLink(string raw, out Uri uri) {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out uri!)
            || uri.Scheme is not ("https" or "http")
            || uri.UserInfo.Length != 0 || uri.Port is not (80 or 443)
            || uri.Host.Length == 0) return false;
        // DnsSafeHost drops IPv6 brackets so the literal can be parsed below. Removing the
        // trailing dot stops "localhost." from passing.
        string host = uri.DnsSafeHost.ToLowerInvariant().TrimEnd('.');
        if (host is "localhost" || host.EndsWith(".localhost", StringComparison.Ordinal)
            || host.EndsWith(".local", StringComparison.Ordinal)) return false;
        if (IPAddress.TryParse(host, out IPAddress? ip)) {
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (IPAddress.IsLoopback(ip) || ip.Equals(IPAddress.Any)
                || ip.Equals(IPAddress.IPv6Any) || ip.IsIPv6LinkLocal
                || ip.IsIPv6Multicast) return false;
            byte[] bytes = ip.GetAddressBytes();
            // Rejects the IPv4 ranges 10/8, 127/8, 172.16/12, 192.168/16, 169.254/16, 0/8 and
            // everything from 224 upward.
            if (bytes.Length == 4
                && (bytes is [10, ..] or [127, ..]
                    || bytes is [172, >= 16 and <= 31, ..]
                    || bytes is [192, 168, ..] || bytes is [169, 254, ..]
                    || bytes[0] >= 224 || bytes[0] == 0)) return false;
            // Rejects IPv6 unique local addresses in fc00::/7.
            if (bytes.Length == 16 && (bytes[0] & 0xfe) == 0xfc) return false;
            return true;
        }
        return host.Contains('.');
    }
}
