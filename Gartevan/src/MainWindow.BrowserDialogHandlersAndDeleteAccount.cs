using System.Diagnostics;
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Gartevan.Data.Network;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using ApiException = Gartevan.Data.Network.ApiException;
namespace Gartevan;
public sealed partial class MainWindow : Window
{
    sealed partial class BrowserAssistDialog
    {
    internal async void Choose_Click(object sender, RoutedEventArgs e)
    {
        // While recording, the same button acts as stop; it invokes the callback that the recorder
        // handed over.
        if (recording) { stopRecording!.Invoke(); return; }
        if (busy || !IsCurrent()) return;
        choose.IsEnabled = false; media = null; result.Text = "";
        try
        {
            if (task == "vision")
            {
                var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.PicturesLibrary };
                foreach (var type in new[] { ".png", ".jpg", ".jpeg", ".webp" }) picker.FileTypeFilter.Add(type);
                InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
                var file = await picker.PickSingleFileAsync();
                // The window may have become inactive while the picker was open, so check again
                // after each await before touching state.
                if (file is null || !IsCurrent()) return;
                var properties = await file.GetBasicPropertiesAsync();
                // 6291456 bytes is 6 × 1024 × 1024, so the limit is 6 MB. Empty files are also
                // rejected.
                if (properties.Size is > 6291456UL or 0) throw new ArgumentException("图片最多 6 MB。");
                var buffer = await Windows.Storage.FileIO.ReadBufferAsync(file); var data = new byte[buffer.Length];
                using (var reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer)) reader.ReadBytes(data);
                // The picture is encoded again before it is kept, so its metadata is not sent.
                if (await AssistJpegAsync(data) is not { } jpeg) { window.SetLocalToolNotice(info, "图片处理后仍超过 400 KB；请换用更小的图片。", InfoBarSeverity.Warning); return; }
                data = jpeg;
                BrowserAssistPolicy.Validate(task, null, null, data);
                if (!IsCurrent()) return;
                // media is assigned only after the whole pipeline succeeds, so a failed
                // re-pick never leaves partial bytes behind.
                // Bytes are only held locally here; nothing is uploaded until the user confirms
                // recognition.
                media = data; BrowserLocalText.SetText(info, "已选择：{name}（{size} KB）。点击识别才上传。", new Dictionary<string, string> { ["name"] = file.Name, ["size"] = (data.Length / 1024).ToString(CultureInfo.InvariantCulture) }); return;
            }
            // Re-enable the button during recording so it can be clicked to stop.
            recording = true; choose.IsEnabled = true; BrowserLocalText.Content(choose, "停止录音");
            var audio = await window.RecordBrowserAudioAsync(SetStopRecording, ShowInfo, lifetime.Token);
            if (!IsCurrent()) return;
            media = audio; BrowserLocalText.SetText(info, "录音已停止，点击识别才上传。");
        }
        catch (OperationCanceledException) { if (IsCurrent()) BrowserLocalText.SetText(info, "录音已取消，没有上传。"); }
        catch (Exception) { if (IsCurrent()) BrowserLocalText.SetText(info, task == "vision" ? "无法读取图片，请检查格式或重新选择。" : "无法录音，请检查麦克风权限或重试。"); }
        finally { recording = false; if (IsCurrent()) { choose.IsEnabled = !busy; BrowserLocalText.Content(choose, task == "vision" ? "重新选择图片" : "重新录音"); } }
    }
    }
}
sealed partial class MainWindow
{
    sealed partial class ResourceDownloadDialog
    {
    /// <summary>
    /// Closing the progress dialog also cancels any resource download still running.
    /// </summary>
    internal void Progress_Closing(ContentDialog sender, ContentDialogClosingEventArgs e) => tab.CancelResource();

    /// <summary>
    /// Hide is queued on the dispatcher so it runs on the UI thread even when this is called from
    /// another thread.
    /// </summary>
    internal void HideDialog() => window.DispatcherQueue.TryEnqueue(dialog.Hide);
    }
}
sealed partial class MainWindow
{
    sealed partial class ResourceDownloadDialog
    {
    internal void CancelDownload_Click(object sender, RoutedEventArgs e)
    {
        BrowserLocalText.SetText(progressText, tab.IsPrivateResource ? "正在取消…" : "正在暂停…");
        tab.CancelResource();
        progress.Hide();
    }

    internal void Progress_Opened(ContentDialog sender, ContentDialogOpenedEventArgs e) => opened.TrySetResult();

