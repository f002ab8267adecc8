/*
 * Keeps a user's browser shortcut choices as an immutable record: up to ten personal shortcuts
 * plus a list of hidden URLs. Each change returns a new copy made with `with`, and Merge lays
 * these choices over a supplied default list.
 */
namespace Gartevan.Domain.Entities;

public sealed record BrowserShortcutPreferences(List<WebsiteShortcut> User, List<string> Hidden) {
    public static BrowserShortcutPreferences Empty => new([], []);

    public static WebsiteShortcut Validate(string title, string text) {
        var normalizedTitle = title.Trim();
        Uri? uri = null;
        var valid = normalizedTitle.Length is >= 1 and <= 100 && Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri)
            && uri.Scheme is "https" or "http" && string.IsNullOrEmpty(uri.UserInfo) && uri.AbsoluteUri.Length <= 2048;
        if (!valid) throw new ArgumentException("请输入网站名称和有效的 http/https 网址。");
        return new WebsiteShortcut(normalizedTitle, uri!.AbsoluteUri);
    }

    public BrowserShortcutPreferences Save(WebsiteShortcut item, string? original = null) {
        item = Validate(item.Title, item.Url);
        // Drops the entry being edited and any duplicate of the new URL before counting, so
        // editing while already at ten still succeeds.
        var saved = User.Where(x => x.Url != original && x.Url != item.Url).ToList();
        if (saved.Count >= 10) throw new ArgumentException("最多添加10个个人网站。");
        saved.Add(item);
        var hidden = Hidden.Where(x => x != item.Url).ToHashSet(StringComparer.Ordinal);
        // The new URL is unhidden, and a URL replaced by an edit is hidden so Merge won't bring a
        // matching default back.
        if (original is not null && original != item.Url) hidden.Add(original);
        return this with { User = saved, Hidden = [.. hidden.TakeLast(1000)] };
    }

    public BrowserShortcutPreferences Hide(string url) => this with {
        User = [.. User.Where(x => x.Url != url)],
        Hidden = [.. Hidden.Append(url).Distinct(StringComparer.Ordinal).TakeLast(1000)]
    };

    public BrowserShortcutPreferences RestoreDefaults() => this with { User = [.. User], Hidden = [] };

    public IEnumerable<WebsiteShortcut> Merge(
        IEnumerable<WebsiteShortcut> defaults) => User.Concat(
        defaults.Where(x => !Hidden.Contains(x.Url) && !User.Any(u => u.Url == x.Url))).DistinctBy(x => x.Url);
}
