/*
 * Hosts one browser tab as a grid: the address box sits in the top row, and the second row shows
 * one of the shortcut home page, the WebView2 or the runtime notice, chosen by visibility. The
 * WebView2 is created lazily by EnsureAsync from one environment shared by all tabs. CreateAsync
 * wires the page script, the request filter and the runtime events to handlers in this class.
 * NavigationStarting resets the per-page state (blocked count, epoch, pending top-level address,
 * picture-in-picture) that WebResourceRequested and the status properties read. Foreground
 * resource saves share one cancellation source per tab, which BeginResource renews after a cancel.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Data.Services;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Browser;
using Gartevan.Presentation.Search;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.System;

namespace Gartevan;

/// <summary>
/// One browser tab: its own address bar over either the home page of shortcut tiles or a WebView2.
/// Normal tabs share the default profile; private tabs use the in-private profile the view names.
/// Typed text goes through <see cref="BrowserSearch.Resolve"/> with <see cref="SearchTemplate"/>;
/// only http(s) pages are opened. Ad blocking asks <see cref="BrowserAdBlockService"/> for every
/// request of the page, and the page talks to the host (picture-in-picture) by web messages.
/// </summary>
internal sealed class BrowserTab : UserControl
{
    /// <summary>Resources are fetched without the page's cookies or login credentials.</summary>
    static readonly HttpClient ResourceClient = new(new SocketsHttpHandler { UseCookies = false, Credentials = null, PreAuthenticate = false });
    /// <summary>
    /// Cached task of the single environment, started on the first read of SharedEnvironment and
    /// reused by every tab; private tabs get their own profile through controller options instead.
    /// </summary>
    static Task<CoreWebView2Environment>? environment;

    /// <summary>The browser's WebView2 environment (its data folder under %LOCALAPPDATA%), made once.</summary>
    internal static Task<CoreWebView2Environment> SharedEnvironment => environment ??= CoreWebView2Environment.CreateWithOptionsAsync(null,
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "WebView2"),
        new CoreWebView2EnvironmentOptions()).AsTask();

    /// <summary>
    /// Page side of picture-in-picture: a page's requestPictureInPicture asks the host, which may
    /// turn the window into a small overlay; the video then fills the page until the host or the
    /// page ends it.
    /// </summary>
    const string PageScript = """
        (() => {
          if (window.__gartevanPipExit) return;
          const post = m => window.chrome && chrome.webview && chrome.webview.postMessage(m);
          let current = null, saved = null, answer = null;
          HTMLVideoElement.prototype.requestPictureInPicture = function () {
            current = this;
            post({ type: 'pip' });
            return new Promise((resolve, reject) => { answer = ok => ok ? resolve({}) : reject(new DOMException('Refused', 'NotAllowedError')); });
          };
          window.__gartevanPipEnter = ok => {
            if (ok && current) { saved = current.getAttribute('style'); current.setAttribute('style', 'position:fixed;inset:0;width:100vw;height:100vh;z-index:2147483647;background:#000;object-fit:contain'); }
            else current = null;
            const reply = answer; answer = null; if (reply) reply(ok);
          };
          window.__gartevanPipExit = pause => {
            if (!current) return;
            if (saved === null) current.removeAttribute('style'); else current.setAttribute('style', saved);
            if (pause) current.pause();
            current = null;
          };
          document.exitPictureInPicture = () => { if (current) { window.__gartevanPipExit(false); post({ type: 'pipEnded' }); } return Promise.resolve(); };
        })();
        """;

    /// <summary>
    /// Evaluated in the page by IsUserInteractingAsync: true when focus is in an editable field or
    /// any media element is playing. ExecuteScriptAsync returns the value as JSON, so the result is
    /// compared with the text "true".
    /// </summary>
    const string InteractionScript = """
        (() => {
          const a = document.activeElement;
          const typing = !!a && (a.isContentEditable || /^(INPUT|TEXTAREA|SELECT)$/.test(a.tagName));
          const playing = [...document.querySelectorAll('video,audio')].some(m => !m.paused && !m.ended);
          return typing || playing;
        })()
        """;

    readonly bool privacy;
    readonly string profileName;
    readonly BrowserAdBlockService adBlock;
    readonly Grid layout = new();
    readonly TextBox address = new() { Name = "AddressBox", Margin = new Thickness(8, 6, 8, 6), IsSpellCheckEnabled = false };
    readonly WebView2 web = new() { Visibility = Visibility.Collapsed };
    readonly VariableSizedWrapGrid tiles = new() { Orientation = Orientation.Horizontal, ItemWidth = 150, ItemHeight = 96, MaximumRowsOrColumns = 5, HorizontalAlignment = HorizontalAlignment.Center };
    readonly ScrollViewer home;
    readonly StackPanel runtimeNotice = new() { Spacing = 12, Margin = new Thickness(32), Visibility = Visibility.Collapsed };
    /// <summary>
    /// WebView2 downloads of this tab that are still in progress, kept current by the StateChanged
    /// handler set up in CreateAsync and read by HasPendingDownloads and CancelPendingDownloads.
    /// </summary>
    readonly List<CoreWebView2DownloadOperation> downloads = [];
    /// <summary>
    /// Creation task of the WebView2; EnsureAsync replaces it only when it has faulted, so a failed
    /// runtime check is tried again on the next navigation.
    /// </summary>
    Task? ready;
    string searchTemplate = BrowserSearch.DefaultTemplate;
    bool showingHome = true;
    /// <summary>
    /// Set once any page has been shown; it lets GoBack leave the home page for the page still
    /// loaded in the hidden view.
    /// </summary>
    bool hasPage;
    /// <summary>
    /// Set while the view shows the app's own player document; it keeps CurrentPage, the address
    /// box and translation away from that document, and it is passed into the ad-block decision.
    /// </summary>
    bool ownedPlayer;
    bool closed;
    bool pictureInPicture;
    /// <summary>
    /// Address of the last top-level navigation started, compared with each document request to
    /// tell the main frame apart.
    /// </summary>
    string? pendingTopLevel;
    /// <summary>
    /// Requests refused on the current page; reset to zero when a navigation starts.
    /// </summary>
    int blocked;
    /// <summary>
    /// Counter bumped on every navigation start, home display and ad-block refresh and carried in
    /// AdBlockStatus, so two statuses taken across such a change differ even when all other values
    /// are equal.
    /// </summary>
    long epoch;
    /// <summary>
    /// Cancellation source of this tab's foreground resource work; CancelResource and Close cancel
    /// it, and BeginResource replaces it before new work.
    /// </summary>
    CancellationTokenSource resource = new();
    /// <summary>
    /// History id set while a resume confirmation runs, so SaveResourceAsync reuses that record and
    /// continues its part file instead of starting a new one.
    /// </summary>
    string? resumeHistoryId;

    internal event Action? NavigationChanged;
    internal event Action? AdBlockChanged;
    internal event Action<string?>? TitleChanged;
    internal event Action<Uri>? NewTabRequested;
    internal event Action<bool>? FullscreenChanged;
    internal event Action<BrowserTab>? PictureInPictureEnded;
    internal event Action<CoreWebView2DownloadOperation>? DownloadStarted;
    internal event Action<DownloadHistoryEntry>? ResourceStateChanged;
    internal Func<BrowserTab, bool>? PictureInPictureRequested { get; set; }
    internal Func<Uri, string, Task>? ResourceDownloadRequested { get; set; }

    /// <summary>
    /// Builds the two-row layout, with the address box alone in row 0 and the home page, view and
    /// notice stacked in row 1. The Changed subscription is removed again in Close. An initial
    /// address starts navigating without being awaited, so the constructor returns at once; a
    /// missing runtime then shows the notice.
    /// </summary>
    public BrowserTab(bool privacy, string privateProfileName, BrowserAdBlockService adBlock, Uri? initial)
    {
        this.privacy = privacy;
        profileName = privateProfileName;
        this.adBlock = adBlock;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        BrowserLocalText.Placeholder(address, "搜索或输入网址");
        address.KeyDown += async (_, e) =>
        {
            if (e.Key != VirtualKey.Enter) return;
            // The key is marked handled before the await, so Enter does not also reach the box's
            // default handling.
            e.Handled = true;
            // Text that is neither an allowed address nor a search term is left in the box.
            if (BrowserSearch.Resolve(address.Text, searchTemplate) is { } target) await NavigateAsync(target);
        };
        Grid.SetRow(address, 0);
        layout.Children.Add(address);
        home = new ScrollViewer { Content = new StackPanel { Margin = new Thickness(24), Children = { tiles } } };
        foreach (var part in new FrameworkElement[] { home, web, runtimeNotice })
        {
            Grid.SetRow(part, 1);
            layout.Children.Add(part);
        }
        Content = layout;
        adBlock.Changed += AdBlockSettingsChanged;
        if (initial is not null) _ = NavigateAsync(initial);
    }

    /// <summary>
    /// A template that ValidTemplate rejects is not stored; the default is used in its place.
    /// </summary>
    internal string SearchTemplate
    {
        get => searchTemplate;
        set => searchTemplate = BrowserSearch.ValidTemplate(value) ? value : BrowserSearch.DefaultTemplate;
    }

    /// <summary>
    /// On the home page Back means returning to the hidden page, so it depends only on hasPage,
    /// while Forward and Reload are off there.
    /// </summary>
    internal bool CanGoBack => showingHome ? hasPage : web.CoreWebView2?.CanGoBack == true;
    internal bool CanGoForward => !showingHome && web.CoreWebView2?.CanGoForward == true;
    internal bool CanReload => !showingHome && hasPage;

    /// <summary>The page's address and title; null on the home page and the app's own player.</summary>
    internal (string Url, string Title)? CurrentPage =>
        showingHome || ownedPlayer || web.Source is not { } source || !BrowserAddress.IsAllowed(source)
            ? null : (source.AbsoluteUri, web.CoreWebView2?.DocumentTitle ?? source.Host);

    /// <summary>
    /// Canonical host of the current page, or null on the home page and the player; the status and
    /// every request decision use it to look up site exceptions.
    /// </summary>
    internal string? AdBlockPageHost => CurrentPage is { } page ? BrowserAdBlockRules.CanonicalHost(new Uri(page.Url).Host) : null;

    /// <summary>
    /// The service's rule and switch state combined with this tab's site, block count and epoch,
    /// read by the view after each AdBlockChanged.
    /// </summary>
    internal BrowserAdBlockPageStatus AdBlockStatus =>
        new(adBlock.Available, adBlock.Preferences.Enabled, adBlock.IsSiteAllowed(AdBlockPageHost), blocked, epoch);

    internal CancellationToken ResourceToken => resource.Token;
    internal bool IsPrivateResource => privacy;
    /// <summary>
    /// True while any WebView2 download of this tab is still running.
    /// </summary>
    internal bool HasPendingDownloads => downloads.Any(x => x.State == CoreWebView2DownloadState.InProgress);

    internal void GoBack()
    {
        // Back from the home page returns to the page that was showing.
        if (showingHome)
        {
            if (!hasPage) return;
            ShowWeb();
            // ShowHome cleared the address and title; the page's own come back with it.
            if (!ownedPlayer && web.Source is { } source) address.Text = source.AbsoluteUri;
            TitleChanged?.Invoke(web.CoreWebView2?.DocumentTitle);
            return;
        }
        web.CoreWebView2?.GoBack();
    }

    internal void GoForward() => web.CoreWebView2?.GoForward();

    internal void Reload()
    {
        if (CanReload) web.CoreWebView2?.Reload();
    }

    /// <summary>
    /// Leaving for the home page ends picture-in-picture with the video paused and pauses every
    /// media element of the hidden page. That page stays loaded for GoBack, and the title is
    /// cleared.
    /// </summary>
    internal void ShowHome()
    {
        if (pictureInPicture)
        {
            ExitPictureInPicture(true);
            PictureInPictureEnded?.Invoke(this);
        }
        showingHome = true;
        _ = web.CoreWebView2?.ExecuteScriptAsync("document.querySelectorAll('video,audio').forEach(m => m.pause())");
        web.Visibility = runtimeNotice.Visibility = Visibility.Collapsed;
        home.Visibility = Visibility.Visible;
        address.Text = string.Empty;
        epoch++;
        TitleChanged?.Invoke(null);
        NavigationChanged?.Invoke();
        AdBlockChanged?.Invoke();
    }

    /// <summary>
    /// Reports whether the home page, not the view, is what the tab currently shows.
    /// </summary>
    internal bool CheckHomeInteraction() => showingHome && home.Visibility == Visibility.Visible && web.Visibility == Visibility.Collapsed;

    internal void FocusAddress()
    {
        if (address.Visibility != Visibility.Visible) return;
        address.Focus(FocusState.Programmatic);
        address.SelectAll();
    }

    internal async Task NavigateAsync(Uri uri)
    {
        // Disallowed addresses and closed tabs are ignored. EnsureAsync throws when the runtime is
        // missing, leaving the notice shown and ownedPlayer unchanged.
        if (closed || !BrowserAddress.IsAllowed(uri)) return;
        await EnsureAsync();
        // ownedPlayer is cleared before Navigate, so NavigationStarting judges the address as an
        // ordinary page.
        ownedPlayer = false;
        ShowWeb();
        web.CoreWebView2.Navigate(uri.AbsoluteUri);
    }

    /// <summary>The app's own player page: plays an http(s) video address the user types.</summary>
    internal async Task OpenStreamPlayerAsync()
    {
        await EnsureAsync();
        ownedPlayer = true;
        ShowWeb();
        // The catalog texts are HTML-encoded because they are placed inside markup.
        var title = WebUtility.HtmlEncode(WindowsClientText.Get("视频播放器"));
        var placeholder = WebUtility.HtmlEncode(WindowsClientText.Get("网址"));
        var open = WebUtility.HtmlEncode(WindowsClientText.Get("打开"));
        // The string document has no http(s) address; NavigationStarting lets about and data
        // addresses through only while ownedPlayer is set, so the flag must be set before this
        // call.
        web.CoreWebView2.NavigateToString($$"""
            <!doctype html><html><head><meta charset="utf-8"><title>{{title}}</title>
            <style>body{margin:0;background:#111;color:#eee;font-family:sans-serif}form{display:flex;gap:8px;padding:12px}input{flex:1;padding:6px}video{width:100%;height:calc(100vh - 56px);background:#000}</style></head>
            <body><form id="f"><input id="u" type="url" placeholder="{{placeholder}}" required><button>{{open}}</button></form><video id="v" controls></video>
            <script>document.getElementById('f').onsubmit=e=>{e.preventDefault();const u=document.getElementById('u').value.trim();if(/^https?:\/\//i.test(u)){const v=document.getElementById('v');v.src=u;v.play();} };</script></body></html>
            """);
    }

    /// <summary>
    /// Rebuilds every tile from items. Each tile opens its address and carries a menu to edit or
    /// hide it, and the fixed tiles for adding a site and restoring defaults come last.
    /// </summary>
    internal void SetShortcuts(IReadOnlyList<(string Title, Uri Url)> items, Func<(string, Uri)?, Task> edit, Func<Uri, Task> hide, Func<Task> add, Func<Task> restore)
    {
        tiles.Children.Clear();
        foreach (var item in items)
        {
            var tile = Tile(item.Title, item.Url.Host);
            tile.Click += async (_, _) => await NavigateAsync(item.Url);
            var menu = new MenuFlyout();
            var change = new MenuFlyoutItem();
            BrowserLocalText.Menu(change, "编辑网站");
            change.Click += async (_, _) => await edit((item.Title, item.Url));
            var remove = new MenuFlyoutItem();
            BrowserLocalText.Menu(remove, "隐藏");
            remove.Click += async (_, _) => await hide(item.Url);
            menu.Items.Add(change);
            menu.Items.Add(remove);
            tile.ContextFlyout = menu;
            tiles.Children.Add(tile);
        }
        // The two fixed tiles get an empty title and host, and the catalog text bound as button
        // content replaces that text stack.
        var adding = Tile("", "");
        BrowserLocalText.Content(adding, "添加网站");
        adding.Click += async (_, _) => await add();
        tiles.Children.Add(adding);
        var defaults = Tile("", "");
        BrowserLocalText.Content(defaults, "恢复默认");
        defaults.Click += async (_, _) => await restore();
        tiles.Children.Add(defaults);
    }

    static Button Tile(string title, string host)
    {
        var text = new StackPanel { Spacing = 4 };
        text.Children.Add(new TextBlock { Text = title, FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = host, FontSize = 12, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis });
        return new Button { Content = text, Width = 140, Height = 88, Margin = new Thickness(4), CornerRadius = new CornerRadius(12), HorizontalContentAlignment = HorizontalAlignment.Left };
    }

    /// <summary>
    /// Hides the address bar while a video is full screen, so the view fills the tab.
    /// </summary>
    internal void SetVideoFullscreenLayout(bool enabled) => address.Visibility = enabled ? Visibility.Collapsed : Visibility.Visible;

    internal void ExitVideoFullscreen() =>
        _ = web.CoreWebView2?.ExecuteScriptAsync("document.fullscreenElement && document.exitFullscreen()");

    /// <summary>Ends this tab's picture-in-picture; nothing happens when it is not in that mode.</summary>
    internal void ExitPictureInPicture(bool pause)
    {
        if (!pictureInPicture) return;
        pictureInPicture = false;
        // The page function is checked before the call, since a document where PageScript did not
        // run has none.
        _ = web.CoreWebView2?.ExecuteScriptAsync($"window.__gartevanPipExit && window.__gartevanPipExit({(pause ? "true" : "false")})");
    }

    internal void CancelPendingDownloads()
    {
        // The list is copied first because the StateChanged handler removes operations from
        // downloads, which may happen while cancelling.
        foreach (var operation in downloads.Where(x => x.State == CoreWebView2DownloadState.InProgress).ToArray()) operation.Cancel();
    }

    /// <summary>
    /// Focus in the address box counts first. Otherwise the page is asked through
    /// InteractionScript, and the home page or an uncreated view counts as idle.
    /// </summary>
    internal async Task<bool> IsUserInteractingAsync()
    {
        if (address.FocusState != FocusState.Unfocused) return true;
        if (showingHome || web.CoreWebView2 is null) return false;
        return await web.CoreWebView2.ExecuteScriptAsync(InteractionScript) == "true";
    }

    /// <summary>The page's visible text (form values are not part of it), at most 6000 characters.</summary>
    internal async Task<string> TranslationTextAsync()
    {
        if (showingHome || ownedPlayer || web.CoreWebView2 is null) throw new InvalidOperationException("No page.");
        // innerText comes back JSON-encoded, so it is deserialized before trimming and cutting to
        // 6000 UTF-16 chars.
        var text = JsonSerializer.Deserialize<string>(await web.CoreWebView2.ExecuteScriptAsync("document.body ? document.body.innerText : ''")) ?? "";
        text = text.Trim();
        return text.Length > 6000 ? text[..6000] : text;
    }

    /// <summary>Applies the ad-block settings again and tells the view.</summary>
    internal void RefreshAdBlock()
    {
        // The service is asked on every request, so nothing is cached here to update; moving epoch
        // and raising the event is all a refresh needs.
        epoch++;
        AdBlockChanged?.Invoke();
    }

    /// <summary>Prepares the resource work of <paramref name="historyId"/>, then runs the confirmation.</summary>
    internal async Task RequestResourceResumeAsync(string historyId, Func<Task> resume)
    {
        // Starts with a fresh token if the last one was cancelled, and keeps the history id for
        // saves made during resume. The id is cleared afterwards even if resume throws, so later
        // saves get new records.
        BeginResource();
        resumeHistoryId = historyId;
        try { await resume(); }
        finally { resumeHistoryId = null; }
    }

    /// <summary>
    /// Clears the id once the work is queued in the background, so later foreground saves in this
    /// tab do not reuse that record.
    /// </summary>
    internal void BackgroundDownloadQueued() => resumeHistoryId = null;

    internal void CancelResource() => resource.Cancel();

    /// <summary>
    /// Saves a resource in the foreground. It is written to "{path}.part" and moved over the target
    /// once complete; a resumed record continues its part file when the server answers the range.
    /// Cancelling keeps the part file of a normal tab (pause) and deletes a private tab's.
    /// </summary>
    internal async Task SaveResourceAsync(Uri url, string kind, string path, Action<long, long?> progress)
    {
        // Captured once at the start; this download follows the source that is current now.
        var token = resource.Token;
        // A resume keeps the record's id; otherwise a new 32-digit hexadecimal id names the
        // record.
        var id = resumeHistoryId ?? Guid.NewGuid().ToString("N");
        var part = path + ".part";
        // Builds the history record for one state. The path is kept only when the history store
        // accepts it as a local file path, and the address goes through RetryUrl.
        DownloadHistoryEntry Entry(string state) => new(id, Path.GetFileName(path), state, DateTimeOffset.UtcNow,
            DownloadHistoryStore.IsLocalFilePath(path) ? path : null, DownloadHistoryStore.RetryUrl(url.AbsoluteUri), kind);
        // Private tabs report no start or interruption, only completion.
        if (!privacy) ResourceStateChanged?.Invoke(Entry("active"));
        try
        {
            // Only a resume continues an existing part file; a new save uses offset 0, and the
            // Create mode below truncates any stale part file.
            long offset = resumeHistoryId is not null && File.Exists(part) ? new FileInfo(part).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            if (offset > 0) request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
            using var response = await ResourceClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // The server must answer 206 with a Content-Range starting exactly at the offset. For
            // example, a 40000-byte part file asks for bytes=40000-. A 200 reply, or a range
            // starting at another byte, restarts at zero and overwrites the part file.
            var resumed = offset > 0 && response.StatusCode == HttpStatusCode.PartialContent && response.Content.Headers.ContentRange is { From: { } from } && from == offset;
            if (!resumed) offset = 0;
            // Total is the full length from Content-Range when resuming, else Content-Length.
            // Either can be null, and then progress gets null and the length check below is
            // skipped.
            var total = resumed ? response.Content.Headers.ContentRange!.Length : response.Content.Headers.ContentLength;
            var received = offset;
            // The part file is closed at the end of this block, before it is moved.
            await using (var file = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            await using (var body = await response.Content.ReadAsStreamAsync(token))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, token)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), token);
                    received += read;
                    // The count includes the resumed offset, so progress continues from the
                    // earlier session's figure.
                    progress(received, total);
                }
            }
            // A body that does not add up to the announced total fails, so a normal tab keeps the
            // part file for a later resume.
            if (total is { } expected && received != expected) throw new IOException("The download ended early.");
            // The target is replaced only here, so an existing file at path survives every failed
            // attempt.
            File.Move(part, path, true);
            ResourceStateChanged?.Invoke(Entry("completed"));
        }
        catch (Exception)
        {
            // Every failure, cancellation included, ends here. A private tab deletes its part
            // file, ignoring an IOException while deleting. A normal tab records the save as
            // interrupted and keeps its part file. The exception is then rethrown to the caller.
            if (privacy) { try { File.Delete(part); } catch (IOException) { } }
            else ResourceStateChanged?.Invoke(Entry("interrupted"));
            throw;
        }
    }

    internal void Close()
    {
        // Later calls do nothing. After this, NavigateAsync refuses pages, resource work is
        // cancelled, the ad-block subscription is removed and the view is closed.
        if (closed) return;
        closed = true;
        resource.Cancel();
        adBlock.Changed -= AdBlockSettingsChanged;
        web.Close();
    }

    void BeginResource()
    {
        // A cancelled token stays cancelled, so every new request after a cancel gets a new one.
        if (resource.IsCancellationRequested) resource = new CancellationTokenSource();
    }

    /// <summary>
    /// Makes the view the visible part of row 1 and records that a page exists, which enables Back
    /// from the home page later.
    /// </summary>
    void ShowWeb()
    {
        showingHome = false;
        hasPage = true;
        home.Visibility = runtimeNotice.Visibility = Visibility.Collapsed;
        web.Visibility = Visibility.Visible;
        NavigationChanged?.Invoke();
    }

    /// <summary>
    /// The service raises Changed on the thread that saved, so the refresh is queued to this
    /// control's UI thread.
    /// </summary>
    void AdBlockSettingsChanged() => DispatcherQueue.TryEnqueue(RefreshAdBlock);

    /// <summary>Creates the WebView2 once; a missing or broken runtime shows its notice and throws.</summary>
    Task EnsureAsync() => ready is { IsFaulted: false } ? ready : ready = CreateAsync();

    /// <summary>
    /// Checks the installed runtime version first; an exception from the version query counts as no
    /// runtime. Both failure paths show the notice and throw, which faults ready, so the next
    /// EnsureAsync tries again.
    /// </summary>
    async Task CreateAsync()
    {
        string? version = null;
        try { version = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception) { }
        if (!WebViewRuntimePolicy.IsInstalledVersion(version))
        {
            ShowRuntimeNotice(WebViewRuntimePolicy.MissingMessage);
            throw new InvalidOperationException(WebViewRuntimePolicy.MissingMessage);
        }
        try
        {
            var created = await SharedEnvironment;
            // Private tabs open the shared environment with the named in-private profile; normal
            // tabs get its default profile.
            if (privacy)
            {
                var options = created.CreateCoreWebView2ControllerOptions();
                options.ProfileName = profileName;
                options.IsInPrivateModeEnabled = true;
                await web.EnsureCoreWebView2Async(created, options);
            }
            else await web.EnsureCoreWebView2Async(created);
        }
        catch (Exception)
        {
            ShowRuntimeNotice(WebViewRuntimePolicy.RepairMessage);
            throw;
        }
        var core = web.CoreWebView2;
        // Registered before any navigation, so the script runs in every document of this view
        // before the page's own scripts can call requestPictureInPicture.
        await core.AddScriptToExecuteOnDocumentCreatedAsync(PageScript);
        // The filter for every address, context and source kind sends each request of the view
        // through WebResourceRequested.
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += WebResourceRequested;
        core.NavigationStarting += NavigationStarting;
        // The address box follows the page, except on the home page, and stays empty for the
        // player document.
        core.SourceChanged += (_, _) => { if (!showingHome) address.Text = ownedPlayer ? "" : web.Source?.AbsoluteUri ?? ""; };
        core.HistoryChanged += (_, _) => NavigationChanged?.Invoke();
        core.NavigationCompleted += (_, _) => { NavigationChanged?.Invoke(); AdBlockChanged?.Invoke(); };
        core.DocumentTitleChanged += (_, _) => { if (!showingHome) TitleChanged?.Invoke(core.DocumentTitle); };
        core.ContainsFullScreenElementChanged += (_, _) => FullscreenChanged?.Invoke(core.ContainsFullScreenElement);
        // Pop-ups never open as windows: allowed addresses go to NewTabRequested as a new tab, and
        // all others are dropped.
        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && BrowserAddress.IsAllowed(uri)) NewTabRequested?.Invoke(uri);
        };
        core.DownloadStarting += (_, e) =>
        {
            // The view lists downloads itself, so the runtime's own download box stays hidden.
            e.Handled = true;
            downloads.Add(e.DownloadOperation);
            // A paused download that resumes is tracked again, so closing the tab still asks first.
            e.DownloadOperation.StateChanged += (operation, _) => { if (operation.State != CoreWebView2DownloadState.InProgress) downloads.Remove(operation); else if (!downloads.Contains(operation)) downloads.Add(operation); };
            DownloadStarted?.Invoke(e.DownloadOperation);
        };
        core.ContextMenuRequested += ContextMenuRequested;
        core.WebMessageReceived += WebMessageReceived;
    }

    /// <summary>
    /// Replaces the notice content with the message and a download link, then shows the notice in
    /// place of both the home page and the view.
    /// </summary>
    void ShowRuntimeNotice(string message)
    {
        runtimeNotice.Children.Clear();
        runtimeNotice.Children.Add(BrowserLocalText.Text(message, 14));
        var download = new HyperlinkButton { NavigateUri = new Uri(WebViewRuntimePolicy.DownloadUrl) };
        BrowserLocalText.Content(download, "下载");
        runtimeNotice.Children.Add(download);
        home.Visibility = web.Visibility = Visibility.Collapsed;
        runtimeNotice.Visibility = Visibility.Visible;
    }

    void NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Only http(s) pages are opened; the app's player page is its own document.
        var allowed = Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && (BrowserAddress.IsAllowed(uri) || ownedPlayer && uri.Scheme is "about" or "data");
        if (!allowed) { e.Cancel = true; return; }
        // Leaving the player for a real page clears ownedPlayer, so the address bar and ad
        // blocking treat it as an ordinary page.
        if (ownedPlayer && BrowserAddress.IsAllowed(uri!)) ownedPlayer = false;
        // Kept so WebResourceRequested can recognise this navigation's document request as the
        // main frame.
        pendingTopLevel = e.Uri;
        blocked = 0;
        epoch++;
        // The new document drops the full-window video styling that PageScript set, so the host's
        // picture-in-picture ends here without a message from the page.
        if (pictureInPicture)
        {
            pictureInPicture = false;
            PictureInPictureEnded?.Invoke(this);
        }
        AdBlockChanged?.Invoke();
    }

    void WebResourceRequested(CoreWebView2 sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)) return;
        // Only a document request whose address equals the pending top-level one counts as the
        // main frame.
        var mainFrame = e.ResourceContext == CoreWebView2WebResourceContext.Document && e.Request.Uri == pendingTopLevel;
        if (!adBlock.ShouldBlock(uri.Scheme, uri.Host, AdBlockPageHost, mainFrame, ownedPlayer)) return;
        // A blocked request gets an empty 403 response built by the runtime instead of reaching
        // the network.
        e.Response = sender.Environment.CreateWebResourceResponse(null, 403, "Blocked", "");
        blocked++;
        AdBlockChanged?.Invoke();
    }

    void ContextMenuRequested(CoreWebView2 sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        var target = e.ContextMenuTarget;
        var kind = target.Kind switch
        {
            CoreWebView2ContextMenuTargetKind.Image => "image",
            CoreWebView2ContextMenuTargetKind.Video => "video",
            CoreWebView2ContextMenuTargetKind.Audio => "audio",
            _ => null,
        };
        // Only images, video and audio with an allowed http(s) source get the extra item.
        if (kind is null || !target.HasSourceUri || !Uri.TryCreate(target.SourceUri, UriKind.Absolute, out var source) || !BrowserAddress.IsAllowed(source)) return;
        var item = sender.Environment.CreateContextMenuItem(WindowsClientText.Get("保存网页资源"), null, CoreWebView2ContextMenuItemKind.Command);
        // The menu callback runs on the UI thread, and BeginResource gives the request a fresh
        // token if the last one was cancelled.
        item.CustomItemSelected += (_, _) => DispatcherQueue.TryEnqueue(async () =>
        {
            if (ResourceDownloadRequested is not { } request) return;
            BeginResource();
            // Failures are shown by the confirmation and progress dialogs; none may escape the click.
            try { await request(source, kind); }
            catch (Exception) { }
        });
        // The save item goes first in the page's context menu.
        e.MenuItems.Insert(0, item);
    }

    void WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? type;
        // Messages that are not JSON objects with a string type are ignored.
        try { type = JsonDocument.Parse(e.WebMessageAsJson).RootElement.GetProperty("type").GetString(); }
        catch (Exception) { return; }
        if (type == "pip")
        {
            // A request is accepted only when no picture-in-picture is active, a page is showing
            // and the host handler returns true. The page always gets an answer, which settles the
            // promise its requestPictureInPicture returned.
            var accepted = !pictureInPicture && !showingHome && (PictureInPictureRequested?.Invoke(this) ?? false);
            pictureInPicture = accepted;
            _ = sender.ExecuteScriptAsync($"window.__gartevanPipEnter && window.__gartevanPipEnter({(accepted ? "true" : "false")})");
        }
        else if (type == "pipEnded" && pictureInPicture)
        {
            // pipEnded comes from the page's exitPictureInPicture and counts only while the mode
            // is on, so a message arriving after the host has ended the mode does nothing.
            pictureInPicture = false;
            PictureInPictureEnded?.Invoke(this);
        }
    }
}
