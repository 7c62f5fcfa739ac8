/*
 * Builds the commerce areas of the account workspace: the invitation statistics card, the paged
 * commission list, the transfer and withdrawal dialog, amount parsing, clipboard copying, the
 * store and orders pages, and the plan and order summaries with status badges. Commission pages
 * come from the panel client and are drawn with CommissionRow. Their pager and retry buttons call
 * LoadCommissionPage again with the same session and token, so each load replaces the whole
 * section. ShowCommission puts its inputs into a CommissionDialogState whose handlers run the
 * dialog, and reports whether a submission was attempted. Store and Orders pass their rendering to
 * state objects through Page.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    /// <summary>
    /// Shows four metrics: people invited, commission rate, pending commission and available
    /// commission. Any null value shows as "—", and only the available amount is drawn highlighted.
    /// The transfer and withdraw buttons are restyled and aligned right under the metrics.
    /// </summary>
    private Border BuildInviteStatistics(PanelInviteStatistics statistics, string currency, Button transfer, Button withdraw)
    {
        var metrics = new UniformGrid { Columns = 2 };
        metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE902", Localize("已邀请人数", "People invited"), statistics.InvitedCount.ToString("N0", UiCulture), false));
        // The value is a percent, and the "%" format multiplies by 100, so it is divided first:
        // 12.5 becomes 0.125 and shows as "12.5%", and 10 shows as "10%".
        metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE94C", Localize("佣金比例", "Commission rate"), statistics.CommissionRatePercent is { } rate ? (rate / 100m).ToString("0.##%", UiCulture) : "—", false));
        metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE916", Localize("待确认佣金", "Pending commission"), statistics.PendingCommissionCents is { } pending ? Money(pending, currency) : "—", false));
        metrics.Children.Add(WorkspaceStyle.WorkspaceMetric("\uE8C7", Localize("可用佣金", "Available commission"), statistics.AvailableCommissionCents is { } available ? Money(available, currency) : "—", true));
        metrics.SizeChanged += (_, args) =>
        {
            // At 624 wide or more the metrics sit in one row of four; narrower they form a
            // two-by-two grid.
            var columns = args.NewSize.Width >= 624 ? 4 : 2;
            if (columns != metrics.Columns) metrics.Columns = columns;
        };
        var actions = Actions(InvitationButton(transfer, "\uE8AB"), InvitationButton(withdraw, "\uE8C7"));
        actions.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        return Card(Column(InvitationHeading("\uE9D2", Localize("邀请统计", "Invitation statistics")), metrics.Gap(0, -4, -4, 0), actions), 20);
    }

    private static StackPanel InvitationHeading(string glyph, string label) => LayoutFactory.Row(WorkspaceStyle.WorkspaceIcon(glyph, accent: true), Heading(label).Gap(0, 10, 0, 0));

    /// <summary>
    /// The cast expects the button's Content to be a string or null. Any other content throws,
    /// unlike CommerceAction, which leaves such buttons alone. The label is kept as the accessible
    /// name because the content becomes an icon-and-text row.
    /// </summary>
    private static Button InvitationButton(Button button, string glyph, bool primary = false, string? accessibleName = null)
    {
        var label = (string)button.Content;
        var icon = LayoutFactory.Icon(glyph, 14, "AccentBrush");
        var text = LayoutFactory.Text(label, 13, "TextBrush", true);
        if (primary)
        {
            icon.Foreground = text.Foreground = System.Windows.Media.Brushes.White;
        }
        button.Content = LayoutFactory.Row(icon, text.Gap(0, 7, 0, 0));
        button.MinHeight = 36;
        AutomationProperties.SetName(button, accessibleName ?? label);
        return button;
    }

    /// <summary>
    /// Swaps the section to a loading view, fetches one page of commission records and rebuilds the
    /// section from them. A cancelled load returns quietly and leaves the section empty once the
    /// finally block removes the loading view.
    /// </summary>
    private async Task LoadCommissionPage(StackPanel section, PanelClient activeClient, AccountSession activeSession, string currency, int page, CancellationToken token)
    {
        var loading = LoadingView.CreateContent(Localize("正在加载佣金明细…", "Loading commission details…")).Gap(16, 0, 0, 16);
        section.Children.Clear();
        section.Children.Add(loading);
        try
        {
            var records = await activeClient.CommissionDetailsAsync(page, activeSession, token);
            // Runs after the await and before the section is cleared, so if it throws, the catch
            // blocks handle it before any record is shown.
            ConfirmScope(activeClient, activeSession, token);
            section.Children.Clear();
            // An empty page still reaches the pager below, so a user who pages past the last
            // records can go back.
            if (records.Records.Count == 0) Add(section, Note(Localize("暂无佣金明细。", "No commission records on this page.")), 10);
            else
            {
                // The header row is a CommissionRow with header set, on its own card; every
                // record is preceded by a divider.
                var list = LayoutFactory.Stack(LayoutFactory.Card(CommissionRow(Localize("订单号", "Order number"), Localize("日期", "Date"), Localize("订单金额", "Order amount"), Localize("佣金", "Commission"), true), 0, "SurfaceAltBrush", 9));
                foreach (var record in records.Records)
                {
                    list.Children.Add(LayoutFactory.Divider());
                    list.Children.Add(CommissionRow(record.OrderNumber, DateText(record.CreatedAt), Money(record.OrderAmountCents, currency), Money(record.CommissionAmountCents, currency), false));
                }
                section.Children.Add(list);
            }
            var previous = InvitationButton(ActionButton(Localize("上一页", "Previous"), () => LoadCommissionPage(section, activeClient, activeSession, currency, page - 1, token)), "\uE72B");
            var next = InvitationButton(ActionButton(Localize("下一页", "Next"), () => LoadCommissionPage(section, activeClient, activeSession, currency, page + 1, token)), "\uE72A");
            // Previous needs page 2 or higher. Next needs the server's HasMore flag and page below
            // int.MaxValue, so page + 1 cannot overflow.
            previous.IsEnabled = page > 1; next.IsEnabled = records.HasMore && page < int.MaxValue;
            // The pager row is left out when neither button is usable, for example page 1 with
            // HasMore false.
            if (previous.IsEnabled || next.IsEnabled)
            {
                var position = Note(Localize($"第 {page} 页", $"Page {page}"));
                position.Margin = new System.Windows.Thickness(0, 8, 0, 0);
                Add(section, Across(position, Actions(previous, next)), 10);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return; }
        catch (Exception exception)
        {
            // The filter above only catches cancellations of this token; any other exception
            // raised after cancellation is also ignored here rather than shown as an error.
            if (token.IsCancellationRequested) return;
            section.Children.Clear();
            Add(section, Note(ApiMessage(exception)), 10);
            // Try Again reloads the same page number with the same client, session and token.
            Add(section, Actions(InvitationButton(ActionButton(Localize("重试", "Try Again"), () => LoadCommissionPage(section, activeClient, activeSession, currency, page, token)), "\uE72C")), 10);
        }
        finally { section.Children.Remove(loading); }
    }

    /// <summary>
    /// Lays out one row across four proportional columns (1.35, 0.8, 1, 1). Header rows are
    /// shorter, use 12-point muted bold text, and are bold in every column. In body rows only the
    /// commission column (index 3) is bold and in the accent colour. Columns 2 and 3 hold money and
    /// are right-aligned.
    /// </summary>
    private static Grid CommissionRow(string order, string date, string amount, string commission, bool header = false)
    {
        var grid = LayoutFactory.Columns(1.35, .8, 1, 1);
        grid.MinHeight = header ? 36 : 42;
        foreach (var (value, column) in new[] { order, date, amount, commission }.Select((value, column) => (value, column)))
        {
            var foreground = header ? "MutedBrush" : column == 3 ? "AccentTextBrush" : "TextBrush";
            var text = LayoutFactory.Text(value, header ? 12 : 13, foreground, header || column == 3).Gap(6, 10, 10, 6);
            if (column >= 2) text.TextAlignment = System.Windows.TextAlignment.Right;
            LayoutFactory.Put(grid, text, column);
        }
        return grid;
    }

    /// <summary>
    /// The token source is linked to the view's lifetime token, so cancelling either one cancels
    /// the dialog's requests. The handlers are attached before ShowDialog, which blocks until the
    /// window closes: Loaded fills the window and Closed requests cancellation. The return value is
    /// the submissionAttempted flag as the handlers left it. The source is disposed only after the
    /// dialog has closed.
    /// </summary>
    private bool ShowCommission(System.Windows.Window owner, PanelClient activeClient, AccountSession activeSession, decimal available, bool withdraw)
    {
        var state = new CommissionDialogState();
        state.Workspace = this;
        state.activeClient = activeClient;
        state.activeSession = activeSession;
        state.available = available;
        state.withdraw = withdraw;
        state.title = state.withdraw ? Localize("佣金提现", "Withdraw Commission") : Localize("佣金划转", "Transfer Commission");
        var (window, root) = Dialog(owner, state.title, 540, 430);
        state.window = window;
        state.root = root;
        state.cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            state.token = state.cancellation.Token;
            state.feedback = Feedback();
            state.busy = false;
            state.submissionAttempted = false;
            state.window.Closing += state.OnWindowClosing;
            state.window.Closed += state.OnWindowClosed;
            state.window.Loaded += state.OnWindowLoaded;
            state.window.ShowDialog();
            return state.submissionAttempted;
        }
        finally { state.cancellation?.Dispose(); }
    }

    /// <summary>
    /// Opens the announcements window the way ShowCommission opens its dialog: Loaded fetches the
    /// panel's first page, Closed cancels the requests, and the source is disposed after closing.
    /// </summary>
    private void ShowAnnouncements(System.Windows.Window? owner)
    {
        var panel = new AnnouncementPanel { Context = this, title = Localize("公告", "Announcements"), notices = new(), nextPage = 1, feedback = Feedback() };
        (panel.window, panel.root) = Dialog(owner, panel.title, 640, 600);
        panel.cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        try
        {
            panel.token = panel.cancellation.Token;
            panel.window.Closed += panel.OnCancelRequested;
            panel.window.Loaded += panel.OnWindowLoaded;
            panel.window.ShowDialog();
        }
        finally { panel.cancellation.Dispose(); }
    }

    /// <summary>
    /// Turns typed text into cents, or null if the text is invalid. The text must have a non-empty
    /// integer part, at most one UI-culture decimal separator, one or two fraction digits, and
    /// digits only. With "." as the separator, "12.5" gives 1250, while "12.", ".5", "1,000" and ""
    /// give null.
    /// </summary>
    private int? TransferCents(string raw, decimal available)
    {
        var separator = UiCulture.NumberFormat.NumberDecimalSeparator;
        var segments = raw.Split(separator);
        if (segments.Length > 2 || segments[0].Length == 0 ||
            segments.Length == 2 && (segments[1].Length is < 1 or > 2) ||
            segments.Any(segment => segment.Any(character => character is < '0' or > '9')))
            return null;
        // The amount must be positive, small enough that its cents fit an int, and no more than
        // available, which is in cents. With available 5000, "50" passes and "50.01" is rejected.
        if (!decimal.TryParse(raw, System.Globalization.NumberStyles.AllowDecimalPoint, UiCulture, out var amount) ||
            amount <= 0 || amount > int.MaxValue / 100m || amount > available / 100)
            return null;
        // At most two fraction digits got through, so amount * 100 is a whole number and nothing
        // is dropped in the conversion.
        return decimal.ToInt32(amount * 100);
    }

    /// <summary>
    /// The clipboard can be held open by another process; the ExternalException that results is
    /// shown in the feedback text as an error rather than thrown.
    /// </summary>
    private void Copy(string value, TextBlock feedback, string success)
    {
        try
        {
            Clipboard.SetText(value);
            Report(feedback, success);
        }
        catch (ExternalException)
        {
            Report(feedback, Localize("剪贴板暂不可用，请重试。", "The clipboard is temporarily unavailable. Try again."), true);
        }
    }

    /// <summary>
    /// Each call creates new page state that holds the optional purchase, which RenderPlansAsync
    /// uses when drawing the plans.
    /// </summary>
    public FrameworkElement Store(SubscriptionPurchaseAction? purchase = null)
    {
        var state = new StorePageState();
        state.Workspace = this;
        state.purchase = purchase;
        return Page(state.RenderPlansAsync);
    }

    /// <summary>
    /// A plan and period are suggested only when there is a purchase, the plan has capacity left or
    /// no limit, the period is not ResetTraffic, and the plan has a price for it. Renew wants the
    /// same plan with any recurring period. Upgrade wants the same plan or a larger allowance. The
    /// cast to long comes before multiplying because 100 GB is 107,374,182,400 bytes, which does
    /// not fit an int. Any other kind is never suggested.
    /// </summary>
    private static bool IsPreferredStorePlan(PanelPlan plan, PanelPeriod period, SubscriptionPurchaseAction? purchase) =>
        purchase is not null &&
        (plan.RemainingCapacity is null or > 0) &&
        period != PanelPeriod.ResetTraffic &&
        plan.Prices.ContainsKey(period) &&
        (purchase.Kind switch
        {
            SubscriptionPurchaseKind.Renew => plan.Id == purchase.PlanId && period != PanelPeriod.Onetime,
            SubscriptionPurchaseKind.Upgrade => plan.Id == purchase.PlanId ||
                purchase.CurrentAllowanceBytes is > 0 && plan.TransferGb is > 0 and var gigabytes && (long)gigabytes * 1024 * 1024 * 1024 > purchase.CurrentAllowanceBytes,
            _ => false,
        });

    /// <summary>
    /// Panel errors other than Unauthorized become an empty list, so the caller can still draw
    /// without open orders. Unauthorized errors, errors after cancellation and non-panel exceptions
    /// still propagate.
    /// </summary>
    private static async Task<IReadOnlyList<PanelOrder>> ReadOpenOrders(PanelClient activeClient, AccountSession activeSession, CancellationToken token)
    {
        try
        {
            return await activeClient.PendingOrdersAsync(activeSession, token);
        }
        catch (PanelException exception) when (exception.Kind != PanelErrorKind.Unauthorized && !token.IsCancellationRequested) { return Array.Empty<PanelOrder>(); }
    }

    /// <summary>
    /// Every run of the page gets a new LoadContext holding this view, the root and that run's
    /// token.
    /// </summary>
    public FrameworkElement Orders()
    {
        return Page(async (root, token) =>
        {
            var context = new LoadContext();
            context.ViewHost = this;
            context.token = token;
            context.root = root;
            await context.RefreshAsync();
        });
    }

    /// <summary>
    /// Stacks the plan header (with the optional label as a chip), a price card with the period
    /// name when one is given, the allowance line when TransferGb is positive, and at most
    /// maximumHighlights lines from the plan content. Prices are always shown in CNY.
    /// </summary>
    private StackPanel PlanSummary(PanelPlan plan, decimal amount, PanelPeriod? period, int maximumHighlights = int.MaxValue, string? label = null)
    {
        Border? chip = null;
        if (label is not null)
        {
            chip = LayoutFactory.Card(LayoutFactory.Text(label, 12, "AccentTextBrush", true), 0, "AccentSoftBrush", 12);
            chip.Padding = new System.Windows.Thickness(9, 4, 9, 4);
            chip.BorderThickness = new System.Windows.Thickness(0);
            chip.VerticalAlignment = VerticalAlignment.Center;
        }
        var body = Column(WorkspaceStyle.WorkspaceSectionHeader("\uE719", plan.Name, null, chip));
        var price = Column(Text(Money(amount, "CNY"), 27, "AccentTextBrush", true));
        if (period is { } visiblePeriod) Add(price, Note(PanelPeriods.Title(visiblePeriod, PreferEnglishMessages())), 4);
        Add(body, LayoutFactory.Card(price, 12, "AccentSoftBrush", 10), 12);
        if (plan.TransferGb is > 0) Add(body, CommerceDetail("\uE9D2", Localize($"套餐流量 {plan.TransferGb} GB", $"{plan.TransferGb} GB allowance"), true), 11);
        foreach (var line in PlanLines(plan.Content).Take(maximumHighlights)) Add(body, CommerceDetail("\uE73E", line), 7);
        return body;
    }

    /// <summary>
    /// Places the order identity on the left, with its name, copyable number and facts line, and
    /// the compact status badge over the amount due on the right.
    /// </summary>
    private Grid OrderHistorySummary(PanelOrder order, PanelOrderStatus status)
    {
        var label = Localize("订单号", "Order number");
        // A read-only TextBox with no border or background reads like text but still lets keyboard
        // users select the number and copy it, as the help text says.
        var number = new TextBox { Text = order.OrderNumber, IsReadOnly = true, IsReadOnlyCaretVisible = true, TextWrapping = System.Windows.TextWrapping.Wrap, Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new System.Windows.Thickness(0), Padding = new System.Windows.Thickness(0), MinHeight = 18, FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI"), FontSize = 13, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        SetBrush(number, System.Windows.Controls.Control.ForegroundProperty, "MutedBrush");
        number.SetResourceReference(System.Windows.FrameworkElement.FocusVisualStyleProperty, "FocusOutline");
        AutomationProperties.SetName(number, label);
        AutomationProperties.SetHelpText(number, Localize("选中订单号后按 Ctrl+C 复制。", "Select the order number and press Ctrl+C to copy it."));
        var numberRow = new DockPanel();
        var numberLabel = LayoutFactory.Text(label, 12, "MutedBrush", false).Gap(0, 0, 8, 0);
        DockPanel.SetDock(numberLabel, Dock.Left);
        numberRow.Children.Add(numberLabel);
        numberRow.Children.Add(number);
        var identity = LayoutFactory.Stack(Heading(OrderName(order), 17), numberRow.Gap(3, 0, 0, 0));
        // Consolidate official order facts on one wrapping line so only compact controls remain right-aligned.
        var facts = new WrapPanel();
        // The time is converted to local time and formatted with a pattern that depends on the
        // display language.
        if (order.CreatedAt is { } createdAt) facts.Children.Add(LayoutFactory.Text(createdAt.ToLocalTime().ToString(Localize("yyyy年M月d日 HH:mm", "MMM d, yyyy h:mm tt"), UiCulture), 12, "MutedBrush", false).Gap(0, 0, 10, 0));
        if (order.Period is { } period) facts.Children.Add(LayoutFactory.Text(PanelPeriods.Title(period, PreferEnglishMessages()), 12, "MutedBrush", false).Gap(0, 0, 10, 0));
        if (order.BalanceApplied > 0) facts.Children.Add(LayoutFactory.Text(Localize("余额抵扣 " + Money(order.BalanceApplied, "CNY"), "Balance applied " + Money(order.BalanceApplied, "CNY")), 12, "MutedBrush", false));
        if (facts.Children.Count > 0) Add(identity, facts.Gap(3, 0, 0, 0));
        var badge = OrderStatusBadge(status, true);
        badge.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var amountLine = LayoutFactory.Row(LayoutFactory.Text(Localize("应付金额", "Amount due"), 11, "MutedBrush", false), LayoutFactory.Text(Money(order.AmountDue, "CNY"), 18, "TextBrush", true).Gap(0, 6, 0, 0));
        amountLine.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        var statusColumn = LayoutFactory.Stack(badge, amountLine.Gap(7, 0, 0, 0));
        var content = Across(identity, statusColumn);
        statusColumn.VerticalAlignment = VerticalAlignment.Top;
        return content;
    }
    /// <summary>
    /// The header detail joins the order number and date with " · " when a date exists; the badge
    /// appears only when a status is passed.
    /// </summary>
    private StackPanel OrderSummary(PanelOrder order, PanelOrderStatus? status)
    {
        var detail = order.CreatedAt is null ? order.OrderNumber : order.OrderNumber + " · " + DateText(order.CreatedAt);
        var body = Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", OrderName(order), detail, status is { } visibleStatus ? OrderStatusBadge(visibleStatus, false) : null));
        var financial = Column(Note(Localize("应付金额", "Amount due")));
        Add(financial, Text(Money(order.AmountDue, "CNY"), 26, "AccentTextBrush", true), 4);
        Add(body, LayoutFactory.Card(financial, 12, "AccentSoftBrush", 10), 11);
        var facts = new WrapPanel();
        if (order.Period is { } period) facts.Children.Add(CommerceDetail("\uE787", PanelPeriods.Title(period, PreferEnglishMessages())).Gap(0, 0, 16, 4));
        if (order.BalanceApplied > 0) facts.Children.Add(CommerceDetail("\uE8AB", Localize("余额抵扣 " + Money(order.BalanceApplied, "CNY"), "Balance applied " + Money(order.BalanceApplied, "CNY"))).Gap(0, 0, 0, 4));
        if (facts.Children.Count > 0) Add(body, facts, 10);
        return body;
    }

    /// <summary>
    /// Unknown and Canceled orders are muted and Pending uses the warning colour, while every other
    /// status uses the accent colour. Only Processing, Completed and Credited get the soft accent
    /// background. The compact form uses history wording and no dot, and every badge is capped at
    /// 168 wide.
    /// </summary>
    private Border OrderStatusBadge(PanelOrderStatus status, bool compact = false)
    {
        var foreground = status switch
        {
            PanelOrderStatus.Unknown => "MutedBrush",
            PanelOrderStatus.Pending => "WarningBrush",
            PanelOrderStatus.Canceled => "MutedBrush",
            _ => "AccentTextBrush",
        };
        var surface = status is PanelOrderStatus.Processing or PanelOrderStatus.Completed or PanelOrderStatus.Credited ? "AccentSoftBrush" : "SurfaceAltBrush";
        var text = compact ? HistoryStatusText(status) : StatusText(status);
        var textBlock = LayoutFactory.Text(text, 12, foreground, true);
        UIElement content = textBlock;
        if (!compact)
        {
            var indicator = LayoutFactory.Dot(foreground, 6).Gap(0, 0, 6, 0);
            DockPanel.SetDock(indicator, Dock.Left);
            var stack = new DockPanel();
            stack.Children.Add(indicator);
            stack.Children.Add(textBlock);
            content = stack;
        }
        var badge = LayoutFactory.Card(content, 0, surface, compact ? 14 : 10);
        badge.BorderThickness = new System.Windows.Thickness(0);
        badge.Padding = new System.Windows.Thickness(9, 5, 9, 5);
        badge.MaxWidth = 168;
        badge.VerticalAlignment = VerticalAlignment.Center;
        return badge;
    }

    /// <summary>
    /// Any status not listed, Unknown included, reads as unconfirmed.
    /// </summary>
    private string HistoryStatusText(PanelOrderStatus status) => status switch
    {
        PanelOrderStatus.Pending => Localize("待支付", "Pending payment"),
        PanelOrderStatus.Processing => Localize("处理中", "Processing"),
        PanelOrderStatus.Canceled => Localize("已取消", "Canceled"),
        PanelOrderStatus.Completed => Localize("已完成", "Completed"),
        PanelOrderStatus.Credited => Localize("已折抵", "Credit applied"),
        _ => Localize("待确认", "Unconfirmed")
    };

    /// <summary>
    /// The icon is docked left and the text fills the rest of the row. Prominent rows use bold text
    /// in the main colour instead of muted text.
    /// </summary>
    private static DockPanel CommerceDetail(string glyph, string label, bool prominent = false)
    {
        var icon = LayoutFactory.Icon(glyph, 13, "AccentBrush").Gap(0, 0, 7, 0);
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(LayoutFactory.Text(label, 13, prominent ? "TextBrush" : "MutedBrush", prominent));
        return row;
    }

    /// <summary>
    /// Buttons whose content is not a string are returned unchanged, so a second call on the same
    /// button does nothing.
    /// </summary>
    private static Button CommerceAction(Button button, string glyph)
    {
        if (button.Content is not string label) return button;
        button.Content = WorkspaceStyle.WorkspaceActionLabel(glyph, label);
        button.MinHeight = 36;
        AutomationProperties.SetName(button, label);
        return button;
    }
}
