/*
 * Routes every visible text of the browser's controls through WindowsClientText. Each helper hands
 * Bind a catalog key, a setter that writes the resolved value into one property of the target, and
 * a slot name, so a language change can rerun that setter for that slot. Dialog reads the texts
 * already set on a ContentDialog and uses each non-empty one as its key. SetText is the only
 * helper that treats an empty key as clearing the slot.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Gartevan;

/// <summary>
/// The browser's text helpers: each binds one slot of a control to a catalog key through
/// <see cref="WindowsClientText"/>, so the text follows language changes. An empty key leaves the
/// slot empty and unbound.
/// </summary>
internal static class BrowserLocalText
{
    /// <summary>Binds a dialog's title, button texts and plain-text content ("title", "primary", "close", "content").</summary>
    internal static ContentDialog Dialog(ContentDialog dialog)
    {
        // Title and Content are object-typed, so only string values are bound; a dialog whose
        // content is a control keeps it as it is.
        if (dialog.Title is string title && title.Length > 0)
            WindowsClientText.Bind(dialog, title, (target, value) => ((ContentDialog)target).Title = value, "title");
        if (dialog.PrimaryButtonText is { Length: > 0 } primary)
            WindowsClientText.Bind(dialog, primary, (target, value) => ((ContentDialog)target).PrimaryButtonText = value, "primary");
        if (dialog.CloseButtonText is { Length: > 0 } close)
            WindowsClientText.Bind(dialog, close, (target, value) => ((ContentDialog)target).CloseButtonText = value, "close");
        if (dialog.Content is string content && content.Length > 0)
            WindowsClientText.Bind(dialog, content, (target, value) => ((ContentDialog)target).Content = value, "content");
        return dialog;
    }

    internal static TextBlock Text(string key, double size)
    {
        var text = new TextBlock { FontSize = size, TextWrapping = TextWrapping.Wrap };
        SetText(text, key);
        return text;
    }

    /// <summary>
    /// The optional arguments go to Bind together with the key.
    /// </summary>
    internal static void SetText(TextBlock target, string key, IReadOnlyDictionary<string, string>? arguments = null)
    {
        // Unbinding before clearing stops the earlier key of the "text" slot from writing its text
        // back on a later language change.
        if (key.Length == 0)
        {
            WindowsClientText.Unbind(target, "text");
            target.Text = string.Empty;
            return;
        }
        WindowsClientText.Bind(target, key, (element, value) => ((TextBlock)element).Text = value, "text", arguments);
    }

    internal static void Content(ContentControl target, string key) =>
        WindowsClientText.Bind(target, key, (element, value) => ((ContentControl)element).Content = value, "content");

    internal static void Header(TextBox target, string key) =>
        WindowsClientText.Bind(target, key, (element, value) => ((TextBox)element).Header = value, "header");

    internal static void Placeholder(TextBox target, string key) =>
        WindowsClientText.Bind(target, key, (element, value) => ((TextBox)element).PlaceholderText = value, "placeholder");

    internal static void Menu(MenuFlyoutItem target, string key) =>
        WindowsClientText.Bind(target, key, (element, value) => ((MenuFlyoutItem)element).Text = value, "text");

    /// <summary>
    /// An icon-only button has no visible label, so the key's text becomes its automation name, the
    /// name screen readers announce.
    /// </summary>
    internal static void IconLabel(Button target, string key) =>
        WindowsClientText.Bind(target, key, (element, value) => AutomationProperties.SetName((Button)element, value), "name");
}