    internal void HideProgress() => window.DispatcherQueue.TryEnqueue(progress.Hide);

    internal void DownloadProgress(long received, long? total)
    {
        // Throttle label updates to at most one every 200 ms, so fast progress callbacks do not
        // flood the UI; the last one (received equals total) always passes.
        if ((DateTimeOffset.UtcNow - lastProgressUpdate).TotalMilliseconds < 200 && received != total) return;
        lastProgressUpdate = DateTimeOffset.UtcNow;
        var values = new Dictionary<string, string> { ["received"] = (received / 1024).ToString("N0", CultureInfo.CurrentCulture) };
        // An unknown or zero total shows only the received count.
        if (total is > 0) values["total"] = (total.Value / 1024).ToString("N0", CultureInfo.CurrentCulture);
        BrowserLocalText.SetText(progressText, total is > 0 ? "已下载 {received} / {total} KB" : "已下载 {received} KB", values);
    }
    }
}
sealed partial class MainWindow
{
    sealed partial class BrowserSearchDialog
    {
    internal void ResetSearch()
    {
        // Bumping the version before cancelling makes any in-flight search see itself as stale.
        // Its catch and finally blocks then leave the notice, paging buttons and busy flag alone.
        requestVersion++;
        request?.Cancel();
        suggest?.Cancel();
        busy = false;
        buttons.Primary.IsEnabled = true;
        previous.IsEnabled = false;
        next.IsEnabled = false;
    }

    internal void ClearResults()
    {
        ResetSearch();
        rows.Children.Clear();
        suggestions.Children.Clear();
        page = 1;
        hasMore = false;
        BrowserLocalText.SetText(pageLabel, "第 {page} 页", new Dictionary<string, string> { ["page"] = "1" });
    }

    internal async Task ConsentChanged()
    {
        ClearResults();
        if (!Active()) return;
        try { await repository.SetBrowserSearchConsentAsync(consent.IsChecked == true, ai.IsChecked == true, owner.Uid, generation, lifetime.Token); }
        catch (OperationCanceledException) { }
        catch (Exception) { if (Active()) { consent.IsChecked = ai.IsChecked = false; BrowserLocalText.SetText(notice, "账号或同意状态已变化，请关闭后重新打开。"); } }
    }

