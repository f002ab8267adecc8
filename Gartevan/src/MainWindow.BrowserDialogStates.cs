/*
 * Holds the state and handlers for three browser dialogs nested in MainWindow: an assist dialog
 * that checks input and consent and then runs a task through the account repository, a
 * resource-save record, and a search dialog. The assist and search dialogs each capture the owner,
 * the session generation and a lifetime cancellation source. Replies are applied only while
 * IsCurrent or IsCurrentRequest still holds, so a cancelled dialog, a switched account or a new
 * session drops late results. In the assist dialog, OnOpened pre-fills consent and, for translate,
 * the page text. OnRun then locks the controls, awaits the service and unlocks them in finally,
 * while cancelling or closing the dialog cancels the lifetime token.
 */
using System;
using System.Threading;
using Gartevan.Data.Repositories;
using Gartevan.Domain.Entities;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Gartevan;
public sealed partial class MainWindow
{
    sealed partial class BrowserAssistDialog
    {
        /// <summary>
        /// Cancelled by both OnCancel and OnClosing; its token goes to every account call in this
        /// class, and once it is cancelled IsCurrent returns false.
        /// </summary>
        public CancellationTokenSource lifetime = null!;
        public MainWindow window = null!;
        public UserProfile owner = null!;
        /// <summary>
        /// Session generation captured when the dialog was built; IsCurrent compares it with the
        /// account's current generation, and it is also passed to the consent and assist requests.
        /// </summary>
        public int generation;
        /// <summary>
        /// OnRun refuses to start while this is true.
        /// </summary>
        public bool recording;
        public Action? stopRecording;
        /// <summary>
        /// Set for the whole of OnRun so that a repeated click cannot start a second request; it is
        /// cleared in finally even when the dialog is no longer current.
        /// </summary>
        public bool busy;
        public Button? choose;
        /// <summary>
        /// Passed unchanged to both validation and the assist request, and may be null.
        /// </summary>
        public byte[]? media;
        public TextBlock result = null!;
        /// <summary>
        /// Selects the behaviour: "translate" and "support" send the input text, and only
        /// "translate" sends a language and pre-fills the page text.
        /// </summary>
        public string task = "";
        public TextBlock info = null!;
        public ContentDialog dialog = null!;
        public TextBox input = null!;
        public ComboBox language = null!;
        public CheckBox consent = null!;
        public (Button Primary, Button Close) buttons;
        public ProgressRing progress = null!;
        public BrowserTab tab = null!;

        bool TakesText => task == "translate" || task == "support";

        /// <summary>
        /// All three checks must hold: the lifetime is not cancelled, the current account has the
        /// owner's uid, and the session generation is unchanged. If any one fails, the dialog's
        /// results belong to a stale session and are discarded.
        /// </summary>
        internal bool IsCurrent()
        {
            if (!lifetime.IsCancellationRequested && window.account.Current?.Uid == owner.Uid)
                return window.account.SessionGeneration == generation;
            return false;
        }

        internal void ShowInfo(string value)
        {
            BrowserLocalText.SetText(info, value, null);
        }

        internal void SetStopRecording(Action action)
        {
            stopRecording = action;
        }

        /// <summary>
        /// Cancels first so that in-flight awaits see cancellation. Hiding then raises closing,
        /// which calls Cancel again, and a repeated Cancel has no further effect.
        /// </summary>
        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            lifetime.Cancel();
            dialog.Hide();
        }

