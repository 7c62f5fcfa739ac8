/*
 * Provides the workspace's order-status, support-ticket and saved-sign-in helpers. Orders get an
 * effective status by merging the server status with any local payment check, and that status
 * drives both the status text and the rule that blocks new orders. Ticket history rows are built
 * once and then updated in place from ticket data. The two ticket dialogs run modally against a
 * cancellation token linked to both the workspace lifetime and the current page, and they close
 * themselves when either ends. Sign-in details are stored per server origin as JSON encrypted with
 * Windows Data Protection for the current user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    /// <summary>
    /// Sign-in details saved per origin; the plaintext JSON bytes are zeroed after each load or
    /// save.
    /// </summary>
    private sealed record SavedCredentials(string Email, string Password)
    {
        /// <summary>
        /// Only scheme, host and port feed the SHA-256 hash, so every path on one server shares one
        /// file, and the hex digest keeps the file name free of characters a path can't hold.
        /// </summary>
        private static string PathFor(Uri origin)
        {
            var digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin.GetLeftPart(UriPartial.Authority))));
            return System.IO.Path.Combine(App.UserDataDirectory, "credentials", digest + ".dpapi");
        }

        public static bool Exists(Uri origin) => File.Exists(PathFor(origin));

        /// <summary>
        /// Only the same Windows user can decrypt the file, because the data is protected with
        /// CurrentUser scope. JSON that deserializes to null is turned into a JsonException, so
        /// callers see one failure type for bad content.
        /// </summary>
        public static SavedCredentials Load(Uri origin)
        {
            var protectedPayload = File.ReadAllBytes(PathFor(origin));
            var payload = ProtectedData.Unprotect(protectedPayload, null, DataProtectionScope.CurrentUser);
            try { return JsonSerializer.Deserialize<SavedCredentials>(payload) ?? throw new JsonException(); }
            finally { CryptographicOperations.ZeroMemory(payload); }
        }

        /// <summary>
        /// The data is written to a uniquely named temporary file and then moved over the target
        /// with overwrite. A failed write therefore leaves any previous file intact.
        /// </summary>
        public static void Save(Uri origin, SavedCredentials saved)
        {
            var path = PathFor(origin);
            var temporary = path + "." + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            var payload = JsonSerializer.SerializeToUtf8Bytes(saved);
            try
            {
                File.WriteAllBytes(temporary, ProtectedData.Protect(payload, null, DataProtectionScope.CurrentUser));
                File.Move(temporary, path, true);
            }
            finally { CryptographicOperations.ZeroMemory(payload); File.Delete(temporary); }
        }
    }

    /// <summary>
    /// Local tracking for one order's payment check. Its status can override the server's, as
    /// EffectiveStatus shows, and Update raises Changed so views can redraw.
    /// </summary>
    private sealed class OrderCheck(PanelOrderStatus status)
    {
        public PanelOrderStatus Status { get; set; } = status;
        public CheckPhase Phase { get; set; }

        public PanelCheckout? Payment { get; set; }
        public CancellationTokenSource? Cancellation { get; set; }

        public event Action? Changed;

        public void Update() => Changed?.Invoke();
    }

    /// <summary>
    /// Pending is tested before Active, so an unpaid order gives the payment message even when
    /// another order is activating. An empty list, or one with no such orders, returns null and
    /// allows a new order.
    /// </summary>
    private string OrderBlock(IEnumerable<PanelOrder> orders)
    {
        var statuses = orders.Select(EffectiveStatus).ToArray();
        if (statuses.Contains(PanelOrderStatus.Pending)) return L("请先完成支付或取消待支付订单，再创建新订单。", "Pay or cancel your unpaid order before creating a new one.");
        if (statuses.Contains(PanelOrderStatus.Active)) return L("有订单正在开通。请等待开通完成后再创建新订单。", "An order is being activated. Wait for it to finish before creating a new one.");
        return null;
    }

    /// <summary>
    /// A finished check always wins. Otherwise the server's settled states (Active, Canceled, Paid,
    /// AccountCredited) are kept, and any other server status gives way to a running check's
    /// status. For example, server Pending with an unfinished check showing Paid yields Paid.
    /// </summary>
    private PanelOrderStatus EffectiveStatus(PanelOrder order)
    {
        var check = LookupCheck(order.OrderNumber);
        if (check?.Phase == CheckPhase.Finished) return check.Status;
        return order.Status switch
        {
            PanelOrderStatus.Active or PanelOrderStatus.Canceled or PanelOrderStatus.Paid or PanelOrderStatus.AccountCredited => order.Status,
            _ => check?.Status ?? order.Status,
        };
    }

    private string OrderName(PanelOrder order) => order.PlanName ?? L("套餐订单", "Plan order");

    /// <summary>
    /// Any status not listed here falls back to the "unconfirmed" wording.
    /// </summary>
    private string StatusText(PanelOrderStatus value) => value switch
    {
        PanelOrderStatus.Pending => L("待支付", "Pending payment"),
        PanelOrderStatus.Active => L("订单处理中", "Order processing"),
        PanelOrderStatus.Canceled => L("订单已取消", "Order canceled"),
        PanelOrderStatus.Paid => L("支付已完成", "Payment complete"),
        PanelOrderStatus.AccountCredited => L("订单已折抵", "Order applied as credit"),
        _ => L("暂时无法确认订单状态", "Order status unconfirmed")
    };

    /// <summary>
    /// A pending order may be cancelled until a checkout has been attached to its check.
    /// </summary>
    private static bool CanCancelPending(PanelOrderStatus status, OrderCheck? check) => status == PanelOrderStatus.Pending && check?.Payment is null;

    /// <summary>
    /// Stops the check for good: its phase becomes Expired and any running check is cancelled.
    /// </summary>
    private static void Expire(OrderCheck check)
    {
        check.Phase = CheckPhase.Expired;
        check.Cancellation?.Cancel();
        check.Update();
    }

    /// <summary>
    /// Stores the server's status on the check. A settled status finishes the check; an unsettled
    /// one that nothing is watching pauses it, so the view offers a manual refresh.
    /// </summary>
    private Task RecordStatus(OrderCheck check, PanelOrderStatus status, bool watching)
    {
        check.Status = status;
        if (status is not (PanelOrderStatus.Pending or PanelOrderStatus.Processing or PanelOrderStatus.Unknown))
        {
            check.Phase = CheckPhase.Finished;
            check.Cancellation?.Cancel();
        }
        else if (!watching && check.Cancellation is null) check.Phase = CheckPhase.Paused;
        check.Update();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads the order every 5 seconds, at most 60 times, until its status settles. A check that is
    /// already running or finished is left alone; the workspace lifetime and SessionChanged cancel
    /// it.
    /// </summary>
    private void StartCheck(PanelClient activeClient, AccountSession activeSession, string orderNumber, OrderCheck check)
    {
        if (check.Cancellation is { IsCancellationRequested: false } || check.Phase is CheckPhase.Finished or CheckPhase.Expired) return;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        check.Cancellation = cancellation;
        check.Phase = CheckPhase.Checking;
        check.Update();
        _ = PollAsync();

        async Task PollAsync()
        {
            var token = cancellation.Token;
            try
            {
                for (var attempt = 0; attempt < 60 && check.Phase == CheckPhase.Checking; attempt++)
                {
                    await Task.Delay(TimeSpan.FromSeconds(5), token);
                    ConfirmScope(activeClient, activeSession, token);
                    var latest = await activeClient.OrderDetailsAsync(orderNumber, activeSession, token);
                    ConfirmScope(activeClient, activeSession, token);
                    await RecordStatus(check, latest.Status, true);
                }
                if (check.Phase == CheckPhase.Checking) { check.Phase = CheckPhase.Paused; check.Update(); }
            }
            catch (OperationCanceledException) { }
            catch (PanelException exception) when (exception.Kind is PanelErrorKind.Unauthorized or PanelErrorKind.Unauthenticated) { Expire(check); }
            catch (Exception) { check.Phase = CheckPhase.Failed; check.Update(); }
            finally { if (check.Cancellation == cancellation) check.Cancellation = null; }
        }
    }

    private enum CancelOutcome { Cancelled, Dismissed, Unavailable }

    /// <summary>
    /// Reads the order again and asks before cancelling it. An order that is no longer pending is
    /// Unavailable, a No answer is Dismissed. The uncertain callback runs when the cancel request
    /// fails, since the panel may still have cancelled the order. The order read after the cancel
    /// is returned with the outcome.
    /// </summary>
    private async Task<(CancelOutcome Outcome, PanelOrder UpdatedOrder)> CancelPendingOrderAsync(Window? owner, PanelClient activeClient, AccountSession activeSession, string orderNumber, CancellationToken token, Action? uncertain = null)
    {
        ConfirmScope(activeClient, activeSession, token);
        var order = await activeClient.OrderDetailsAsync(orderNumber, activeSession, token);
        ConfirmScope(activeClient, activeSession, token);
        if (!CanCancelPending(order.Status, LookupCheck(orderNumber))) return (CancelOutcome.Unavailable, order);
        var prompt = L("取消后需要重新下单才能购买。", "To buy the plan after cancelling, you will need a new order.");
        var caption = L("取消此订单？", "Cancel this order?");
        var answer = owner is null
            ? System.Windows.MessageBox.Show(prompt, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No)
            : System.Windows.MessageBox.Show(owner, prompt, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes) return (CancelOutcome.Dismissed, order);
        ConfirmScope(activeClient, activeSession, token);
        try { await activeClient.CancelOrderAsync(orderNumber, activeSession, token); }
        catch (Exception) when (!token.IsCancellationRequested) { uncertain?.Invoke(); throw; }
        ConfirmScope(activeClient, activeSession, token);
        var updated = await activeClient.OrderDetailsAsync(orderNumber, activeSession, token);
        ConfirmScope(activeClient, activeSession, token);
        return (updated.Status == PanelOrderStatus.Canceled ? CancelOutcome.Cancelled : CancelOutcome.Unavailable, updated);
    }

    /// <summary>
    /// The handling fee the panel states for the method: its fixed part plus its percentage of the
    /// amount, in the amount's cents. For example 30 and 2.5% on 1000 give 55.
    /// </summary>
    private static decimal MethodFee(PanelPaymentMethod method, decimal amount) => method.FixedFeeCents + amount * method.FeePercent / 100m;

    /// <summary>
    /// The text is split on CR and LF, empty lines are dropped, then leading bullet marks are
    /// trimmed. For example, "• Fast\r\n\r\n- 5 devices" gives "Fast" and "5 devices". Lines made
    /// only of bullet marks are removed.
    /// </summary>
    private static IEnumerable<string> PlanLines(string content) => PlainText(content).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => line.TrimStart([.. "•·-*✓✔"]).TrimStart()).Where(line => line.Length > 0);
    /// <summary>
    /// Each item's Tag carries its value. If several values equal selected, the last one ends up
    /// selected, and if none match, nothing is selected.
    /// </summary>
    private static ComboBox Choice<T>(IEnumerable<(string Title, T Value)> choices, T selected)
    {
        var view = new ComboBox { MinWidth = 130, MinHeight = 34 };
        foreach (var (title, value) in choices)
        {
            var item = new ComboBoxItem { Content = title, Tag = value };
            view.Items.Add(item);
            if (EqualityComparer<T>.Default.Equals(value, selected)) view.SelectedItem = item;
        }
        return view;
    }

    /// <summary>
    /// Returns null when nothing is selected or when the Tag is not a T.
    /// </summary>
    private static T? Selected<T>(ComboBox box) where T : struct => (box.SelectedItem as ComboBoxItem)?.Tag is T value ? value : null;
    private static T? SelectedRef<T>(ComboBox box) where T : class => (box.SelectedItem as ComboBoxItem)?.Tag as T;

    /// <summary>
    /// The section gets the chat card factory and this workspace, and Page drives its RenderAsync.
    /// </summary>
    public FrameworkElement SupportTickets(Func<FrameworkElement> chatCard)
    {
        var section = new SupportTicketSection { chatCard = chatCard, Workspace = this };
        return Page(section.RenderAsync);
    }

    private static SupportTicketHistoryRow SupportTicketRow(Action open)
    {
        var subject = Text("", 14, "TextBrush", true);
        var subtitle = Note("");
        var unreadDot = LayoutFactory.Gap(LayoutFactory.UnreadDot(), 0, 0, 10, 0);
        // Hidden rather than Collapsed keeps the dot's space, so the subject text doesn't shift
        // when the dot is shown.
        unreadDot.Visibility = Visibility.Hidden;
        DockPanel.SetDock(unreadDot, Dock.Left);
        var body = new DockPanel { Children = { unreadDot, LayoutFactory.Stack(subject, LayoutFactory.Gap(subtitle, 4, 0, 0, 0)) } };
        var trailing = new ContentControl();
        var content = LayoutFactory.Row(trailing, LayoutFactory.Gap(LayoutFactory.Icon("\uE76C", 11, "MutedBrush"), 0, 9, 0, 0));
        var button = LayoutFactory.Button(Across(body, content), open, "FlatButton");
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Padding = new Thickness(11, 8, 11, 8);
        button.MinHeight = 56;
        return new SupportTicketHistoryRow(button, subject, subtitle, trailing, unreadDot);
    }

    /// <summary>
    /// Returns early when the ticket equals the one already shown. The badge is rebuilt only when
    /// the status differs, and a fresh row (Ticket null) always gets one. Storing the ticket last
    /// makes the next comparison see this state.
    /// </summary>
    private void UpdateSupportTicketRow(SupportTicketHistoryRow row, PanelSupportTicket ticket)
    {
        if (row.Ticket == ticket) return;
        var number = L($"工单 #{ticket.Id}", $"Ticket #{ticket.Id}");
        var updated = ticket.UpdatedAt ?? ticket.CreatedAt;
        row.Subject.Text = ticket.Subject;
        // UpdatedAt is preferred over CreatedAt. With neither, the subtitle is just the ticket
        // number.
        row.Subtitle.Text = updated is { } value ? $"{number} · {DateText(value)}" : number;
        if (row.Ticket?.Status != ticket.Status) row.Badge.Content = SupportTicketStatusBadge(ticket.Status);
        AutomationProperties.SetName(row.Button, $"{ticket.Subject}, {number}, {SupportTicketStatusText(ticket.Status)}");
        row.Ticket = ticket;
    }

    private string SupportTicketStatusText(PanelSupportTicketStatus status) => status switch
    {
        PanelSupportTicketStatus.AwaitingSupport => L("待客服回复", "Awaiting Support"),
        PanelSupportTicketStatus.Answered => L("已回复", "Answered"),
        PanelSupportTicketStatus.Closed => L("已关闭", "Closed"),
        _ => L("状态未知", "Unknown")
    };

    private Border SupportTicketStatusBadge(PanelSupportTicketStatus status)
    {
        // Closed and any unknown status share the muted style.
        var (foreground, background) = status switch
        {
            PanelSupportTicketStatus.AwaitingSupport => ("WarningBrush", "SurfaceBrush"),
            PanelSupportTicketStatus.Answered => ("AccentTextBrush", "AccentSoftBrush"),
            _ => ("MutedBrush", "SurfaceBrush")
        };
        var card = LayoutFactory.Card(Text(SupportTicketStatusText(status), 12, foreground, true), 0, background, 10);
        card.BorderThickness = new Thickness(0);
        card.Padding = new Thickness(8, 4, 8, 4);
        return card;
    }

    public void OpenSupportTicketFromNotification(Window owner, PanelClient activeClient, AccountSession activeSession, PanelSupportTicket ticket, CancellationToken windowToken)
        => ShowSupportTicket(owner, activeClient, activeSession, ticket, windowToken, () => TicketMonitor.RefreshAfterChangeAsync());

    private bool ShowNewSupportTicket(Window owner, PanelClient activeClient, AccountSession activeSession, CancellationToken pageToken)
    {
        var state = new NewTicketState { Workspace = this, activeClient = activeClient, activeSession = activeSession };
        if (!MayOpenSupportTicket(state.activeClient, state.activeSession, pageToken)) return false;
        var title = L("提交工单", "Submit a Ticket");
        var (window, panel) = Dialog(owner, title, 550, 490);
        state.window = window;
        // The linked source cancels when either the workspace or the page ends, and it is disposed
        // only after the modal dialog returns.
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, pageToken);
        state.request = request;
        state.token = request.Token;
        if (state.token.IsCancellationRequested) return false;
        state.subject = new TextBox();
        state.message = TicketEditor(138);
        state.validation = Feedback();
        state.feedback = Feedback();
        state.close = ButtonFor(L("取消", "Cancel"), window.Close, false);
        state.submit = MakeButton(L("提交", "Submit"), true);
        state.history = ButtonFor(L("查看工单记录", "View Ticket History"), window.Close, true);
        var actions = Actions(state.close, state.submit, state.history);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        state.submitting = state.closed = state.expired = state.uncertain = state.refreshHistory = false;
        panel.Children.Add(Card(Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8BD", title, null, null), Field(L("标题", "Subject"), state.subject), Field(L("问题描述", "Issue Description"), state.message), state.validation, state.feedback, actions), 20));
        window.Loaded += state.FocusSubject;
        window.Closing += state.OnClosing;
        window.Closed += state.OnClosed;
        state.subject.KeyDown += state.OnKeyDown;
        state.subject.TextChanged += state.OnSubjectChanged;
        state.message.TextChanged += state.OnMessageChanged;
        state.submit.Click += state.OnSubmitClick;
        // Runs once before showing, so the controls start in a state that matches the empty form.
        state.Validate();
        using var watchedPage = DismissSupportTicketWhenPageEnds(window, pageToken, state.token);
        // The scope handler is attached only while the modal dialog runs and is removed in
        // finally, so it can't outlive the dialog.
        AccountScopeChanged += state.ConfirmSessionScope;
        try { window.ShowDialog(); }
        finally { AccountScopeChanged -= state.ConfirmSessionScope; }
        // True only when the dialog asked for a history refresh and the page is still alive to use
        // it.
        return state.refreshHistory && !pageToken.IsCancellationRequested;
    }

    private void ShowSupportTicket(Window owner, PanelClient activeClient, AccountSession activeSession, PanelSupportTicket ticket, CancellationToken pageToken, Action changed)
    {
        var state = new TicketDialogState { Workspace = this, activeClient = activeClient, activeSession = activeSession, ticket = ticket };
        if (!MayOpenSupportTicket(state.activeClient, state.activeSession, pageToken)) return;
        state.title = L("工单详情", "Ticket Details");
        var (window, conversation) = Dialog(owner, state.title, 650, 620);
        state.window = window;
        state.conversation = conversation;
        using var request = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, pageToken);
        state.request = request;
        state.token = request.Token;
        if (state.token.IsCancellationRequested) return;
        // The scroll viewer that Dialog created is taken out and re-hosted as the last DockPanel
        // child. It then fills the space between the header docked at the top and the footer
        // docked at the bottom.
        state.body = (ScrollViewer)window.Content!;
        window.Content = null;
        window.MinHeight = 430;
        state.subject = Heading(ticket.Subject, 20);
        state.badge = new ContentControl { Content = SupportTicketStatusBadge(ticket.Status) };
        state.refresh = MakeButton(L("刷新", "Refresh"));
        state.metadata = LayoutFactory.Row(state.badge, LayoutFactory.Gap(Note(L($"工单 #{ticket.Id}", $"Ticket #{ticket.Id}")), 0, 8, 0, 0));
        var header = Card(Column(Across(state.subject, state.refresh), state.metadata), 20);
        header.Margin = new Thickness(24, 18, 24, 0);
        DockPanel.SetDock(header, Dock.Top);
        state.feedback = Feedback();
        state.loadFeedback = Feedback();
        state.availability = Feedback();
        state.validation = Feedback();
        state.reply = TicketEditor(82);
        state.editor = Field(L("回复内容", "Reply Message"), state.reply);
        state.done = ButtonFor(L("完成", "Done"), window.Close, false);
        state.resolve = MakeButton(L("关闭工单", "Close Ticket"));
        state.send = MakeButton(L("发送回复", "Send Reply"), true);
        var actions = Actions(state.resolve, state.done, state.send);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        var footer = Column(state.availability, state.editor, state.validation, state.loadFeedback, state.feedback, actions);
        footer.Margin = new Thickness(24, 0, 24, 16);
        DockPanel.SetDock(footer, Dock.Bottom);
        window.Content = new DockPanel { Children = { header, footer, state.body } };
        state.detail = null; state.pending = null;
        state.acknowledged = state.verified = state.reading = state.writing = state.closed = state.expired = state.refreshHistory = false;
        // The conversation loads once the window appears, using the refresh handler.
        window.Loaded += state.OnWindowLoaded;
        window.Closing += state.OnClosing;
        window.Closed += state.OnClosed;
        state.reply.TextChanged += state.OnReplyTextChanged;
        state.refresh.Click += state.OnReloadClicked;
        state.resolve.Click += state.OnCloseClicked;
        state.send.Click += state.OnSendClicked;
        state.UpdateControls();
        using var watchedPage = DismissSupportTicketWhenPageEnds(window, pageToken, state.token);
        AccountScopeChanged += state.ConfirmSessionScope;
        try { window.ShowDialog(); }
        finally { AccountScopeChanged -= state.ConfirmSessionScope; }
        // The caller's change callback runs only when something changed and the page has not
        // ended.
        if (state.refreshHistory && !pageToken.IsCancellationRequested) changed();
    }

    /// <summary>
    /// ConfirmScope signals a changed session or a cancelled page by throwing
    /// OperationCanceledException, and this turns that into false. A workspace that is already
    /// shutting down refuses without checking.
    /// </summary>
    private bool MayOpenSupportTicket(PanelClient activeClient, AccountSession activeSession, CancellationToken pageToken)
    {
        if (lifetime.IsCancellationRequested) return false;
        try
        {
            ConfirmScope(activeClient, activeSession, pageToken);
            return true;
        }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// The callback fires whenever the linked token cancels, but it closes the dialog only when the
    /// page or workspace actually ended. The close is marshalled to the window's dispatcher because
    /// cancellation can run on any thread, and IsVisible guards against closing twice.
    /// </summary>
    private CancellationTokenRegistration DismissSupportTicketWhenPageEnds(Window window, CancellationToken pageToken, CancellationToken token)
        => token.Register(() =>
        {
            if (!pageToken.IsCancellationRequested && !lifetime.IsCancellationRequested) return;
            window.Dispatcher.InvokeAsync(() =>
            {
                if (window.IsVisible) window.Close();
            });
        });

    private Border TicketMessageCard(PanelSupportTicketMessage message)
    {
        var header = Text(message.IsFromCurrentUser ? L("你", "You") : L("客服", "Support"), 12, "AccentTextBrush", true);
        // A read-only TextBox rather than a TextBlock lets the user select and copy message text,
        // and the visible caret supports keyboard selection.
        var body = new TextBox { Text = message.Text, IsReadOnly = true, IsReadOnlyCaretVisible = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(0), BorderThickness = new Thickness(0), MinHeight = 0, Background = Brushes.Transparent };
        AutomationProperties.SetLabeledBy(body, header);
        // The timestamp is converted to local time and shown in the UI culture's short date-time
        // pattern, and it is left out when absent.
        var heading = message.CreatedAt is { } value ? LayoutFactory.Row(header, LayoutFactory.Gap(Note(value.ToLocalTime().ToString("g", UiCulture)), 0, 8, 0, 0)) : LayoutFactory.Row(header);
        var card = Card(Column(heading, body), 12);
        SetBrush(card, Border.BackgroundProperty, message.IsFromCurrentUser ? "AccentSoftBrush" : "SurfaceBrush");
        card.MaxWidth = 470;
        // The user's own messages sit on the right with the accent background, and support
        // messages sit on the left.
        card.HorizontalAlignment = message.IsFromCurrentUser ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        return card;
    }

    private static TextBox TicketEditor(int height) => new()
    {
        Height = height,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.Wrap,
        VerticalContentAlignment = VerticalAlignment.Top,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto
    };

    /// <summary>
    /// CRLF is reduced to LF before trimming, so "a\r\nb" becomes "a\nb" and line breaks are stored
    /// in one form.
    /// </summary>
    private static string NormalizeTicketMessage(string value) => PanelClient.TrimSupportTicketText(value.Replace("\r\n", "\n", StringComparison.Ordinal));

    private string SupportTicketScopeChanged() => L("登录状态已更改，请重新打开工单。", "Your sign-in changed. Open the ticket again.");

    private void NotifyStore() => Navigate("store");
}
