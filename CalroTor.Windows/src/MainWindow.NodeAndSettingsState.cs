/*
 * Holds the state objects that MainWindow's node dialog, node rows and settings controls attach
 * their handlers to. NodeDialogState rebuilds the node list from the connection's nodes each time
 * UpdateControls runs. During a latency test it keeps rows in a frozen order; afterwards it sorts
 * them by cached delay. Rows are rebuilt only when a composite key of the visible state changes;
 * otherwise their latency is refreshed in place. NodeRowState forwards a row click to the
 * connection's node selection, and SettingsPageState validates and saves the proxy port and shows a
 * restore or cleanup button while the connection is faulted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CalroTor.Core.Connection;

namespace CalroTor.Windows;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Fields initialised with null! must be assigned before any handler runs, because the methods
    /// dereference them without checks.
    /// </summary>
    private sealed class NodeDialogState
    {
        public Window dialog = null!;
        public MainWindow Owner = null!;
        public string? lastConnectionStatus;
        public Border filter = null!;
        public Button refresh = null!;
        public Button test = null!;
        public TextBlock status = null!;
        public Border notice = null!;
        /// <summary>
        /// The order shown by the last UpdateControls call, reused as the baseline when a latency
        /// test starts.
        /// </summary>
        public ProxyNode[] previousOrder = [];
        /// <summary>
        /// Maps node id to a rank that stays fixed for a whole test; it is null outside a test, so
        /// the next test captures a fresh baseline.
        /// </summary>
        public Dictionary<string, int>? orderDuringTest;
        public TextBox search = null!;
        /// <summary>
        /// Together with previousSource, this decides whether existing rows can be updated in place
        /// instead of rebuilt.
        /// </summary>
        public string? lastKey;
        public IReadOnlyList<ProxyNode>? previousSource;
        /// <summary>
        /// Index-aligned with the visible nodes of the last rebuild, or empty when a message is
        /// shown instead of a list.
        /// </summary>
        public NodeRow[] rows = [];
        public ContentControl host = null!;
        public ScrollViewer? listScroll;

        internal void OnDialogKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key != Key.Escape) return;
            args.Handled = true;
            dialog.Close();
        }

        internal async void StartLoadNodes()
        {
            await Owner.LoadNodesAsync(true, false);
        }

        internal async void StartLatencyTest()
        {
            // The connection's test method is handed to RunConnectionAsync as a delegate rather
            // than called directly.
            await Owner.RunConnectionAsync(Owner.connection.TestLatencyAsync);
        }

        internal void NavigateAndClose(string destination)
        {
            dialog.Close();
            Owner.Navigate(destination);
        }

        internal void UpdateControls()
        {
            bool configured = Owner.panel is not null;
            bool connected = configured && Owner.session is not null;
            var source = Owner.connection.Nodes;
            if (!ReferenceEquals(lastConnectionStatus, Owner.connection.StatusMessage))
            {
                lastConnectionStatus = Owner.connection.StatusMessage;
            }
            filter.Visibility = connected ? Visibility.Visible : Visibility.Collapsed;
            // Refreshing needs a signed-in session, no load or test in progress, and a
            // Disconnected connection state.
            refresh.IsEnabled = connected && !Owner.nodesLoading && !Owner.connection.IsTesting && Owner.connection.State == ConnectionState.Disconnected;
            test.IsEnabled = connected && !Owner.nodesLoading && !Owner.connection.IsTesting && Owner.CanSelectNode && source.Count > 0;
            // N0 adds group separators in the current culture, e.g. 1234 of 2000 reads "1,234 /
            // 2,000" under en-US.
            string tested = $"{Owner.connection.LatencyTestsCompleted:N0} / {source.Count:N0}";
            // The status line follows a fixed priority: loading, then testing progress, then any
            // node notice, then the translated connection status when connected, else empty.
            status.Text = Owner.nodesLoading
                ? Owner.L("正在读取订阅节点…", "Loading subscription nodes…")
                : Owner.connection.IsTesting
                    ? Owner.L("正在测试节点延迟… " + tested, "Testing node latency… " + tested)
                    : Owner.nodeNotice ?? (connected && lastConnectionStatus is not null
                        ? Owner.TranslateConnectionMessage(lastConnectionStatus)
                        : "");
            notice.Visibility = status.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

            ProxyNode[] nodes;
            if (Owner.connection.IsTesting)
            {
                // If nothing has been shown yet, the baseline falls back to a delay sort with
                // unknown delays last.
                IEnumerable<ProxyNode> baseline = previousOrder.Length == 0
                    ? source.OrderBy(GetNodeDelay)
                    : previousOrder.AsEnumerable();
                // The ??= captures the ranks only once per test, so later calls keep them. For
                // example, with a baseline of B, A, C, node A stays second even if its measured
                // delay becomes the lowest.
                orderDuringTest ??= baseline
                    .Select((node, index) => (node.Id, index))
                    .ToDictionary(pair => pair.Id, pair => pair.index);
                // Nodes missing from the captured map rank int.MaxValue and go last; OrderBy is
                // stable, so ties keep source order.
                nodes = source.OrderBy(GetTestOrder).ToArray();
            }
            else
            {
                orderDuringTest = null;
                // Once no test is running, the list is sorted by cached delay, and nodes without
                // one sort last.
                nodes = source.OrderBy(GetCachedDelay).ToArray();
            }
            previousOrder = nodes;
            string term = search.Text.Trim();
            // An empty search term keeps every node.
            var visible = nodes.Where(node => term.Length == 0 || Owner.MatchesNode(node, term)).ToArray();
            // The key joins the view-affecting state with a record separator and the visible ids
            // with a unit separator, so any change to them forces a rebuild.
            string key = string.Join(
                '\u001E',
                configured,
                connected,
                configured ? "" : Owner.ConfigurationUnavailableDetail,
                Owner.nodesLoading,
                Owner.CanSelectNode,
                Owner.connection.SelectedNode?.Id,
                term,
                Owner.nodeNotice,
                string.Join('\u001F', visible.Select(node => node.Id)));
            // An equal key means the same visible ids in the same order from the same list
            // instance, so rows[index] still matches visible[index]. When rows is empty because a
            // message is showing, the loop does nothing.
            if (key == lastKey && ReferenceEquals(source, previousSource))
            {
                for (int index = 0; index < rows.Length; index++)
                    Owner.UpdateNodeRowLatency(rows[index], visible[index]);
                return;
            }
            lastKey = key;
            previousSource = source;
            // Rows are cleared before the message branches, so a later in-place pass cannot touch
            // rows that are no longer shown.
            rows = [];

            if (!configured)
            {
                host.Content = Owner.Message(Owner.L("服务配置未就绪", "Service Configuration Unavailable"), Owner.ConfigurationUnavailableDetail, LayoutFactory.Button(Owner.L("重新加载配置", "Reload Configuration"), ReloadConfiguration), "\uE774");
                return;
            }
            if (!connected)
            {
                host.Content = Owner.Message(Owner.L("登录后查看节点", "Sign in to view nodes"), Owner.L("可用线路取决于当前套餐。", "Available nodes depend on your plan."),
                    LayoutFactory.Button(Owner.L("登录账户", "Sign In"), NavigateToAccount, "PrimaryButton"), "\uE77B");
                return;
            }
            // A load that already has nodes falls through and shows the existing list instead of
            // the loading message.
            if (Owner.nodesLoading && nodes.Length == 0)
            {
                host.Content = Owner.Message(Owner.L("正在读取订阅节点…", "Loading subscription nodes…"), Owner.L("正在准备当前套餐的线路。", "Preparing the nodes included in your plan."), null, "\uE774");
                return;
            }
            if (nodes.Length == 0)
            {
                host.Content = Owner.Message(Owner.L("暂无可用节点", "No nodes available"), Owner.nodeNotice ?? Owner.L("可刷新线路，或前往「购买套餐」查看可选套餐。", "Refresh the list or browse available plans."),
                    LayoutFactory.Button(Owner.L("浏览套餐", "Browse Plans"), NavigateToStore), "\uE774");
                return;
            }
            if (visible.Length == 0)
            {
                host.Content = Owner.Message(Owner.L("找不到匹配的节点", "No matching nodes"), Owner.L("试试其他节点名称或地区。", "Try another node name or region."),
                    LayoutFactory.Button(Owner.L("清除搜索", "Clear Search"), ClearSearch), "\uE721");
                return;
            }

            // The previous offset is read before the list is replaced, then reapplied to the new
            // scroll viewer at the end.
            double verticalOffset = listScroll?.VerticalOffset ?? 0;
            var list = new StackPanel();
            var header = new DockPanel();
            var rightHeader = LayoutFactory.Text(Owner.L("延迟 / 状态", "Latency / Status"), 12, "MutedBrush", true);
            rightHeader.Width = NodeStatusWidth;
            rightHeader.TextAlignment = TextAlignment.Center;
            LayoutFactory.Gap(rightHeader, 0, 0, NodeMarkerWidth, 0);
            DockPanel.SetDock(rightHeader, Dock.Right);
            header.Children.Add(rightHeader);
            header.Children.Add(LayoutFactory.Text(Owner.L("节点 / 地区", "Node / Region"), 12, "MutedBrush", true));
            var content = new DockPanel();
            var headerCard = LayoutFactory.Card(header, 12, "SurfaceAltBrush", 9);
            DockPanel.SetDock(headerCard, Dock.Top);
            content.Children.Add(LayoutFactory.Gap(headerCard, 0, 0, 0, 8));
            rows = visible.Select(Owner.BuildNodeRow).ToArray();
            foreach (var row in rows) list.Children.Add(LayoutFactory.Gap(row.Button, 0, 0, 0, 4));
            var scroll = LayoutFactory.Scroll(list);
            // When the vertical scrollbar appears or disappears, the viewport width changes, and
            // the header's right margin grows by the scrollbar width so the status column stays
            // aligned. For example, ActualWidth 400 with ViewportWidth 383 adds 17.
            scroll.ScrollChanged += (_, args) =>
            {
                if (args.ViewportWidthChange == 0) return;
                LayoutFactory.Gap(rightHeader, 0, 0, NodeMarkerWidth + Math.Max(0, scroll.ActualWidth - args.ViewportWidth), 0);
            };
            listScroll = scroll;
            content.Children.Add(scroll);
            host.Content = LayoutFactory.Card(content, 10, "SurfaceBrush", 14);
            scroll.ScrollToVerticalOffset(verticalOffset);
        }

        internal int GetNodeDelay(ProxyNode node)
        {
            // A node without a delay maps to int.MaxValue, so it sorts after every measured node.
            return Owner.NodeDelay(node) ?? int.MaxValue;
        }

        internal int GetTestOrder(ProxyNode node)
        {
            // This is only used while a test is running, after orderDuringTest has been assigned.
            return orderDuringTest!.GetValueOrDefault(node.Id, int.MaxValue);
        }

        internal int GetCachedDelay(ProxyNode node)
        {
            return Owner.NodeDelay(node) ?? int.MaxValue;
        }

        internal async void ReloadConfiguration()
        {
            await Owner.RefreshConfigurationAsync();
        }

        internal void NavigateToAccount()
        {
            NavigateAndClose("account");
        }

        internal void NavigateToStore()
        {
            NavigateAndClose("store");
        }

        internal void ClearSearch()
        {
            search.Clear();
        }

        internal void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateControls();
        }

        internal void FocusSearch(object sender, RoutedEventArgs e)
        {
            search.Focus();
        }
    }

    private sealed class NodeRowState
    {
        public MainWindow Window = null!;
        public ProxyNode node = null!;
        public Func<Task>? SelectNodeFunc;

        internal async void StartSelectNode()
        {
            // The ??= creates the delegate once per row, so repeated clicks reuse the same
            // instance.
            await Window.RunConnectionAsync(SelectNodeFunc ??= SelectNode);
        }

        internal Task SelectNode()
        {
            return Window.connection.SelectNodeAsync(node.Id);
        }
    }

    private sealed partial class SettingsPageState
    {
        public TextBox port = null!;
        public TextBlock portStatus = null!;
        public MainWindow Window = null!;
        public Button restore = null!;

        internal void SavePort()
        {
            // Empty text is allowed and saves a null port, clearing the setting.
            string text = port.Text.Trim();
            int? value = null;
            if (text.Length > 0)
            {
                // NumberStyles.None rejects signs, spaces and separators, so "+80" or "8 080"
                // fail, while "080" parses as 80. Values outside 1–65535 are rejected too.
                if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) || parsed < 1 || parsed > 65535)
                {
                    portStatus.SetResourceReference(TextBlock.ForegroundProperty, "WarningBrush");
                    SetSettingsStatus(portStatus, Window.L("请输入 1–65535 之间的整数。", "Enter a whole number from 1 to 65535."), true);
                    port.Focus();
                    return;
                }
                value = parsed;
            }
            // The preferences record is saved with only ProxyPort changed. The confirmation below
            // appears only if the stored value then equals the requested one.
            Window.SavePreferences(Window.preferences with { ProxyPort = value }, false);
            if (Window.preferences.ProxyPort == value)
            {
                // The box is rewritten in canonical form, so "080" becomes "80".
                port.Text = value?.ToString(CultureInfo.InvariantCulture) ?? "";
                portStatus.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                SetSettingsStatus(portStatus, Window.L("端口设置已保存。", "Port setting saved."), true);
            }
        }

        /// <summary>Disconnecting from the failed state restores the network settings.</summary>
        internal async void RunRestoreAsync() => await Window.RunConnectionAsync(Window.connection.DisconnectAsync);

        internal async void RunUpdateCheckAsync() => await Window.ShowUpdateDialogAsync();

        internal void OnPortKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.Enter)
            {
                args.Handled = true;
                SavePort();
            }
        }

        internal void UpdateRestoreButton()
        {
            // The button is shown only for the Faulted state; in every other state it is
            // collapsed.
            restore.Visibility = Window.connection.State == ConnectionState.Faulted ? Visibility.Visible : Visibility.Collapsed;
            if (restore.Visibility == Visibility.Visible)
            {
                // When a system proxy restore is pending, the button offers a restore; otherwise
                // it offers a cleanup of the global mode connection.
                string label = Window.connection.HasPendingSystemProxyRestore
                    ? Window.L("恢复系统代理", "Restore System Proxy")
                    : Window.L("清理全局模式网络连接", "Clean Up Global Mode Connection");
                // Comparing the automation name avoids rebuilding the button content on every
                // update when the label has not changed.
                if (AutomationProperties.GetName(restore) != label)
                {
                    restore.Content = WorkspaceStyle.WorkspaceActionLabel("\uE72C", label);
                    AutomationProperties.SetName(restore, label);
                }
            }
        }
    }
}
