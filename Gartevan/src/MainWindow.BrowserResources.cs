/*
 * Handles three browser-side jobs: saving a web resource from a tab, opening links from operations
 * views, and recording a short audio clip for browser assist. A resource save runs through a
 * confirmation dialog and an optional save picker, then goes either to the background queue or to
 * a foreground download with its own progress dialog. The field operationsDialog allows one
 * operations dialog at a time, and browserRecordingCancellation lets CancelBrowserRecording stop
 * the recording that is running. The background queue is created by PublicDownloadQueue, and
 * restoring or closing it does nothing until that has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Gartevan.Data.Local;
using Gartevan.Data.Network;
using Gartevan.Data.Services;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace Gartevan;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// A non-null resumePath skips the save picker and turns the primary button into "continue
    /// download". The method returns without showing anything while another operations dialog or a
    /// trial dialog is open.
    /// </summary>
    private async Task ConfirmResourceDownloadAsync(BrowserTab tab, Uri url, string kind, string? resumePath, string? historyId)
    {
        if (operationsDialog is not null || trialDialogOpen) return;
        var content = new StackPanel { MaxWidth = 380, Spacing = 14, Padding = new Thickness(28) };
        content.Children.Add(Text("下载网页资源？", 22, "BydInk"));
        var source = Text("", 14, "BydSecondary");
        // SetText fills the {host} placeholder from the dictionary, so only the host is shown, not
        // the full URL.
        BrowserLocalText.SetText(source, "资源来源：{host}\n请确认拥有保存权限。下载不会转交登录凭据，也不会绕过网站限制。", new Dictionary<string, string> { ["host"] = url.Host });
        content.Children.Add(source);
        if (url.Scheme == "http") content.Children.Add(Text("此资源使用未加密的 HTTP 连接。", 14, "BydSecondary"));
        if (resumePath is not null)
        {
            var target = Text("", 14, "BydSecondary");
            BrowserLocalText.SetText(target, "保存至：{path}\n服务器支持时继续下载；文件发生变化或不支持续传时重新下载。成功后替换同名文件。", new Dictionary<string, string> { ["path"] = resumePath });
            content.Children.Add(target);
        }
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            Content = content,
            PrimaryButtonText = resumePath is null ? "选择保存位置" : "继续下载",
            CloseButtonText = "取消"
        };
        FinishDesignDialog(dialog, content, false, false);
        // Marking the dialog here makes further calls return at the guard above, and the outer
        // finally clears the field on every exit path, including exceptions.
        operationsDialog = dialog;
        var resource = new ResourceDownloadDialog { window = this, tab = tab, dialog = dialog };
        try
        {
            // With `using var`, this registration lasts until the try block ends, so it also stays
            // active during the picker and the download.
            using var registration = tab.ResourceToken.Register(resource.HideDialog);
            var result = await ShowClientDialogAsync(dialog, false);
            if (!IsDesignPrimary(dialog, result)) return;
            // Cancelling after the user confirms throws OperationCanceledException out of the
            // method, and the finally still clears operationsDialog.
            tab.ResourceToken.ThrowIfCancellationRequested();
            var path = resumePath;
            if (path is null)
            {
                var picker = new FileSavePicker { SuggestedFileName = ResourceFileName(url, kind) };
                picker.FileTypeChoices.Add("网页资源", new[] { "." + ResourceExtension(url, kind) });
                // A desktop WinUI picker needs an owner window handle before PickSaveFileAsync can
                // show.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
                var file = await picker.PickSaveFileAsync();
                tab.ResourceToken.ThrowIfCancellationRequested();
                // A null file means the user dismissed the picker, so the method ends without a
                // message.
                if (file is null) return;
                path = file.Path;
            }
            // Private tabs never reach the background queue. Other tabs go to the queue when it
            // exists, and the method then returns without showing a progress dialog.
            if (!tab.IsPrivateResource && backgroundDownloads is not null)
            {
                await backgroundDownloads.EnqueueAsync(url, kind, path, historyId, tab.ResourceToken);
                tab.BackgroundDownloadQueued();
                return;
            }
            var progressText = LocalBrowserToolText("正在下载…", 14, "BydSecondary");
            var progressContent = new StackPanel { MaxWidth = 380, Spacing = 14, Padding = new Thickness(28) };
            progressContent.Children.Add(Text("保存网页资源", 22, "BydInk"));
            progressContent.Children.Add(progressText);
            var progress = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Content = progressContent,
                CloseButtonText = tab.IsPrivateResource ? "取消下载" : "暂停下载"
            };
            resource.progress = progress;
            resource.progressText = progressText;
            // Both the close button and the dialog's Closing event go to the
            // ResourceDownloadDialog helper, which keeps the dialog, tab and progress label
            // together.
            FinishDesignDialog(progress, progressContent, false, true).Close.Click += resource.CancelDownload_Click;
            progress.Closing += resource.Progress_Closing;
            operationsDialog = progress;
            progress.Opened += resource.Progress_Opened;
            // The show task is not awaited yet, so the download can start while the dialog stays
            // up.
            var shown = ShowClientDialogAsync(progress, false);
            // Waits until the progress dialog is actually open (or its show has ended) before
            // registering Hide, because hiding a dialog that has not opened yet would leave it
            // showing later. A cancel from before then runs the registration at once.
            await Task.WhenAny(resource.opened.Task, shown);
            using var progressRegistration = tab.ResourceToken.Register(resource.HideProgress);
            try
            {
                // The callback may run off the UI thread, so the label update is marshalled
                // through the dispatcher.
                await tab.SaveResourceAsync(url, kind, path, (received, total) =>
                    DispatcherQueue.TryEnqueue(() => resource.DownloadProgress(received, total)));
            }
            finally
            {
                // Hiding in finally closes the progress dialog on success, failure or
                // cancellation. Awaiting the show task lets it finish before operationsDialog is
                // cleared.
                progress.Hide();
                await shown;
            }
        }
        finally
        {
            operationsDialog = null;
        }
    }

    /// <summary>
    /// The scope is checked again after the await because the view can change while the launcher
    /// runs.
    /// </summary>
    private async Task OpenExternalUriSafelyAsync(string link, TextBlock notice, OperationsScope scope)
    {
        if (!OperationsCurrent(scope) || !Uri.TryCreate(link, UriKind.Absolute, out var uri)) return;
        if (uri.Scheme == "bydvpn")
        {
            Navigate(uri.Host switch { "membership" => ShellRoute.Membership, "messages" => ShellRoute.Messages, "support" => ShellRoute.Support, "me" => ShellRoute.Account, "nodes" => ShellRoute.Nodes, _ => ShellRoute.Vpn });
            return;
        }
        if (uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo)) { SetLocalText(notice, "此链接暂不支持打开。"); return; }
        // A false result and a thrown exception give the same notice, and only while the scope is
        // still current.
        try { if (!await Windows.System.Launcher.LaunchUriAsync(uri) && OperationsCurrent(scope)) SetLocalText(notice, "未能打开链接，请稍后重试。"); }
        catch (Exception) { if (OperationsCurrent(scope)) SetLocalText(notice, "未能打开链接，请稍后重试。"); }
    }

    /// <summary>
    /// The stop delegate receives the action that ends the recording and, when the method finishes,
    /// a no-op in its place.
    /// </summary>
    private async Task<byte[]> RecordBrowserAudioAsync(Action<Action> stop, Action<string> status, CancellationToken lifetime)
    {
        // A linked source lets CancelBrowserRecording stop just this recording while the caller's
        // lifetime token still cancels it too.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        browserRecordingCancellation = cancellation;
        using var capture = new MediaCapture();
        using var stream = new InMemoryRandomAccessStream();
        var finished = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        stop(() => finished.TrySetResult());
        // Tells the finally block whether StopRecordAsync still has to be called.
        var recording = false;
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings { StreamingCaptureMode = StreamingCaptureMode.Audio }).AsTask(cancellation.Token);
            // 16 kHz mono at 16 bits is 16000 × 1 × 16 = 256000 bits per second, which is the
            // bitrate set below.
            var profile = MediaEncodingProfile.CreateWav(AudioEncodingQuality.Low);
            profile.Audio.SampleRate = 16000;
            profile.Audio.ChannelCount = 1;
            profile.Audio.BitsPerSample = 16;
            profile.Audio.Bitrate = 256000;
            cancellation.Token.ThrowIfCancellationRequested();
            await capture.StartRecordToStreamAsync(profile, stream).AsTask(cancellation.Token);
            recording = true;
            status("正在录音，再次点击停止；最长 29 秒。录音不会自动上传。");
            // Recording ends on the stop callback, on cancellation, or after 29 seconds; the
            // timeout is swallowed so the clip recorded so far is kept.
            // Recording ends on whichever comes first: a second click
            // (stopRecording completes the task) or the 29-second limit.
            // Cancelling the lifetime token makes the delay finish as cancelled
            // instead of waiting out the time.
            try { await finished.Task.WaitAsync(TimeSpan.FromSeconds(29), cancellation.Token); }
            catch (TimeoutException) { }
            // This line is reached by the stop action or by the timeout. On cancellation,
            // WaitAsync throws and the finally block stops the capture instead.
            await capture.StopRecordAsync();
            recording = false;
            cancellation.Token.ThrowIfCancellationRequested();
            // The limit is 2 × 1024 × 1024 = 2,097,152 bytes. Twenty-nine seconds at 32,000 bytes
            // per second is about 928,000 bytes. An empty stream throws the same exception.
            if (stream.Size > 2 * 1024 * 1024 || stream.Size == 0) throw new InvalidOperationException("录音过大，请缩短后重试。");
            stream.Seek(0);
            // Reading starts at offset 0 and must load exactly Size bytes; a short load throws
            // IOException.
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            var loaded = await reader.LoadAsync((uint)stream.Size).AsTask(cancellation.Token);
            if (loaded != stream.Size) throw new IOException("录音读取不完整。");
            var data = new byte[(int)loaded];
            reader.ReadBytes(data);
            // The clip goes through the transcription policy check before it is returned.
            BrowserAssistPolicy.Validate("transcribe", null, null, data);
            return data;
        }
        finally
        {
            if (recording)
            {
                // The stop gets five seconds at most so a stuck capture cannot hold up cleanup,
                // and its errors are ignored.
                try { await capture.StopRecordAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(5)); }
                catch (Exception) { }
            }
            // The field is cleared only if it still points to this source, so a newer recording's
            // source is left alone.
            if (ReferenceEquals(browserRecordingCancellation, cancellation)) browserRecordingCancellation = null;
            // Replacing the stop action with a no-op means later clicks no longer reach this
            // recording's completion source.
            stop(() => { });
        }
    }

    /// <summary>
    /// The 30-second search-template refresh's own source (RefreshBrowserSearchAsync), apart from
    /// browserSearchLifetime, so a refresh never cancels an open search dialog.
    /// </summary>
    private CancellationTokenSource? browserSearchRefresh;

    /// <summary>
    /// Created on first access and then reused.
    /// </summary>
    private BrowserAdBlockService BrowserAdBlock => browserAdBlock ??= BrowserAdBlockService.CreateDefault();

    private static TextBlock LocalBrowserToolText(string key, double size = 14, string color = "PriralorInk")
    {
        var text = Text("", size, color);
        BrowserLocalText.SetText(text, key);
        return text;
    }

    private void SetLocalToolNotice(TextBlock target, string key, InfoBarSeverity severity)
    {
        BrowserLocalText.SetText(target, key);
        // Warning, Error and any other severity fall back to the ink brush.
        target.Foreground = Brush(severity switch
        {
            InfoBarSeverity.Success => "PriralorSuccess",
            InfoBarSeverity.Informational => "PriralorSecondary",
            _ => "PriralorInk",
        });
    }

    /// <summary>Stops a running assist recording (window deactivated, hidden or closed).</summary>
    private void CancelBrowserRecording() => browserRecordingCancellation?.Cancel();

    /// <summary>
    /// The background queue for saved web resources, created once with its own HttpClient (no
    /// cookies or credentials) and the download history it shares with the browser view.
    /// </summary>
    private ResourceDownloadQueue? PublicDownloadQueue()
    {
        // Built once, and the history store and HttpClient are kept in fields for reuse.
        if (backgroundDownloads is not null) return backgroundDownloads;
        // Secure storage lives under the local application data folder and is shared by the
        // history store and the queue.
        var store = new WindowsSecureStore(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", "browser-secure"));
        backgroundDownloadHistory ??= new DownloadHistoryStore(store);
        backgroundDownloadClient ??= new HttpClient(new SocketsHttpHandler { UseCookies = false, Credentials = null, PreAuthenticate = false });
        return backgroundDownloads = new ResourceDownloadQueue(backgroundDownloadClient, backgroundDownloadHistory, store);
    }

    /// <summary>Takes up the tasks kept by the last run; an unreadable queue is reported in the view.</summary>
    private async Task RestoreBackgroundDownloadsAsync(BrowserView view)
    {
        // Nothing to restore when the queue was never created.
        if (backgroundDownloads is null) return;
        try { await backgroundDownloads.RestoreAsync(); }
        catch (Exception) { view.BackgroundDownloadRestoreFailed(); }
    }

    /// <summary>At window close the running task is stopped and kept for the next start.</summary>
    private async Task CloseBackgroundDownloadsAsync()
    {
        // Stops the queue if there is one, ignores any error from stopping, then disposes the
        // shared client. The client field is left set.
        if (backgroundDownloads is null) return;
        try { await backgroundDownloads.StopAsync(); }
        catch (Exception) { }
        backgroundDownloadClient?.Dispose();
    }
}
