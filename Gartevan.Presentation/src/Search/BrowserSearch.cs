/*
 * Resolves address-bar input into a direct address or a search URL. Resolve asks
 * BrowserAddress.Parse first; if that fails it refuses input resembling a scheme,
 * protocol-relative form, credentials or a space-free path, then escapes the text into the
 * caller's template, or the default when ValidTemplate rejects it.
 */
using System.Text.RegularExpressions;

namespace Gartevan.Presentation.Search;

public static class BrowserSearch
{
    public const string DefaultTemplate = "https://www.google.com/search?q={query}";

    public static bool ValidTemplate(string? template)
    {
        if (template is null || template.Length > 2048 || template.Any(char.IsControl) || template.Contains('\\')) return false;
        // Splitting yields exactly two parts only when "{query}" appears once.
        if (template.Split("{query}", StringSplitOptions.None).Length != 2) return false;
        const string sentinel = "byd-query-probe";
        // A probe value stands in for the placeholder so the finished URI can be checked: it must
        // be https, keep no braces or fragment, and carry the probe in its query, never its path.
        var preview = template.Replace("{query}", sentinel, StringComparison.Ordinal);
        return !preview.Contains('{') && !preview.Contains('}') && Uri.TryCreate(preview, UriKind.Absolute, out var uri) && uri.Scheme == "https"
            && BrowserAddress.IsAllowed(uri) && uri.Fragment == "" && uri.Query.Contains(sentinel, StringComparison.Ordinal)
            && !uri.GetLeftPart(UriPartial.Path).Contains(sentinel, StringComparison.Ordinal);
    }

    public static Uri? Resolve(string input, string? template = null)
    {
        if (BrowserAddress.Parse(input) is { } navigable) return navigable;

        var trimmed = input.Trim();
        // The 256 limit counts runes, so a surrogate pair counts as one character.
        if (trimmed.Length == 0 || trimmed.EnumerateRunes().Count() > 256 || trimmed.Any(char.IsControl) || trimmed.Contains('\\'))
            return null;
        if (trimmed.StartsWith("//", StringComparison.Ordinal) || trimmed.Contains("://", StringComparison.Ordinal)
            || Regex.IsMatch(trimmed, "^[A-Za-z][A-Za-z0-9+.-]*:") || trimmed.Contains('@')) return null;
        // Space-free text with '/' or ':' looks like an address that Parse refused, so no search
        // is made; "a/b" returns null while "a / b" is searched.
        if (!trimmed.Any(char.IsWhiteSpace) && (trimmed.Contains('/') || trimmed.Contains(':'))) return null;

        var pattern = ValidTemplate(template) ? template! : DefaultTemplate;
        // Reserved characters are percent-encoded, so "a b&c" becomes "a%20b%26c" inside the
        // query.
        return new Uri(pattern.Replace("{query}", Uri.EscapeDataString(trimmed), StringComparison.Ordinal));
    }
}
