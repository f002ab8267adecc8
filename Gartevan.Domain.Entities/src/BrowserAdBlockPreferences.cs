/*
 * Holds a user's ad-block switch and exempted sites, and loads a fixed list of blocked DNS hosts
 * that ShouldBlock checks a subresource request against. Preferences and rule loading both pass
 * every host through CanonicalHost, so stored exceptions and rules are lowercase, dot-trimmed
 * names that match by plain ordinal equality. Preferences are immutable: WithEnabled and
 * WithSiteAllowed build a new instance through the validating constructor. ShouldBlock takes the
 * enabled flag and the exemption result as plain booleans rather than reading a preferences
 * object.
 */
using System.Collections.Frozen;

namespace Gartevan.Domain.Entities;

/// <summary>Optional exception domains. They allow, never force, blocking.</summary>
public sealed class BrowserAdBlockPreferences
{
    /// <summary>
    /// Counted against every supplied item, duplicates included, so 201 entries throw even if they
    /// collapse to fewer hosts. WithSiteAllowed adding a 201st distinct host also throws here.
    /// </summary>
    public const int MaximumExceptions = 200;
    public bool Enabled { get; }
    public IReadOnlySet<string> Exceptions { get; }
    public BrowserAdBlockPreferences(bool enabled = true,
                                     IEnumerable<string>? exceptions = null) {
        Enabled = enabled;
        var values = new HashSet<string>(StringComparer.Ordinal);
        int count = 0;
        // A null sequence gives empty exceptions. One bad entry rejects the whole set rather than
        // being skipped.
        foreach (string? item in exceptions ?? []) {
            if (++count > MaximumExceptions) {
                throw new ArgumentException("Too many site exceptions.");
            }
            string? host = BrowserAdBlockRules.CanonicalHost(item);
            if (host is null) throw new ArgumentException("Invalid site exception.");
            values.Add(host);
        }
        // Ordinal comparison is enough because CanonicalHost has already lowercased each entry.
        Exceptions = values.ToFrozenSet(StringComparer.Ordinal);
    }
    public BrowserAdBlockPreferences WithEnabled(bool enabled)
        => new(enabled, Exceptions);
    public BrowserAdBlockPreferences WithSiteAllowed(string host,
                                                     bool allowed) {
        string value = BrowserAdBlockRules.CanonicalHost(host)
            ?? throw new ArgumentException("Invalid site exception.");
        // Copies the set so the current instance stays unchanged; removing a host that is not
        // present does nothing.
        var values = new HashSet<string>(Exceptions, StringComparer.Ordinal);
        if (allowed) values.Add(value);
        else values.Remove(value);
        return new(Enabled, values);
    }
}
public sealed class BrowserAdBlockRules
{
    private const int MaxRules = 20_000;
    private const int MaxLines = 40_000;
    private readonly HashSet<string> domains = new(StringComparer.Ordinal);
    public BrowserAdBlockRules(IEnumerable<string> lines) {
        ArgumentNullException.ThrowIfNull(lines);
        int lineCount = 0;
        foreach (string? line in lines) {
            // The line limit counts blank and comment lines too. A null line or one over 512
            // characters aborts the whole load.
            if (++lineCount > MaxLines || line is null
                || line.Length > 512) {
                throw new InvalidDataException("Invalid fixed rule input.");
            }
            string value = line.Trim([' ', '\t']);
            if (value.Length == 0 || value.StartsWith('#')) continue;
            string? host = CanonicalHost(value);
            if (host is null || !host.Contains('.')
                || NumericHost(host)) {
                throw new InvalidDataException("Invalid fixed DNS rule.");
            }
            domains.Add(host);
            // Checked on the set's size after Add, so duplicate lines do not count towards the
            // 20,000 limit.
            if (domains.Count > MaxRules) {
                throw new InvalidDataException("Too many fixed rules.");
            }
        }
        if (domains.Count == 0) {
            throw new InvalidDataException("Empty fixed rules.");
        }
    }
    public static BrowserAdBlockRules Read(TextReader reader) {
        ArgumentNullException.ThrowIfNull(reader);
        // Lines is lazy, so the reader is consumed inside the constructor and reading stops as
        // soon as a limit throws.
        return new(Lines(reader));
    }
    private static IEnumerable<string> Lines(TextReader reader) {
        string? line;
        while ((line = reader.ReadLine()) is not null) yield return line;
    }
    public int Count => domains.Count;
    public bool ShouldBlock(string scheme, string requestHost, bool mainFrame,
                            bool ownedPlayer, bool enabled,
                            bool siteAllowed) {
        // Top-level navigations, the owned player, exempted sites and non-HTTP(S) schemes are
        // never blocked. The scheme comparison ignores case.
        if (!enabled || siteAllowed || mainFrame || ownedPlayer
            || (!string.Equals(scheme, "http",
                               StringComparison.OrdinalIgnoreCase)
                 && !string.Equals(scheme, "https",
                                   StringComparison.OrdinalIgnoreCase))) {
            return false;
        }
        string? host = CanonicalHost(requestHost);
        // Exact match only: with ads.example.com listed, sub.ads.example.com is not blocked.
        return host is not null && domains.Contains(host);
    }
    /// <summary>
    /// Returns a lowercase host without its one trailing dot, or null when it breaks DNS name
    /// rules. The total length must be 1 to 253 characters, and each label must be 1 to 63 ASCII
    /// letters, digits or hyphens, not starting or ending with a hyphen. For example,
    /// Ads.Example.COM. gives ads.example.com.
    /// </summary>
    public static string? CanonicalHost(string? host) {
        if (host is null || host.Length == 0 || host.Length > 254) return null;
        string value = host.EndsWith('.') ? host[..^1] : host;
        if (value.Length == 0 || value.Length > 253) return null;
        int start = 0;
        // Running the index up to Length treats the end of the string as a final dot, so the last
        // label gets the same check. Empty labels from a leading dot or ".." fail the length test.
        for (int index = 0; index <= value.Length; index++) {
            if (index != value.Length && value[index] != '.') {
                char character = value[index];
                if ((character < 'a' || character > 'z')
                    && (character < 'A' || character > 'Z')
                    && (character < '0' || character > '9')
                    && character != '-') {
                    return null;
                }
                continue;
            }
            int length = index - start;
            if (length is < 1 or > 63 || value[start] == '-'
                || value[index - 1] == '-') {
                return null;
            }
            start = index + 1;
        }
        return value.ToLowerInvariant();
    }
    private static bool NumericHost(string host) {
        foreach (char character in host) {
            if (character != '.' && character is < '0' or > '9') return false;
        }
        return true;
    }
}
