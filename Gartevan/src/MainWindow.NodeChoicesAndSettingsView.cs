/*
 * Nested helper objects for the MainWindow's node picker page and its settings view. Each chip,
 * choice and action holds a NodePageScope whose owner is the MainWindow. A click writes selection
 * or filter fields on that owner and then calls Navigate(ShellRoute.Nodes) so the page is drawn
 * again with the new state. SettingsView keeps the controls of one settings render, uses a
 * generation number to tell whether that render is still current, and rearranges its grid by
 * width.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Gartevan.Data;
using Gartevan.Domain.Entities;
using Gartevan.Presentation.Shell;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.System;
using Windows.UI;
using Windows.UI.Text;
using WinRT.Interop;

namespace Gartevan;

public sealed partial class MainWindow : Window, IComponentConnector
{
        private sealed class NodeFilterChip
        {
            public bool area;
            public string key;
            public NodePageScope scope;
            /// <summary>
            /// The area flag picks which filter receives the key: nodeAreaFilter when true,
            /// nodeFilter otherwise. Navigating to Nodes afterwards redraws the list with that
            /// filter.
            /// </summary>
            public void OnClick(object sender, RoutedEventArgs e) { if (area) scope.owner.nodeAreaFilter = key; else scope.owner.nodeFilter = key; scope.owner.Navigate(ShellRoute.Nodes); }
        }
        private sealed class ProvinceChoice
        {
            public string code;
            public string name;
            public NodePageScope scope;
            public void OnClick(object sender, RoutedEventArgs e)
            {
                // The province pin always uses country code "CN". The caption template's
                // {province} and {country} placeholders are filled from the two dictionaries.
                scope.owner.nodeHasSelection = true;
                scope.owner.nodeSelection = new PinnedScope("province", null, "CN", code);
                scope.owner.nodeSelectionName = "中国大陆 · " + name;
                scope.owner.nodeSelectionCaption = new BusinessNotice("{country} · {province}",
                    new Dictionary<string, string> { ["province"] = name },
                    new Dictionary<string, string> { ["country"] = "中国大陆" });
                scope.owner.Navigate(ShellRoute.Nodes);
            }
        }
        private sealed class CountryChoice
        {
            public JsonElement country;
            public bool locked;
            public string name;
            public string code;
            public NodePageScope scope;
            public async Task SelectAsync()
            {
                // Locked countries only open the upgrade prompt, and no selection field is
                // changed.
                if (locked)
                {
                    await scope.owner.ShowNodeUpgradeAsync(name, code);
                }
                else if (!Flag(country, "has_areas"))
                {
                    scope.owner.nodeSelection = new PinnedScope("country", null, code, null);
                    scope.owner.nodeSelectionName = name;
                    scope.owner.nodeSelectionCaption = null;
                    scope.owner.nodeHasSelection = true;
                    scope.owner.nodeCountry = code;
                    scope.owner.nodeCountryName = name;
                    scope.owner.Navigate(ShellRoute.Nodes);
                }
                else
                {
                    // In the areas branch the selection is left alone. The area list, search text
                    // and area filter ("all") are reset before LoadNodesAsync, so the previous
                    // country's areas and filters are not carried into the reload.
                    scope.owner.nodeCountry = code;
                    scope.owner.nodeCountryName = name;
                    scope.owner.nodeAreasMode = true;
                    scope.owner.nodeAreas = null;
                    scope.owner.nodeSearch = "";
                    scope.owner.nodeAreaFilter = "all";
                    await scope.owner.LoadNodesAsync();
                }
            }
        }
        private sealed class NodeChoice
        {
            public JsonElement node;
            public string name;
            public NodePageScope scope;
            /// <summary>
            /// Finishes synchronously and returns a completed task, giving it the same
            /// Task-returning shape as CountryChoice.SelectAsync.
            /// </summary>
            public Task SelectAsync()
            {
                // node_id falls back to "" when the field is absent. The pin carries the owner's
                // current nodeCountry, so it depends on the country chosen before.
                scope.owner.nodeSelection = new PinnedScope("node", Field(node, "node_id", ""), scope.owner.nodeCountry, null);
                scope.owner.nodeSelectionName = name;
                scope.owner.nodeSelectionCaption = null;
                scope.owner.nodeHasSelection = true;
                scope.owner.Navigate(ShellRoute.Nodes);
                return Task.CompletedTask;
            }
        }
        private sealed class NodeAction
        {
            public Func<Task> click;
            public NodePageScope scope;
            public async void OnClick(object sender, RoutedEventArgs e)
            {
                // While nodeSaving is set, clicks are dropped without running the action.
                if (scope.owner.nodeSaving) return;
                try
                {
                    await click();
                }
                catch (Exception ex)
                {
                    // Failures become nodeLoadError. The page is only redrawn if the user is still
                    // on the Nodes route, so an error never pulls them back from another page.
                    scope.owner.nodeLoadError = AccountError(ex);
                    if (scope.owner.state.Route == ShellRoute.Nodes)
                    {
                        scope.owner.Navigate(ShellRoute.Nodes);
                    }
                }
            }
        }
    private sealed partial class SettingsView
    {
            /// <summary>
            /// Compared with owner.operationsViewGeneration in IsOpen. Once the owner's counter
            /// differs from this value, the view reports closed even while the route is Settings.
            /// </summary>
            public int generation;
            public MainWindow owner;
            public Action refresh;
            public TextBlock notice;
            public Grid root;
            public ScrollViewer body;
            public StackPanel content;
            public Dictionary<string, Button> sectionButtons;
            public bool adBlockRestored;
            public bool adBlockReady;
            public Func<string, bool> matchesSection;
            public bool IsOpen()
            {
                if (generation == owner.operationsViewGeneration)
                {
                    return owner.state.Route == ShellRoute.Settings;
                }
                return false;
            }
            public void ShowNotice(string value)
            {
                SetLocalText(notice, value);
                notice.Visibility = Visibility.Visible;
            }
            public void ApplyLayout()
            {
                // Below 780 px the grid has one star column and two rows (an auto nav row above a
                // star body row). Otherwise it has one star row with a 200 px nav column beside a
                // star body column. For example, width 1000 gives columns 200 and *, with the body
                // at column 1, row 0. Width 600 puts the body at column 0, row 1.
                bool narrow = root.ActualWidth < 780.0;
                // Clearing first stops repeated SizeChanged calls from stacking extra rows and
                // columns.
                root.ColumnDefinitions.Clear();
                root.RowDefinitions.Clear();
                root.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = (narrow ? new GridLength(1.0, GridUnitType.Star) : new GridLength(200.0))
                });
                root.RowDefinitions.Add(new RowDefinition
                {
                    Height = (narrow ? GridLength.Auto : new GridLength(1.0, GridUnitType.Star))
                });
                if (narrow)
                {
                    root.RowDefinitions.Add(new RowDefinition
                    {
                        Height = new GridLength(1.0, GridUnitType.Star)
                    });
                }
                else
                {
                    root.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength(1.0, GridUnitType.Star)
                    });
                }
                Grid.SetColumn(body, (!narrow) ? 1 : 0);
                Grid.SetRow(body, narrow ? 1 : 0);
            }
            public void OnSizeChanged(object sender, SizeChangedEventArgs e)
            {
                ApplyLayout();
            }
            public void SelectSection(string section)
            {
                // Section switches are ignored while a desktop or hotkey save is running.
                // Otherwise the choice is stored on the owner and the refresh delegate rebuilds
                // the controls.
                if (!owner.desktopSaving && !owner.hotkeysSaving)
                {
                    owner.settingsSection = section;
                    RefreshControls();
                }
            }
            /// <summary>
            /// Forwards to the refresh delegate supplied by whoever built this view.
            /// </summary>
            public void RefreshControls() => refresh();
            public void OpenChannel()
            {
                owner.ShowChannelAsync();
            }
            public void OpenDevices()
            {
                owner.Navigate(ShellRoute.Devices);
            }
            public void ShowAbout()
            {
                owner.ShowAccountInfo("关于 PRIRALOR", "PRIRALOR 浏览器\n官网：www.product.example\nAndroid、Mac、Windows、iOS 账号通用。");
            }
            public void OpenUpdate()
            {
                owner.ShowWindowsUpdateAsync();
            }
            public void OpenDesktopSettings()
            {
                owner.Navigate(ShellRoute.Settings);
            }
            /// <summary>
            /// Adds a titled card to content and returns the inner panel, so callers append their
            /// rows below the title inside the same card.
            /// </summary>
            public StackPanel AddCard(string title)
            {
                StackPanel stackPanel = new StackPanel
                {
                    Spacing = 4.0
                };
                stackPanel.Children.Add(LocalText(title, 16.0, "PriralorInk"));
                content.Children.Add(Card(stackPanel, 20.0));
                return stackPanel;
            }
            public ToggleSwitch CreateToggle(bool value, Func<bool, Task> save, bool enabled = true)
            {
                // The handler keeps the page, the save callback and the toggle, and receives its
                // Toggled events. Its ignore flag starts false.
                DesktopToggleHandler handler = new DesktopToggleHandler();
                handler.page = this;
                handler.save = save;
                // The toggle is enabled only when the caller allows it, desktop preferences are
                // ready and no desktop save is in progress.
                handler.toggle = new ToggleSwitch
                {
                    IsOn = value,
                    IsEnabled = (enabled && owner.desktopPreferencesReady && !owner.desktopSaving)
                };
                handler.ignore = false;
                // WindowsClientText.Bind is given a setter that writes the resolved text into the
                // toggle's OnContent.
                WindowsClientText.Bind(handler.toggle, "开", delegate(object o, string s)
                {
                    ((ToggleSwitch)o).OnContent = s;
                }, "text", null, null);
                handler.toggle.Toggled += handler.OnToggled;
                return handler.toggle;
            }
        }
    }
