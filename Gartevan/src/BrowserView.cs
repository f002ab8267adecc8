/*
 * A grid that hosts a TabView of browser tabs and exposes a separate Toolbar panel. The
 * constructor wires the stores, the ad-block service, the buttons, the menus and the keyboard
 * shortcuts, then opens the first tab. Fullscreen video and picture-in-picture use the same layout
 * trick. They raise the TabView by the tab's vertical offset so the tab content fills the view,
 * and they clip the view to its own bounds. They save the previous margin and clip first and
 * restore both on exit. Only one of the two can be active at a time.
 */
namespace Gartevan;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Gartevan.Data.Services;

internal sealed partial class BrowserView : Grid
{
    /// <summary>
    /// Tabs can be reordered within the strip but not dragged out of it.
    /// </summary>
    readonly TabView tabs = new()
    {
        CanDragTabs = false,
        CanReorderTabs = true,
        IsAddTabButtonVisible = true,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        HorizontalContentAlignment = HorizontalAlignment.Stretch,
        VerticalContentAlignment = VerticalAlignment.Stretch,
    };
    string searchTemplate = Gartevan.Presentation.Search.BrowserSearch.DefaultTemplate;
    /// <summary>
    /// Profile name for private tabs, unique per value. It is replaced when the last private tab
    /// closes.
    /// </summary>
    string privateProfile = "Private" + Guid.NewGuid().ToString("N");
    readonly Button backButton;
    readonly Button forwardButton;
    readonly Button refreshButton;
    readonly Button homeButton;
    readonly Func<BrowserTab, Uri, string, Task>? resourceDownload;

    /// <summary>
    /// Margin and clip saved while fullscreen is active, restored by RestoreVideoFullscreen.
    /// </summary>
    BrowserTab? fullscreenTab;
    Thickness fullscreenPreviousMargin;
    RectangleGeometry? fullscreenPreviousClip;
    /// <summary>
    /// Host callback that returns whether a picture window actually opened.
    /// </summary>
    internal Func<BrowserView, bool>? PictureWindowRequested;
    /// <summary>
    /// Margin and clip saved while picture-in-picture is active, restored by RestorePictureLayout.
    /// </summary>
    BrowserTab? pictureTab;
    Thickness picturePreviousMargin;
    RectangleGeometry? picturePreviousClip;

    internal event Action<bool>? FullscreenChanged;
    internal event Action? PictureWindowEnded;

    internal bool VideoFullscreen => fullscreenTab is not null;
    internal bool VideoPictureInPicture => pictureTab is not null;

