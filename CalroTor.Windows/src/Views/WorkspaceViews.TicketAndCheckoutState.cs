/*
 * Holds the state and handlers behind three windows: a new-ticket form, a ticket conversation
 * dialog, and an order checkout window. Each server call is bracketed by ConfirmScope before and
 * after the await, so a response that arrives after the account or session has changed is dropped
 * instead of shown. Busy flags (submitting, reading, writing, busy) stop a second request from
 * starting and feed the enabled state of buttons and the window-closing guards. Failures are
 * sorted into the same outcomes each time: a quiet exit when the window's token is cancelled, an
 * expired view for a changed scope or Unauthorized error, an inline message for Validation errors,
 * and an "unknown result" message that asks the user to check history.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    private sealed partial class NewTicketState
    {
        /// <summary>
        /// Returns at once if the button is disabled, a submit is already running, or the token is
        /// cancelled. This makes repeated clicks or Enter presses harmless.
        /// </summary>
        internal async Task SubmitAsync()
        {
            if (!submit.IsEnabled || submitting || token.IsCancellationRequested)
            {
                return;
            }
            submitting = true;
            // Validate runs after submitting is set, so whatever it recomputes already sees the
            // submission in progress.
            Validate();
            Report(feedback, Workspace.Localize("正在提交…", "Submitting…"), false);
            try
            {
                Workspace.ConfirmScope(activeClient, activeSession, token);
                await activeClient.SubmitSupportTicketAsync(PanelClient.TrimSupportTicketText(subject.Text), NormalizeTicketMessage(message.Text), 0, activeSession, token);
                // The second scope check throws away a success that finishes after the session
                // changed, so no confirmation is shown for another account.
                Workspace.ConfirmScope(activeClient, activeSession, token);
                refreshHistory = true;
                // submitting is cleared before Close rather than left to the finally block, so it
                // is already false while the window closes.
                submitting = false;
                window.Close();
                Workspace.Notify?.Invoke(Workspace.Localize("工单已提交。", "Ticket submitted."));
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
                ExpireScope(Workspace.SupportTicketScopeChanged());
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.Unauthorized)
            {
                if (!token.IsCancellationRequested)
                {
                    ExpireScope(Workspace.ApiMessage(exception));
                }
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.Validation)
            {
                if (!token.IsCancellationRequested)
                {
                    Report(feedback, Workspace.ApiMessage(exception), true);
                }
            }
            catch (System.Exception)
            {
                if (!token.IsCancellationRequested)
                {
                    refreshHistory = uncertain = true;
                    Report(feedback, Workspace.Localize("暂时无法确认提交结果，请先查看工单记录。", "Couldn't confirm submission. Check your ticket history before trying again."), true);
                }
            }
            finally
            {
                submitting = false;
                Validate();
            }
        }
    }

    /// <summary>
    /// Shared state for one open ticket dialog. Event handlers and async operations talk to each
    /// other only through these fields, and CanAct combines the flags into a single gate for every
    /// user action.
    /// </summary>
    private sealed class TicketDialogState
    {
        /// <summary>
        /// True while a reply or close request is in flight. It blocks closing the window,
        /// reloading, and any other action.
        /// </summary>
        public bool writing;
        public CancellationToken token;
        public bool closed;
        /// <summary>
        /// Cancelled both when the window closes and when the session is shown as expired.
        /// </summary>
        public CancellationTokenSource request = null!;
        public WorkspaceViews Workspace = null!;
        public PanelClient activeClient = null!;
        public AccountSession activeSession = null!;
        public bool expired;
        public PanelSupportTicketDetail? detail;
        public TextBlock subject = null!;
        public string title = null!;
        public StackPanel metadata = null!;
        public TextBox reply = null!;
        public StackPanel conversation = null!;
        public TextBlock feedback = null!;
        public TextBlock loadFeedback = null!;
        /// <summary>
        /// Cleared at the start of every reload and set only after a reload succeeds. Actions stay
        /// disabled until the shown detail has been confirmed by the server.
        /// </summary>
        public bool verified;
        public bool reading;
        /// <summary>
        /// A change that was sent, or may have been sent, and has not yet appeared in reloaded
        /// detail. While it is set, CanAct is false.
        /// </summary>
        public SupportTicketChange? pending;
        public FrameworkElement editor = null!;
        public Button send = null!;
        public Button resolve = null!;
        public Button refresh = null!;
        public Button done = null!;
        public TextBlock validation = null!;
        public TextBlock availability = null!;
        public ContentControl badge = null!;
        public Window window = null!;
        public ScrollViewer body = null!;
        public PanelSupportTicket ticket = null!;
        /// <summary>
        /// Whether the server confirmed the last change, as opposed to the request failing with an
        /// unknown outcome.
        /// </summary>
        public bool acknowledged;
        public bool refreshHistory;

        internal async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            await ReloadTicketAsync();
        }

        internal void OnClosing(object sender, CancelEventArgs args)
        {
            // Closing is refused only while a write is in flight and the token is still live. Once
            // cancellation is requested, the window can close even mid-write.
            args.Cancel = writing && !token.IsCancellationRequested;
        }

        internal void OnClosed(object sender, EventArgs e)
        {
            // closed is set before cancelling, so callbacks that run later (UpdateControls,
            // ScrollToBottom, ConfirmSessionScope, the mark-read callback) become no-ops.
            closed = true;
            request.Cancel();
        }

        internal void OnReplyTextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateControls();
        }

        internal void OnReloadClicked(object sender, RoutedEventArgs e)
        {
            _ = ReloadTicketAsync();
        }

        internal void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            ConfirmClose();
        }

        internal void OnSendClicked(object sender, RoutedEventArgs e)
        {
            SendReply();
        }

        internal void ConfirmSessionScope()
        {
            if (closed)
            {
                return;
            }
            try
            {
                Workspace.ConfirmScope(activeClient, activeSession, token);
            }
            catch (OperationCanceledException)
            {
                ShowExpired(Workspace.SupportTicketScopeChanged());
            }
        }

        /// <summary>
        /// Removes everything loaded under the old session (detail, messages, draft reply,
        /// metadata) and restores the plain title. expired is never cleared here, so actions and
        /// Refresh stay disabled for the rest of the dialog.
        /// </summary>
        internal void ShowExpired(string message)
        {
            expired = true;
            request.Cancel();
            detail = null;
            subject.Text = title;
            metadata.Visibility = Visibility.Collapsed;
            reply.Clear();
            conversation.Children.Clear();
            Report(feedback, null, false);
            Report(loadFeedback, message, true);
            UpdateControls();
        }

        internal bool CanAct()
        {
            return verified && !reading && !writing && !expired && pending is null && !token.IsCancellationRequested;
        }

        internal void UpdateControls()
        {
            if (closed)
            {
                return;
            }
            var canAct = CanAct();
            var canReply = detail?.CanReply ?? false;
            var text = NormalizeTicketMessage(reply.Text);
            // The limit counts UTF-8 bytes, not characters. For example, 30,000 Chinese characters
            // take 90,000 bytes and are rejected, even though Length is only 30,000.
            var tooLong = Encoding.UTF8.GetByteCount(text) > 65535;
            // The editor stays visible while it holds text even if replying is no longer allowed.
            // A draft is not hidden; it just becomes read-only.
            var showEditor = !expired && (canReply || text.Length > 0);
            editor.Visibility = showEditor ? Visibility.Visible : Visibility.Collapsed;
            reply.IsReadOnly = !canAct || !canReply;
            send.Visibility = canReply ? Visibility.Visible : Visibility.Collapsed;
            send.IsEnabled = canAct && canReply && text.Length > 0 && !tooLong;
            resolve.Visibility = detail?.CanClose ?? false ? Visibility.Visible : Visibility.Collapsed;
            resolve.IsEnabled = canAct && (detail?.CanClose ?? false);
            refresh.IsEnabled = !reading && !writing && !expired && !token.IsCancellationRequested;
            // Mirrors OnClosing: Done is disabled only while a write runs on a live token.
            done.IsEnabled = !writing || token.IsCancellationRequested;
            Report(validation, showEditor && tooLong ? Workspace.Localize("回复过长，请精简后发送。", "Shorten the reply before sending.") : null, true);
            // A hint appears only when loaded detail forbids replies. Closed tickets get none,
            // Locked tickets say replies are unavailable, and any other status says to wait for
            // support.
            Report(availability, detail is { CanReply: false } current
                ? current.Ticket.Status switch
                {
                    PanelSupportTicketStatus.Closed => null,
                    PanelSupportTicketStatus.Locked => Workspace.Localize("当前无法回复此工单。", "Replies are currently unavailable."),
                    _ => Workspace.Localize("客服回复后可继续回复。", "You can reply after support responds.")
                }
                : null, false);
        }

        internal void ApplyDetail(PanelSupportTicketDetail latest)
        {
            // Compares the last message id before and after. On the first load previousLast is
            // null, so any messages cause a scroll; if both are empty, null equals null and
            // nothing scrolls.
            var previousLast = detail?.Messages.LastOrDefault()?.Id;
            var latestLast = latest.Messages.LastOrDefault()?.Id;
            var changed = previousLast != latestLast;
            detail = latest;
            subject.Text = latest.Ticket.Subject;
            badge.Content = Workspace.SupportTicketStatusBadge(latest.Ticket.Status);
            conversation.Children.Clear();
            if (latest.Messages.Count == 0)
            {
                conversation.Children.Add(Card(Note(Workspace.Localize("暂无对话记录。", "There are no messages yet.")), 20d));
            }
            foreach (var message in latest.Messages)
            {
                conversation.Children.Add(Workspace.TicketMessageCard(message));
            }
            if (changed)
            {
                // Scrolling is queued at Loaded priority so the new cards are laid out before
                // ScrollToEnd measures the content.
                window.Dispatcher.InvokeAsync(ScrollToBottom, DispatcherPriority.Loaded);
            }
        }

        internal void ScrollToBottom()
        {
            if (!closed)
            {
                body.ScrollToEnd();
            }
        }

        /// <summary>
        /// Single-flight reload. It is skipped while another read or a write is running, and
        /// verified drops to false until the new detail arrives.
        /// </summary>
        internal async Task ReloadTicketAsync()
        {
            if (reading || writing || token.IsCancellationRequested)
            {
                return;
            }
            reading = true;
            verified = false;
            UpdateControls();
            // The spinner is used only when nothing is loaded yet. A refresh keeps the existing
            // conversation and shows a "Refreshing…" line instead.
            var loading = detail is null ? LoadingView.Create(Workspace.Localize("正在加载工单…", "Loading ticket…")) : null;
            if (loading is not null)
            {
                conversation.Children.Add(loading);
            }
            Report(loadFeedback, loading is null ? Workspace.Localize("正在刷新…", "Refreshing…") : null, false);
            try
            {
                Workspace.ConfirmScope(activeClient, activeSession, token);
                var latest = await activeClient.SupportTicketAsync(ticket.Id, activeSession, token);
                Workspace.ConfirmScope(activeClient, activeSession, token);
                ApplyDetail(latest);
                verified = true;
                Report(loadFeedback, null, false);
                // A pending change is cleared only once the reloaded detail reflects it. Only then
                // is the reply box emptied and success reported.
                if (pending is { } change && change.IsReflectedIn(latest))
                {
                    pending = null;
                    reply.Text = "";
                    Report(feedback, change.IsClose ? Workspace.Localize("工单已关闭。", "Ticket closed.") : Workspace.Localize("回复已发送。", "Reply sent."), false);
                }
                // Mark-read is deferred to Background priority. It is skipped if the window closed
                // or is hidden, the token is cancelled, or a newer reload has replaced detail;
                // scope is checked again right before marking.
                await window.Dispatcher.InvokeAsync(() =>
                {
                    if (closed || !window.IsVisible || token.IsCancellationRequested || !ReferenceEquals(detail, latest))
                    {
                        return;
                    }
                    Workspace.ConfirmScope(activeClient, activeSession, token);
                    Workspace.TicketMonitor.MarkRead(latest, activeClient, activeSession);
                }, DispatcherPriority.Background);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
                ShowExpired(Workspace.SupportTicketScopeChanged());
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.Unauthorized)
            {
                if (!token.IsCancellationRequested)
                {
                    ShowExpired(Workspace.ApiMessage(exception));
                }
            }
            catch (System.Exception)
            {
                if (!token.IsCancellationRequested)
                {
                    Report(loadFeedback, Workspace.Localize("暂时无法加载工单，点击刷新重试。", "Couldn't load the ticket. Choose Refresh to try again."), true);
                }
            }
            finally
            {
                // Runs on every path, so the spinner never outlives the attempt and reading is
                // always released.
                if (loading is not null)
                {
                    conversation.Children.Remove(loading);
                }
                reading = false;
                UpdateControls();
            }
        }

        internal void SendReply()
        {
            if (!send.IsEnabled || detail is null)
            {
                return;
            }
            // Takes the highest message id, or the default value when there are no messages.
            var lastMessageId = detail.Messages.Select(message => message.Id).DefaultIfEmpty().Max();
            _ = ApplyChangeAsync(new SupportTicketChange(NormalizeTicketMessage(reply.Text), lastMessageId));
        }

        internal void ConfirmClose()
        {
            if (!CanAct() || detail?.CanClose != true)
            {
                return;
            }
            // The dialog's default button is No, so dismissing it with Enter does not close the
            // ticket.
            if (System.Windows.MessageBox.Show(window, Workspace.Localize("关闭后仍可在工单记录中查看对话。", "The conversation will remain in your ticket history."), Workspace.Localize("关闭此工单？", "Close this ticket?"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                // A null message makes ApplyChangeAsync send the close request instead of a reply.
                _ = ApplyChangeAsync(new SupportTicketChange(null, 0));
            }
        }

        internal async Task ApplyChangeAsync(SupportTicketChange operation)
        {
            // Rechecks the gate and the ticket's current permissions, because callers start this
            // as a discarded task and state can change in between.
            if (!CanAct() || detail is null || (operation.IsClose ? !detail.CanClose : !detail.CanReply))
            {
                return;
            }
            writing = true;
            UpdateControls();
            Report(feedback, operation.IsClose ? Workspace.Localize("正在关闭工单…", "Closing ticket…") : Workspace.Localize("正在发送回复…", "Sending reply…"), false);
            try
            {
                Workspace.ConfirmScope(activeClient, activeSession, token);
                if (operation.Message is { } message)
                {
                    await activeClient.ReplyToSupportTicketAsync(ticket.Id, message, activeSession, token);
                }
                else
                {
                    await activeClient.CloseSupportTicketAsync(ticket.Id, activeSession, token);
                }
                Workspace.ConfirmScope(activeClient, activeSession, token);
                acknowledged = true;
                // Recording the change as pending lets the follow-up reload confirm it against
                // server data.
                pending = operation;
                refreshHistory = true;
                reply.Text = "";
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException)
            {
                ShowExpired(Workspace.SupportTicketScopeChanged());
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.Unauthorized)
            {
                if (!token.IsCancellationRequested)
                {
                    ShowExpired(Workspace.ApiMessage(exception));
                }
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.Validation)
            {
                if (!token.IsCancellationRequested)
                {
                    Report(feedback, Workspace.ApiMessage(exception), true);
                }
            }
            catch (System.Exception)
            {
                if (!token.IsCancellationRequested)
                {
                    acknowledged = false;
                    pending = operation;
                    refreshHistory = true;
                }
            }
            finally
            {
                writing = false;
                UpdateControls();
            }
            // Runs after finally has cleared writing; otherwise ReloadTicketAsync would return
            // early. Validation errors leave pending unset, so they do not trigger a reload.
            if (pending is null || token.IsCancellationRequested)
            {
                return;
            }
            Report(feedback, acknowledged ? Workspace.Localize("操作已提交，刷新可查看最新记录。", "Action submitted. Refresh to see the latest activity.") : Workspace.Localize("暂时无法确认结果，请刷新工单后查看。", "Couldn't confirm the result. Refresh the ticket to check it."), !acknowledged);
            await ReloadTicketAsync();
        }
    }

    private sealed partial class CheckoutState
    {
        /// <summary>
        /// True while checkout work runs. It blocks closing the window and RefreshIfIdle.
        /// </summary>
        public bool busy;
        /// <summary>
        /// Supplies the scope checks, current-account lookup, link opening, and AccountScopeChanged
        /// event used below.
        /// </summary>
        public WorkspaceViews Workspace = null!;
        public bool closing;
        public CancellationTokenSource cancellation = null!;
        /// <summary>
        /// When set, its status takes precedence over order's, and its Changed event re-renders the
        /// actions.
        /// </summary>
        public OrderCheck? check;
        public PanelOrder? order;
        public AccountSession activeSession = null!;
        /// <summary>
        /// Set once the current account no longer matches activeSession. Nothing here resets it.
        /// </summary>
        public bool sessionExpired;
        public PanelClient activeClient = null!;
        public CancellationToken token;
        public TextBlock feedback = null!;
        public StackPanel root = null!;
        public StackPanel actions = null!;
        public PanelPlan plan = null!;
        public decimal amount;
        public PanelPeriod? period;
        public Window window = null!;
        public string? orderNumber;
        public string? orderBlock;
        public bool uncertainCreation;
        public bool closeForHistory;
        public bool orderVerified;
        public bool needsPaymentReview;
        public IReadOnlyList<PanelPaymentMethod>? methods;
        public PanelPaymentMethod? selectedMethod;
        public Action? CompletionCallback;

        internal void OnClosing(object sender, CancelEventArgs args)
        {
            // The guard checks Workspace.lifetime, not this window's own token. A busy checkout can
            // still close once that lifetime is cancelled.
            args.Cancel = busy && !Workspace.lifetime.IsCancellationRequested;
        }

        internal void OnClosed(object sender, EventArgs e)
        {
            // Unsubscribes both events, so neither the account change nor the order check can
            // re-render a closed window or keep it referenced.
            closing = true;
            cancellation.Cancel();
            Workspace.AccountScopeChanged -= OnAccountChanged;
            if (check != null)
            {
                check.Changed -= RefreshIfIdle;
            }
        }

        /// <summary>
        /// Prefers the check's status, falls back to the order's, and returns null if neither
        /// exists.
        /// </summary>
        internal PanelOrderStatus? CurrentStatus()
        {
            if (check == null)
            {
                return order?.Status;
            }
            return check.Status;
        }

        internal void OnAccountChanged()
        {
            var account = Workspace.CurrentAccount();
            // If CurrentAccount returns null, Session is null and fails to match, so the session is
            // treated as expired.
            if (account?.Session == activeSession)
            {
                return;
            }
            sessionExpired = true;
            RefreshIfIdle();
        }

        internal void OpenLink(Uri url)
        {
            // Payment links open only while the order is Pending.
            if (CurrentStatus() != PanelOrderStatus.Pending)
            {
                return;
            }
            try
            {
                // The scope is confirmed immediately before opening, so a link from the previous
                // account is not opened; a cancellation is handled as an account change.
                Workspace.ConfirmScope(activeClient, activeSession, token);
                Workspace.OpenUrl(url, feedback);
            }
            catch (OperationCanceledException)
            {
                OnAccountChanged();
            }
        }

        internal void RefreshIfIdle()
        {
            // While busy, changes are not rendered here; they wait for the next call that arrives
            // when idle.
            if (closing || token.IsCancellationRequested || busy)
            {
                return;
            }
            RenderActions();
        }

        internal void SetCheck(OrderCheck current)
        {
            // The same instance is ignored, which avoids subscribing RefreshIfIdle twice.
            if (ReferenceEquals(check, current))
            {
                return;
            }
            if (check != null)
            {
                check.Changed -= RefreshIfIdle;
            }
            check = current;
            check.Changed += RefreshIfIdle;
        }
    }
}
