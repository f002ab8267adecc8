/*
 * Chooses and shows at most one promotional dialog for a placement slot from a JSON list of ads.
 * Ads are tried in ascending sort order and filtered by placement, trigger and time window. They
 * are then checked against a per-user exposure ledger file under local app data. For each
 * candidate the image is fetched and decoded. After each await the code rechecks that the account,
 * session generation and presentation permission are unchanged, and abandons the run otherwise.
 * The first ad whose image passes the size check is shown. promotionDialogOpen and
 * handledPromotionSlots gate later calls.
 */
using Gartevan;
using Gartevan.Presentation.Search;
using Gartevan.Presentation.Shell;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage.Streams;

namespace Gartevan;
public sealed partial class MainWindow
{
    /// <summary>
    /// Shows the first current promotion for a slot within its exposure limits. The promotion is dropped when the
    /// session changes before it is shown or when its image is outside the allowed size.
    /// </summary>
    private async Task ShowPromotionAsync(int generation, string slot, string trigger, JsonElement data)
    {
        // && binds tighter than ||, so the handled-slot test applies only when the trigger is
        // "launch". Every other condition stops the run on its own.
        if (!CanPresentPromotion || promotionDialogOpen || trigger == "launch" && handledPromotionSlots.Contains(slot)
            || account?.Current is null || accountClient is null
            || browser is { } navigation && await navigation.IsUserInteractingAsync())
            return;

        var uid = account.Current.Uid;
        var audience = account.Current;
        var now = accountClient.Now;
        // Ledger days are dated at UTC+8, so daily counts roll over at 16:00 UTC. For example,
        // 17:30 UTC already belongs to the next day.
        var day = now.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd");
        // The ledger file is named by the lowercase hex SHA-256 of the uid, giving each user a
        // separate file.
        var uidHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(uid))).ToLowerInvariant();
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BYDvpn", "Windows", $"promotion-{uidHash}.json");
        // A missing file, or one holding JSON null, starts an empty ledger.
        var ledger = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, PromotionStamp>>(File.ReadAllText(path)) ?? []
            : [];
        var scope = new PromotionScope { ledger = ledger, day = day, now = now, owner = this, audience = audience, generation = generation, slot = slot, path = path };
        // The per-ad check and the slot-wide check go through the same scope, which the dialog
        // state later receives as well.
        bool Exposure(string key, int maximum, int interval) => scope.IsDue(key, maximum, interval);
        foreach (var item in data.GetProperty("ads").EnumerateArray().OrderBy(item => item.GetProperty("sort").GetInt32()))
        {
            // For popups the trigger must also match. A missing or null starts_at or ends_at
            // leaves that side open. ends_at is exclusive.
            if (item.GetProperty("placement").GetString() != slot || slot == "popup" && item.GetProperty("trigger").GetString() != trigger
                || item.TryGetProperty("starts_at", out var start) && start.ValueKind != JsonValueKind.Null && now < start.GetDateTimeOffset()
                || item.TryGetProperty("ends_at", out var end) && end.ValueKind != JsonValueKind.Null && now >= end.GetDateTimeOffset())
                continue;
            var id = item.GetProperty("id").GetString()!;
            var frequency = item.GetProperty("frequency");
            // The ad's daily_max is lowered to the slot cap and its interval raised to the slot
            // cadence. For example, a splash ad with daily_max 5 and interval 30 is checked with
            // maximum 2 and interval 60.
            var impressions = slot == "splash" ? 2 : 3;
            var cadence = slot == "splash" ? 60 : 15;
            if (!Exposure(id, Math.Min(impressions, frequency.GetProperty("daily_max").GetInt32()),
                    Math.Max(cadence, frequency.GetProperty("min_interval_minutes").GetInt32()))
                || !Exposure("placement:" + slot, impressions, cadence))
                continue;
            var bytes = await account.PromotionAssetAsync(item.GetProperty("image").GetProperty("asset").GetString()!);
            // A change here ends the whole run rather than moving on to the next ad.
            if (account.Current != audience || generation != account.SessionGeneration || !CanPresentPromotion
                || browser is not null && await browser.IsUserInteractingAsync())
                return;

            // DetachStream keeps the writer's disposal from closing the stream. Seek(0) rewinds it
            // so the decoder reads from the start.
            using var stream = new InMemoryRandomAccessStream();
            using (var writer = new DataWriter(stream))
            {
                writer.WriteBytes(bytes);
                await writer.StoreAsync();
                writer.DetachStream();
            }
            stream.Seek(0);
            var image = new BitmapImage();
            await image.SetSourceAsync(stream);
            if (account.Current != audience || generation != account.SessionGeneration || !CanPresentPromotion
                || browser is not null && await browser.IsUserInteractingAsync())
                return;
            // An image with either side below 64 or above 4096 pixels skips to the next ad.
            if (image.PixelWidth is < 64 or > 4096 || image.PixelHeight is < 64 or > 4096)
                continue;

            // For splash the limits follow the root size with floors. A 1000×800 root gives
            // 900×580, and small roots fall back to 300×200.
            var preview = new Image
            {
                Source = image,
                MaxWidth = slot == "splash" ? Math.Max(300, Root.ActualWidth - 100) : 440,
                MaxHeight = slot == "splash" ? Math.Max(200, Root.ActualHeight - 220) : 380,
                Stretch = Stretch.Uniform
            };
            var title = item.GetProperty("title").GetString() ?? "广告";
            var stack = new StackPanel { Spacing = 16, Margin = new(24), Children = { Text("广告", 12, "BydSecondary"), Text(title, 20, "BydInk"), preview } };
            // Splash duration is clamped to 3–10 seconds, so 15 becomes 10. Other slots get 0 and
            // no countdown.
            var duration = slot == "splash" ? Math.Clamp(item.GetProperty("duration_sec").GetInt32(), 3, 10) : 0;
            var dialog = new ContentDialog
            {
                XamlRoot = Root.XamlRoot,
                Title = title,
                Content = stack,
                CloseButtonText = slot == "splash" ? $"跳过 {duration}s" : "关闭"
            };

            var link = item.GetProperty("link");
            var type = link.GetProperty("type").GetString();
            var routeName = type == "route" && link.TryGetProperty("route", out var routeProperty) ? routeProperty.GetString() : null;
            var destination = PromotionDestination.Resolve(routeName);
            Uri? browserDestination = null;
            // A URL link gets a primary button only if it is an absolute https address with no
            // user info that BrowserAddress.IsAllowed accepts.
            if (type == "url"
                && Uri.TryCreate(link.GetProperty("url").GetString(), UriKind.Absolute, out var official)
                && string.Equals(official.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                && string.IsNullOrEmpty(official.UserInfo)
                && BrowserAddress.IsAllowed(official))
            {
                browserDestination = official;
                dialog.PrimaryButtonText = "查看详情";
            }
            if (destination is not null)
                dialog.PrimaryButtonText = "查看详情";
            // The returned buttons are kept so the countdown can relabel the close button.
            var buttons = FinishDesignDialog(dialog, stack, false, false);
            if (slot == "splash")
            {
                // The splash dialog spans the root width minus 32, with a floor of 320.
                dialog.Resources["ContentDialogMaxWidth"] = Math.Max(320, Root.ActualWidth - 32);
                dialog.Resources["ContentDialogMinWidth"] = Math.Max(320, Root.ActualWidth - 32);
            }

            // Both flags are set before showing, so a repeated launch trigger or an overlapping
            // call returns at the first check.
            handledPromotionSlots.Add(slot);
            promotionDialogOpen = true;
            // The dialog's state (PromotionDialogState) counts the impression in the per-user ledger and
            // reports it, and closes the dialog once its audience, session or end time is gone.
            // MaxValue keeps the impression from being counted until the Opened event has fired.
            var shown = new PromotionDialogState { ad = item, openedAt = DateTimeOffset.MaxValue, dialog = dialog, buttons = buttons, duration = duration, id = id, scope = scope };
            dialog.Opened += shown.OnOpened;
            // Every 200 ms the dialog state's OnTick runs for as long as the dialog is shown.
            var refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            refresh.Tick += shown.OnTick;
            refresh.Start();
            var second = new DispatcherTimer { Interval = TimeSpan.FromSeconds(slot == "splash" ? 1 : 86400) };
            second.Tick += (_, _) =>
            {
                // The timer fires every second and counts down by one each tick, closing the dialog
                // once the duration has passed.
                if (--duration > 0)
                {
                    buttons.Close.Content = $"跳过 {duration}s";
                    return;
                }
                // Hide is skipped when the dialog is no longer attached to a XamlRoot.
                if (dialog.XamlRoot is not null)
                    dialog.Hide();
            };
            if (slot == "splash")
                second.Start();
            try
            {
                var buttonResult = await ShowClientDialogAsync(dialog, false);
                // Nothing further happens unless the primary button was chosen and the same
                // account and session are still current.
                if (!IsDesignPrimary(dialog, buttonResult)
                    || account.Current != audience || generation != account.SessionGeneration)
                    return;
                if (browserDestination is not null)
                {
                    Navigate(ShellRoute.Browser);
                    await browser!.OpenBookmarkAsync(browserDestination);
                }
                else if (destination is { } destinationRoute)
                {
                    Navigate(destinationRoute);
                    // The invite route also opens the invite overview after navigating.
                    if (routeName == "invite")
                        await ShowInviteOverviewDialog();
                }
                if (browserDestination is not null || destination is not null)
                {
                    // Any exception from tracking is caught and ignored, so navigation that
                    // already happened is not disturbed.
                    try
                    {
                        await account.TrackPromotionAsync(id, slot, true, generation);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                // Runs on every exit, including the early returns above, so the timers stop and
                // later promotions are not blocked.
                refresh.Stop();
                second.Stop();
                promotionDialogOpen = false;
            }
            // Only the first ad that reaches a dialog is shown; later ads in the list are not
            // tried.
            return;
        }
    }
}
