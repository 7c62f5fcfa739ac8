/*
 * Builds parts of the account workspace: cancelling a pending order, the support ticket section
 * with its live ticket list, and the state of the new-ticket window. RenderAsync creates one
 * SupportTicketList per render, wires its buttons, and keeps it subscribed to
 * TicketMonitor.Changed until the render token is cancelled. Every monitor change then flows
 * through UpdateView, which picks the content to show and patches ticket rows in place. Ticket
 * actions first check that the signed-in account still matches the one captured at render time,
 * and refresh the tickets after a change. NewTicketState recomputes its fields and buttons in
 * Validate whenever text or state changes.
 */
using System.Text;
using System.Threading;
using CalroTor.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CalroTor.Core.Services;
namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    private sealed partial class CancelContext
    {
        /// <summary>
        /// Disables the whole root panel while the cancel runs, so a second cancel can't start. The
        /// finally block re-enables it on every exit, including the Dismissed early return.
        /// </summary>
        internal async Task CancelAsync()
        {
            var parent = OrderEntry.OrderList.Parent;
            var (client, session) = OrderEntry.OrderList.current;
            parent.root.IsEnabled = false;
            try
            {
                // Only the outcome, the first tuple element, is used. Dismissed skips the refresh,
                // and Unavailable shows a notice before refreshing. Any other outcome goes
                // straight to the refresh.
                switch ((await parent.ViewHost.CancelPendingOrderAsync(Owner(parent.root), client, session, OrderEntry.order.OrderNumber, parent.token)).Outcome)
                {
                    case CancelOutcome.Dismissed:
                        return;
                    case CancelOutcome.Unavailable:
                        parent.ViewHost.Notify?.Invoke(parent.ViewHost.Localize("此订单目前无法取消。", "This order can no longer be canceled."));
                        break;
                }
                await parent.RefreshAsync();
            }
            catch (OperationCanceledException) when (parent.token.IsCancellationRequested) { }
            catch (Exception ex)
            {
                // Errors that arrive after the page token is cancelled are dropped, like the
                // cancellation itself. Otherwise the API message goes to the feedback text.
                if (!parent.token.IsCancellationRequested)
                    Report(feedback, parent.ViewHost.ApiMessage(ex), true);
            }
            finally { parent.root.IsEnabled = true; }
        }
    }

    private sealed class SupportTicketSection
    {
        /// <summary>
        /// Factory for the card placed first on every render, above the ticket content, including
        /// the unavailable and signed-out cases.
        /// </summary>
        public Func<FrameworkElement> chatCard;
        public WorkspaceViews Workspace;

        /// <summary>
        /// Each call builds a fresh SupportTicketList, so no list state carries over between
        /// renders. It returns early with a header-only card when there is no client or no account.
        /// Otherwise it never completes normally: the infinite delay throws once the token is
        /// cancelled, and the finally then removes the Changed handler.
        /// </summary>
        internal async Task RenderAsync(StackPanel root, CancellationToken token)
        {
            var list = new SupportTicketList { Section = this, root = root, token = token };
            list.root.Children.Clear();
            list.root.Children.Add(chatCard());
            string title = Workspace.Localize("工单", "Support Tickets");
            if (Workspace.ClientProvider() is null)
            {
                // The retry button is offered only when a RefreshConfiguration action exists.
                Button retry = Workspace.RefreshConfiguration is null ? null : CommerceAction(ActionButton(Workspace.Localize("重试", "Try Again"), Workspace.RefreshConfiguration, false), "\uE72C");
                Add(list.root, Card(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", title, Workspace.Localize("工单服务暂时不可用。", "Support tickets are temporarily unavailable."), retry)));
                return;
            }
            if (Workspace.CurrentAccount() is not { } active)
            {
                Add(list.root, Card(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", title, Workspace.Localize("登录后可提交工单并查看客服回复。", "Sign in to submit tickets and view replies."), CommerceAction(Workspace.SignInButton(), "\uE77B"))));
                return;
            }
            // This captured account is the baseline that CurrentAccountIfUnchanged compares
            // against for the whole life of the list.
            list.account = active;
            list.history = new ContentControl { HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            list.feedback = Feedback();
            list.loading = LayoutFactory.Gap(LoadingView.CreateContent(Workspace.Localize("正在加载工单…", "Loading support tickets…")), 16, 0, 0, 12);
            list.empty = LayoutFactory.Card(Note(Workspace.Localize("暂无工单记录。", "No tickets yet.")), 14, "SurfaceAltBrush");
            list.signInAgain = CommerceAction(Workspace.SignInButton(), "\uE77B");
            list.signInAgain.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            list.rows = new StackPanel();
            list.rowsCard = LayoutFactory.Card(list.rows, 3, "SurfaceAltBrush");
            list.rowsById = [];
            list.displayedTickets = null;
            list.order = [];
            list.refresh = CommerceAction(MakeButton(Workspace.Localize("刷新", "Refresh"), false), "\uE72C");
            list.submit = CommerceAction(MakeButton(Workspace.Localize("新建工单", "New Ticket"), true), "\uE710");
            list.refresh.Click += list.OnRefreshClick;
            list.submit.Click += list.OnSubmitClick;
            StackPanel actions = LayoutFactory.Row(list.refresh, LayoutFactory.Gap(list.submit, 0, 8, 0, 0));
            Add(list.root, Card(Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", title, null, actions), list.feedback, list.history)));
            Workspace.TicketMonitor.Changed += list.UpdateView;
            try
            {
                list.UpdateView();
                // Only an Idle or Failed monitor is refreshed here. WaitAsync stops the waiting
                // when the token is cancelled but doesn't stop the refresh itself.
                if (Workspace.TicketMonitor.State is SupportTicketLoadState.Idle or SupportTicketLoadState.Failed)
                    await list.RefreshTicketsAsync().WaitAsync(list.token);
                await Task.Delay(Timeout.InfiniteTimeSpan, list.token);
            }
            finally { Workspace.TicketMonitor.Changed -= list.UpdateView; }
        }
    }

    private sealed class SupportTicketList
    {
        public StackPanel root;
        public CancellationToken token;
        public (PanelClient Client, AccountSession Session) account;
        public Button refresh;
        public Button submit;
        /// <summary>
        /// Ticket ids in the order their rows appear. RebuildRows replaces the array rather than
        /// mutating it.
        /// </summary>
        public int[] order;
        public Border empty;
        public Border rowsCard;
        public Button signInAgain;
        public StackPanel loading;
        public ContentControl history;
        public TextBlock feedback;
        /// <summary>
        /// A new list reference from the monitor triggers RebuildRows. The same reference only
        /// updates the unread dots.
        /// </summary>
        public IReadOnlyList<PanelSupportTicket> displayedTickets;
        /// <summary>
        /// Rows are reused across rebuilds, so each ticket keeps the same button and, with it,
        /// keyboard focus.
        /// </summary>
        public Dictionary<int, SupportTicketHistoryRow> rowsById;
        public StackPanel rows;
        public SupportTicketSection Section;

        internal async void OnRefreshClick(object sender, RoutedEventArgs e) => await RefreshTicketsAsync();

        internal async void OnSubmitClick(object sender, RoutedEventArgs e)
        {
            if (CurrentAccountIfUnchanged() is not { } current) return;
            if (Section.Workspace.ShowNewSupportTicket(Owner(root), current.Client, current.Session, token))
                await RefreshTicketsAsync(true);
        }

        /// <summary>
        /// Returns the account only while the token is live and both the session and the gateway
        /// origin match the captured ones. A sign-out or a switched session or gateway yields null,
        /// which callers treat as a stale view.
        /// </summary>
        internal (PanelClient Client, AccountSession Session)? CurrentAccountIfUnchanged()
        {
            if (!token.IsCancellationRequested
                && Section.Workspace.CurrentAccount() is { } current
                && current.Session == account.Session
                && current.Client.GatewayOrigin == account.Client.GatewayOrigin)
                return current;
            return null;
        }

        /// <summary>
        /// afterChange selects the monitor's post-change refresh. With a stale account nothing is
        /// requested and a completed task is returned.
        /// </summary>
        internal Task RefreshTicketsAsync(bool afterChange = false)
        {
            if (CurrentAccountIfUnchanged() is not null)
            {
                if (!afterChange) return Section.Workspace.TicketMonitor.RefreshAsync();
                return Section.Workspace.TicketMonitor.RefreshAfterChangeAsync();
            }
            return Task.CompletedTask;
        }

        internal void UpdateView()
        {
            if (token.IsCancellationRequested) return;
            // Changed may be raised off the UI thread. The call is re-posted to the dispatcher,
            // where the token check runs again.
            if (!root.Dispatcher.CheckAccess()) { root.Dispatcher.InvokeAsync(UpdateView); return; }
            if (CurrentAccountIfUnchanged() is null)
            {
                refresh.IsEnabled = submit.IsEnabled = false;
                ShowContent(null, Section.Workspace.Localize("登录状态已更改，请重新打开此页面。", "Your sign-in changed. Open this page again."));
                return;
            }
            var tickets = Section.Workspace.TicketMonitor;
            var state = tickets.State;
            refresh.IsEnabled = !tickets.IsRefreshing;
            // && binds tighter than ||, so submit works when the state is Loaded, or when it is
            // Failed with no refresh running. For example, Failed during a refresh leaves both
            // buttons disabled.
            submit.IsEnabled = state is SupportTicketLoadState.Loaded || state is SupportTicketLoadState.Failed && refresh.IsEnabled;
            switch (state)
            {
                case SupportTicketLoadState.Loaded:
                    UpdateUnreadMarkers(tickets.Tickets);
                    // order is read after UpdateUnreadMarkers has rebuilt it, so it matches the
                    // tickets. The last results stay visible, with a warning, when the latest
                    // refresh failed.
                    ShowContent(
                        order.Length == 0 ? empty : rowsCard,
                        tickets.LastRefreshFailed
                            ? Section.Workspace.Localize("暂时无法刷新工单记录，正在显示上次结果。", "Couldn't refresh support tickets. Showing the last results.")
                            : null);
                    break;
                case SupportTicketLoadState.Expired:
                    ShowContent(signInAgain, Section.Workspace.Localize("登录已过期，请重新登录。", "Your session expired. Sign in again."));
                    break;
                // Failed while a refresh is running falls to default and shows the loading view
                // instead of the error.
                case SupportTicketLoadState.Failed when !tickets.IsRefreshing:
                    ShowContent(null, Section.Workspace.Localize("暂时无法加载工单记录，请刷新重试。", "Couldn't load support tickets. Choose Refresh to try again."));
                    break;
                default:
                    ShowContent(loading);
                    break;
            }
        }

        internal void ShowContent(FrameworkElement content, string problem = null)
        {
            // Assigns only on change, so repeated UpdateView calls don't reset the shown element
            // or rewrite the feedback. A null problem compares as empty text.
            if (!ReferenceEquals(history.Content, content)) history.Content = content;
            if (feedback.Text != (problem ?? "")) Report(feedback, problem, true);
        }

        internal void UpdateUnreadMarkers(IReadOnlyList<PanelSupportTicket> tickets)
        {
            if (!ReferenceEquals(displayedTickets, tickets))
            {
                RebuildRows(tickets);
                displayedTickets = tickets;
            }
            foreach (var (id, row) in rowsById)
            {
                bool unread = Section.Workspace.TicketMonitor.IsUnread(id);
                // Hidden rather than Collapsed keeps the dot's space, so rows don't shift. The
                // automation status changes only when visibility flips, which keeps the two in
                // step.
                Visibility visibility = unread ? Visibility.Visible : Visibility.Hidden;
                if (row.Dot.Visibility != visibility)
                {
                    row.Dot.Visibility = visibility;
                    System.Windows.Automation.AutomationProperties.SetItemStatus(row.Button, unread ? Section.Workspace.Localize("有未读回复", "Unread reply") : "");
                }
            }
        }

        /// <summary>
        /// Refreshes every row's content, but lays the panel out again only when the id sequence
        /// differs. Example: order [3,1] and tickets [1,3,4] create a row for 4, drop nothing, and
        /// rebuild as 1, divider, 3, divider, 4.
        /// </summary>
        internal void RebuildRows(IReadOnlyList<PanelSupportTicket> tickets)
        {
            int[] next = [.. tickets.Select(item => item.Id)];
            foreach (var ticket in tickets)
            {
                int id = ticket.Id;
                // The click captures only the id, so the handler opens the row's latest ticket.
                if (!rowsById.TryGetValue(id, out var row)) rowsById.Add(id, row = SupportTicketRow(() => _ = OpenTicketAsync(id)));
                Section.Workspace.UpdateSupportTicketRow(row, ticket);
            }
            if (order.AsSpan().SequenceEqual(next)) return;
            HashSet<int> keep = [.. next];
            foreach (var id in order)
                if (!keep.Contains(id)) rowsById.Remove(id);
            // Clearing the children drops keyboard focus, so the focused row is noted first and
            // refocused if it is still shown.
            Button focused = rows.Children.OfType<Button>().FirstOrDefault(button => button.IsKeyboardFocusWithin);
            order = next;
            rows.Children.Clear();
            foreach (var id in order)
            {
                if (rows.Children.Count > 0) rows.Children.Add(LayoutFactory.Gap(LayoutFactory.Divider(), 0, 8, 8, 0));
                rows.Children.Add(rowsById[id].Button);
            }
            if (focused is not null && rows.Children.Contains(focused)) focused.Focus();
        }

        internal async Task OpenTicketAsync(int id)
        {
            // Nothing opens if the account went stale, the row was removed, or the row holds no
            // ticket.
            if (CurrentAccountIfUnchanged() is not { } current || !rowsById.TryGetValue(id, out var row) || row.Ticket is not { } ticket) return;
            bool changed = false;
            Section.Workspace.ShowSupportTicket(Owner(root), current.Client, current.Session, ticket, token, () => changed = true);
            // changed is read as soon as ShowSupportTicket returns, so only callback calls made
            // before then trigger the refresh.
            if (changed) await RefreshTicketsAsync(true);
        }
    }

    private sealed partial class NewTicketState
    {
        public TextBox subject;
        public bool submitting;
        public CancellationToken token;
        public bool closed;
        public CancellationTokenSource request;
        public TextBox message;
        public WorkspaceViews Workspace;
        public PanelClient activeClient;
        public AccountSession activeSession;
        public bool expired;
        public TextBlock feedback;
        public TextBlock validation;
        public bool uncertain;
        public Button submit;
        public Button history;
        public Button close;
        public bool refreshHistory;
        public Window window;

        internal void FocusSubject(object sender, RoutedEventArgs e) => subject.Focus();

        /// <summary>
        /// Blocks closing while a submission runs, unless the token is cancelled.
        /// </summary>
        internal void OnClosing(object sender, System.ComponentModel.CancelEventArgs args) =>
            args.Cancel = submitting && !token.IsCancellationRequested;

        /// <summary>
        /// After closed is set, Validate and ConfirmSessionScope do nothing.
        /// </summary>
        internal void OnClosed(object sender, EventArgs e)
        {
            closed = true;
            request.Cancel();
        }

        internal void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs args)
        {
            // Enter is consumed and moves focus to the message box instead of reaching other
            // handlers.
            if (args.Key != Key.Enter) return;
            args.Handled = true;
            message.Focus();
        }

        internal void OnSubjectChanged(object sender, TextChangedEventArgs e) => Validate();

        internal void OnMessageChanged(object sender, TextChangedEventArgs e) => Validate();

        internal void OnSubmitClick(object sender, RoutedEventArgs e)
        {
            SubmitAsync();
        }

        internal void ConfirmSessionScope()
        {
            if (closed) return;
            // A cancellation from ConfirmScope switches the window to the expired state with the
            // scope-changed message.
            try { Workspace.ConfirmScope(activeClient, activeSession, token); }
            catch (OperationCanceledException) { ExpireScope(Workspace.SupportTicketScopeChanged()); }
        }

        internal void ExpireScope(string detail)
        {
            // expired is never cleared in this code, so once Validate runs the fields stay
            // read-only and the close button reads Close.
            expired = true;
            request.Cancel();
            Report(feedback, detail, true);
            Validate();
        }

        /// <summary>
        /// Recomputes every control state from the current flags and text, so it is safe to call
        /// after any change.
        /// </summary>
        internal void Validate()
        {
            if (closed) return;
            string normalizedSubject = PanelClient.TrimSupportTicketText(subject.Text);
            string normalizedMessage = NormalizeTicketMessage(message.Text);
            // The subject is checked first, so only one problem shows at a time. Runes count
            // Unicode scalar values: 255 emoji (510 UTF-16 chars) pass and 256 fail, and Take(256)
            // stops counting early. Any control character, such as a line break, also fails. The
            // message limit is in UTF-8 bytes: 21,845 three-byte characters make 65,535 and pass,
            // and one more fails.
            string problem = normalizedSubject.EnumerateRunes().Take(256).Count() > 255 || normalizedSubject.Any(char.IsControl)
                ? Workspace.Localize("请缩短标题，并使用单行文字。", "Shorten the subject and keep it to one line.")
                : Encoding.UTF8.GetByteCount(normalizedMessage) > 65_535
                    ? Workspace.Localize("问题描述过长，请精简后提交。", "Shorten the description before submitting.")
                    : null;
            Report(validation, problem, problem is not null);
            bool editable = !submitting && !expired && !uncertain && !token.IsCancellationRequested;
            subject.IsReadOnly = message.IsReadOnly = !editable;
            // Both normalized texts must also be non-empty before submit is enabled.
            submit.IsEnabled = editable && problem is null && normalizedSubject.Length > 0 && normalizedMessage.Length > 0;
            submit.Visibility = uncertain ? Visibility.Collapsed : Visibility.Visible;
            // In the uncertain state the history button replaces submit, unless the scope has also
            // expired.
            history.Visibility = uncertain && !expired ? Visibility.Visible : Visibility.Collapsed;
            // Matches OnClosing: closing is blocked during a submission unless the token is
            // cancelled.
            close.IsEnabled = !submitting || token.IsCancellationRequested;
            close.Content = uncertain || expired ? Workspace.Localize("关闭", "Close") : Workspace.Localize("取消", "Cancel");
        }
    }
}
