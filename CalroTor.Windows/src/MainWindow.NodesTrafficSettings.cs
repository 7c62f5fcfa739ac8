/*
 * Builds the node picker dialog, the rows that show each node's reachability, the data usage page
 * and the settings page for the main window. ShowNodes fills a NodeDialogState with the dialog's
 * controls, publishes its UpdateControls through refreshNodeDialog while the modal dialog is open,
 * and clears it once ShowDialog returns. BuildTraffic starts network reads only when its page is
 * loaded, links them to the window's lifetime token and cancels them on unload; LoadTrafficAsync
 * then swaps the loading view for quota and record cards. BuildSettings wires the port box and
 * buttons to a SettingsPageState and publishes its UpdateRestoreButton through
 * refreshSettingsStatus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CalroTor.Core.Connection;
using CalroTor.Core.Services;
using CalroTor.Windows.Views;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    private void ShowNodes()
    {
        var state = new NodeDialogState { Owner = this };
        // Gives up while startup or quitting is under way, or while a node dialog is already open:
        // refreshNodeDialog is set just before ShowDialog below and cleared after it returns, so a
        // second dialog can't be stacked on the first.
        if (starting || quitting || refreshNodeDialog is not null) return;
        var title = L("节点线路", "Nodes");
        state.dialog = new Window
        {
            Owner = this,
            Title = title,
            Width = 670,
            Height = 545,
            MinWidth = 570,
            MinHeight = 440,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            FontFamily = FontFamily,
            FontSize = FontSize,
            Icon = Icon,
            Language = Language,
            UseLayoutRounding = true
        };
        // A resource reference rather than a fixed brush, so the background follows a theme change
        // while the dialog is open.
        state.dialog.SetResourceReference(BackgroundProperty, "WindowBrush");
        state.dialog.KeyDown += state.OnDialogKeyDown;
        var header = WorkspaceStyle.WorkspaceSectionHeader("\uE774", title, null);
        var filterLabel = L("搜索节点或地区", "Search nodes or regions");
        // The automation name and the Label's Target both point at this box, so screen readers and
        // the label's focus behaviour work even though the visible label sits in a separate
        // element.
        state.search = new TextBox { ToolTip = filterLabel, MinHeight = 38 };
        AutomationProperties.SetName(state.search, filterLabel);
        var searchLabel = new Label
        {
            Content = filterLabel,
            Target = state.search,
            Padding = new Thickness(0, 0, 0, 5),
            FontSize = 12
        };
        searchLabel.SetResourceReference(ForegroundProperty, "MutedBrush");
        var refreshLabel = L("刷新线路", "Refresh Nodes");
        var testLabel = L("测试延迟", "Test Latency");
        // Both buttons hand their clicks to the state holder, which keeps the dialog's controls
        // and caches for those handlers.
        state.refresh = LayoutFactory.Button(WorkspaceStyle.WorkspaceActionLabel("\uE72C", refreshLabel), state.StartLoadNodes, null, refreshLabel);
        state.test = LayoutFactory.Button(WorkspaceStyle.WorkspaceActionLabel("\uE9D9", testLabel), state.StartLatencyTest, null, testLabel);
        // Matches the search box's MinHeight so the bottom-aligned buttons line up with it.
        state.refresh.MinHeight = state.test.MinHeight = 38;
        var filterRow = new Grid();
        filterRow.ColumnDefinitions.Add(new ColumnDefinition());
        // The first column is star-sized and takes the leftover width for the search box; the
        // second sizes to the two buttons.
        filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var actions = LayoutFactory.Row(state.refresh, LayoutFactory.Gap(state.test, left: 8));
        actions.VerticalAlignment = VerticalAlignment.Bottom;
        LayoutFactory.Put(filterRow, LayoutFactory.Gap(LayoutFactory.Stack(searchLabel, state.search), right: 12), 0);
        LayoutFactory.Put(filterRow, actions, 1);
        state.filter = LayoutFactory.Card(filterRow, 14, "SurfaceBrush");
        state.status = LayoutFactory.Text("", 12, "MutedBrush", false, false);
        // A polite live region lets screen readers announce status text without cutting off other
        // speech.
        AutomationProperties.SetLiveSetting(state.status, AutomationLiveSetting.Polite);
        state.notice = LayoutFactory.Card(state.status, 10, "SurfaceAltBrush", 10);
        state.host = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch
        };
        // Order matters here: the three top-docked children stack in the order they are added, and
        // host, added last without a Dock, fills the space that remains.
        var content = new DockPanel { Margin = new Thickness(21) };
        DockPanel.SetDock(header, Dock.Top);
        content.Children.Add(LayoutFactory.Gap(header, bottom: 14));
        DockPanel.SetDock(state.filter, Dock.Top);
        content.Children.Add(LayoutFactory.Gap(state.filter, bottom: 10));
        DockPanel.SetDock(state.notice, Dock.Top);
        content.Children.Add(LayoutFactory.Gap(state.notice, bottom: 10));
        content.Children.Add(state.host);
        state.dialog.Content = content;

        // The holder's caches start empty; only the connection's status message is taken from the
        // live connection.
        state.lastKey = null;
        state.lastConnectionStatus = connection.StatusMessage;
        state.orderDuringTest = null;
        state.listScroll = null;
        state.previousOrder = Array.Empty<ProxyNode>();
        state.previousSource = null;
        state.rows = Array.Empty<NodeRow>();
        state.search.TextChanged += state.OnSearchTextChanged;
        // Publishing UpdateControls lets other code refresh the open dialog, and the direct call
        // fills it before it is shown.
        refreshNodeDialog = state.UpdateControls;
        state.UpdateControls();
        // Focus moves to the search box on load only when UpdateControls left the filter card
        // visible.
        if (state.filter.Visibility == Visibility.Visible) state.dialog.Loaded += state.FocusSearch;
        try
        {
            // ShowDialog blocks until the dialog closes.
            state.dialog.ShowDialog();
        }
        finally
        {
            // Runs even if the dialog throws; otherwise refreshNodeDialog would stay set and the
            // guard above would block every later attempt to open the dialog.
            refreshNodeDialog = null;
        }
    }

    /// <summary>
    /// Culture-aware, case-insensitive substring match over name, region, code, flag code and each
    /// tag; null fields are skipped and null Tags count as none. For example, term "jp" matches a
    /// node whose Code is "JP". An empty term matches any node with at least one non-null field.
    /// </summary>
    private bool MatchesNode(ProxyNode node, string term)
        => new[] { node.Name, node.Region, node.Code, node.FlagCode }
            .Concat(node.Tags ?? Array.Empty<string>())
            .Any(value => value?.Contains(term, StringComparison.CurrentCultureIgnoreCase) == true);

    /// <summary>
    /// The row is one button whose DockPanel puts the check marker at the far right and the status
    /// badge to its left, both in fixed-width slots so columns line up across rows. The glyph sits
    /// on the left and the name labels fill the middle.
    /// </summary>
    private NodeRow BuildNodeRow(ProxyNode node)
    {
        var state = new NodeRowState { Window = this, node = node };
        bool selected = node.Id == connection.SelectedNode?.Id;
        var content = new DockPanel();
        // The marker slot is kept even for unselected rows, so badges stay aligned with the
        // selected row's.
        var marker = new Border { Width = NodeMarkerWidth };
        if (selected)
        {
            var check = LayoutFactory.Icon("\uE73E", 14, "AccentBrush");
            check.HorizontalAlignment = HorizontalAlignment.Right;
            marker.Child = check;
        }
        DockPanel.SetDock(marker, Dock.Right);
        content.Children.Add(marker);
        var result = LayoutFactory.Text("", 12, "TextBrush", true, false);
        result.TextAlignment = TextAlignment.Center;
        var badge = LayoutFactory.Card(result, 0, "SurfaceAltBrush", 10);
        badge.Padding = new Thickness(9, 4, 9, 4);
        badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.VerticalAlignment = VerticalAlignment.Center;
        var latencySlot = new Border { Width = NodeStatusWidth, Child = badge };
        DockPanel.SetDock(latencySlot, Dock.Right);
        content.Children.Add(latencySlot);
        content.Children.Add(LayoutFactory.Gap(NodeGlyph(node, 38), right: 10));
        string name = node.Name;
        string region = node.Region;
        var labels = LayoutFactory.Stack(LayoutFactory.Text(name, 14, "TextBrush", true, true));
        labels.VerticalAlignment = VerticalAlignment.Center;
        // The region line is added only when it exists and differs from the name, so the same text
        // is not shown twice.
        if (!string.IsNullOrEmpty(region) && region != name)
            labels.Children.Add(LayoutFactory.Gap(LayoutFactory.Text(region, 11, "MutedBrush", false, true), top: 3));
        content.Children.Add(labels);
        // The click goes to the row's own NodeRowState, which carries the node this row was built
        // for.
        var choose = LayoutFactory.Button(content, state.StartSelectNode);
        choose.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        choose.MinHeight = 56;
        // Enabled state is read once, when the row is built.
        choose.IsEnabled = CanSelectNode;
        choose.ToolTip = name;
        choose.SetResourceReference(BackgroundProperty, selected ? "AccentSoftBrush" : "SurfaceBrush");
        // Besides the accent background, screen readers get an item status marking the selected
        // node.
        if (selected)
            AutomationProperties.SetItemStatus(choose, L("当前节点", "Current node"));
        var row = new NodeRow(choose, badge, result);
        UpdateNodeRowLatency(row, node);
        return row;
    }

    /// <summary>
    /// Picks one of three states. A pending test always shows Untested. Otherwise a reported result
    /// in connection.Latencies takes precedence over node.Latency. For example, a reported null
    /// shows Timeout; no report with node.Latency 120 shows Online; no report with a null
    /// node.Latency shows Untested.
    /// </summary>
    private void UpdateNodeRowLatency(NodeRow row, ProxyNode node)
    {
        bool pending = connection.IsLatencyTestPending(node.Id);
        bool reported = connection.Latencies.TryGetValue(node.Id, out var latencyResult);
        bool online = !pending && (reported ? latencyResult : node.Latency) is not null;
        bool timedOut = !pending && reported && latencyResult is null && !online;
        string text = online
            ? L("在线", "Online")
            : timedOut
                ? L("超时", "Timeout")
                : L("未测试", "Untested");
        string brush = online ? "AccentBrush" : timedOut ? "WarningBrush" : "MutedBrush";
        // Brush, badge background and automation name follow from the same case as the text, so an
        // unchanged text means there is nothing to update and repeated refreshes do no resource
        // work.
        if (row.Result.Text == text) return;
        row.Result.Text = text;
        row.Result.SetResourceReference(TextBlock.ForegroundProperty, brush);
        row.Badge.SetResourceReference(Border.BackgroundProperty, online ? "AccentSoftBrush" : "SurfaceAltBrush");
        // Folds the status into the button's accessible name, e.g. "Tokyo · Online".
        AutomationProperties.SetName(row.Button, node.Name + " · " + text);
    }

    /// <summary>
    /// Three outcomes: with no panel client, a card whose retry reloads configuration; with no
    /// session, a sign-in prompt that navigates to "account"; otherwise a page that fetches usage
    /// each time it is loaded.
    /// </summary>
    private FrameworkElement BuildTraffic()
    {
        var content = new StackPanel { Margin = new Thickness(0, 0, 2, 8) };
        // The field is copied into a local so the lambdas below use the client seen at build time.
        PanelClient? client = panel;
        if (client is null)
        {
            content.Children.Add(TrafficState("\uE9D9", L("流量服务暂不可用", "Usage service unavailable"),
                ConfigurationUnavailableDetail,
                TrafficAction("\uE72C", L("重试", "Try Again"), async () => await RefreshConfigurationAsync())));
            return LayoutFactory.Scroll(content);
        }
        // Kept as a local so LoadTrafficAsync can compare it with the live session and drop
        // results for an account that has since changed.
        AccountSession? current = session;
        if (current is null)
        {
            content.Children.Add(TrafficState("\uE77B", L("登录后查看流量明细", "Sign in to see data usage"),
                L($"登录 {brand.DisplayName} 账户后可查看套餐用量和流量记录。",
                  "Sign in to view your plan allowance and usage history."),
                TrafficAction("\uE77B", L("前往登录", "Sign In"), () => Navigate("account"), true)));
            return LayoutFactory.Scroll(content);
        }

        var view = LayoutFactory.Scroll(content);
        // Shared by the Loaded and Unloaded handlers; it is non-null only while a read started by
        // this page is running.
        CancellationTokenSource? request = null;
        view.Loaded += async (_, _) =>
        {
            // Selecting the page again while it is open must not start a second live read.
            if (request is not null) return;
            // Linked to the window lifetime, so closing the window or unloading the page both
            // cancel the reads; the using disposes the source when this handler finishes.
            using var load = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            request = load;
            var loading = LoadingView.Create(L("正在加载流量明细…", "Loading data usage…"));
            // Earlier results are cleared, so every load starts from the loading view alone.
            content.Children.Clear();
            content.Children.Add(loading);
            try
            {
                await LoadTrafficAsync(content, client, current, load.Token);
            }
            finally
            {
                // Covers the paths where LoadTrafficAsync returns early, such as after
                // cancellation, and leaves the loading view in place.
                content.Children.Remove(loading);
                // Cleared only if it still holds this load; Unloaded may already have reset it,
                // and a later Loaded may have started another read that must stay tracked.
                if (request == load) request = null;
            }
        };
        view.Unloaded += (_, _) =>
        {
            // Cancels a running read and frees the slot, so the next Loaded starts a fresh one.
            request?.Cancel();
            request = null;
        };
        return view;
    }

    /// <summary>
    /// Both reads are started before either is awaited, so they run concurrently. Each is wrapped
    /// by ReadUsageAsync, so a failure yields a null value rather than an exception.
    /// </summary>
    private async Task LoadTrafficAsync(StackPanel content, PanelClient client, AccountSession current, CancellationToken token)
    {
        Task<(PanelTrafficQuota? Value, bool Unauthorized)> quotaTask =
            ReadUsageAsync(() => client.TrafficQuotaAsync(current, token));
        Task<(IReadOnlyList<PanelTrafficRecord>? Value, bool Unauthorized)> recordsTask =
            ReadUsageAsync(() => client.TrafficRecordsAsync(current, token));
        var quota = await quotaTask;
        var records = await recordsTask;
        // A cancelled load or a changed session leaves the page untouched, so stale data for
        // another account is never drawn.
        if (token.IsCancellationRequested || session != current) return;

        content.Children.Clear();
        // Either read being rejected as unauthorized shows only the expired-session card, even if
        // the other read succeeded.
        if (quota.Unauthorized || records.Unauthorized)
        {
            content.Children.Add(TrafficState("\uE77B", L("登录已过期", "Your session expired"),
                L("请打开账户页面并重新登录。", "Open My Account and sign in again."),
                TrafficAction("\uE77B", L("打开账户", "Open Account"), () => Navigate("account"), true)));
            return;
        }

        // The Refresh action calls RenderPage; its accessible name is set apart from its visible
        // label.
        var refresh = TrafficAction("\uE72C", L("刷新", "Refresh"), RenderPage);
        AutomationProperties.SetName(refresh, L("刷新流量明细", "Refresh Usage"));
        var monthly = LayoutFactory.Stack(WorkspaceStyle.WorkspaceSectionHeader("\uE9D9", L("套餐流量", "Plan Allowance"), null, refresh));
        // A null quota means the read failed, so a warning notice replaces the three metrics.
        if (quota.Value is { } plan)
        {
            var metrics = new UniformGrid { Columns = 3 };
            metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE9D2", L("已用流量", "Used"), FormatBytes(plan.UsedBytes), false));
            metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE916", L("剩余流量", "Remaining"), FormatBytes(plan.RemainingBytes), true));
            metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE9D9", L("总流量", "Total"), FormatBytes(plan.LimitBytes), false));
            monthly.Children.Add(LayoutFactory.Gap(metrics, 10, -4, -4, -4));
        }
        else
        {
            monthly.Children.Add(LayoutFactory.Gap(TrafficNotice(L("暂时无法读取套餐流量。", "Plan allowance is temporarily unavailable."), true), top: 12));
        }
        content.Children.Add(LayoutFactory.Card(monthly, 20, "SurfaceBrush"));

        var history = LayoutFactory.Stack(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", L("本月流量记录", "This Month’s Traffic"), null));
        // Only a non-empty list builds the table. An empty list shows a muted "no records" note,
        // while null, meaning the read failed, shows a warning.
        if (records.Value is { Count: > 0 } entries)
        {
            string[] names =
            {
                L("日期", "Date"),
                L("上传", "Upload"),
                L("下载", "Download"),
                L("计入流量", "Counted Total")
            };
            // The header row goes in its own tinted card, with a divider before each record row.
            var rowsPanel = LayoutFactory.Stack(LayoutFactory.Card(TrafficRow(names), 0, "SurfaceAltBrush", 9));
            foreach (var row in entries)
            {
                rowsPanel.Children.Add(LayoutFactory.Divider());
                // Dates are converted to local time and printed in the culture's short date form;
                // a null counted value shows a dash. Passing names gives each cell an accessible
                // name.
                rowsPanel.Children.Add(TrafficRow(new[]
                {
                    row.RecordedAt.ToLocalTime().ToString("d", CurrentCulture),
                    FormatBytes(row.UploadedBytes),
                    FormatBytes(row.DownloadedBytes),
                    row.CountedBytes is { } counted ? FormatBytes(counted) : "—"
                }, names));
            }
            history.Children.Add(LayoutFactory.Gap(rowsPanel, top: 12));
        }
        else
        {
            bool unavailable = records.Value is null;
            history.Children.Add(LayoutFactory.Gap(TrafficNotice(unavailable
                ? L("暂时无法读取本月流量记录。", "This month’s records are temporarily unavailable.")
                : L("本月暂无流量记录。", "There are no traffic records for this month."), unavailable), top: 12));
        }
        content.Children.Add(LayoutFactory.Gap(LayoutFactory.Card(history, 20, "SurfaceBrush"), top: 12));
    }

    /// <summary>
    /// With no column names the row is drawn as the header: muted, bold and shorter. In data rows
    /// the fourth cell is bold and accented, and each cell is named "column value", e.g. "Upload
    /// 1.5 GB", so columns needs at least as many entries as values. Only the first cell is
    /// left-aligned.
    /// </summary>
    private static Grid TrafficRow(IReadOnlyList<string> values, IReadOnlyList<string>? columns = null)
    {
        var grid = LayoutFactory.Columns(1.15, 1, 1, 1.15);
        bool header = columns is null;
        grid.MinHeight = header ? 36 : 42;
        for (int i = 0; i < values.Count; i++)
        {
            string brush = header ? "MutedBrush" : i == 3 ? "AccentTextBrush" : "TextBrush";
            var text = LayoutFactory.Text(values[i], header ? 12 : 13, brush, header || i == 3, false);
            text.TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Right;
            if (columns is not null)
                AutomationProperties.SetName(text, columns[i] + " " + values[i]);
            LayoutFactory.Put(grid, LayoutFactory.Gap(text, 6, 10, 10, 6), i);
        }
        return grid;
    }

    /// <summary>
    /// Warning notices use the warning brush; plain ones use the muted brush.
    /// </summary>
    private static Border TrafficNotice(string message, bool warning) => LayoutFactory.Card(
        LayoutFactory.Text(message, 13, warning ? "WarningBrush" : "MutedBrush", false, false), 14, "SurfaceAltBrush", 10);

    private static Border TrafficState(string glyph, string title, string? detail = null, Button? action = null) => LayoutFactory.Card(
        WorkspaceStyle.WorkspaceSectionHeader(glyph, title, detail, action), 20, "SurfaceBrush");

    private static Button TrafficAction(string glyph, string label, Action action, bool primary = false)
    {
        var button = LayoutFactory.Button(WorkspaceStyle.WorkspaceActionLabel(glyph, label), action, primary ? "PrimaryButton" : null, label);
        button.MinHeight = 36;
        return button;
    }

    /// <summary>
    /// Turns the read's outcome into a tuple: UnauthorizedAccessException gives (null, true) and
    /// any other exception, cancellation included, gives (null, false). One failed read therefore
    /// can't abort the other, and the caller checks its token itself.
    /// </summary>
    private static async Task<(T? Value, bool Unauthorized)> ReadUsageAsync<T>(Func<Task<T>> read)
        where T : class
    {
        try
        {
            return (await read(), false);
        }
        catch (UnauthorizedAccessException)
        {
            return (null, true);
        }
        catch
        {
            return (null, false);
        }
    }

    /// <summary>
    /// Builds three cards: appearance and language, the local proxy port with its status line and
    /// restore button, and the installed version with an update check.
    /// </summary>
    private FrameworkElement BuildSettings()
    {
        // Holds the port box, its status text and the restore button for the handlers wired below.
        var state = new SettingsPageState { Window = this };
        var theme = LayoutFactory.Row(
            ThemeButton("mint", "#254D3B", L("淡绿", "Mint")),
            LayoutFactory.Gap(ThemeButton("blue", "#25557D", L("浅蓝", "Blue")), left: 7),
            LayoutFactory.Gap(ThemeButton("violet", "#573D7D", L("浅紫", "Violet")), left: 7)
        );
        var language = LayoutFactory.Row(
            LanguageButton("zh-Hans", "简体中文"),
            LayoutFactory.Gap(LanguageButton("en", "English"), left: 7)
        );
        var displayOptions = LayoutFactory.Stack(
            SettingsRow(L("主题颜色", "Theme Color"), theme),
            LayoutFactory.Gap(LayoutFactory.Divider(), top: 10, bottom: 10),
            SettingsRow(L("语言", "Language"), language)
        );
        var display = LayoutFactory.Card(LayoutFactory.Stack(
            WorkspaceStyle.WorkspaceSectionHeader("\uE790", L("外观与语言", "Appearance and Language"), null),
            LayoutFactory.Gap(LayoutFactory.Card(displayOptions, 14, "SurfaceAltBrush", 11), top: 14)
        ), 20, "SurfaceBrush");

        // A saved port is written with invariant formatting; a null port leaves the box blank,
        // which stands for an automatic port.
        state.port = new TextBox { Text = preferences.ProxyPort?.ToString(CultureInfo.InvariantCulture) ?? "", Width = 121, ToolTip = L("留空时自动分配", "Leave blank for automatic") };
        AutomationProperties.SetName(state.port, L("本地代理端口", "Local Proxy Port"));
        state.portStatus = LayoutFactory.Text("", 12, "AccentBrush", false, false);
        AutomationProperties.SetLiveSetting(state.portStatus, AutomationLiveSetting.Polite);
        // Hidden until SetSettingsStatus first writes to it.
        state.portStatus.Visibility = Visibility.Collapsed;
        var save = L("保存", "Save");
        var saveButton = LayoutFactory.Button(WorkspaceStyle.WorkspaceActionLabel("\uE74E", save), state.SavePort, null, save);
        // Keys pressed in the port box go to the holder's handler, next to the Save button's
        // SavePort.
        state.port.KeyDown += state.OnPortKeyDown;
        var proxyOptions = LayoutFactory.Stack(
            SettingsRow(L("本地代理端口", "Local Proxy Port"),
                LayoutFactory.Row(state.port, LayoutFactory.Gap(saveButton, left: 8)),
                L("留空会自动分配端口。手动端口范围为 1–65535，更改在下次连接时生效。", "Leave blank for an automatic port. Enter 1–65535 to set a port for the next connection.")),
            LayoutFactory.Gap(state.portStatus, top: 8)
        );
        // Created with an empty label; UpdateRestoreButton runs on the holder before this method
        // returns.
        state.restore = LayoutFactory.Button("", state.RunRestoreAsync, null);
        state.restore.HorizontalAlignment = HorizontalAlignment.Left;
        var proxySettings = LayoutFactory.Card(LayoutFactory.Stack(
            WorkspaceStyle.WorkspaceSectionHeader("\uE774", L("代理设置", "Proxy Settings"), null),
            LayoutFactory.Gap(LayoutFactory.Card(proxyOptions, 14, "SurfaceAltBrush", 11), top: 14),
            LayoutFactory.Gap(state.restore, top: 12)
        ), 20, "SurfaceBrush");

        var checkLabel = L("检查更新", "Check for Updates");
        // The update button is wired to the holder's RunUpdateCheckAsync.
        var checkButton = LayoutFactory.Button(WorkspaceStyle.WorkspaceActionLabel("\uE72C", checkLabel), state.RunUpdateCheckAsync, null, checkLabel);
        var versionValue = LayoutFactory.Text(brand.Version, 14, "AccentTextBrush");
        var about = LayoutFactory.Card(LayoutFactory.Stack(
            WorkspaceStyle.WorkspaceSectionHeader("\uE777", L("软件更新", "Software Updates"), null, checkButton),
            LayoutFactory.Gap(LayoutFactory.Card(SettingsRow(L("当前版本", "Installed Version"), versionValue), 14, "SurfaceAltBrush", 11), top: 14)
        ), 20, "SurfaceBrush");
        // Published so other code can refresh this page's status, then called once to set up the
        // restore button now.
        refreshSettingsStatus = state.UpdateRestoreButton;
        refreshSettingsStatus();
        return LayoutFactory.Scroll(LayoutFactory.Stack(display, LayoutFactory.Gap(proxySettings, top: 12), LayoutFactory.Gap(about, top: 12, bottom: 8)));
    }

    /// <summary>
    /// Skips identical text unless announceAgain is set, which lets a repeated message, such as the
    /// same error twice, be spoken again. It also makes a collapsed status visible, and raises
    /// LiveRegionChanged only when some listener exists, so no automation peer is made for nothing.
    /// </summary>
    private static void SetSettingsStatus(
        TextBlock status,
        string text,
        bool announceAgain = false)
    {
        if (status.Text == text && !announceAgain) return;
        status.Text = text;
        status.Visibility = Visibility.Visible;
        if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            UIElementAutomationPeer.CreatePeerForElement(status)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