        internal void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs e)
        {
            lifetime.Cancel();
        }

        /// <summary>
        /// Async void event handler, so every failure is caught below and turned into a message in
        /// info.
        /// </summary>
        internal async void OnRun(object sender, RoutedEventArgs e)
        {
            if (busy || recording || !IsCurrent()) return;
            // Clears the old result before validation, so an old answer is never shown next to a
            // new error.
            result.Text = "";
            try
            {
                // Builds the same text and language arguments as the later request; an
                // ArgumentException from validation is shown as the info message and nothing is
                // sent.
                BrowserAssistPolicy.Validate(task, TakesText ? input.Text : null, task == "translate" ? language.SelectedValue as string : null, media);
            }
            catch (ArgumentException error)
            {
                BrowserLocalText.SetText(info, error.Message, null);
                return;
            }
            // The box must be ticked on every run; OnOpened only pre-ticks it from the stored
            // consent.
            if (consent.IsChecked != true)
            {
                BrowserLocalText.SetText(info, "请阅读并同意本项内容处理说明后继续。", null);
                return;
            }
            busy = true;
            buttons.Primary.IsEnabled = false;
            input.IsEnabled = false;
            consent.IsEnabled = false;
            if (choose != null) choose.IsEnabled = false;
            progress.IsActive = true;
            progress.Visibility = Visibility.Visible;
            BrowserLocalText.SetText(info, "正在处理，可随时取消。", null);
            try
            {
                // Stores consent only when it is not already recorded for this task.
                if (!await window.account.BrowserAssistConsentAsync(task, lifetime.Token))
                    await window.account.SetBrowserAssistConsentAsync(task, true, generation, lifetime.Token);
                // Re-checks after the awaits, because the dialog may have closed or the account
                // may have changed meanwhile.
                if (!IsCurrent()) return;
                string text = await window.account.BrowserAssistAsync(task, TakesText ? input.Text : null, task == "translate" ? language.SelectedValue as string : null, media, generation, lifetime.Token);
                if (IsCurrent())
                {
                    SetUserText(result, text);
                    BrowserLocalText.SetText(info, "处理完成；可选中并复制结果。", null);
                }
            }
            catch (OperationCanceledException)
            {
                if (IsCurrent()) BrowserLocalText.SetText(info, "处理已取消或超时，请重试。", null);
            }
            catch (Exception error)
            {
                if (IsCurrent())
                {
                    // Local exceptions show their text key, InvalidOperationException shows its
                    // message as plain user text, and anything else gets a generic network-failure
                    // text.
                    if (error is BrowserAssistLocalException local) BrowserLocalText.SetText(info, local.LocalTextKey, null);
                    else if (error is InvalidOperationException) SetUserText(info, error.Message);
                    else BrowserLocalText.SetText(info, "处理失败，请检查网络或稍后重试。", null);
                }
            }
            finally
            {
                // busy is always reset, but controls are re-enabled only for a current dialog, so
                // a stale one is left untouched.
                busy = false;
                if (IsCurrent())
                {
                    buttons.Primary.IsEnabled = true;
                    input.IsEnabled = true;
                    consent.IsEnabled = true;
                    if (choose != null) choose.IsEnabled = true;
                    progress.IsActive = false;
                    progress.Visibility = Visibility.Collapsed;
                }
            }
        }

        internal async void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs e)
        {
            try
            {
                // A failure here also skips fetching the page text, because both steps share one
                // try.
                consent.IsChecked = await window.account.BrowserAssistConsentAsync(task, lifetime.Token);
                if (task == "translate")
                {
                    string text = await tab.TranslationTextAsync();
                    if (IsCurrent()) input.Text = text;
                }
            }
            catch (Exception)
            {
                // Read failures are reported only for translate; for other tasks the consent box
                // is simply left as it was.
                if (IsCurrent() && task == "translate")
                    BrowserLocalText.SetText(info, "没有读取到网页文字，可手动输入待翻译内容。", null);
            }
        }
    }
    /// <summary>
    /// State of one resource save: the confirmation, then (private tabs, or without the background
    /// queue) the progress dialog of the foreground save. Built by ConfirmResourceDownloadAsync.
    /// </summary>
    sealed partial class ResourceDownloadDialog
    {
        /// <summary>
        /// The parent window that owns this save's dialogs.
        /// </summary>
        public MainWindow window = null!;
        public BrowserTab tab = null!;
        public ContentDialog dialog = null!;
        public ContentDialog progress = null!;
        public TaskCompletionSource opened = new();
        public DateTimeOffset lastProgressUpdate = DateTimeOffset.MinValue;
        public TextBlock progressText = null!;
    }

    /// <summary>
    /// State of the BYD search dialog built by ShowBrowserSearchAsync; every request carries the
    /// owner's uid and the session generation it was opened under.
    /// </summary>
    sealed partial class BrowserSearchDialog
    {
        public MainWindow window = null!;
        public AccountRepository repository = null!;
        public UserProfile owner = null!;
        public int generation;
        public CancellationTokenSource lifetime = null!;
        public CancellationTokenSource? request, suggest;
        public int requestVersion, page = 1;
        public bool busy, hasMore;
        public (Button Primary, Button Close) buttons;
        public Button previous = null!, next = null!;
        public StackPanel rows = null!, suggestions = null!;
        public TextBlock pageLabel = null!, notice = null!;
        public TextBox query = null!;
        public CheckBox consent = null!, ai = null!;
        public BrowserTab tab = null!;
        public ContentDialog dialog = null!;

        /// <summary>A response is used only while the dialog is current and no newer search replaced it.</summary>
        bool IsCurrentRequest(int version) => Active() && version == requestVersion;

        /// <summary>A result or summary source; a click opens it in the tab the dialog came from.</summary>
        void AddSourceLink(string text, Uri url, string? key, Dictionary<string, string>? args)
        {
            var open = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
            open.FlowDirection = Microsoft.UI.Xaml.FlowDirection.LeftToRight;
            var link = new TextBlock { Text = text, Foreground = Brush("BydInk"),
                TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
            // When a key is given, the localized text replaces the raw text set above.
            if (key is not null) BrowserLocalText.SetText(link, key, args);
            open.Content = link;
            // The handler captures lifetime, tab and dialog, so a click after the dialog ended is
            // ignored by the checks below.
            open.Click += async (_, _) =>
            {
                if (lifetime.IsCancellationRequested)
                    return;
                try
                {
                    // Navigation is awaited first, and the dialog hides only if it is still alive
                    // afterwards.
                    await tab.NavigateAsync(url);
                    if (lifetime.IsCancellationRequested)
                        return;
                    dialog.Hide();
                }
                catch (Exception problem)
                {
                    // Navigation errors are shown in the notice unless the dialog has already been
                    // cancelled.
                    if (!lifetime.IsCancellationRequested)
                        SetUserText(notice, AccountError(problem));
                }
            };
            rows.Children.Add(open);
        }
    }
}
