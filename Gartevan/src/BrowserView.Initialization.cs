/*
 * Pushes configuration from outside the view into every open tab. Default shortcuts arrive as
 * JSON, are filtered, and are merged with the user's saved shortcut preferences. The search
 * template and ad-block settings are re-applied to each tab as well.
 */
namespace Gartevan;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Gartevan.Data.Services;
using Gartevan.Presentation.Search;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

sealed partial class BrowserView
{
    List<(string Title, Uri Url)> defaultShortcuts = [];
    Gartevan.Domain.Entities.BrowserShortcutPreferences shortcutPreferences = Gartevan.Domain.Entities.BrowserShortcutPreferences.Empty;
    readonly Gartevan.Data.Local.BrowserShortcutStore shortcutStore;
    bool shortcutPreferencesLoaded;
    bool shortcutDialogOpen;
    string? shortcutReadError;

    void UpdateShortcuts()
    {
        // Each tab receives the merged list plus callbacks for edit, hide, add and restore. Adding
        // is edit with no original.
        var mergedShortcuts = this.shortcutPreferences.Merge(this.defaultShortcuts.Select(x => new Gartevan.Domain.Entities.WebsiteShortcut(x.Title, x.Url.AbsoluteUri))).Select(x => new ValueTuple<string, Uri>(x.Title, new Uri(x.Url))).ToList();
        foreach (var item in tabs.TabItems.OfType<TabViewItem>())
        {
            ((BrowserTab)item.Content).SetShortcuts(mergedShortcuts, EditShortcutAsync, HideShortcutAsync, () => EditShortcutAsync(null), RestoreShortcutsAsync);
        }
    }
    internal BrowserAdBlockService AdBlock { get; }

    /// <summary>Applies the saved ad-block settings again in every open tab.</summary>
    internal async Task ReapplyAdBlockAsync(bool restore)
    {
        // Waits for the ad-block service even when restore is false. Only a true value refreshes
        // the tabs.
        await this.AdBlock.ReadyAsync();
        if (!restore)
        {
            return;
        }
        foreach (var item in tabs.TabItems.OfType<TabViewItem>())
        {
            ((BrowserTab)item.Content).RefreshAdBlock();
        }
    }

    internal void SetSearchTemplate(string template)
    {
        // An invalid template falls back to the default. It is stored so that tabs opened later
        // get it too.
        this.searchTemplate = BrowserSearch.ValidTemplate(template) ? template : BrowserSearch.DefaultTemplate;
        foreach (var item in tabs.TabItems.OfType<TabViewItem>())
        {
            ((BrowserTab)item.Content).SearchTemplate = this.searchTemplate;
        }
    }
    internal void SetShortcuts(JsonElement data)
    {
        // Sorted by "sort", then only absolute https URLs with no user info that BrowserAddress
        // allows are kept, at most 10. A null title becomes a placeholder. A missing property or
        // non-integer sort makes GetProperty or GetInt32 throw.
        this.defaultShortcuts = data.GetProperty("shortcuts").EnumerateArray().OrderBy(item => item.GetProperty("sort").GetInt32()).Where(item => Uri.TryCreate(item.GetProperty("url").GetString(), UriKind.Absolute, out var uri) && uri.Scheme == "https" && string.IsNullOrEmpty(uri.UserInfo) && BrowserAddress.IsAllowed(uri)).Take(10).Select(item => (item.GetProperty("title").GetString() ?? "网站", new Uri(item.GetProperty("url").GetString()!))).ToList();
        UpdateShortcuts();
    }
}
