/*
 * Manages tab lifetime and the dialogs tied to it. Closing a tab with pending downloads asks
 * first. Closing the last private tab starts a new private profile and forgets private downloads,
 * and the view always keeps at least one tab open. Bookmarks are read and written as a JSON file.
 * Shortcut edits go through dialogs that share one open flag. Close tears the view down in a fixed
 * order.
 */
namespace Gartevan;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;

sealed partial class BrowserView
{
    bool closeDialogOpen;

    /// <summary>
    /// Further close requests are ignored while a close dialog is showing. Only the primary button
    /// cancels the downloads and closes the tab. The flag is cleared in finally so a failed dialog
    /// does not block later closes.
    /// </summary>
    async Task RequestCloseTab(TabViewItem tab)
    {
        if (this.closeDialogOpen)
        {
            return;
        }
        var browser = tab.Content as BrowserTab;
        if (browser is not null && browser.HasPendingDownloads)
        {
            this.OwnedModalGeneration++;
            this.closeDialogOpen = true;
            try
            {
                var dialog = BrowserLocalText.Dialog(new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    Title = "此标签仍有下载任务",
                    Content = "关闭标签会取消尚未完成的下载。",
                    PrimaryButtonText = "取消下载并关闭",
                    CloseButtonText = "保留标签",
                    DefaultButton = ContentDialogButton.Close,
                });
                if (await ShowBrowserDialogAsync(dialog) != ContentDialogResult.Primary)
                {
                    return;
                }
                browser.CancelPendingDownloads();
            }
            finally
            {
                this.closeDialogOpen = false;
            }
        }
        CloseTab(tab);
    }

    BrowserTab? AddTab(bool privacy)
    {
        // The limit of 30 is counted separately for normal and private tabs through the bool Tag.
        if (tabs.TabItems.OfType<TabViewItem>().Count(t => (bool?)t.Tag == privacy) >= 30)
        {
            return null;
        }
        // Private tabs take the current privateProfile name, so they share one profile until it is
        // replaced.
        var browser = new BrowserTab(privacy, privateProfile, AdBlock, null);
        browser.SearchTemplate = searchTemplate;
        var tab = new TabViewItem
        {
            Header = privacy ? "无痕 · 新标签" : "新标签",
            Tag = privacy,
            Content = browser,
            IsClosable = true,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        browser.NavigationChanged += () =>
        {
            if (ReferenceEquals(browser, (tabs.SelectedItem as TabViewItem)?.Content))
            {
                UpdateNavigationButtons();
            }
        };
        browser.AdBlockChanged += () => { if (ReferenceEquals(browser, (tabs.SelectedItem as TabViewItem)?.Content)) UpdateAdBlockCounter(browser); };
        browser.FullscreenChanged += enabled => BrowserFullscreenChanged(browser, enabled);
        browser.PictureInPictureRequested = RequestPictureWindow;
        browser.PictureInPictureEnded += PictureTabEnded;
        // A download inherits its tab's privacy flag for its whole life.
        browser.DownloadStarted += operation => TrackDownload(operation, browser, privacy);
        browser.ResourceDownloadRequested = async (url, kind) =>
        {
            // Only the selected tab's requests reach the resource handler. Other requests, or any
            // request when no handler is set, are dropped.
            if (ReferenceEquals(browser, (tabs.SelectedItem as TabViewItem)?.Content) && resourceDownload is not null)
            {
                await resourceDownload(browser, url, kind);
            }
        };
        browser.ResourceStateChanged += entry => RecordResourceDownload(entry, privacy);
        UpdateTabTitle(tab, privacy, null);
        browser.TitleChanged += title => UpdateTabTitle(tab, privacy, title);
        // New-tab requests open with the same privacy. Nothing happens at the tab limit.
        browser.NewTabRequested += async uri => { var opened = AddTab(privacy); if (opened is not null) await opened.NavigateAsync(uri); };
        tabs.TabItems.Add(tab);
        tabs.SelectedItem = tab;
        // Pushes shortcuts to every tab, including the one just added.
        UpdateShortcuts();
        return browser;
    }

    /// <summary>
    /// An empty title gets the default header as bound text. A private tab gets a bound template
    /// that includes the title. A normal tab unbinds first so the binding cannot overwrite the raw
    /// title.
    /// </summary>
    static void UpdateTabTitle(TabViewItem tab, bool privacy, string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
        {
            WindowsClientText.Bind(tab, privacy ? "无痕 · 新标签" : "新标签", (object target, string value) => ((TabViewItem)target).Header = value, "header");
            return;
        }
        if (privacy)
        {
            WindowsClientText.Bind(tab, "无痕 · {title}", (object target, string value) => ((TabViewItem)target).Header = value, "header", new Dictionary<string, string?> { ["title"] = title }, null);
            return;
        }
        WindowsClientText.Unbind(tab, "header");
        tab.Header = title;
    }

    void CloseTab(TabViewItem tab)
    {
        if (tab.Content is BrowserTab browser)
        {
            browser.Close();
        }
        tabs.TabItems.Remove(tab);
        // Once no private tab remains, a new profile name is chosen and private downloads are
        // dropped.
        if (!tabs.TabItems.OfType<TabViewItem>().Any(t => (bool?)t.Tag == true))
        {
            // A new profile name starts a fresh private browsing context.
            privateProfile = "Private" + Guid.NewGuid().ToString("N");
            ForgetPrivateDownloads();
        }
        // Keeps at least one tab open, which Active relies on. It also selects the first tab when
        // the selection was lost.
        if (tabs.TabItems.Count == 0)
        {
            AddTab(false);
        }
        else if (tabs.SelectedItem is null)
        {
            tabs.SelectedItem = tabs.TabItems[0];
        }
    }

    static string BookmarkPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "bookmarks.json");
    /// <summary>
    /// A missing file or a JSON null both give an empty dictionary. Malformed JSON throws to the
    /// caller.
    /// </summary>
    internal static Dictionary<string, string> ReadBookmarks() => File.Exists(BookmarkPath) ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(BookmarkPath)) ?? [] : [];
    /// <summary>
    /// Writes to a temporary file and then moves it over the target with overwrite. The target
    /// therefore holds either the old or the new full contents, never a partial write.
    /// </summary>
    internal static void WriteBookmarks(Dictionary<string, string> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(BookmarkPath)!);
        var temporary = BookmarkPath + ".tmp";
        File.WriteAllText(temporary, System.Text.Json.JsonSerializer.Serialize(entries));
        File.Move(temporary, BookmarkPath, overwrite: true);
    }

    internal Task OpenBookmarkAsync(Uri uri) => Active.NavigateAsync(uri);

    public void FocusAddress() => Active.FocusAddress();
    /// <summary>
    /// Reports interaction without asking the tab while fullscreen, picture-in-picture, a
    /// view-owned dialog or the shortcut dialog is active.
    /// </summary>
    internal Task<bool> IsUserInteractingAsync() => this.VideoFullscreen || this.VideoPictureInPicture || this.browserModalCount > 0 || this.shortcutDialogOpen ? Task.FromResult(true) : Active.IsUserInteractingAsync();

    /// <summary>
    /// Adds a shortcut when original is null, otherwise edits it. Only one shortcut dialog runs at
    /// a time. If preferences failed to load, the read error is shown and nothing can be saved.
    /// </summary>
    async Task EditShortcutAsync(ValueTuple<string, Uri>? original)
    {
        if (this.shortcutDialogOpen)
        {
            return;
        }
        this.OwnedModalGeneration++;
        this.shortcutDialogOpen = true;
        try
        {
            if (this.shortcutReadError is not null)
            {
                var unavailable = BrowserLocalText.Dialog(new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    Title = "网站未保存",
                    Content = this.shortcutReadError,
                    CloseButtonText = "知道了",
                });
                await ShowBrowserDialogAsync(unavailable);
                return;
            }
            var title = new TextBox { Name = "ShortcutTitle", Text = original?.Item1 ?? "", MaxLength = 100 };
            BrowserLocalText.Header(title, "网站名称");
            var url = new TextBox { Name = "ShortcutUrl", Text = original?.Item2.AbsoluteUri ?? "https://", MaxLength = 2048 };
            BrowserLocalText.Header(url, "网址");
            var error = new TextBlock { TextWrapping = TextWrapping.Wrap };
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(title);
            panel.Children.Add(url);
            panel.Children.Add(error);
            var dialog = BrowserLocalText.Dialog(new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = original is null ? "添加网站" : "编辑网站",
                Content = panel,
                PrimaryButtonText = "保存",
                CloseButtonText = "取消",
            });
            dialog.PrimaryButtonClick += async (_, e) =>
            {
                // The deferral keeps the dialog open while validation and the store write run.
                // Setting e.Cancel on failure keeps it open with the error shown.
                var deferral = e.GetDeferral();
                try
                {
                    var shortcut = Domain.Entities.BrowserShortcutPreferences.Validate(title.Text, url.Text);
                    if (!Presentation.Search.BrowserAddress.IsAllowed(new Uri(shortcut.Url)))
                    {
                        throw new ArgumentException("网址无法使用，请检查后重试。");
                    }
                    var next = this.shortcutPreferences.Save(shortcut, original?.Item2.AbsoluteUri);
                    await this.shortcutStore.WriteAsync(next);
                    // Preferences are replaced only after the write succeeds, so a failed save
                    // leaves the tabs unchanged.
                    this.shortcutPreferences = next;
                    UpdateShortcuts();
                }
                catch (ArgumentException rejected)
                {
                    BrowserLocalText.SetText(error, rejected.Message);
                    e.Cancel = true;
                }
                catch (Exception)
                {
                    BrowserLocalText.SetText(error, "保存失败，请检查本地存储权限后重试。");
                    e.Cancel = true;
                }
                finally
                {
                    deferral.Complete();
                }
            };
            await ShowBrowserDialogAsync(dialog);
        }
        finally
        {
            this.shortcutDialogOpen = false;
        }
    }

    /// <summary>
    /// Shared by hide and restore. It uses the same open flag as the edit dialog, so a call made
    /// while that dialog is up is silently dropped. A stored read error forces the failure dialog
    /// and shows that error.
    /// </summary>
    async Task SaveShortcutPreferencesAsync(Domain.Entities.BrowserShortcutPreferences next)
    {
        if (this.shortcutDialogOpen)
        {
            return;
        }
        this.OwnedModalGeneration++;
        this.shortcutDialogOpen = true;
        try
        {
            if (this.shortcutReadError is not null)
            {
                throw new IOException();
            }
            await this.shortcutStore.WriteAsync(next);
            this.shortcutPreferences = next;
            UpdateShortcuts();
        }
        catch (Exception)
        {
            var failed = BrowserLocalText.Dialog(new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = "网站设置未保存",
                Content = this.shortcutReadError ?? "保存失败，请检查本地存储权限后重试。",
                CloseButtonText = "知道了",
            });
            await ShowBrowserDialogAsync(failed);
        }
        finally
        {
            this.shortcutDialogOpen = false;
        }
    }

    Task HideShortcutAsync(Uri url) => SaveShortcutPreferencesAsync(this.shortcutPreferences.Hide(url.AbsoluteUri));
    Task RestoreShortcutsAsync() => SaveShortcutPreferencesAsync(this.shortcutPreferences.RestoreDefaults());

    internal void Close()
    {
        // Background updates stop first, so no snapshot re-renders while the view is being taken
        // down.
        DetachBackgroundDownloads();
        // Restore the page layout before the picture window disappears.
        ExitVideoPictureInPicture(true);
        ExitVideoFullscreen();
        foreach (var item in tabs.TabItems.OfType<TabViewItem>())
        {
            (item.Content as BrowserTab)?.Close();
        }
        // Unhooks every live download from its WebView2 events.
        foreach (var item in this.liveDownloads)
        {
            item.Detach?.Invoke();
        }
        ForgetPrivateDownloads();
    }

    /// <summary>
    /// Presses the home button the way a user would. It then reports whether the active tab
    /// registered the home action and refresh ended up disabled.
    /// </summary>
    internal bool CheckHomeInteraction()
    {
        InvokeButton(this.homeButton);
        return Active.CheckHomeInteraction() && !refreshButton.IsEnabled;
    }

    static void InvokeButton(Button button)
    {
        // Invokes the button through its UI Automation Invoke pattern, which raises Click as a
        // real press does.
        var peer = new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button);
        ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)peer.GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
    }
}
