/*
 * Builds the download flyout from four sources and keeps it in step with persisted history. The
 * sources are live WebView2 operations, snapshots pushed by an optional background resource queue,
 * the stored history, and private entries held only in memory. RenderDownloads rebuilds the whole
 * row panel from these lists on each call, and a live or background row hides the saved row with
 * the same id. Store reads and writes, and the list updates that follow them, pass one at a time
 * through downloadLoadGate. Pending saves are kept in historyWrites so that clear and remove can
 * wait for them first. downloadClearEpoch lets resource saves that were queued before a clear be
 * dropped.
 */
namespace Gartevan;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Windows.System;

sealed partial class BrowserView
{
    /// <summary>
    /// Optional. While it is null, no background rows appear, and clearing or removing history goes
    /// straight to downloadStore.
    /// </summary>
    readonly Gartevan.Data.Network.ResourceDownloadQueue? backgroundQueue;
    /// <summary>
    /// Tasks from the last accepted snapshot. This list is empty until the first snapshot is
    /// applied.
    /// </summary>
    IReadOnlyList<Gartevan.Data.Network.ResourceDownloadSnapshot> backgroundTasks = Array.Empty<Gartevan.Data.Network.ResourceDownloadSnapshot>();
    /// <summary>
    /// Highest snapshot sequence applied so far. Starting at -1 lets a first snapshot with sequence
    /// 0 through.
    /// </summary>
    long backgroundSequence = -1;
    /// <summary>
    /// Highest snapshot revision that caused a history reload. It uses the same -1 start.
    /// </summary>
    long backgroundRevision = -1;
    /// <summary>
    /// Set by DetachBackgroundDownloads. Queued dispatcher callbacks and running click handlers
    /// check it so they stop touching the UI after the view closes.
    /// </summary>
    bool backgroundViewClosed;
    readonly StackPanel downloadRows = new() { Spacing = 12, Width = 360 };
    readonly TextBlock downloadNotice = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    readonly Gartevan.Data.Local.DownloadHistoryStore downloadStore;
    readonly string legacyDownloadHistoryPath;
    /// <summary>
    /// Newest first, because TrackDownload inserts each new download at index 0.
    /// </summary>
    readonly List<LiveDownload> liveDownloads = new();
    /// <summary>
    /// In-memory copy of the stored history, taken from the last read plus later upserts.
    /// RenderDownloads draws saved rows from it.
    /// </summary>
    readonly List<Gartevan.Data.Local.DownloadHistoryEntry> savedDownloads = new();
    /// <summary>
    /// Resource entries from private tabs. They are kept only here and are never passed to the
    /// store.
    /// </summary>
    readonly List<Gartevan.Data.Local.DownloadHistoryEntry> privateResources = new();
    /// <summary>
    /// Maps a resource record id to the clear epoch that was current when the id was first seen or
    /// last reported active.
    /// </summary>
    readonly Dictionary<string, long> resourceHistoryEpoch = new();
    /// <summary>
    /// Incremented only after a clear has committed. Queued resource saves compare against it.
    /// </summary>
    long downloadClearEpoch;
    /// <summary>
    /// Save tasks still in flight. Finished ones are pruned lazily, so the list may hold completed
    /// tasks.
    /// </summary>
    readonly List<Task> historyWrites = new();
    /// <summary>
    /// One-slot gate, and it is not reentrant. Any code that awaits historyWrites must do so before
    /// taking the gate, because resource saves in that list wait on the gate themselves.
    /// </summary>
    readonly SemaphoreSlim downloadLoadGate = new(1, 1);

