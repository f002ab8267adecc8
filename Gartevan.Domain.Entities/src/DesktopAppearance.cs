/*
 * Lists the supported UI languages and themes, and chooses a concrete language from a saved
 * preference and the OS culture name.
 */
namespace Gartevan.Domain.Entities;

public static class DesktopAppearance {
    public static readonly string[] Languages = ["system", "zh-CN", "zh-TW", "en", "es", "ja", "ko"];
    public static readonly string[] Themes = ["system", "light", "dark"];

    public static bool ValidLanguage(string value) => Languages.Contains(value, StringComparer.Ordinal);
    public static bool ValidTheme(string value) => Themes.Contains(value, StringComparer.Ordinal);
    /// <summary>
    /// A valid non-system preference wins outright. Otherwise underscores become hyphens and any zh
    /// tag containing Hant or ending in TW, HK or MO maps to zh-TW, while other zh tags map to
    /// zh-CN. So "zh_Hant_HK" gives zh-TW and "zh-SG" gives zh-CN.
    /// </summary>
    public static string ResolveLanguage(string preference, string systemLanguage) {
        if (ValidLanguage(preference) && preference is not "system") return preference;
        var language = (systemLanguage ?? "").Replace('_', '-');
        if (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            return language.Contains("Hant", StringComparison.OrdinalIgnoreCase) ||
                language.EndsWith("-TW", StringComparison.OrdinalIgnoreCase) ||
                language.EndsWith("-HK", StringComparison.OrdinalIgnoreCase) ||
                language.EndsWith("-MO", StringComparison.OrdinalIgnoreCase) ? "zh-TW" : "zh-CN";
        // Matches en, es, ja or ko exactly or as a prefix before a hyphen, so "es-MX" gives es.
        // Anything else, including null or "fr-FR", falls back to en.
        foreach (var candidate in new[] { "en", "es", "ja", "ko" })
            if (language.Equals(candidate, StringComparison.OrdinalIgnoreCase) ||
                language.StartsWith(candidate + "-", StringComparison.OrdinalIgnoreCase)) return candidate;
        return "en";
    }
}
