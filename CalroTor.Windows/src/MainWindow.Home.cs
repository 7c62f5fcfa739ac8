/*
 * Builds the home page of the main window and keeps its live figures current. BuildHero makes the
 * status card with the node button and the power button from BuildPowerButton. BuildQuickNodes,
 * BuildModes and BuildLiveNetwork add node switching, a routing-mode choice and traffic read-outs.
 * Each builder reads connection state once, so its visuals show the moment it ran; UpdateHomeRates
 * later rewrites only the text blocks stored in homeDetail, uploadRate, downloadRate and
 * sessionClock. Clicks go through ToggleConnectionAsync, ChooseNodeAsync or ChooseModeAsync, and
 * RunConnectionAsync turns unexpected failures into a retry message.
 */
namespace CalroTor.Windows;
using CalroTor.Core.Connection;
using CalroTor.Windows.Platform;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns the hero card: a star column holding status, title, detail and node button, and a
    /// fixed 190-wide column for the power button. homeDetail is kept in a field so UpdateHomeRates
    /// can refresh it without rebuilding the card.
    /// </summary>
    private System.Windows.Controls.Border BuildHero()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190d) });
        var status = LayoutFactory.Row(LayoutFactory.Dot(MarkerBrush, 7d), LayoutFactory.Gap(LayoutFactory.Text(L("连接状态", "Connection Status"), 12d, "AccentBrush", true), left: 7d));
        var title = LayoutFactory.Text(ConnectionTitle, 43d, "TextBrush", true);
        // Marks the large title as a level-2 heading so screen readers can jump to it.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level2);
        homeDetail = LayoutFactory.Text(ConnectionDetail, 13d, "MutedBrush");
        var selected = connection.SelectedNode;
        // With no selected node the name falls back to a placeholder, and the subtitle invites the
        // user to view nodes instead of naming the current one.
        var nodeName = selected?.Name ?? L("暂无节点", "No node selected");
        var nodeSub = selected is null ? L("查看节点线路", "View nodes") : L("当前代理线路", "Current proxy node");
        var summary = LayoutFactory.Stack(LayoutFactory.Text(nodeName, 14d, "TextBrush", true, true), LayoutFactory.Gap(LayoutFactory.Text(nodeSub, 11d, "MutedBrush"), top: 3d));
        var currentNode = new Grid();
        currentNode.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        currentNode.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        currentNode.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
        LayoutFactory.Put(currentNode, NodeGlyph(selected, 37d), 0);
        LayoutFactory.Put(currentNode, LayoutFactory.Gap(summary, left: 10d, right: 7d), 1);
        var badge = SelectedNodeBadge();
        // The badge is compared with the localized timeout text to pick the warning brush. An
        // empty badge (no latency measured) or the online text keeps the accent brush, so this
        // test depends on SelectedNodeBadge using the same L pair.
        var nodeStatus = LayoutFactory.Row(LayoutFactory.Text(badge, 11d, badge == L("超时", "Timeout") ? "WarningBrush" : "AccentBrush", true),
                             LayoutFactory.Gap(LayoutFactory.Icon("\uE76C", 11d, "AccentBrush"), left: 8d));
        LayoutFactory.Put(currentNode, nodeStatus, 2);
        // The accessible name joins the node name and the action, so assistive tools announce both
        // while the tooltip shows only the name.
        var nodeButton = LayoutFactory.Button(currentNode, () => ShowNodes(), null, nodeName + " · " + L("查看节点线路", "View nodes"));
        nodeButton.ToolTip = nodeName;
        nodeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        nodeButton.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        nodeButton.MinHeight = 58d;
        nodeButton.Width = 340d;
        var left = LayoutFactory.Stack(status, LayoutFactory.Gap(title, top: 8d), LayoutFactory.Gap(homeDetail, top: 5d), LayoutFactory.Gap(nodeButton, top: 17d));
        left.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        left.Margin = new Thickness(0d, 0d, 12d, 0d);
        LayoutFactory.Put(grid, left, 0);
        LayoutFactory.Put(grid, BuildPowerButton(), 1);
        var card = LayoutFactory.Card(grid, 24d, "HeroBrush", 19d);
        card.MinHeight = 260d;
        return card;
    }

    /// <summary>
    /// Builds the round power button from connection.State. isOn is true for every state other than
    /// Idle, including Connecting and Failed, so the inner ring fills with the accent, or the
    /// warning brush for Failed, and the icon turns white.
    /// </summary>
    private System.Windows.Controls.Button BuildPowerButton()
    {
        var isOn = connection.State != ConnectionState.Idle;
        var accent = connection.State == ConnectionState.Failed ? "WarningBrush" : "AccentBrush";
        // When Idle, the glyph follows the same order as ToggleConnectionAsync: missing panel
        // first, then missing session, then no selected node. Failed shares its glyph with the
        // missing-panel case, and the last arm covers the other states.
        var actionGlyph = connection.State switch
        {
            ConnectionState.Connecting => "\uE711",
            ConnectionState.Failed => "\uE72C",
            _ when panel is null && connection.State == ConnectionState.Idle => "\uE72C",
            _ when session is null && connection.State == ConnectionState.Idle => "\uE77B",
            _ when connection.SelectedNode is null && connection.State == ConnectionState.Idle => "\uE8FD",
            _ => "\uE7E8"
        };
        // Three rings of 172, 142 and 111 share one grid cell, so they stack centered on top of
        // each other.
        var root = new Grid { Width = 172d, Height = 172d, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        root.Children.Add(Ring(172, "SurfaceBrush", .32, accent, .2));
        root.Children.Add(Ring(142, "AccentSoftBrush", .86, accent, .23));
        var core = Ring(111, isOn ? accent : "SurfaceBrush", 1d, accent, .2);
        core.Effect = new DropShadowEffect { BlurRadius = 20d, Opacity = .14, ShadowDepth = 5d, Direction = 270d };
        root.Children.Add(core);
        var icon = LayoutFactory.Icon(actionGlyph, 34d, accent);
        if (isOn) icon.Foreground = Brushes.White;
        icon.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        // While disconnecting, an indeterminate progress bar takes the icon's place, and the
        // enable rule below disables the button.
        if (connection.State == ConnectionState.Disconnecting)
        {
            root.Children.Add(new System.Windows.Controls.ProgressBar { Width = 49d, Height = 4d, IsIndeterminate = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Foreground = Brushes.White });
        }
        else root.Children.Add(icon);
        var text = LayoutFactory.Gap(LayoutFactory.Text(ConnectionAction, 13d, accent, true), top: 7d);
        text.TextAlignment = System.Windows.TextAlignment.Center;
        var stack = LayoutFactory.Stack(root, text);
        var button = LayoutFactory.Button(
            stack,
            async () => await ToggleConnectionAsync(),
            "FlatButton",
            ConnectionAction);
        button.BorderThickness = new Thickness(0d);
        button.Padding = new Thickness(1d);
        // Disabled during an update handoff and while disconnecting. Any other non-Idle state
        // stays clickable, so a connection in progress can be toggled. When Idle, configuration
        // must not be loading, and if a session restore is running a session must already exist.
        // Example: Idle, not loading, restoringSession true, session null gives a disabled button.
        button.IsEnabled = !updateHandoffPending
            && connection.State is not ConnectionState.Disconnecting
            && (connection.State is not ConnectionState.Idle
                || (!LoadingConfiguration && (!restoringSession || session is not null)));
        button.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        return button;
    }

    /// <summary>
    /// Stacks a filled ellipse under a 1-wide outline, sized size by size. Brushes are bound by
    /// resource key, so theme changes apply without rebuilding. Each ellipse has its own opacity,
    /// which dims fill and outline separately.
    /// </summary>
    private static Grid Ring(int size, string fill, double fillOpacity, string stroke, double strokeOpacity)
    {
        var grid = new Grid { Width = size, Height = size, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        var background = new Ellipse { Opacity = fillOpacity };
        background.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, fill);
        var border = new Ellipse { StrokeThickness = 1d, Opacity = strokeOpacity };
        border.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, stroke);
        grid.Children.Add(background);
        grid.Children.Add(border);
        return grid;
    }

    /// <summary>
    /// Acts on the power button. Re-checks state at click time, because the button's look was fixed
    /// when it was built.
    /// </summary>
    private async Task ToggleConnectionAsync()
    {
        if (quitting || updateHandoffPending) return;
        // When Idle, each missing prerequisite is handled in turn, stopping at the first: refresh
        // configuration, then open the account page, then show the node list. Only when all pass
        // does it toggle.
        if (connection.State == ConnectionState.Idle && panel is null)
        {
            await RefreshConfigurationAsync();
            return;
        }
        if (connection.State == ConnectionState.Idle && session is null)
        {
            Navigate("account");
            return;
        }

        // Also opens the node list while nodes are still loading, so a connection never starts
        // from a list being replaced. Any non-Idle state skips these checks and toggles at once,
        // using the preferred proxy port.
        if (connection.State == ConnectionState.Idle && (connection.SelectedNode is null || nodesLoading))
        {
            ShowNodes();
            return;
        }

        await RunConnectionAsync(() => connection.ToggleAsync(preferences.ProxyPort));
    }

    /// <summary>
    /// Runs a connection operation so the UI handler never throws: cancellation is ignored, and any
    /// other exception shows a retry message. The quitting and handoff guard is repeated because
    /// ChooseModeAsync calls this directly.
    /// </summary>
    private async Task RunConnectionAsync(Func<Task> action)
    {
        if (quitting || updateHandoffPending) return;
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            ShowFeedback(L("操作未完成，请重试。", "Couldn't complete the operation. Try again."), true);
        }
    }

    /// <summary>
    /// Builds the quick-switch card: a header with an All Nodes button, then one button per
    /// QuickNodes entry, or a muted note when the list is empty.
    /// </summary>
    private System.Windows.Controls.Border BuildQuickNodes()
    {
        var all = LayoutFactory.Button(LayoutFactory.LabeledIcon("\uE72A", L("全部节点", "All Nodes"), "TextBrush"), () => ShowNodes(), "FlatButton", L("全部节点", "All Nodes"));
        all.MinHeight = 25d;
        all.Padding = new Thickness(6d, 1d, 6d, 1d);
        var head = new DockPanel();
        // The All Nodes button is docked right and added before the title, so the title, as the
        // last child, fills the rest of the header.
        DockPanel.SetDock(all, System.Windows.Controls.Dock.Right);
        head.Children.Add(all);
        head.Children.Add(LayoutFactory.Text(L("快速切换", "Quick Switch"), 15d, "TextBrush", true));

        var nodes = QuickNodes();
        if (nodes.Length == 0)
        {
            return LayoutFactory.Card(LayoutFactory.Stack(head, LayoutFactory.Gap(LayoutFactory.Text(L("暂无可快速切换的线路。", "No nodes available for quick switching."), 13d, "MutedBrush"), top: 10d)), 16d, "SurfaceBrush", 16d);
        }

        var grid = LayoutFactory.Columns(1d, 1d, 1d);
        for (var index = 0; index < nodes.Length; index++)
        {
            var node = nodes[index];
            // Compares by Id, so when no node is selected every entry is unselected.
            var selected = node.Id == connection.SelectedNode?.Id;
            var dock = new DockPanel();
            var flag = LayoutFactory.Gap(NodeGlyph(node, 27d), right: 8d);
            dock.Children.Add(flag);
            // The check mark is docked right before the name is added, so the name, as the last
            // child, fills the space between flag and check.
            if (selected)
            {
                var check = LayoutFactory.Icon("\uE73E", 13d, "AccentBrush");
                DockPanel.SetDock(check, System.Windows.Controls.Dock.Right);
                dock.Children.Add(LayoutFactory.Gap(check, left: 4d));
            }
            dock.Children.Add(LayoutFactory.Text(node.Name, 12d, "TextBrush", false, true));
            // node is declared inside the loop, so each lambda captures its own node. The click
            // starts ChooseNodeAsync without awaiting it.
            var button = LayoutFactory.Button(dock, () => _ = ChooseNodeAsync(node), null, node.Name);
            button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
            button.Padding = new Thickness(8d, 4d, 8d, 4d);
            button.MinHeight = 43d;
            // CanSelectNode is read once here; the buttons do not update if it changes until the
            // card is rebuilt.
            button.IsEnabled = CanSelectNode;
            button.ToolTip = node.Name;
            button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, selected ? "AccentSoftBrush" : "SurfaceAltBrush");
            if (selected) AutomationProperties.SetItemStatus(button, L("当前节点", "Current node"));
            // Puts each node in the column matching its index. An 8-wide gap follows every button
            // except the last, so the row ends flush with the card.
            LayoutFactory.Put(grid, LayoutFactory.Gap(button, right: index == nodes.Length - 1 ? 0 : 8), index);
        }
        return LayoutFactory.Card(LayoutFactory.Stack(head, LayoutFactory.Gap(grid, top: 10d)), 16d, "SurfaceBrush", 16d);
    }

    /// <summary>
    /// Builds the routing-mode card from two ModeOption buttons with a 4-wide margin on each side
    /// of the gap between them.
    /// </summary>
    private System.Windows.Controls.Border BuildModes()
    {
        var grid = LayoutFactory.Columns(1d, 1d);
        var smart = ModeOption(RouteMode.Smart, "\uE968", L("智能分流", "Smart Routing"), L("仅代理国外流量", "System proxy routes by rules"));
        var global = ModeOption(RouteMode.Global, "\uE774", L("全局模式", "Global Mode"), L("代理全部流量，需管理员权限", "TUN routing requires administrator access"));
        LayoutFactory.Put(grid, LayoutFactory.Gap(smart, right: 4d), 0);
        LayoutFactory.Put(grid, LayoutFactory.Gap(global, left: 4d), 1);
        return LayoutFactory.Card(LayoutFactory.Stack(
            LayoutFactory.Text(L("连接模式", "Routing Mode"), 15d, "TextBrush", true),
            LayoutFactory.Gap(grid, top: 11d)), 16d, "SurfaceBrush", 16d);
    }

    /// <summary>
    /// An option is selected when connection.Mode equals mode. Selection changes the marker glyph,
    /// the background brush and the automation item status. Like the quick-node buttons, it is
    /// enabled by CanSelectNode.
    /// </summary>
    private System.Windows.Controls.Button ModeOption(RouteMode mode, string glyph, string label, string subtitle)
    {
        var selected = connection.Mode == mode;
        var dock = new DockPanel();
        dock.Children.Add(LayoutFactory.Gap(LayoutFactory.Icon(glyph, 16d, "AccentBrush"), right: 7d));
        var marker = LayoutFactory.Icon(selected ? "\uE915" : "\uECCA", 12d, "AccentBrush");
        DockPanel.SetDock(marker, System.Windows.Controls.Dock.Right);
        dock.Children.Add(LayoutFactory.Gap(marker, left: 4d));
        dock.Children.Add(LayoutFactory.Stack(LayoutFactory.Text(label, 12d, "TextBrush", true, true), LayoutFactory.Gap(LayoutFactory.Text(subtitle, 10d, "MutedBrush"), top: 3d)));
        var button = LayoutFactory.Button(dock, async () => await ChooseModeAsync(mode), null, label);
        button.ToolTip = subtitle;
        button.MinHeight = 58d;
        button.Padding = new Thickness(8d, 4d, 8d, 4d);
        button.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        button.IsEnabled = CanSelectNode;
        button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, selected ? "AccentSoftBrush" : "SurfaceAltBrush");
        if (selected) AutomationProperties.SetItemStatus(button, L("当前模式", "Current mode"));
        return button;
    }

    /// <summary>
    /// Re-checks CanSelectNode at click time, because IsEnabled was fixed when the button was
    /// built.
    /// </summary>
    private Task ChooseModeAsync(RouteMode mode)
    {
        if (!CanSelectNode) return Task.CompletedTask;
        return RunConnectionAsync(() => connection.SetModeAsync(mode));
    }

    /// <summary>
    /// The three value blocks start empty and are stored in fields for UpdateHomeRates to fill. The
    /// third column is weighted 1.08 so the session time gets slightly more width.
    /// </summary>
    private System.Windows.Controls.Border BuildLiveNetwork()
    {
        uploadRate = LayoutFactory.Text("", 17d, "TextBrush", true, true);
        downloadRate = LayoutFactory.Text("", 17d, "TextBrush", true, true);
        sessionClock = LayoutFactory.Text("", 17d, "TextBrush", true, true);
        var row = LayoutFactory.Columns(1d, 1d, 1.08d);
        LayoutFactory.Put(row, Metric(L("实时上传", "Upload"), uploadRate), 0);
        LayoutFactory.Put(row, Metric(L("实时下载", "Download"), downloadRate), 1);
        LayoutFactory.Put(row, Metric(L("本次连接时长", "Session time"), sessionClock), 2);
        return LayoutFactory.Card(LayoutFactory.Stack(LayoutFactory.Text(L("实时网络", "Live Network"), 15d, "TextBrush", true), LayoutFactory.Gap(LayoutFactory.Card(row, 0d, "SurfaceAltBrush", 10d), top: 11d)), 16d, "SurfaceBrush", 16d);
    }

    private static System.Windows.Controls.Border Metric(string label, TextBlock value)
    {
        var stack = LayoutFactory.Stack(LayoutFactory.Text(label, 11d, "MutedBrush", false, true), LayoutFactory.Gap(value, top: 3d));
        stack.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        return new System.Windows.Controls.Border { Child = stack, Padding = new Thickness(9d, 5d, 8d, 5d), MinHeight = 56d };
    }

    private void UpdateHomeRates()
    {
        // Returns unless the overview page is shown and the window is visible. The sessionClock
        // null check also covers uploadRate and downloadRate, because BuildLiveNetwork assigns all
        // three together, hence the null-forgiving operators.
        if (page != "overview" || sessionClock is null || !IsVisible) return;
        // Traffic is read only when Connected; in every other state both rates show 0 B/s.
        var traffic = connection.State == ConnectionState.Connected ? connection.Traffic : null;
        uploadRate!.Text = FormatBytes(traffic?.UploadBytesPerSecond ?? 0L, true);
        downloadRate!.Text = FormatBytes(traffic?.DownloadBytesPerSecond ?? 0L, true);
        sessionClock.Text = Elapsed();
        if (homeDetail is not null) homeDetail.Text = ConnectionDetail;
    }

    /// <summary>
    /// Returns an empty badge when no node is selected or no latency entry exists for it. A null
    /// latency value means a timeout; any other value means online.
    /// </summary>
    private string SelectedNodeBadge()
    {
        var selected = connection.SelectedNode;
        if (selected is null || !connection.Latencies.TryGetValue(selected.Id, out var latency)) return "";
        return latency is null ? L("超时", "Timeout") : L("在线", "Online");
    }

    private string Elapsed()
    {
        // Shows zero unless connected with a start time. A start time in the future is clamped to
        // zero seconds.
        if (connection.ConnectedAt is not { } start || connection.State != ConnectionState.Connected) return "00:00:00";
        var seconds = (long)Math.Max(0d, (DateTimeOffset.UtcNow - start).TotalSeconds);
        // Hours are not wrapped: 3725 s gives 01:02:05 and 360000 s gives 100:00:00, because 00
        // sets only a minimum of two digits.
        return FormattableString.Invariant($"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}");
    }

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the unit reaches EB; negative input is
    /// clamped to 0. With rate set, "/s" is appended.
    /// </summary>
    private string FormatBytes(long bytes, bool rate = false)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
        double value = Math.Max(0L, bytes);
        int unit = 0;
        while (value >= 1024d && unit < units.Length - 1)
        {
            value /= 1024d;
            unit++;
        }
        // Truncates to one decimal instead of rounding: 1536 gives 1.5 KB, 2047 gives 1.9 KB, 1023
        // gives 1023 B. The decimal separator follows CurrentCulture.
        var rounded = (Math.Floor(value * 10d) / 10d).ToString("0.#", CurrentCulture);
        return rate ? rounded + " " + units[unit] + "/s" : rounded + " " + units[unit];
    }

    private FrameworkElement NodeGlyph(ProxyNode? node, double size)
    {
        // Uses a flag icon at 63% of size when the node has a FlagCode, otherwise a generic icon
        // at 46%. With size 37 the flag is about 23.3 wide. The icon sits centered in a square
        // card whose last argument scales at 0.24 of size.
        FrameworkElement glyph = node?.FlagCode is { } flag
            ? FlagIcon.Create(flag, size * .63)
            : LayoutFactory.Icon("\uE774", size * .46, "AccentBrush");
        var card = LayoutFactory.Card(glyph, 0d, "AccentSoftBrush", size * .24);
        card.Width = size;
        card.Height = size;
        glyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        glyph.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        return card;
    }

    /// <summary>
    /// Three messages that name the app are rebuilt in both languages using brand.DisplayName.
    /// Other messages pass through unchanged in English; in Chinese, exact matches are mapped
    /// first, then patterns. Slice offsets equal prefix lengths: 13 for "Connected to ", 12 for
    /// "Switched to ", 37 for the latency-test prefix. The latency case translates its remainder
    /// recursively. Counts ending in " timed out" have " online" and " timed out" replaced, so "3
    /// online, 2 timed out" becomes "3 个在线, 2 个超时". Unknown text is returned as is.
    /// </summary>
    private string TranslateConnectionMessage(string message) => message switch
    {
        "Another CalroTor session is already using the Windows tunnel." =>
            L("另一客户端会话正在使用 Windows 隧道。",
              "Another client session is already using the Windows tunnel."),
        "Install CalroTor before running its proxy component with administrator permission." =>
            L("请安装 " + brand.DisplayName + " 后以管理员权限运行网络组件。",
              "Install " + brand.DisplayName + " before running its proxy component with administrator permission."),
        "Could not restore the previous Windows proxy settings. Try again in CalroTor." =>
            L("无法恢复原有系统代理，请在 " + brand.DisplayName + " 中重试。",
              "Could not restore the previous Windows proxy settings. Try again in " + brand.DisplayName + "."),
        _ => English ? message : message switch
        {
            "Preparing connection…" => "正在准备连接…",
            "Connection canceled" => "已取消连接。",
            "Disconnecting…" => "正在断开连接…",
            "Disconnected" => "已断开连接。",
            "Restoring system proxy…" => "正在恢复系统代理…",
            "System proxy restored" => "已恢复原有系统代理。",
            "Restoring network settings…" => "正在恢复网络设置…",
            "Network settings restored" => "已恢复网络设置。",
            "Global mode requires administrator permissions." => "全局模式需要管理员权限。",
            "Global tunnel mode requires Windows administrator permission." => "全局 TUN 模式需要 Windows 管理员权限。",
            "Administrator approval was canceled." => "已取消管理员授权。",
            "The selected node cannot be used in Windows Global mode." => "当前线路无法用于 Windows 全局模式，请选择其他线路。",
            "The Windows tunnel stopped. Reconnect to continue." => "Windows 隧道已停止，请重新连接。",
            "Could not start the Windows tunnel. Check the network adapter and try again." => "无法启动 Windows 隧道，请检查网络适配器后重试。",
            "Windows tunnel routes could not be removed. Try disconnecting again." => "无法移除 Windows 隧道路由，请重试断开。",
            "Switching nodes…" => "正在切换节点…",
            "Switching connection mode…" => "正在切换连接模式…",
            "Connection mode switched" => "已切换连接模式。",
            "Testing node latency…" => "正在测试节点延迟…",
            "No nodes are available. Refresh the subscription and try again." or "No nodes to test. Refresh the subscription and try again." => "暂无可用节点，请刷新线路后重试。",
            "The proxy component is unavailable. Reinstall the app." => "找不到 Mihomo 核心，请重新安装客户端及网络组件。",
            "Could not start the proxy service." => "无法启动代理服务。",
            "Could not open the local proxy port." => "无法打开本地代理端口，请检查代理设置。",
            "The proxy service is not responding. Try again later." => "代理服务未响应，请稍后重试。",
            "Could not activate the selected node. Try another node." => "无法启用所选节点，请切换线路。",
            "The selected node did not pass the connectivity check." => "所选节点未通过连通性检测。",
            "Could not switch connection mode. The selected node did not pass the connectivity check. Previous mode restored." => "切换连接模式失败。所选节点未通过连通性检测，已恢复原连接模式。",
            "Could not switch connection mode. The selected node cannot be used in Windows Global mode. Previous mode restored." => "当前线路无法用于 Windows 全局模式，已恢复原连接模式。",
            "The proxy service stopped. Reconnect to continue." => "代理服务已停止，请重新连接。",
            "Could not apply the Windows proxy settings." => "无法应用 Windows 系统代理设置。",
            "The Windows proxy settings changed. Reconnect to continue." => "Windows 代理设置已变更，请重新连接。",
            "Windows policy manages the proxy for this computer." => "此计算机的代理由 Windows 策略管理。",
            { } value when value.StartsWith("Connected to ", StringComparison.Ordinal) => "已连接 " + value[13..],
            { } value when value.StartsWith("Switched to ", StringComparison.Ordinal) => "已切换至 " + value[12..],
            { } value when value.StartsWith("Could not complete the latency test. ", StringComparison.Ordinal) =>
                "延迟测试未完成。" + TranslateConnectionMessage(value[37..]),
            { } value when value.StartsWith("No valid probe response for ", StringComparison.Ordinal) => "所有已测节点均未通过连通性检测。",
            { } value when value.EndsWith(" timed out", StringComparison.Ordinal) => value.Replace(" online", " 个在线", StringComparison.Ordinal).Replace(" timed out", " 个超时", StringComparison.Ordinal),
            _ => message
        }
    };

}