    /// <summary>
    /// Assumes the selected item is a TabViewItem holding a BrowserTab. CloseTab keeps a tab and a
    /// selection in place for this.
    /// </summary>
    BrowserTab Active => (BrowserTab)((TabViewItem)tabs.SelectedItem).Content;
    public StackPanel Toolbar { get; } = new() { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
    internal Func<BrowserTab, string, Task>? AssistRequested { get; set; }
    internal Func<BrowserTab, Gartevan.Data.Local.DownloadHistoryEntry, Task>? ResumeResourceDownload { get; set; }

    /// <summary>
    /// Every dependency is optional. Missing stores default to ones under local application data.
    /// </summary>
    public BrowserView(Gartevan.Data.Local.DownloadHistoryStore? historyStore = null, string? legacyHistoryPath = null, Func<Task<bool>>? confirmClearHistory = null, Func<BrowserTab, Uri, string, Task>? resourceDownload = null, Gartevan.Data.Local.ISecureStore? shortcutSecureStore = null, BrowserAdBlockService? adBlockService = null, Gartevan.Data.Network.ResourceDownloadQueue? backgroundQueue = null)
    {
        // Uses the supplied ad-block service first, then one built on the supplied secure store,
        // then the default.
        AdBlock = adBlockService ?? (shortcutSecureStore is null ? BrowserAdBlockService.CreateDefault() : new BrowserAdBlockService(shortcutSecureStore));
        this.resourceDownload = resourceDownload;
        this.backgroundQueue = backgroundQueue;
        WindowsClientText.RegisterRoot(this);
        WindowsClientText.RegisterRoot(Toolbar);
        var secureStore = shortcutSecureStore ?? new Gartevan.Data.Local.WindowsSecureStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "browser-secure"));
        this.shortcutStore = new Gartevan.Data.Local.BrowserShortcutStore(secureStore);
        // Loaded can fire more than once, so the flag makes the preferences load only once. On
        // failure the preferences stay empty and the recorded error stops the dialogs from saving.
        Loaded += async (_, _) =>
        {
            if (this.shortcutPreferencesLoaded)
            {
                return;
            }
            this.shortcutPreferencesLoaded = true;
            try
            {
                this.shortcutPreferences = await this.shortcutStore.ReadAsync();
            }
            catch (Exception)
            {
                this.shortcutReadError = "个人网站暂时无法读取，请检查本地存储权限后重启应用。";
            }
            UpdateShortcuts();
        };
        this.downloadStore = historyStore ?? new Gartevan.Data.Local.DownloadHistoryStore(new Gartevan.Data.Local.WindowsSecureStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "browser-secure")));
        this.legacyDownloadHistoryPath = legacyHistoryPath ?? DownloadHistoryPath;
        // Runs only after downloadStore and the legacy path are set, because applying a snapshot
        // can reload history.
        AttachBackgroundDownloads();

        KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        Toolbar.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;
        RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        backButton = ActionIcon(Symbol.Back, "返回");
        forwardButton = ActionIcon(Symbol.Forward, "前进");
        refreshButton = ActionIcon(Symbol.Refresh, "刷新");
        homeButton = ActionIcon(Symbol.Home, "主页");
        backButton.Click += (_, _) => Active.GoBack();
        forwardButton.Click += (_, _) => Active.GoForward();
        refreshButton.Click += (_, _) => Active.Reload();
        homeButton.Click += (_, _) => Active.ShowHome();
        Toolbar.Children.Add(backButton);
        Toolbar.Children.Add(forwardButton);
        Toolbar.Children.Add(refreshButton);
        Toolbar.Children.Add(homeButton);
        // Switching tabs exits picture-in-picture (pausing) and fullscreen before the buttons
        // refresh.
        tabs.SelectionChanged += (_, _) =>
        {
            ExitVideoPictureInPicture(true);
            ExitVideoFullscreen();
            UpdateNavigationButtons();
        };

        var newTab = ActionIcon(Symbol.Add, "新标签");
        var newPrivateTab = ActionIcon(Symbol.ProtectedDocument, "新无痕标签");
        newTab.Click += (_, _) => AddTab(false);
        newPrivateTab.Click += (_, _) => AddTab(true);

        var bookmark = ActionIcon(Symbol.Favorite, "收藏当前网页");
        bookmark.Click += async (_, _) =>
        {
            var page = Active.CurrentPage;
            if (page is null)
            {
                return;
            }
            try
            {
                var entries = ReadBookmarks();
                // Bookmarks are keyed by the current page's URL, so saving the same
                // key again replaces its value.
                entries[page.Value.Url] = page.Value.Title;
                WriteBookmarks(entries);
            }
            catch (Exception)
            {
                var error = BrowserLocalText.Dialog(new ContentDialog { XamlRoot = this.XamlRoot, Title = "收藏未保存", Content = "请检查本地文件访问权限后重试。", CloseButtonText = "知道了" });
                await ShowBrowserDialogAsync(error);
            }
        };
        Toolbar.Children.Add(bookmark);

        var downloads = ActionIcon(Symbol.Download, "下载");
        var clearHistory = ActionIcon(Symbol.Delete, "清除下载历史记录");
        // A local flag so that clicks made while the confirmation is up are ignored. Without a
        // confirm callback, history is never cleared from this button.
        var clearDialogOpen = false;
        clearHistory.Click += async (_, _) =>
        {
            if (clearDialogOpen)
            {
                return;
            }
            clearDialogOpen = true;
            try
            {
                var confirmed = confirmClearHistory is not null && await confirmClearHistory();
                if (confirmed)
                {
                    await ClearDownloadHistoryAsync();
                }
            }
            finally
            {
                clearDialogOpen = false;
            }
        };
        Toolbar.Children.Add(clearHistory);
        var downloadPanel = new StackPanel { Spacing = 8 };
        downloadPanel.Children.Add(this.downloadNotice);
        downloadPanel.Children.Add(new ScrollViewer { Content = this.downloadRows, MaxHeight = 420 });
        downloads.Flyout = new Flyout { Content = downloadPanel };
        // History is reloaded on every click. The first load runs at construction without being
        // awaited.
        downloads.Click += async (_, _) => await LoadDownloadsAsync();
        _ = LoadDownloadsAsync();
        Toolbar.Children.Add(newTab);
        Toolbar.Children.Add(newPrivateTab);
        Toolbar.Children.Add(downloads);
        // A width change re-checks the 900 px threshold for the counter.
        Toolbar.SizeChanged += (_, _) => UpdateAdBlockCounter((tabs.SelectedItem as TabViewItem)?.Content as BrowserTab);

        adBlockCounter.FontSize = 12;
        adBlockCounter.VerticalAlignment = VerticalAlignment.Center;
        adBlockCounter.Margin = new Thickness(4, 0, 4, 0);
        adBlockCounter.MaxWidth = 180;
        adBlockCounter.TextTrimming = TextTrimming.CharacterEllipsis;
        Toolbar.Children.Add(adBlockCounter);

        var assist = ActionIcon(Symbol.More, "PRIRALOR 搜索、网页翻译、识图与语音");
        var menu = new MenuFlyout();
        (string Label, string Kind)[] assistItems = [("PRIRALOR 搜索", "search"), ("网页翻译", "translate"), ("图片识别", "vision"), ("语音输入", "transcribe"), ("智能客服", "support")];
        // Each entry passes its kind and the active tab to AssistRequested. Nothing happens when
        // no handler is set.
        foreach (var item in assistItems)
        {
            var entry = new MenuFlyoutItem();
            BrowserLocalText.Menu(entry, item.Label);
            entry.Click += async (_, _) =>
            {
                if (this.AssistRequested is not null)
                {
                    await this.AssistRequested(Active, item.Kind);
                }
            };
            menu.Items.Add(entry);
        }
        var player = new MenuFlyoutItem();
        WindowsClientText.Bind(player, "视频播放器", (object target, string value) => ((MenuFlyoutItem)target).Text = value, "text");
        // Opens the player in a new tab with the selected tab's privacy. Nothing happens at the
        // tab limit.
        player.Click += async (_, _) =>
        {
            var privacy = (tabs.SelectedItem as TabViewItem)?.Tag is true;
            var tab = AddTab(privacy);
            if (tab is null)
            {
                return;
            }
            try
            {
                await tab.OpenStreamPlayerAsync();
            }
            catch (Exception)
            {
                var failed = BrowserLocalText.Dialog(new ContentDialog
                {
                    XamlRoot = this.XamlRoot,
                    Title = WindowsClientText.Get("视频播放器"),
                    Content = WindowsClientText.Get("播放器暂时不可用"),
                    CloseButtonText = WindowsClientText.Get("知道了"),
                });
                await ShowBrowserDialogAsync(failed);
            }
        };
        menu.Items.Add(player);
        AddAdBlockMenu(menu);
        assist.Flyout = menu;
        Toolbar.Children.Add(assist);

        Grid.SetRow(tabs, 0);
        Children.Add(tabs);
        tabs.AddTabButtonClick += (_, _) => AddTab(false);
        tabs.TabCloseRequested += async (_, e) => await RequestCloseTab(e.Tab);
        // Each shortcut is registered on both the view and the toolbar, so it works from either
        // element.
        AddShortcut(VirtualKey.T, VirtualKeyModifiers.Control, () => AddTab(false));
        AddShortcut(VirtualKey.N, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => AddTab(true));
        AddShortcut(VirtualKey.L, VirtualKeyModifiers.Control, FocusAddress);
        var closePage = new KeyboardAccelerator { Key = VirtualKey.W, Modifiers = VirtualKeyModifiers.Control };
        // Ctrl+W goes through RequestCloseTab, so the pending-download prompt still applies.
        closePage.Invoked += async (_, e) => { e.Handled = true; await RequestCloseTab((TabViewItem)tabs.SelectedItem); };
        KeyboardAccelerators.Add(closePage);
        var closeChrome = new KeyboardAccelerator { Key = VirtualKey.W, Modifiers = VirtualKeyModifiers.Control };
        closeChrome.Invoked += async (_, e) => { e.Handled = true; await RequestCloseTab((TabViewItem)tabs.SelectedItem); };
        Toolbar.KeyboardAccelerators.Add(closeChrome);
        AddTab(false);
    }

    /// <summary>
    /// The buttons mirror the selected tab. Home is enabled whenever a tab exists.
    /// </summary>
    void UpdateNavigationButtons()
    {
        var browser = (tabs.SelectedItem as TabViewItem)?.Content as BrowserTab;
        backButton.IsEnabled = browser?.CanGoBack == true;
        forwardButton.IsEnabled = browser?.CanGoForward == true;
        refreshButton.IsEnabled = browser?.CanReload == true;
        homeButton.IsEnabled = browser is not null;
        this.UpdateAdBlockCounter(browser);
    }

    internal void OpenPrivateTab() => AddTab(true);
    internal Task OpenSearchAsync() => this.AssistRequested?.Invoke(Active, "search") ?? Task.CompletedTask;
    void AddShortcut(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
    {
        var page = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        page.Invoked += (_, e) => { action(); e.Handled = true; };
        KeyboardAccelerators.Add(page);
        var chrome = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
        chrome.Invoked += (_, e) => { action(); e.Handled = true; };
        Toolbar.KeyboardAccelerators.Add(chrome);
    }

    /// <summary>
    /// Turning fullscreen off restores layout only if this tab owns fullscreen. A request to turn
    /// it on is refused, and the tab told to exit, when the tab is not selected or the view is
    /// unloaded or hidden. A repeat request from the same tab is ignored.
    /// </summary>
    void BrowserFullscreenChanged(BrowserTab tab, bool enabled)
    {
        if (!enabled)
        {
            if (ReferenceEquals(fullscreenTab, tab))
            {
                RestoreVideoFullscreen();
            }
            return;
        }
        if (!ReferenceEquals(tab, (tabs.SelectedItem as TabViewItem)?.Content) || !IsLoaded || Visibility != Visibility.Visible)
        {
            tab.ExitVideoFullscreen();
            return;
        }
        if (ReferenceEquals(fullscreenTab, tab))
        {
            return;
        }
        ExitVideoFullscreen();
        tab.SetVideoFullscreenLayout(true);
        // Forces layout so the measured offset reflects the fullscreen layout just set.
        UpdateLayout();
        // Offset of the tab's top within the view, not counting the current margin. For example, a
        // tab 48 px down with a top margin of 0 moves the margin to -48.
        var offset = tab.TransformToVisual(this).TransformPoint(new Windows.Foundation.Point()).Y - tabs.Margin.Top;
        // Only offsets from 0 to 200 are accepted. Anything else reverts the tab's layout and
        // exits fullscreen.
        if (!double.IsFinite(offset) || offset < 0 || offset > 200)
        {
            tab.SetVideoFullscreenLayout(false);
            tab.ExitVideoFullscreen();
            return;
        }
        fullscreenTab = tab;
        fullscreenPreviousMargin = tabs.Margin;
        fullscreenPreviousClip = Clip;
        tabs.Margin = new Thickness(tabs.Margin.Left, tabs.Margin.Top - offset, tabs.Margin.Right, tabs.Margin.Bottom);
        // Keeps the clip matched to the view's size while fullscreen lasts.
        SizeChanged += FullscreenSizeChanged;
        UpdateFullscreenClip();
        FullscreenChanged?.Invoke(true);
    }

    void FullscreenSizeChanged(object sender, SizeChangedEventArgs args) => UpdateFullscreenClip();

    void UpdateFullscreenClip()
    {
        Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, ActualWidth, ActualHeight) };
    }

    /// <summary>
    /// Restores the view's layout only. ExitVideoFullscreen also tells the tab to leave fullscreen.
    /// </summary>
    void RestoreVideoFullscreen()
    {
        var tab = fullscreenTab;
        if (tab is null)
        {
            return;
        }
        fullscreenTab = null;
        SizeChanged -= FullscreenSizeChanged;
        tabs.Margin = fullscreenPreviousMargin;
        Clip = fullscreenPreviousClip;
        tab.SetVideoFullscreenLayout(false);
        FullscreenChanged?.Invoke(false);
    }

    internal void ExitVideoFullscreen()
    {
        var tab = fullscreenTab;
        if (tab is null)
        {
            return;
        }
        RestoreVideoFullscreen();
        tab.ExitVideoFullscreen();
    }

    /// <summary>
    /// Refused while picture-in-picture is already on, any view dialog is open, fullscreen is
    /// active, or the tab is not selected, loaded and visible. It moves the layout with the same
    /// offset check as fullscreen. It then asks the host, and a false result or an exception
    /// reverts the layout.
    /// </summary>
    bool RequestPictureWindow(BrowserTab tab)
    {
        if (pictureTab is not null || browserModalCount != 0 || closeDialogOpen || shortcutDialogOpen || VideoFullscreen
            || !ReferenceEquals(tab, (tabs.SelectedItem as TabViewItem)?.Content) || !IsLoaded || Visibility != Visibility.Visible)
        {
            return false;
        }
        tab.SetVideoFullscreenLayout(true);
        UpdateLayout();
        var offset = tab.TransformToVisual(this).TransformPoint(new Windows.Foundation.Point()).Y - tabs.Margin.Top;
        if (!double.IsFinite(offset) || offset < 0 || offset > 200)
        {
            tab.SetVideoFullscreenLayout(false);
            return false;
        }
        pictureTab = tab;
        picturePreviousMargin = tabs.Margin;
        picturePreviousClip = Clip;
        tabs.Margin = new Thickness(tabs.Margin.Left, tabs.Margin.Top - offset, tabs.Margin.Right, tabs.Margin.Bottom);
        SizeChanged += PictureSizeChanged;
        UpdatePictureClip();
        try
        {
            if (PictureWindowRequested?.Invoke(this) ?? false)
            {
                return true;
            }
        }
        catch (Exception)
        {
        }
        RestorePictureLayout();
        return false;
    }

    void PictureSizeChanged(object sender, SizeChangedEventArgs args) => UpdatePictureClip();

    void UpdatePictureClip()
    {
        Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, ActualWidth, ActualHeight) };
    }

    void RestorePictureLayout()
    {
        var tab = pictureTab;
        if (tab is null)
        {
            return;
        }
        pictureTab = null;
        SizeChanged -= PictureSizeChanged;
        tabs.Margin = picturePreviousMargin;
        Clip = picturePreviousClip;
        tab.SetVideoFullscreenLayout(false);
        PictureWindowEnded?.Invoke();
    }

    void PictureTabEnded(BrowserTab tab)
    {
        if (ReferenceEquals(pictureTab, tab))
        {
            RestorePictureLayout();
        }
    }

    /// <summary>
    /// Exits picture-in-picture in every open tab. It also exits the current picture tab if it is
    /// no longer in the tab list, then restores the layout. The pause flag is passed through to
    /// each tab.
    /// </summary>
    internal void ExitVideoPictureInPicture(bool pause = true)
    {
        var current = pictureTab;
        var open = tabs.TabItems.OfType<TabViewItem>().Select(x => x.Content).OfType<BrowserTab>().ToArray();
        foreach (var tab in open)
        {
            tab.ExitPictureInPicture(pause);
        }
        if (current is not null && !open.Contains(current))
        {
            current.ExitPictureInPicture(pause);
        }
        RestorePictureLayout();
    }
}