    internal async Task Search(int targetPage)
    {
        if (busy || !Active()) return;
        if (consent.IsChecked != true) { BrowserLocalText.SetText(notice, "请先明确同意网页检索。"); return; }
        try { BrowserSearchPolicy.Validate(query.Text, targetPage); }
        catch (ArgumentException error) { BrowserLocalText.SetText(notice, error.Message); return; }
        ResetSearch();
        // Snapshot the version so every step after an await can tell whether a newer search, reset
        // or consent change has replaced this one; stale responses are then dropped silently.
        var version = requestVersion;
        var submitted = query.Text;
        var summary = ai.IsChecked == true;
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        request = cancellation;
        busy = true;
        buttons.Primary.IsEnabled = false;
        previous.IsEnabled = false;
        next.IsEnabled = false;
        rows.Children.Clear();
        suggestions.Children.Clear();
        BrowserLocalText.SetText(notice, "正在检索，可取消或撤回同意。");
        try
        {
            // Consent is written again before every search, so the server holds the latest choice
            // (including the summary option) before any query is sent.
            await repository.SetBrowserSearchConsentAsync(true, summary, owner.Uid, generation, cancellation.Token);
            if (!IsCurrentRequest(version)) return;
            var response = await repository.BrowserSearchAsync(submitted, targetPage, summary, owner.Uid, generation, cancellation.Token);
            // Results are dropped if the dialog was closed, the session changed, or a
            // newer search replaced this one while the request was awaited, so stale pages
            // never overwrite newer ones.
            if (!IsCurrentRequest(version)) return;
            page = targetPage;
            hasMore = response.HasMore;
            BrowserLocalText.SetText(pageLabel, "第 {page} 页", new Dictionary<string, string> { ["page"] = page.ToString(CultureInfo.InvariantCulture) });
            BrowserLocalText.SetText(notice, response.Items.Count == 0 ? "没有找到结果，可修改关键词重试。" : response.AIStatus switch
            {
                "disabled" => "真实结果已返回；来源摘要暂未开放。",
                "unavailable" => "真实结果已返回；来源摘要暂不可用。",
                "quota_exceeded" => "真实结果已返回；今日来源摘要额度已用完。",
                _ => "网页及摘要为外部信息，请核对来源。",
            });
            if (response.Answer is { } answer)
            {
                var answerText = Text(answer.Text, 15, "BydInk"); answerText.Name = "SearchAnswer"; answerText.IsTextSelectionEnabled = true;
                rows.Children.Add(answerText);
                // Source indexes are 1-based, so index 1 maps to Items[0].
                foreach (var sourceIndex in answer.SourceIndexes)
                    AddSourceLink("", response.Items[sourceIndex - 1].Url, "摘要来源 [{index}] {title}", new Dictionary<string, string> { ["index"] = sourceIndex.ToString(CultureInfo.InvariantCulture), ["title"] = response.Items[sourceIndex - 1].Title });
            }
            for (var index = 0; index < response.Items.Count; index++)
            {
                var item = response.Items[index];
                AddSourceLink($"[{index + 1}] {item.Title}", item.Url, null, null);
                rows.Children.Add(Text(item.Url.AbsoluteUri, 12, "BydSecondary"));
                var text = Text(item.Snippet, 14, "BydInk"); text.IsTextSelectionEnabled = true; rows.Children.Add(text);
            }
        }
        catch (OperationCanceledException)
        {
            if (IsCurrentRequest(version)) BrowserLocalText.SetText(notice, "检索已取消或超时，请重试。");
        }
        catch (Exception error)
        {
            if (IsCurrentRequest(version)) BrowserLocalText.SetText(notice, error is ApiException { Code: 2011 } ? "请求频繁或已有任务，请稍后重试。" : "搜索服务不可用、会话失效或响应无效，请稍后重试。");
        }
        finally
        {
            // Only the request that still owns the slot clears it and re-enables Search; a
            // request that was superseded leaves the newer request's state alone.
            // Clear the shared field only if it still points at this source. A newer search may
            // already have stored its own, and that one must stay cancellable.
            if (ReferenceEquals(request, cancellation)) request = null;
            // Only the current, still-active request restores controls. The next button is capped
            // at page 10 even when the server reports more results.
            if (Active() && version == requestVersion) { busy = false; buttons.Primary.IsEnabled = true; previous.IsEnabled = page > 1; next.IsEnabled = hasMore && page < 10; }
            // A dialog whose lifetime ended mid-search must still close: its Closing guard reads busy.
            else if (!Active()) busy = false;
        }
    }

    bool Active() => !lifetime.IsCancellationRequested && window.account == repository && repository.Current?.Uid == owner.Uid && repository.SessionGeneration == generation;
    }
}
sealed partial class MainWindow
{
    /// <summary>
    /// State of the final delete-account step built by ShowDeleteAccountDialogAsync: the delete
    /// button unlocks three seconds after the dialog is built, and only with the box ticked.
    /// </summary>
    private sealed class DeleteAccountDialog
    {
        public MainWindow window = null!;
        public ContentDialog dialog = null!;
        public CheckBox agree = null!;
        public TextBlock notice = null!;
        public (Button Primary, Button Close) actions;
        public int generation;
        public long readyAt;
        public bool busy;
        public bool open;
        public bool completed;

