/*
 * Builds the order history page inside a given StackPanel. It checks for a signed-in account, loads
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
    /// <summary>
    /// The order history page's state for one load: the owning view, the page root and token.
    /// </summary>
    private sealed class LoadContext
    {
        public WorkspaceViews ViewHost = null!;
        public CancellationToken token;
        public StackPanel root = null!;

        // The refresh, cancel and pay buttons reuse this method, so every reload reads the current
        // account again instead of keeping the first one.
        internal async Task RefreshAsync()
        {
            if (token.IsCancellationRequested) return;
            if (ViewHost.CurrentAccount() is not { } current)
            {
                ViewHost.MissingAccount(root, ViewHost.Localize("登录后可查看你的套餐订单和支付状态。", "Sign in to see your orders and payment statuses."), icon: "\uE8A5");
                return;
            }
            await ViewHost.ShowLoad(root, token, ViewHost.Localize("正在加载订单…", "Loading orders…"), new OrderListContext { Parent = this, current = current }.RenderAsync, "\uE8A5");
        }
    }

    private sealed class OrderListContext
    {
        public LoadContext Parent = null!;
        public (PanelClient Client, AccountSession Session) current;

        internal async Task RenderAsync()
        {
            var views = Parent.ViewHost;
            var root = Parent.root;
            var token = Parent.token;
            var orders = await current.Client.OrdersAsync(current.Session, token);
            // Children are cleared only after the orders have loaded and ConfirmScope has run,
            // so nothing already in root survives into the rebuilt list.
            views.ConfirmScope(current.Client, current.Session, token); root.Children.Clear();
            var refreshButton = CommerceAction(ActionButton(views.Localize("刷新", "Refresh"), Parent.RefreshAsync, false), "\uE72C"); refreshButton.HorizontalAlignment = HorizontalAlignment.Right; refreshButton.SetResourceReference(Button.BackgroundProperty, "WindowBrush"); root.Children.Add(LayoutFactory.Gap(refreshButton, bottom: 12));
            // With no orders, the refresh button stays and a single card links to the store,
            // and no order cards are added.
            if (orders.Count == 0) { var storeActionButton = CommerceAction(ButtonFor(views.Localize("购买套餐", "Buy a Plan"), () => views.Navigate.Invoke("store"), true), "\uE719"); root.Children.Add(Card(Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", views.Localize("暂无订单", "No orders yet"), views.Localize("购买的套餐和支付状态会显示在这里。", "Your plan purchases and payment statuses will appear here."), null), Actions(storeActionButton)), 16)); return; }
            foreach (var order in orders.OrderByDescending(item => item.CreatedAt))
            {
                var entry = new OrderEntry { OrderList = this, order = order };
                var effective = views.EffectiveStatus(order);
                var panel = Column(views.OrderHistorySummary(order, effective));
                var automatic = views.LookupCheck(order.OrderNumber);
                // A note appears only while the automatic check is Checking or Failed; Failed
                // asks for a manual refresh.
                if (automatic is not null && automatic.Phase is CheckPhase.Checking or CheckPhase.Failed) Add(panel, Note(automatic.Phase == CheckPhase.Checking ? views.Localize("正在查询支付状态…", "Checking payment status…") : views.Localize("请手动刷新订单状态。", "Refresh the order status manually.")), 6);
                if (CanCancelPending(effective, automatic))
                {
                    var cancel = new CancelContext { OrderEntry = entry, feedback = Feedback() };
                    var cancelButton = CommerceAction(ActionButton(views.Localize("取消订单", "Cancel Order"), cancel.CancelAsync, false), "\uE711"); var continueButton = CommerceAction(ActionButton(views.Localize("继续支付", "Continue to Payment"), entry.ContinueAsync, true), "\uE8C7");
                    Add(panel, Across(cancel.feedback, LayoutFactory.Row(cancelButton, LayoutFactory.Gap(continueButton, 0, 8))), 8);
                }
                root.Children.Add(Card(panel, 14));
            }
        }
    }

    private sealed class OrderEntry
    {
        public OrderListContext OrderList = null!;
        public PanelOrder order = null!;

        internal async Task ContinueAsync()
        {
            var parent = OrderList.Parent;
            // The list reloads once ShowCheckout returns, picking up any payment made in it.
            parent.ViewHost.ShowCheckout(Owner(parent.root), OrderList.current.Client, OrderList.current.Session, null, null, 0, order, null, parent.ViewHost.Localize("订单支付", "Order Payment"));
            await parent.RefreshAsync();
        }
    }

    private sealed partial class CancelContext
    {
        public OrderEntry OrderEntry = null!;
        public TextBlock feedback = null!;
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
