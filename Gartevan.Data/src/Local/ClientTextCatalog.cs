using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gartevan.Data.Local;

/// <summary>
/// The app's texts per language. A key is the Simplified Chinese text itself, with {name}
/// placeholders; each language is one JSON object (key to text) in Localization/{language}.json
/// beside the app. A key or language with no entry gives the key back.
/// </summary>
public sealed partial class ClientTextCatalog(string directory)
{
    private const string KeyLanguage = "zh-CN";
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> languages = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock gate = new();

    public ClientTextCatalog() : this(Path.Combine(AppContext.BaseDirectory, "Localization")) { }

    public string Text(string language, string key) =>
        Entries(language).TryGetValue(key, out var text) ? text : key;

    /// <summary>The text with each {name} that has a value filled in; other placeholders stay.</summary>
    public string Format(string language, string key, IReadOnlyDictionary<string, string> values) =>
        Placeholder().Replace(Text(language, key), match => values.TryGetValue(match.Groups[1].Value, out var value) ? value : match.Value);

    /// <summary>Whether the key is one of the catalogue's keys, in any language.</summary>
    public bool ContainsKey(string key) => Entries(KeyLanguage).ContainsKey(key);

    private IReadOnlyDictionary<string, string> Entries(string language)
    {
        lock (gate)
        {
            if (languages.TryGetValue(language, out var known)) return known;
            // Only a plain language tag names a file, so a tag can never reach outside the folder.
            var path = Path.Combine(directory, language + ".json");
            var entries = LanguageTag().IsMatch(language) && File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(path)) ?? []
                : new Dictionary<string, string>();
            return languages[language] = entries;
        }
    }

    [GeneratedRegex(@"\{(\w+)\}")]
    private static partial Regex Placeholder();

    [GeneratedRegex(@"^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*$")]
    private static partial Regex LanguageTag();
}
