/*
 * Builds the order history tab inside a given StackPanel. It checks for a signed-in account, loads
 * that account's orders behind a loading indicator, then rebuilds the panel with a refresh button
 * and one card per order, newest first. Pending orders that may still be cancelled get cancel and
 * pay buttons, and each button reloads the list when it finishes. Two small records serve the
 * ticket views: one holds a ticket row's controls and its current ticket, the other describes a
 * pending reply or close.
 */
using System.Windows;
using System.Windows.Controls;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    private Task HistoryAsync(StackPanel root, CancellationToken token)
    {
        return LoadAsync();

        // The refresh and pay buttons reuse this local function, so every reload reads the current
        // account again instead of keeping the first one.
        async Task LoadAsync()
        {
            if (token.IsCancellationRequested) return;
            if (this.CurrentAccount() is not { } current)
            {
                MissingAccount(root, Localize("登录后可查看你的套餐订单和支付状态。", "Sign in to see your orders and payment statuses."), icon: "\uE8A5");
                return;
            }
            await this.ShowLoad(root, token, Localize("正在加载订单…", "Loading orders…"), async () =>
            {
                var orders = await current.Item1.OrderHistoryAsync(current.Item2, token);
                // Children are cleared only after the orders have loaded and ConfirmScope has run,
                // so nothing already in root survives into the rebuilt list.
                this.ConfirmScope(current.Item1, current.Item2, token); root.Children.Clear();
                var refreshButton = CommerceAction(ActionButton(Localize("刷新", "Refresh"), LoadAsync, false), "\uE72C"); refreshButton.HorizontalAlignment = HorizontalAlignment.Right; refreshButton.SetResourceReference(Button.BackgroundProperty, "WindowBrush"); root.Children.Add(LayoutFactory.Gap(refreshButton, bottom: 12));
                // With no orders, the refresh button stays and a single card links to the store,
                // and no order cards are added.
                if (orders.Count == 0) { var storeActionButton = CommerceAction(ButtonFor(Localize("购买套餐", "Buy a Plan"), () => this.Navigate.Invoke("store"), true), "\uE719"); root.Children.Add(Card(Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", Localize("暂无订单", "No orders yet"), Localize("购买的套餐和支付状态会显示在这里。", "Your plan purchases and payment statuses will appear here."), null), Actions(storeActionButton)), 16)); return; }
                foreach (var order in orders.OrderByDescending(item => item.CreatedAt))
                {
                    var effective = this.EffectiveStatus(order);
                    var panel = Column(this.OrderHistorySummary(order, effective));
                    var automatic = this.LookupCheck(order.OrderNumber);
                    // A note appears only while the automatic check is Checking or Failed; Failed
                    // asks for a manual refresh.
                    if (automatic is not null && automatic.Phase is CheckPhase.Checking or CheckPhase.Failed) Add(panel, Note(automatic.Phase == CheckPhase.Checking ? Localize("正在查询支付状态…", "Checking payment status…") : Localize("请手动刷新订单状态。", "Refresh the order status manually.")), 6);
                    if (CanCancelPending(effective, automatic))
                    {
                        var feedback = Feedback();
                        var cancelButton = CommerceAction(ActionButton(Localize("取消订单", "Cancel Order"), async () =>
                        {
                            MarkBusy(feedback, Localize("正在取消订单…", "Cancelling order…"));
                            // After a successful cancel, cached data is dropped and the whole tab
                            // is rebuilt with the same token; any exception goes to FailOrRetry
                            // and the list stays as it is.
                            try { await current.Item1.CancelOrderAsync(current.Item2, order, token); WorkspaceState.InvalidateCachedData(); Reply(feedback); await HistoryAsync(root, token); }
                            catch (Exception exception) { FailOrRetry(feedback, exception, Localize("订单未取消，请晚些重试。", "The order was not cancelled. Please try again later.")); }
                        }, false), "\uE711"); var continueButton = CommerceAction(ActionButton(Localize("继续支付", "Continue to Payment"), async () =>
                        {
                            // The list reloads once ShowCheckout returns, picking up any payment
                            // made in it.
                            this.ShowCheckout(Owner(root), current.Item1, current.Item2, null, null, 0, order, null, Localize("订单支付", "Order Payment"));
                            await LoadAsync();
                        }, true), "\uE8C7");
                        Add(panel, Across(feedback, LayoutFactory.Row(cancelButton, LayoutFactory.Gap(continueButton, 0, 8))), 8);
                    }
                    root.Children.Add(Card(panel, 14));
                }
            }, "\uE8A5");
        }
    }

    private sealed record SupportTicketHistoryRow(Button Button, TextBlock Subject, TextBlock Subtitle, ContentControl Badge, FrameworkElement Dot)
    {
        /// <summary>
        /// Unlike the controls, Ticket can be replaced, so a row can point at newer ticket data.
        /// </summary>
        public PanelSupportTicket? Ticket { get; set; }
    }

    /// <summary>
    /// A null Message stands for a close; otherwise it is a reply sent after message
    /// AfterMessageId.
    /// </summary>
    private sealed record SupportTicketChange(string? Message, int AfterMessageId)
    {
        public bool IsClose => Message is null;
        /// <summary>
        /// A reply counts when a current-user message with a higher id has normalized text equal to
        /// Message; with AfterMessageId 40, a match at id 41 counts, but one at id 40 does not.
        /// </summary>
        public bool IsReflectedIn(PanelSupportTicketDetail detail) => IsClose ? detail.Ticket.Status == PanelSupportTicketStatus.Closed : detail.Messages.Any(message => message.IsFromCurrentUser && message.Id > AfterMessageId && NormalizeTicketMessage(message.Text) == Message);
    }

}
