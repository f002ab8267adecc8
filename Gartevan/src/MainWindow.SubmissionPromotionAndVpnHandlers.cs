/*
 * Nested helper classes of the main window hold the state and event handlers for account
 * submission, account-switch confirmation, promotion display and the network panel. They reach the
 * window through an owner field, either directly or through a panel or scope object. They read and
 * set the window's shared busy flags, then call UpdateVpnPresentation or Navigate. Promotion
 * frequency is kept in a ledger of per-key stamps: PromotionScope decides whether a key is due,
 * and PromotionDialogState records an impression, saves the ledger and reports it.
 */
using Gartevan.Data.Platform;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
namespace Gartevan;

public sealed partial class MainWindow : Window
{
private sealed partial class AccountSubmission
{
/// <summary>
/// submittedMode chooses between logging in with the entered credentials and binding the email to
/// the current session.
/// </summary>
internal async Task SubmitAsync()
{
if (submittedMode)
{
// When switching away from an unbound account, the user must confirm before anything else happens.
// The IsCurrentSession() checks after each await stop the flow if the form is no longer current.
if (panel.unbound && !await panel.owner.ConfirmAccountSwitchAsync(panel.original)) return;
if (!panel.IsCurrentSession()) return;
await panel.owner.PrepareAccountSwitchAsync();
if (!panel.IsCurrentSession()) return;
await panel.repository.LoginAsync(address, enteredPassword, panel.lifetime.Token);
}
else
{
// The verification code is trimmed and sent only when codeRequired is set; otherwise null is
// passed.
await panel.repository.BindEmailAsync(address, enteredPassword, panel.codeRequired ? panel.code.Text.Trim() : null, panel.session, panel.lifetime.Token);
}
// Busy flags are cleared and navigation happens only when IsCurrentView() passes after the request.
if (!panel.IsCurrentView()) return;
// These window-level flags are cleared here only on success, because an exception from either
// request leaves this method before this point.
panel.owner.accountNotice = null;
panel.owner.accountEntryRequested = false;
panel.busy = false;
panel.owner.accountBusy = false;
panel.owner.Navigate(ShellRoute.Account);
}
}

/// <summary>
/// Holds the confirmation result so a caller can read approved after ConfirmAsync has been awaited.
/// </summary>
private sealed class AccountSwitchApproval
{
public bool approved;

public AccountBindingSession panel;

internal async Task ConfirmAsync()
{
approved = await panel.owner.ConfirmAccountSwitchAsync(panel.original);
}
}

private sealed class PromotionScope
{
public Dictionary<string, PromotionStamp> ledger;

public string day;

public DateTimeOffset now;

public MainWindow owner;

public UserProfile audience;

public int generation;

public string slot;

public string path;

/// <summary>
/// A key with no stamp is always due. If the stamp is from another day or is under the daily
/// maximum, the key is due once interval minutes have passed since Last. For example, with maximum
/// 3 and interval 30, today's count 2 last shown at 10:00 is due from 10:30, and count 3 is not due
/// again today.
/// </summary>
internal bool IsDue(string key, int maximum, int interval)
{
if (!ledger.TryGetValue(key, out var value))
{
return true;
}
if (value.Day != day || value.Count < maximum)
{
return now >= value.Last.AddMinutes(interval);
}
return false;
}
}

private sealed class PromotionDialogState
{
public JsonElement ad;

public DateTimeOffset openedAt;

public ContentDialog dialog;

public (Button Primary, Button Close) buttons;

public int duration;

public bool impression;

public string id;

public PromotionScope scope;

internal void OnOpened(ContentDialog sender, ContentDialogOpenedEventArgs args)
{
openedAt = DateTimeOffset.UtcNow;
}

internal async void OnTick(object sender, object args)
{
// Hides the dialog if the account or session generation changed, promotions can't be shown, or a
// non-null ends_at has passed by the client clock.
if (scope.owner.account.Current != scope.audience || scope.generation != scope.owner.account.SessionGeneration || !scope.owner.CanPresentPromotion || ad.TryGetProperty("ends_at", out var value) && value.ValueKind != JsonValueKind.Null && scope.owner.accountClient.Now >= value.GetDateTimeOffset())
{
dialog.Hide();
return;
}
TimeSpan elapsed = DateTimeOffset.UtcNow - openedAt;
if (scope.slot == "splash")
{
// Splash countdown rounds remaining seconds up and floors at zero: duration 5 with 2.3s elapsed
// shows 3s.
buttons.Close.Content = $"跳过 {Math.Max(0, (int)Math.Ceiling(duration - elapsed.TotalSeconds))}s";
}
// An impression is counted once per dialog, and only after it has been open a full second.
if (impression || elapsed < TimeSpan.FromSeconds(1.0))
{
return;
}
impression = true;
// Both the ad id and its placement key are incremented; a stamp from an earlier day restarts at 1.
foreach (string key in new[] { id, "placement:" + scope.slot })
{
int count = scope.ledger.TryGetValue(key, out var stamp) && stamp.Day == scope.day ? stamp.Count : 0;
scope.ledger[key] = new PromotionStamp(scope.day, count + 1, scope.owner.accountClient.Now);
}
try
{
// The ledger is written to a .tmp file and then moved over the real file. IO failures are ignored,
// so the in-memory counts still stand.
Directory.CreateDirectory(Path.GetDirectoryName(scope.path));
File.WriteAllText(scope.path + ".tmp", JsonSerializer.Serialize(scope.ledger));
File.Move(scope.path + ".tmp", scope.path, overwrite: true);
}
catch (IOException)
{
}
try
{
// Tracking failures are swallowed so the tick handler never throws.
await scope.owner.account.TrackPromotionAsync(id, scope.slot, false, scope.generation);
}
catch (Exception)
{
}
}

internal void OnClose(object sender, object args)
{
dialog.Hide();
}
}

private sealed class NetworkPanel
{
public MainWindow owner;

public Button refreshNetwork;

public Grid grid;

public ScrollViewer viewport;

internal async void OnPower(object sender, RoutedEventArgs e)
{
// Any pending account, VPN, line or node-save action blocks a new power toggle.
if (owner.accountBusy || owner.vpnActionPending || owner.vpn.Busy || owner.vpnLinePending || owner.nodeSaving)
return;
if (owner.account?.Current == null)
{
owner.Navigate(ShellRoute.Account);
return;
}
// The flag is set and shown before any awaits; finally clears it even when trial consent is
// declined.
owner.vpnActionPending = true;
owner.accountNotice = null;
owner.UpdateVpnPresentation();
try
{
// Trial consent is asked only when connecting a non-member whose trial has not started.
if (!owner.vpn.Connected && !owner.account.Current.Subscription.IsMember && owner.account.Current.Trial.Status == "not_started")
{
if (!await owner.ShowTrialConsentAsync(null))
return;
}
if (owner.vpn.Connected)
{
await owner.vpn.DisconnectAsync();
}
else
{
await owner.vpn.ConnectAsync();
}
}
catch (Exception exception)
{
// Tunnel service errors get a fixed message; other errors go through AccountError.
owner.SetLocalAccountNotice(exception is TunnelServiceException ? "VPN 服务暂时不可用，请检查安装后重试。" : AccountError(exception), null, null);
}
finally
{
owner.vpnActionPending = false;
owner.UpdateVpnPresentation();
}
}

internal async void OnChooseLine(object sender, RoutedEventArgs e)
{
if (owner.vpnLinePending || owner.vpn.Busy || owner.vpnActionPending)
return;
owner.vpnLinePending = true;
owner.accountNotice = null;
owner.UpdateVpnPresentation();
try
{
await owner.OpenNodesPage();
}
catch (Exception exception)
{
owner.SetLocalAccountNotice(AccountError(exception), null, null);
}
finally
{
owner.vpnLinePending = false;
owner.UpdateVpnPresentation();
}
}

internal void OnOpenAccount(object sender, RoutedEventArgs e)
{
owner.Navigate(ShellRoute.Account);
}

internal async void OnRefresh(object sender, RoutedEventArgs e)
{
// The button is disabled while polling and re-enabled in finally whether or not the poll throws.
refreshNetwork.IsEnabled = false;
try
{
await owner.vpn.PollAsync();
owner.UpdateVpnPresentation();
}
finally
{
refreshNetwork.IsEnabled = true;
}
}

internal async void OnLineTapped(object sender, RoutedEventArgs e)
{
// Forwards the tap to the vpnLine button through its automation invoke pattern, only while it is
// enabled.
if (owner.vpnLine?.IsEnabled ?? false)
{
((IInvokeProvider)new ButtonAutomationPeer(owner.vpnLine).GetPattern(PatternInterface.Invoke)).Invoke();
}
await Task.CompletedTask;
}

internal void OnLineInvoked(object sender, RoutedEventArgs e)
{
if (owner.vpnLine?.IsEnabled ?? false)
{
((IInvokeProvider)new ButtonAutomationPeer(owner.vpnLine).GetPattern(PatternInterface.Invoke)).Invoke();
}
}

internal void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
{
// Keeps the grid at least 620 high: a 500 viewport yields 620, while an 800 viewport yields 800.
grid.MinHeight = Math.Max(620.0, viewport.ActualHeight);
}
}

private sealed class NetworkTile
{
public int index;

public NetworkPanel panel;

internal async void OnClick(object sender, RoutedEventArgs e)
{
// Tile 0 shows info, 1 opens a private browser tab, 2 forwards to the power button if enabled, and
// 3 opens membership; other indices do nothing.
if (index == 0)
{
await panel.owner.ShowAccountInfo("IP 与流量保护", "连接成功后，浏览器通过所选线路访问网络。其他应用是否通过该线路取决于系统代理设置；不能仅凭连接状态断言全部流量均受保护。");
}
else if (index == 1)
{
panel.owner.Navigate(ShellRoute.Browser);
panel.owner.browser.OpenPrivateTab();
}
else if (index == 3)
{
panel.owner.Navigate(ShellRoute.Membership);
}
else if (index == 2 && (panel.owner.vpnPower?.IsEnabled ?? false))
{
((IInvokeProvider)new ButtonAutomationPeer(panel.owner.vpnPower).GetPattern(PatternInterface.Invoke)).Invoke();
}
}
}

private sealed partial class VpnTilePanel
{
public MainWindow owner;

public Grid tiles;

public int columns;

internal async void OnPurchase(object sender, RoutedEventArgs e)
{
owner.ChoosePlatinum();
}
}
}