    /// <summary>
    /// Legacy JSON history under local application data. It is used as the legacy path when the
    /// constructor gets no override.
    /// </summary>
    static string DownloadHistoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "downloads.json");

    /// <summary>
    /// Subscribes before reading the first snapshot, so a change between the two is not lost. A
    /// duplicate is then discarded by the sequence check in ApplyBackgroundSnapshot.
    /// </summary>
    void AttachBackgroundDownloads()
    {
        if (this.backgroundQueue is null)
        {
            return;
        }
        this.backgroundQueue.Changed += BackgroundQueueChanged;
        ApplyBackgroundSnapshot(this.backgroundQueue.Snapshot());
    }

    /// <summary>
    /// The queue may raise Changed off the UI thread, so the snapshot is applied on the dispatcher.
    /// The closed flag is checked again inside because the view can close before the callback runs.
    /// </summary>
    void BackgroundQueueChanged(Gartevan.Data.Network.ResourceQueueSnapshot snapshot)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            if (!this.backgroundViewClosed)
            {
                ApplyBackgroundSnapshot(snapshot);
            }
        });
    }

    /// <summary>
    /// Two levels of ordering. A newer Sequence re-renders rows from snapshot.Tasks, and only a
    /// newer Revision also reloads history from the store. Example: after (sequence 5, revision 2),
    /// a snapshot (6, 2) only re-renders. A snapshot (7, 3) re-renders and reloads. A late (6, 3)
    /// arriving after that is ignored entirely, because 6 &lt;= 7.
    /// </summary>
    async void ApplyBackgroundSnapshot(Gartevan.Data.Network.ResourceQueueSnapshot snapshot)
    {
        if (this.backgroundViewClosed || snapshot.Sequence <= this.backgroundSequence)
        {
            return;
        }
        this.backgroundSequence = snapshot.Sequence;
        this.backgroundTasks = snapshot.Tasks;
        RenderDownloads();
        if (snapshot.Revision <= this.backgroundRevision)
        {
            return;
        }
        this.backgroundRevision = snapshot.Revision;
        await LoadDownloadsAsync();
    }

    /// <summary>
    /// Only shows a notice. Rows and lists are left as they are.
    /// </summary>
    internal void BackgroundDownloadRestoreFailed()
    {
        if (!this.backgroundViewClosed)
        {
            BrowserLocalText.SetText(this.downloadNotice, "下载队列暂时无法读取，请检查本地存储后重试。");
        }
    }

    void DetachBackgroundDownloads()
    {
        // The flag is set before unsubscribing, so callbacks already queued on the dispatcher see
        // it and do nothing.
        this.backgroundViewClosed = true;
        if (this.backgroundQueue is not null)
        {
            this.backgroundQueue.Changed -= BackgroundQueueChanged;
        }
    }

    /// <summary>
    /// Builds a row for a pending or active queued task. Rows are rebuilt on every render, so a
    /// button's disabled state is lost when the next snapshot arrives.
    /// </summary>
    StackPanel BackgroundDownloadRow(Gartevan.Data.Network.ResourceDownloadSnapshot task)
    {
        var stack = new StackPanel { Spacing = 6 };
        var name = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
        SetDownloadFileName(name, task.Entry.FileName);
        stack.Children.Add(name);
        stack.Children.Add(BrowserLocalText.Text(task.State == Gartevan.Data.Network.ResourceDownloadState.Pending ? "等待下载" : "正在后台下载", 12));
        var progress = new TextBlock();
        // Sizes are whole KB by integer division, for example 1,536,000 bytes shows as 1,500. The
        // total appears only when it is known and above zero.
        var values = new Dictionary<string, string?> { ["received"] = (task.Received / 1024).ToString("N0", CultureInfo.CurrentCulture) };
        var text = "已下载 {received} KB";
        if (task.Total is > 0)
        {
            text = "已下载 {received} / {total} KB";
            values["total"] = (task.Total.Value / 1024).ToString("N0", CultureInfo.CurrentCulture);
        }
        WindowsClientText.Bind(progress, text, (object target, string value) => ((TextBlock)target).Text = value, "text", values, null);
        stack.Children.Add(progress);
        var pause = new Button();
        BrowserLocalText.Content(pause, "暂停下载");
        // The button is disabled for the duration of the call so repeated clicks do not send
        // repeated pause requests. It is not re-enabled once the view has closed.
        pause.Click += async (_, _) =>
        {
            pause.IsEnabled = false;
            try
            {
                // backgroundTasks is only assigned from queue snapshots, so a background row
                // exists only when backgroundQueue is set.
                await this.backgroundQueue!.PauseAsync(task.Entry.Id);
            }
            catch (Exception)
            {
                if (!this.backgroundViewClosed)
                {
                    BrowserLocalText.SetText(this.downloadNotice, "后台任务未能更新，请重试。");
                }
            }
            finally
            {
                if (!this.backgroundViewClosed)
                {
                    pause.IsEnabled = true;
                }
            }
        };
        stack.Children.Add(pause);
        return stack;
    }

    /// <summary>
    /// Records a resource download update reported by a tab. Private records stay in memory and
    /// render at once. Other records are tagged with a clear epoch and upserted later under the
    /// gate.
    /// </summary>
    void RecordResourceDownload(Gartevan.Data.Local.DownloadHistoryEntry record, bool privacy)
    {
        if (privacy)
        {
            this.privateResources.Add(record);
            RenderDownloads();
            return;
        }
        // An active report, or the first sight of an id, ties the record to the current epoch.
        // Later reports keep the older epoch. Example: record X is seen active at epoch 0, then
        // the user clears (epoch 1), then X reports completed. Its epoch stays 0, which differs
        // from 1, so the save is skipped and the cleared row does not return. If X reports active
        // again, it moves to epoch 1 and saves.
        if (record.State == "active" || !this.resourceHistoryEpoch.ContainsKey(record.Id))
        {
            this.resourceHistoryEpoch[record.Id] = this.downloadClearEpoch;
        }
        var epoch = this.resourceHistoryEpoch[record.Id];
        // Kept in historyWrites so that clear and remove can wait for it.
        this.historyWrites.Add(SaveResourceAsync());
        async Task SaveResourceAsync()
        {
            // The epoch is compared only after the gate is held, because a clear holds the same
            // gate while it commits and bumps the epoch.
            await this.downloadLoadGate.WaitAsync();
            try
            {
                // A clear that committed after this record was seen advances the
                // epoch. Skip stale events so Clear cannot recreate the row.
                if (epoch == this.downloadClearEpoch)
                {
                    await this.downloadStore.UpsertAsync(record);
                    // Keep the visible recovery list identical to persisted history.
                    this.savedDownloads.RemoveAll(x => x.Id == record.Id);
                    this.savedDownloads.Add(record);
                    RenderDownloads();
                }
            }
            catch (Exception)
            {
                // On failure, savedDownloads is not touched, so the list still matches what the
                // store last accepted.
                BrowserLocalText.SetText(this.downloadNotice, "文件已保存，下载记录未能保存。");
            }
            finally { this.downloadLoadGate.Release(); }
        }
    }

    /// <summary>
    /// Reloads stored history, importing the legacy file first. Called at construction, on every
    /// click of the downloads button, and on each new background revision.
    /// </summary>
    async Task LoadDownloadsAsync()
    {
        await this.downloadLoadGate.WaitAsync();
        try
        {
            await this.downloadStore.ImportLegacyAsync(this.legacyDownloadHistoryPath);
            var entries = await this.downloadStore.ReadAsync();
            // The list is replaced only after the read succeeds. A failure keeps the previous rows
            // and still re-renders them.
            this.savedDownloads.Clear();
            this.savedDownloads.AddRange(entries);
            RenderDownloads();
        }
        catch (Exception)
        {
            BrowserLocalText.SetText(this.downloadNotice, "下载记录无法读取。可以清空损坏记录；已下载文件不会被删除。");
            RenderDownloads();
        }
        finally { this.downloadLoadGate.Release(); }
    }

    /// <summary>
    /// Rebuilds every row in this order: live downloads (newest first), pending or active
    /// background tasks, private resource entries, then saved history not already shown. Live rows
    /// reuse their stored panel, and all other rows are built fresh.
    /// </summary>
    void RenderDownloads()
    {
        this.downloadRows.Children.Clear();
        foreach (var live in this.liveDownloads)
        {
            this.downloadRows.Children.Add(live.Row);
        }
        // Only pending and active background tasks get their own row. Tasks in other states appear
        // only through saved history, if the store has an entry with their id.
        var backgroundRows = this.backgroundTasks.Where(x => x.State is Gartevan.Data.Network.ResourceDownloadState.Pending or Gartevan.Data.Network.ResourceDownloadState.Active).ToArray();
        foreach (var task in backgroundRows)
        {
            this.downloadRows.Children.Add(BackgroundDownloadRow(task));
        }
        // Live and background rows replace the saved row of the same task.
        var visible = new HashSet<string>(this.liveDownloads.Select(x => x.Id).Concat(backgroundRows.Select(x => x.Entry.Id)));
        // Private entries are not filtered by the visible set.
        foreach (var item in this.privateResources)
        {
            this.downloadRows.Children.Add(HistoryRow(item, true));
        }
        foreach (var item in this.savedDownloads.Where(x => !visible.Contains(x.Id)))
        {
            this.downloadRows.Children.Add(HistoryRow(item));
        }
        // The placeholder line appears only when no other row was added.
        if (this.downloadRows.Children.Count == 0)
        {
            this.downloadRows.Children.Add(BrowserLocalText.Text("暂无下载", 14));
        }
    }

    /// <summary>
    /// Clears history in this order: hide visible live downloads so their saves stop, flush pending
    /// writes, then under the gate clear the store (or the queue's history), bump the epoch, drop
    /// finished live downloads, empty the lists and delete the legacy file. If the failure happens
    /// before the commit, the hide flags are rolled back. If it happens after, they stay set and
    /// the notice reports the clear as done.
    /// </summary>
    async Task ClearDownloadHistoryAsync()
    {
        // Only downloads not already hidden are collected, so a rollback does not unhide rows that
        // an earlier remove or clear had hidden.
        var previouslyVisible = this.liveDownloads.Where(x => !x.HiddenHistory).ToArray();
        foreach (var download in previouslyVisible)
        {
            download.HiddenHistory = true;
        }
        // Must run before the gate is taken. Resource saves in historyWrites wait on the gate, so
        // flushing while holding it would never finish.
        await FlushDownloadHistoryAsync();
        await this.downloadLoadGate.WaitAsync();
        var cleared = false;
        try
        {
            if (this.backgroundQueue is null)
            {
                await this.downloadStore.ClearAsync();
            }
            else
            {
                await this.backgroundQueue.ClearHistoryAsync();
            }
            // Increment only after the command commits. A queued write for a
            // selected background row can no longer resurrect it.
            this.downloadClearEpoch++;
            cleared = true;
            // In-progress and resumable downloads stay listed as live rows. They remain
            // HiddenHistory, so their later state changes are not saved. Finished, non-resumable
            // ones are detached from their events and dropped.
            foreach (var finished in this.liveDownloads.Where(x => x.Operation.State != CoreWebView2DownloadState.InProgress && !x.Operation.CanResume).ToArray())
            {
                finished.Detach?.Invoke();
                this.liveDownloads.Remove(finished);
            }
            this.savedDownloads.Clear();
            this.privateResources.Clear();
            RenderDownloads();
            if (File.Exists(this.legacyDownloadHistoryPath))
            {
                File.Delete(this.legacyDownloadHistoryPath);
            }
            BrowserLocalText.SetText(this.downloadNotice, "历史记录已清除，进行中的任务和已下载文件会保留。");
            RenderDownloads();
        }
        catch (Exception)
        {
            if (!cleared)
            {
                foreach (var download in previouslyVisible)
                {
                    download.HiddenHistory = false;
                }
            }
            BrowserLocalText.SetText(this.downloadNotice, cleared ? "历史已清空，旧版记录文件未能移除，请检查文件权限。" : "清除失败，请检查本地文件访问权限。");
        }
        finally { this.downloadLoadGate.Release(); }
    }

    /// <summary>
    /// The array is copied first, so writes added while waiting are not awaited. Only tasks that
    /// have completed are pruned.
    /// </summary>
    async Task FlushDownloadHistoryAsync()
    {
        await Task.WhenAll(this.historyWrites.ToArray());
        this.historyWrites.RemoveAll(x => x.IsCompleted);
    }

    /// <summary>
    /// Drops every private resource entry and private live download, detaching their handlers. Runs
    /// when the last private tab closes and when the view closes.
    /// </summary>
    void ForgetPrivateDownloads()
    {
        this.privateResources.Clear();
        foreach (var item in this.liveDownloads.Where(x => x.Private).ToArray())
        {
            item.Detach?.Invoke();
            this.liveDownloads.Remove(item);
        }
        RenderDownloads();
    }

    /// <summary>
    /// Keeps only the file name part and removes control characters. It also removes the Unicode
    /// bidirectional embedding, override and isolate characters (U+202A–U+202E, U+2066–U+2069),
    /// which can reorder how a name displays. The result is capped at 512 characters, and an empty
    /// or whitespace-only result becomes a placeholder name.
    /// </summary>
    static string DisplayFileName(string path)
    {
        var name = new string(Path.GetFileName(path).Where(c => !char.IsControl(c) && c is not ('\u202a' or '\u202b' or '\u202c' or '\u202d' or '\u202e' or '\u2066' or '\u2067' or '\u2068' or '\u2069')).Take(512).ToArray());
        return string.IsNullOrWhiteSpace(name) ? "下载文件" : name;
    }

    /// <summary>
    /// Applies the same filter as DisplayFileName but writes into a TextBlock. A real name first
    /// removes any localized "text" binding so the binding cannot overwrite it, while the
    /// placeholder is set as localized text.
    /// </summary>
    static void SetDownloadFileName(TextBlock target, string path)
    {
        var name = new string(Path.GetFileName(path).Where(c => !char.IsControl(c) && c is not ('\u202a' or '\u202b' or '\u202c' or '\u202d' or '\u202e' or '\u2066' or '\u2067' or '\u2068' or '\u2069')).Take(512).ToArray());
        if (!string.IsNullOrWhiteSpace(name))
        {
            WindowsClientText.Unbind(target, "text");
            target.Text = name;
        }
        else { BrowserLocalText.SetText(target, "下载文件"); }
    }

    /// <summary>
    /// Returns the path only when the store accepts it as a local file path, otherwise null. Open
    /// and folder actions and the saved FilePath therefore stay empty for other paths.
    /// </summary>
    static string? LocalPath(string path) => Gartevan.Data.Local.DownloadHistoryStore.IsLocalFilePath(path) ? path : null;
    /// <summary>
    /// Builds a row for a saved entry, or a private one when privacy is true. The status is chosen
    /// in this order: completed with a missing file, completed, incomplete with a ResourceKind
    /// (resumable), then interrupted with no resume.
    /// </summary>
    StackPanel HistoryRow(Gartevan.Data.Local.DownloadHistoryEntry record, bool privacy = false)
    {
        var stack = new StackPanel { Spacing = 6 };
        // The file's existence is checked only for completed entries that have a path.
        var missing = record.State == "completed" && record.FilePath is not null && !File.Exists(record.FilePath);
        var state = missing ? "文件已不存在" : record.State == "completed" ? "下载完成" : record.ResourceKind is not null ? "下载未完成，可以继续下载" : "上次下载已中断，请重新下载";
        var name = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
        SetDownloadFileName(name, record.FileName);
        stack.Children.Add(name);
        var status = BrowserLocalText.Text("", 12);
        if (privacy)
        {
            WindowsClientText.Bind(status, "无痕 · {state}", (object target, string value) => ((TextBlock)target).Text = value, "text", null, new Dictionary<string, string?> { ["state"] = state });
        }
        else
        {
            BrowserLocalText.SetText(status, state);
        }
        stack.Children.Add(status);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var open = new Button { Content = "打开", IsEnabled = record.State == "completed" && record.FilePath is not null && !missing };
        BrowserLocalText.Content(open, "打开");
        // Enabled whenever the parent directory exists, even if the file itself is gone.
        var folder = new Button { Content = "所在文件夹", IsEnabled = record.FilePath is not null && Directory.Exists(Path.GetDirectoryName(record.FilePath)) };
        BrowserLocalText.Content(folder, "所在文件夹");
        // Incomplete resource entries offer to continue, and everything else offers a fresh
        // download. Either way the button needs a SourceUrl.
        var retry = new Button { Content = record.ResourceKind is not null && record.State != "completed" ? "继续下载" : "重新下载", IsEnabled = record.SourceUrl is not null };
        BrowserLocalText.Content(retry, record.ResourceKind is not null && record.State != "completed" ? "继续下载" : "重新下载");
        var remove = new Button { Content = "删除记录" };
        BrowserLocalText.Content(remove, "删除记录");
        open.Click += async (_, _) => await OpenDownloadAsync(record.FilePath, false);
        folder.Click += async (_, _) => await OpenDownloadAsync(record.FilePath, true);
        retry.Click += async (_, _) =>
        {
            // Resume is used only for non-private resource entries when a resume handler is set,
            // and it runs in a new normal tab. Everything else reopens the source URL in a new tab
            // with the entry's own privacy.
            if (record.ResourceKind is not null && !privacy && this.ResumeResourceDownload is not null)
            {
                var tab = AddTab(false);
                // AddTab returns null once 30 tabs of that kind are open.
                if (tab is null) { BrowserLocalText.SetText(this.downloadNotice, "请先关闭一个标签后重试。"); return; }
                retry.IsEnabled = false;
                try
                {
                    // The inner finally re-enables the button even when the resume fails. The
                    // outer catch then shows the notice.
                    try { await tab.RequestResourceResumeAsync(record.Id, () => this.ResumeResourceDownload!(tab, record)); } finally { retry.IsEnabled = true; }
                }
                catch (Exception) { BrowserLocalText.SetText(this.downloadNotice, "后台任务未能更新，请重试。"); }
                return;
            }
            await RetryDownloadAsync(record.SourceUrl, privacy);
        };
        // Private entries are removed from memory only. Other entries are removed under the gate:
        // resource entries through the queue when one exists, the rest through the store. The list
        // changes only after success, and the button is re-enabled on failure.
        remove.Click += async delegate
        {
            remove.IsEnabled = false;
            if (privacy)
            {
                this.privateResources.RemoveAll(x => x.Id == record.Id);
                RenderDownloads();
                return;
            }
            await this.downloadLoadGate.WaitAsync();
            try
            {
                if (this.backgroundQueue is not null && record.ResourceKind is not null)
                {
                    await this.backgroundQueue.RemoveHistoryAsync(record.Id);
                }
                else
                {
                    await this.downloadStore.RemoveAsync(record.Id);
                }
                this.savedDownloads.RemoveAll(x => x.Id == record.Id);
                RenderDownloads();
                BrowserLocalText.SetText(this.downloadNotice, "记录已删除，文件会保留。");
            }
            catch (Exception)
            {
                BrowserLocalText.SetText(this.downloadNotice, "记录未删除，请重试。");
                remove.IsEnabled = true;
            }
            finally { this.downloadLoadGate.Release(); }
        };
        actions.Children.Add(open);
        actions.Children.Add(folder);
        actions.Children.Add(retry);
        actions.Children.Add(remove);
        stack.Children.Add(new ScrollViewer { Content = actions, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollMode = ScrollMode.Disabled });
        if (record.FilePath is null && record.SourceUrl is null)
        {
            stack.Children.Add(BrowserLocalText.Text("旧版记录没有保存位置和下载链接，请从原网页重新下载。", 12));
        }
        return stack;
    }

    /// <summary>
    /// Both modes first require a local file path. Otherwise an IOException goes to the catch and
    /// the generic notice appears. Folder mode opens the parent directory and preselects the file
    /// when it still exists. File mode re-renders on a missing file so the history row shows its
    /// missing status.
    /// </summary>
    async Task OpenDownloadAsync(string? path, bool folder)
    {
        try
        {
            if (!Gartevan.Data.Local.DownloadHistoryStore.IsLocalFilePath(path!)) throw new IOException();
            if (folder)
            {
                // Open Explorer and select the file when possible.
                var parent = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(path)!);
                var options = new FolderLauncherOptions();
                if (File.Exists(path))
                {
                    var selectedFile = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                    options.ItemsToSelect.Add(selectedFile);
                }
                var folderOpened = await Launcher.LaunchFolderAsync(parent, options);
                if (!folderOpened)
                {
                    BrowserLocalText.SetText(this.downloadNotice, "系统未能打开，请在所在文件夹中选择打开方式。");
                }
                return;
            }
            if (!File.Exists(path)) { BrowserLocalText.SetText(this.downloadNotice, "文件已不存在，请重新下载。"); RenderDownloads(); return; }

            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path!);
            // Downloaded files come from the web, so launch them as untrusted.
            var fileOpened = await Launcher.LaunchFileAsync(file, new LauncherOptions { TreatAsUntrusted = true });
            if (!fileOpened)
            {
                BrowserLocalText.SetText(this.downloadNotice, "系统未能打开，请在所在文件夹中选择打开方式。");
            }
        }
        catch (Exception)
        {
            BrowserLocalText.SetText(this.downloadNotice, "无法打开，文件可能已移动或没有访问权限。");
        }
    }

    async Task RetryDownloadAsync(string? sourceUrl, bool privacy)
    {
        // RetryUrl decides whether the URL may be reopened at all. A null result ends the retry
        // with a notice.
        var replay = Gartevan.Data.Local.DownloadHistoryStore.RetryUrl(sourceUrl);
        if (replay is null) { BrowserLocalText.SetText(this.downloadNotice, "此链接无法重新下载，请返回原网页。"); return; }
        var tab = AddTab(privacy);
        if (tab is null) { BrowserLocalText.SetText(this.downloadNotice, "标签数量已达上限，请先关闭一个标签。"); return; }
        await tab.NavigateAsync(new Uri(replay));
        BrowserLocalText.SetText(this.downloadNotice, "已打开原下载链接。若链接已过期或需要登录，请返回原网站获取新链接。");
    }

    /// <summary>
    /// Starts tracking a WebView2 download. It inserts a LiveDownload at the front, builds its row,
    /// wires Update to progress and state events, and queues Save on each state change. Detach, set
    /// at the end, removes both handlers and is invoked whenever the entry is dropped or the view
    /// closes.
    /// </summary>
    void TrackDownload(CoreWebView2DownloadOperation operation, BrowserTab owner, bool privacy)
    {
        var stack = new StackPanel { Spacing = 6 };
        var live = new LiveDownload(operation, owner, privacy) { Row = stack };
        this.liveDownloads.Insert(0, live);
        var label = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxLines = 2 };
        var progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 4 };
        var details = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };

        var pause = new Button { Content = "暂停" };
        BrowserLocalText.Content(pause, "暂停");
        var cancel = new Button { Content = "取消" };
        BrowserLocalText.Content(cancel, "取消");
        var open = new Button { Content = "打开" };
        BrowserLocalText.Content(open, "打开");
        var folder = new Button { Content = "所在文件夹" };
        BrowserLocalText.Content(folder, "所在文件夹");
        var retry = new Button { Content = "重新下载" };
        BrowserLocalText.Content(retry, "重新下载");
        var remove = new Button { Content = "删除记录" };
        BrowserLocalText.Content(remove, "删除记录");

        // Recomputes every label and button from the operation. Runs on each event and after each
        // button action.
        void Update()
        {
            SetDownloadFileName(label, operation.ResultFilePath);
            var active = operation.State == CoreWebView2DownloadState.InProgress;
            var complete = operation.State == CoreWebView2DownloadState.Completed;
            var paused = operation.InterruptReason == CoreWebView2DownloadInterruptReason.UserPaused;
            var total = operation.TotalBytesToReceive;
            progress.IsIndeterminate = active && total <= 0;
            // With a known total, progress is received * 100 / total, capped at 100: 512 of 2048
            // bytes gives 25. With no total it is 100 once completed, else 0, and the bar is
            // indeterminate while in progress.
            progress.Value = total > 0 ? Math.Min(100, operation.BytesReceived * 100.0 / total) : (complete ? 100 : 0);
            // States are checked in this order: completed (split on whether the file still
            // exists), user-paused, in progress, user-canceled, then any other interruption.
            var state = complete
                ? (File.Exists(operation.ResultFilePath) ? "下载完成" : "文件已不存在")
                : paused ? "已暂停"
                : active ? "正在下载 · {size} KB"
                : operation.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled
                    ? "已取消"
                    : "下载中断，请继续或重新下载";
            // The size value is filled only for the in-progress text. It is bytes / 1024 as a
            // whole number with invariant formatting.
            BrowserLocalText.SetText(details, state, state == "正在下载 · {size} KB" ? new Dictionary<string, string?> { ["size"] = (operation.BytesReceived / 1024).ToString(CultureInfo.InvariantCulture) } : null);
            BrowserLocalText.Content(pause, paused || !active ? "继续" : "暂停");
            // Pause/resume is allowed while running or resumable, but never after completion.
            pause.IsEnabled = !complete && (active || operation.CanResume);
            cancel.IsEnabled = active || operation.CanResume;
            open.IsEnabled = complete && File.Exists(operation.ResultFilePath) && LocalPath(operation.ResultFilePath) is not null;
            folder.IsEnabled = complete && LocalPath(operation.ResultFilePath) is not null;
            // A resumable interruption must not be discarded by creating another
            // browser operation. Retry is for terminal failures and un-resumable cancels.
            retry.IsEnabled = !active && !operation.CanResume && Gartevan.Data.Local.DownloadHistoryStore.RetryUrl(operation.Uri) is not null;
            // A record can be removed only once the download is neither running nor resumable.
            remove.IsEnabled = !active && !operation.CanResume;
        }

        // Uses live.Id as the key, so each save upserts the same record. It runs outside the gate;
        // ordering against clear and remove comes from HiddenHistory and from flushing
        // historyWrites.
        async Task Save()
        {
            // Private and hidden downloads produce no saved record.
            if (privacy || live.HiddenHistory) return;
            var entry = new Gartevan.Data.Local.DownloadHistoryEntry(
                    live.Id,
                    DisplayFileName(operation.ResultFilePath),
                    operation.State == CoreWebView2DownloadState.Completed ? "completed" : operation.State == CoreWebView2DownloadState.Interrupted ? "interrupted" : "active",
                    DateTimeOffset.UtcNow,
                    LocalPath(operation.ResultFilePath),
                    Gartevan.Data.Local.DownloadHistoryStore.RetryUrl(operation.Uri),
                    null);
            try { await this.downloadStore.UpsertAsync(entry); }
            catch (Exception) { BrowserLocalText.SetText(this.downloadNotice, "下载记录未保存，下载任务仍可继续。"); }
        }

        pause.Click += (_, _) =>
        {
            try
            {
                // Resumes when the download was paused by the user or interrupted, otherwise
                // pauses. An exception from either call shows a notice instead.
                if (operation.InterruptReason == CoreWebView2DownloadInterruptReason.UserPaused || operation.State == CoreWebView2DownloadState.Interrupted)
                {
                    operation.Resume();
                }
                else
                {
                    operation.Pause();
                }
                Update();
            }
            catch (Exception)
            {
                BrowserLocalText.SetText(this.downloadNotice, "暂时无法继续，请重新下载。");
            }
        };
        cancel.Click += (_, _) =>
        {
            try { operation.Cancel(); Update(); }
            catch (Exception) { BrowserLocalText.SetText(this.downloadNotice, "取消失败，请重试。"); }
        };
        open.Click += async (_, _) => { await OpenDownloadAsync(operation.ResultFilePath, false); Update(); };
        folder.Click += async (_, _) => await OpenDownloadAsync(operation.ResultFilePath, true);
        retry.Click += async (_, _) => await RetryDownloadAsync(operation.Uri, privacy);
        remove.Click += async (_, _) =>
        {
            remove.IsEnabled = false;
            // Hiding the row first keeps queued writes from saving it again.
            var wasHidden = live.HiddenHistory;
            live.HiddenHistory = true;
            // Writes that were queued before the row was hidden must finish, or they would
            // re-add the record after removal. They finish before the gate is taken, since
            // resource writes wait for it.
            await FlushDownloadHistoryAsync();
            await this.downloadLoadGate.WaitAsync();
            try
            {
                // Private downloads have no stored record, so only the live entry is dropped.
                if (!privacy)
                {
                    await this.downloadStore.RemoveAsync(live.Id);
                }
                live.Detach?.Invoke();
                this.liveDownloads.Remove(live);
                this.savedDownloads.RemoveAll(x => x.Id == live.Id);
                RenderDownloads();
                BrowserLocalText.SetText(this.downloadNotice, "记录已删除，文件会保留。");
            }
            catch (Exception)
            {
                // Restores the earlier hidden state so later state changes save again.
                live.HiddenHistory = wasHidden;
                remove.IsEnabled = true;
                BrowserLocalText.SetText(this.downloadNotice, "记录未删除，请重试。");
            }
            finally
            {
                this.downloadLoadGate.Release();
            }
        };

        actions.Children.Add(pause);
        actions.Children.Add(cancel);
        actions.Children.Add(open);
        actions.Children.Add(folder);
        actions.Children.Add(retry);
        actions.Children.Add(remove);
        stack.Children.Add(label);
        stack.Children.Add(progress);
        stack.Children.Add(details);
        stack.Children.Add(new ScrollViewer { Content = actions, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Enabled, VerticalScrollMode = ScrollMode.Disabled });
        void Changed(CoreWebView2DownloadOperation _, object args) => Update();
        // Each state change prunes finished writes before adding a new Save, so historyWrites does
        // not keep every past task.
        void StateChanged(CoreWebView2DownloadOperation _, object args) { Update(); this.historyWrites.RemoveAll(x => x.IsCompleted); this.historyWrites.Add(Save()); }
        operation.BytesReceivedChanged += Changed;
        operation.StateChanged += StateChanged;
        live.Detach = () => { operation.BytesReceivedChanged -= Changed; operation.StateChanged -= StateChanged; };
        Update();
        // Saves once as soon as tracking starts, which records the download in its current state.
        this.historyWrites.Add(Save());
        RenderDownloads();
    }

    /// <summary>
    /// Per-operation state. Id is a new GUID in "N" format (32 hex digits) and serves as the
    /// history key. HiddenHistory stops Save from writing. Row is reused across renders, and Detach
    /// is set after the handlers are attached.
    /// </summary>
    private sealed class LiveDownload
    {
        public LiveDownload(CoreWebView2DownloadOperation operation, BrowserTab owner, bool privacy)
        {
            Id = Guid.NewGuid().ToString("N");
            Operation = operation;
            Owner = owner;
            Private = privacy;
        }

        public string Id { get; }
        public CoreWebView2DownloadOperation Operation { get; }
        public BrowserTab Owner { get; }
        public bool Private { get; }
        public bool HiddenHistory { get; set; }
        public required StackPanel Row { get; init; }
        public Action? Detach { get; set; }
    }
}