        internal async void DeleteAccount(object? sender, RoutedEventArgs e)
        {
            // Repeats the button's enable rules, because the handler can still run after the countdown
            // or checkbox state has changed.
            var account = window.account!;
            var vpn = window.vpn;
            if (busy || account.SessionGeneration != generation ||
                Stopwatch.GetTimestamp() < readyAt || agree.IsChecked != true)
            {
                return;
            }
            busy = true;
            Refresh();
            SetLocalText(notice, "正在断开 VPN…");
            var deleting = false;
            try
            {
                if (vpn.Busy)
                {
                    throw new AccountSwitchUnavailableException("VPN 正在操作，请稍后再删除账号。");
                }
                // Disconnect when the VPN is connected or its state is unknown. Then check again,
                // because deletion must not start unless disconnection is confirmed.
                // An unconfirmed VPN status is treated like a live connection and disconnected
                // too, so deletion only proceeds once the tunnel is known to be down.
                if (vpn.Connected || !vpn.StatusConfirmed)
                {
                    await vpn.DisconnectAsync();
                }
                // The status is checked again after the disconnect because DisconnectAsync
                // returning is not taken as proof; any remaining busy, connected or unconfirmed
                // state aborts the deletion.
                if (vpn.Busy || vpn.Connected || !vpn.StatusConfirmed)
                {
                    throw new AccountSwitchUnavailableException("VPN 断开尚未确认，请重试后再删除账号。");
                }
                // The session can change while the disconnect is awaited; in that case nothing is
                // deleted and the dialog is left for the watchdog tick to close.
                if (account.SessionGeneration != generation)
                {
                    completed = true;
                    window.operationsInvalidation = null;
                    return;
                }
                // accountBusy blocks other account actions while the request runs; it is cleared
                // in finally once the request has ended.
                window.accountBusy = deleting = true;
                SetLocalText(notice, "正在删除账号…");
                Refresh();
                var result = await account.RequestDeletionAsync(generation);
                // The dialog closes only on a confirmed Deleted result; Retained and unknown
                // results keep it open with the cancel button relabelled to close.
                if (result == AccountDeletionResult.Deleted && !completed)
                {
                    window.SetLocalAccountNotice("账号已删除。会员时长已作废，试用记录保留。");
                    completed = true;
                    open = false;
                    window.operationsInvalidation = null;
                }
                else
                {
                    if (result != AccountDeletionResult.Retained) window.SetLocalAccountNotice("正在确认删除结果，请稍后继续确认。");
                    SetLocalText(notice, result == AccountDeletionResult.Retained
                        ? "确认后账号仍然存在，未删除。"
                        : "删除结果尚未确认，请检查通知或稍后再试。");
                    SetLocalContent(actions.Close, "关闭");
                }
            }
            catch (AccountSwitchUnavailableException exception)
            {
                SetLocalText(notice, exception.Message);
                SetLocalContent(actions.Close, "关闭");
            }
            catch (Exception exception)
            {
                SetLocalText(notice, AccountError(exception));
                SetLocalContent(actions.Close, "关闭");
                // A deletion left pending closes the dialog; the account page then shows the
                // pending-deletion page.
                completed = account.HasPendingDeletion;
            }
            finally
            {
                busy = false;
                if (deleting) window.accountBusy = false;
                if (open) Refresh();
            }
            // Hiding happens after finally has cleared busy; otherwise DeleteDialog_Closing would
            // cancel the close.
            if (completed) dialog.Hide();
        }

        internal void Refresh()
        {
            var ready = Stopwatch.GetTimestamp() >= readyAt;
            // Rounds the remaining time up so the label counts 3, 2, 1 and never shows 0 while the
            // button is still locked; for example, 1.2 seconds left shows 2s.
            // Remaining countdown rounded up to whole seconds, never negative. For example, 2.1 s left
            // shows as 3, and the button enables only at 0.
            var seconds = (int)Math.Ceiling(Math.Max(0, readyAt - Stopwatch.GetTimestamp())
                / (double)Stopwatch.Frequency);
            if (busy) SetLocalContent(actions.Primary, "正在删除…");
            else if (!ready) SetLocalContent(actions.Primary, "稍后可删除（{seconds}s）", new Dictionary<string, string> { ["seconds"] = seconds.ToString(CultureInfo.InvariantCulture) });
            else SetLocalContent(actions.Primary, "删除账号");
            actions.Primary.IsEnabled = !busy && ready && agree.IsChecked == true;
            agree.IsEnabled = actions.Close.IsEnabled = !busy;
        }

        internal void RefreshTimer_Tick(object? sender, object e)
        {
            // The 200 ms tick also acts as a watchdog: once the dialog has closed, the window has
            // lost its XamlRoot or the session generation has changed, the dialog is hidden and
            // marked completed instead of being refreshed.
            if (!open || window.Root.XamlRoot is null || window.account!.SessionGeneration != generation)
            {
                completed = true;
                dialog.Hide();
                if (window.operationsInvalidation?.Dialog == dialog) window.operationsInvalidation = null;
                return;
            }
            Refresh();
        }

        internal void Agree_Checked(object sender, RoutedEventArgs e) => Refresh();

        internal void Agree_Unchecked(object sender, RoutedEventArgs e) => Refresh();

        internal void CancelDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!busy) dialog.Hide();
        }

        internal void DeleteDialog_Closing(ContentDialog sender, ContentDialogClosingEventArgs e)
        {
            // Closing is cancelled while a disconnect or delete request is in flight, so the dialog
            // cannot be dismissed with its outcome still unreported.
            // Keep the dialog open while deletion runs, so the outcome is always shown.
            if (busy)
            {
                e.Cancel = true;
                return;
            }
            completed = !open;
        }
    }
}
