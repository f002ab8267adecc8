using System.Text.Json;
using Gartevan.Data.Local;
using Gartevan.Presentation.Search;

namespace Gartevan.Data.Network;

/// <summary>
/// Which search template the address bar uses: the user's own choice in <see cref="BrowserSettings"/> when it is
/// valid, else the service's default from its search config {"search_template": "..."}, else (a missing or invalid
/// template) <see cref="BuiltIn"/>. Every template is checked with <see cref="BrowserSearch.ValidTemplate"/>.
/// </summary>
public static class SearchTemplateResolver
{
    public const string BuiltIn = BrowserSearch.DefaultTemplate;

    /// <summary>Asks the service only when the user made no valid choice; a failed request throws to the caller.</summary>
    public static async Task<string> ResolveAsync(BrowserSettings settings, Func<Task<JsonElement>> searchConfig, CancellationToken cancellationToken)
    {
        if (BrowserSearch.ValidTemplate(settings.SearchTemplate)) return settings.SearchTemplate!;
        cancellationToken.ThrowIfCancellationRequested();
        var config = await searchConfig();
        cancellationToken.ThrowIfCancellationRequested();
        return config.ValueKind == JsonValueKind.Object && config.TryGetProperty("search_template", out var value)
            && value.ValueKind == JsonValueKind.String && BrowserSearch.ValidTemplate(value.GetString()) ? value.GetString()! : BuiltIn;
    }

    /// <summary>The engine's host as the search controls name it ("www.google.com"); an invalid template names the built-in one.</summary>
    public static string Display(string template) =>
        new Uri((BrowserSearch.ValidTemplate(template) ? template : BuiltIn).Replace("{query}", "", StringComparison.Ordinal)).Host;
}
