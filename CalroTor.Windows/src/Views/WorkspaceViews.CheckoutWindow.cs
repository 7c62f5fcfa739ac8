/*
 * Builds the checkout window's summary card, hints and action buttons from shared state fields
 * (order, plan, check, methods, selectedMethod and several flags), picking one branch by session
 * expiry, whether an order exists, whether it is verified and its status. Network actions go
 * through RunBusyAction, which disables the UI, shows progress, turns failures into feedback and
 * re-renders at the end, so state changed by a request appears only once it finishes.
 * ReloadOrderCore fetches order details, attaches the tracked check, starts checking when payment
 * is under way and loads payment methods for unpaid pending orders. PreparePaymentCore requests a
 * checkout, stores it on the check and opens its page. Cancelling is handed to a CancelOrderFlow,
 * which reports back through its cancelled field.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CalroTor.Core.Services;
using CalroTor.Windows.ViewModels;
using static CalroTor.Windows.Views.WindowLifecycle;

namespace CalroTor.Windows.Views;

internal sealed partial class  WorkspaceViews : IDisposable
{
    /// <summary>
    /// Opens the checkout window for a plan and period, or for an existing order, and blocks until
    /// it closes. An existing order is read again once the window has loaded. View Order History
    /// closes the window and then opens the orders page.
    /// </summary>
    private void ShowCheckout(Window? owner, PanelClient activeClient, AccountSession activeSession, PanelPlan? plan, PanelPeriod? period, decimal amount, PanelOrder? order, string? orderBlock, string? title)
    {
        var (window, content) = Dialog(owner, title ?? Localize("确认订单", "Confirm Order"), 560, 560);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        var state = new CheckoutState
        {
            Workspace = this, activeClient = activeClient, activeSession = activeSession, plan = plan!, period = period, amount = amount,
            order = order, orderNumber = order?.OrderNumber, orderBlock = orderBlock, window = window, root = new StackPanel(), actions = new StackPanel(),
            feedback = Feedback(), cancellation = cancellation, token = cancellation.Token, methods = [],
        };
        content.Children.Add(state.root);
        content.Children.Add(state.actions);
        window.Closing += state.OnClosing;
        window.Closed += state.OnClosed;
        AccountScopeChanged += state.OnAccountChanged;
        if (order is not null) window.Loaded += state.OnWindowLoaded;
        state.RenderActions();
        window.ShowDialog();
        if (state.closeForHistory) Navigate("orders");
    }

    private sealed partial class CheckoutState
    {
        /// <summary>
        /// Rebuilds both panels from scratch on every call, with branches tried in priority order:
        /// expired session, plan without an order, order missing or unverified, pending, then
        /// processing or unknown. A status matched by none of them leaves items empty.
        /// </summary>
        internal void RenderActions()
        {
            // Both panels are cleared because this runs again after every busy action; without
            // this, cards and buttons would stack up.
            root.Children.Clear();
            actions.Children.Clear();
            if (order is not null) Add(root, Card(Workspace.OrderSummary(order, CurrentStatus()), 16), 10);
            else if (plan is not null) Add(root, Card(Workspace.PlanSummary(plan, amount, period), 16), 10);
            var items = new List<UIElement>();
            // Expiry comes either from a failed request in RunBusyAction or from the check's
            // phase, and it outranks every other branch, so sign-in is the only action offered.
            if (sessionExpired || check?.Phase == CheckPhase.Expired)
            {
                Add(root, CheckoutHint("\uE946", Workspace.Localize("登录已过期，请重新登录。", "Your session expired. Sign in again.")), 10);
                items.Add(CommerceAction(Workspace.SignInButton(window), "\uE77B"));
            }
            else if (orderNumber is null && plan is not null)
            {
                // When orderBlock is set, its text replaces the balance hint and order creation is
                // swapped for a history button.
                Add(root, CheckoutHint(orderBlock is null ? "\uE946" : "\uE916", orderBlock ?? Workspace.Localize("创建订单时，会优先使用账户余额抵扣。", "Your account balance is applied first when you create an order.")), 10);
                // uncertainCreation only changes the label and icon; both labels still call
                // CreateOrderAsync.
                if (orderBlock is null) items.Add(CommerceAction(ActionButton(uncertainCreation ? Workspace.Localize("重新查询订单", "Check for Order") : Workspace.Localize("创建订单", "Create Order"), CreateOrderAsync), uncertainCreation ? "\uE72C" : "\uE710"));
                else items.Add(CommerceAction(ButtonFor(Workspace.Localize("查看订单记录", "View Order History"), () => { closeForHistory = true; window.Close(); }), "\uE8A5"));
            }
            else if (order is null || !orderVerified)
                items.Add(CommerceAction(ActionButton(Workspace.Localize("重新读取订单", "Reload Order"), LoadOrderAsync), "\uE72C"));
            else if (CurrentStatus() == PanelOrderStatus.Pending)
            {
                // Once a checkout is attached to the check, the method picker is hidden and only
                // reopening the page and refreshing are offered.
                if (check?.Payment is { } payment)
                {
                    Add(root, CheckoutHint("\uE946", payment.Kind == PanelCheckoutKind.AwaitingConfirmation ? Workspace.Localize("支付已提交，正在确认订单。", "Payment submitted. Confirming the order.") : Workspace.Localize("请在支付页面完成付款。", "Complete your payment on the payment page.")), 10);
                    if (payment.Url is { } url) items.Add(CommerceAction(ButtonFor(Workspace.Localize("重新打开支付页面", "Reopen Payment Page"), () => OpenLink(url)), "\uE8A7"));
                    items.Add(CommerceAction(ActionButton(Workspace.Localize("刷新状态", "Refresh Status"), LoadOrderAsync, false), "\uE72C"));
                }
                else if (needsPaymentReview)
                {
                    // needsPaymentReview stays true when PreparePaymentCore failed after setting
                    // it, and only a successful LoadOrderAsync clears it, so the user checks the
                    // order before another checkout can start.
                    Add(root, CheckoutHint("\uE946", Workspace.Localize("请先确认上次订单请求的结果。", "Check the result of the previous order request first.")), 10);
                    items.Add(CommerceAction(ActionButton(Workspace.Localize("查询订单状态", "Check Order Status"), LoadOrderAsync), "\uE72C"));
                    items.Add(CommerceAction(ButtonFor(Workspace.Localize("前往账户网站", "Open Account Website"), () => OpenLink(activeClient.WebsiteUrl), false), "\uE8A7"));
                }
                else if (order.AmountDue <= 0)
                    items.Add(CommerceAction(ActionButton(Workspace.Localize("完成订单", "Complete Order"), PreparePaymentAsync), "\uE73E"));
                else if (methods.Count > 0)
                {
                    // Defaults to the previous selection, else the first method; the Count > 0
                    // test guarantees methods[0] exists.
                    var methodPicker = Choice(methods.Select(method => (method.Name, method)), selectedMethod ?? methods[0]);
                    AutomationProperties.SetName(methodPicker, Workspace.Localize("支付方式", "Payment method"));
                    // RefreshFee writes the picker's selection back into selectedMethod, so
                    // PreparePaymentCore charges the method that is shown. If MethodFee returns 3
                    // for an amount due of 100, the note shows a fee of 3 and a total of 103, both
                    // formatted by Workspace.Money.
                    var fee = Note("");
                    void RefreshFee()
                    {
                        selectedMethod = SelectedRef<PanelPaymentMethod>(methodPicker);
                        if (selectedMethod is null) { fee.Text = ""; return; }
                        decimal methodFee = MethodFee(selectedMethod, order.AmountDue);
                        string total = Workspace.Money(order.AmountDue + methodFee, "CNY");
                        fee.Text = Workspace.Localize($"支付手续费 {Workspace.Money(methodFee, "CNY")} · 合计 {total}", $"Fee {Workspace.Money(methodFee, "CNY")} · Total {total}");
                    }
                    Add(root, Card(Column(
                        WorkspaceStyle.WorkspaceSectionHeader("\uE8C7", Workspace.Localize("支付方式", "Payment method")),
                        methodPicker, fee), 16), 10);
                    methodPicker.SelectionChanged += (_, _) => RefreshFee();
                    // The handler only covers later changes; this call fills the fee note for the
                    // initial selection.
                    RefreshFee();
                    items.Add(CommerceAction(ActionButton(Workspace.Localize("继续支付", "Continue to Payment"), PreparePaymentAsync), "\uE8C7"));
                }
                else items.Add(CommerceAction(ActionButton(Workspace.Localize("加载支付方式", "Load Payment Methods"), LoadOrderAsync), "\uE72C"));
                // Inserted at index 0 so Cancel comes before the other buttons in the row.
                if (CanCancelPending(PanelOrderStatus.Pending, check)) items.Insert(0, CommerceAction(ActionButton(Workspace.Localize("取消订单", "Cancel Order"), CancelOrderAsync, false), "\uE711"));
            }
            else if (CurrentStatus() is PanelOrderStatus.Processing or PanelOrderStatus.Unknown)
                items.Add(CommerceAction(ActionButton(Workspace.Localize("刷新状态", "Refresh Status"), LoadOrderAsync), "\uE72C"));
            // These notes follow the check's phase and are added whichever branch ran above.
            if (check?.Phase is CheckPhase.Checking) Add(root, CommerceDetail("\uE916", Workspace.Localize("正在查询支付状态…", "Checking payment status…")), 10);
            if (check?.Phase is CheckPhase.Paused) Add(root, CommerceDetail("\uE916", Workspace.Localize("已暂停自动查询，可手动刷新。", "Automatic checking paused. You can refresh manually.")), 10);
            actions.IsEnabled = !busy;
            // feedback lives inside actions, so the panel stays visible to show a message even
            // when there are no buttons.
            actions.Visibility = items.Count > 0 || feedback.Visibility == Visibility.Visible ? Visibility.Visible : Visibility.Collapsed;
            if (items.Count > 0) Add(actions, LayoutFactory.Divider(), 10);
            Add(actions, feedback, 9);
            if (items.Count > 0)
            {
                var buttons = Actions([.. items]);
                buttons.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                Add(actions, buttons, 9);
            }
        }

        /// <summary>
        /// The flag is set before Close, so it already holds when the window's closing runs.
        /// </summary>
        internal void CloseForHistory() { closeForHistory = true; window.Close(); }
        internal void OpenWebsite() => OpenLink(activeClient.WebsiteUrl);

        /// <summary>
        /// Returns at once while busy, closing or cancelled, so a second click is dropped rather
        /// than queued.
        /// </summary>
        internal async Task RunBusyAction(string progress, Func<Task> request)
        {
            if (busy || closing || token.IsCancellationRequested) return;
            busy = true;
            actions.IsEnabled = false;
            root.IsEnabled = false;
            Report(feedback, progress);
            try
            {
                Workspace.ConfirmScope(activeClient, activeSession, token);
                await request();
                // Progress is cleared only if the request left it unchanged, so a message it
                // reported itself, such as no payment methods, stays visible.
                if (feedback.Text == progress) Report(feedback, null);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException while the window's token is still live did not
                // come from closing, so it is reported as a changed sign-in.
                sessionExpired = true;
                Report(feedback, Workspace.Localize("登录状态已更改，请重新登录。", "Your sign-in changed. Sign in again."), true);
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.Unauthenticated)
            {
                sessionExpired = true;
                // Expiring the check as well makes RenderActions take the sign-in branch through
                // the phase test too.
                if (!token.IsCancellationRequested && check is not null) Expire(check);
                if (!token.IsCancellationRequested) Report(feedback, Workspace.ApiMessage(exception), true);
            }
            catch (Exception exception)
            {
                if (!token.IsCancellationRequested) Report(feedback, Workspace.ApiMessage(exception), true);
            }
            finally
            {
                // Runs on success and failure alike; the re-render is skipped when the window is
                // closing or its token is cancelled.
                busy = false;
                root.IsEnabled = true;
                if (!closing && !token.IsCancellationRequested) RenderActions();
            }
        }

        /// <summary>
        /// Does nothing without an order number. order and orderVerified change only after the
        /// fetch and ConfirmScope both succeed, so a failure keeps the previous order.
        /// </summary>
        internal async Task ReloadOrderCore()
        {
            if (orderNumber is null) return;
            PanelOrder latest = await activeClient.OrderDetailsAsync(orderNumber, activeSession, token);
            Workspace.ConfirmScope(activeClient, activeSession, token);
            order = latest;
            orderVerified = true;
            var loadedCheck = Workspace.GetCheck(orderNumber, activeSession, latest.Status);
            SetCheck(loadedCheck);
            // The last argument is true when a checkout is attached or a check is already running.
            await Workspace.RecordStatus(loadedCheck, latest.Status, loadedCheck.Payment is not null || loadedCheck.Phase == CheckPhase.Checking);
            // Checking starts for processing orders, or for pending ones that already have a
            // checkout.
            if (loadedCheck.Status == PanelOrderStatus.Processing || (loadedCheck.Status == PanelOrderStatus.Pending && loadedCheck.Payment is not null))
                Workspace.StartCheck(activeClient, activeSession, orderNumber, loadedCheck);
            // Methods load only while money is still owed and no checkout is attached.
            if (loadedCheck.Status == PanelOrderStatus.Pending && latest.AmountDue > 0 && loadedCheck.Payment is null)
            {
                methods = await activeClient.PaymentMethodsAsync(activeSession, token);
                Workspace.ConfirmScope(activeClient, activeSession, token);
                // Keeps the earlier choice by Id across reloads, falls back to the first method,
                // and is null when the list is empty.
                selectedMethod = methods.FirstOrDefault(method => method.Id == selectedMethod?.Id) ?? methods.FirstOrDefault();
                if (selectedMethod is null) Report(feedback, Workspace.Localize("暂无可用的支付方式。", "No payment methods are currently available."), false);
            }
        }

        internal Task LoadOrderAsync() => RunBusyAction(Workspace.Localize("正在读取订单…", "Loading order…"), async () =>
        {
            await ReloadOrderCore();
            // Cleared only after the reload succeeds; if ReloadOrderCore throws, the review prompt
            // remains.
            needsPaymentReview = false;
        });

        internal Task CreateOrderAsync() => RunBusyAction(Workspace.Localize("正在创建订单…", "Creating order…"), CreateOrderCore);

        /// <summary>
        /// After a creation with an unknown result, the open orders are read first: when one now
        /// blocks a new order, orderBlock is set and nothing is created. A failed request other
        /// than a panel refusal leaves uncertainCreation set.
        /// </summary>
        internal async Task CreateOrderCore()
        {
            if (period is not { } chosen) return;
            if (uncertainCreation)
            {
                var open = await activeClient.PendingOrdersAsync(activeSession, token);
                Workspace.ConfirmScope(activeClient, activeSession, token);
                orderBlock = Workspace.OrderBlock(open);
                uncertainCreation = false;
                if (orderBlock is not null) return;
            }
            try { orderNumber = await activeClient.PlaceOrderAsync(plan.Id, chosen, activeSession, token); }
            catch (Exception exception) when (exception is not PanelException && !token.IsCancellationRequested) { uncertainCreation = true; throw; }
            Workspace.ConfirmScope(activeClient, activeSession, token);
            await ReloadOrderCore();
        }

        internal Task PreparePaymentAsync() => RunBusyAction(Workspace.Localize("正在准备支付…", "Preparing payment…"), PreparePaymentCore);

        internal async Task PreparePaymentCore()
        {
            // Returns silently when there is no pending order or a checkout already exists; an
            // amount due of zero sends a null method.
            if (order is null || CurrentStatus() != PanelOrderStatus.Pending || check?.Payment is not null) return;
            if (order.AmountDue > 0 && selectedMethod is null) return;
            // Set before the request, so if the checkout call throws, the flag remains and the
            // pending branch shows the review prompt instead of the payment button.
            needsPaymentReview = true;
            PanelCheckout checkout;
            try
            {
                checkout = await activeClient.CheckoutAsync(order.OrderNumber, order.AmountDue > 0 ? selectedMethod : null, activeSession, token);
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.AmountOutOfRange)
            {
                // An out-of-range amount becomes an External checkout pointing at the account
                // website rather than an error.
                checkout = new PanelCheckout(PanelCheckoutKind.External, activeClient.WebsiteUrl);
            }
            Workspace.ConfirmScope(activeClient, activeSession, token);
            var orderCheck = Workspace.GetCheck(order.OrderNumber, activeSession, order.Status);
            SetCheck(orderCheck);
            // Attaching the checkout switches RenderActions to the payment-submitted branch on the
            // next render.
            orderCheck.Payment = checkout;
            needsPaymentReview = false;
            if (checkout.Url is { } url) OpenLink(url);
            Workspace.StartCheck(activeClient, activeSession, order.OrderNumber, orderCheck);
        }

        internal async Task CancelOrderAsync()
        {
            var flow = new CancelOrderFlow { Checkout = this };
            // Rechecked at click time because the check can change after the button was drawn.
            if (order is null || CurrentStatus() != PanelOrderStatus.Pending || !CanCancelPending(PanelOrderStatus.Pending, check)) return;
            flow.activeOrder = order;
            flow.cancelled = false;
            await RunBusyAction(Workspace.Localize("正在核对订单状态…", "Checking order status…"), flow.RunCancelAsync);
            // The window closes only when the flow reported a cancellation and is not already
            // closing.
            if (flow.cancelled && !closing) window.Close();
        }

        internal void MarkPaymentReviewNeeded()
        {
            needsPaymentReview = true;
        }

        internal async void OnWindowLoaded(object? sender, System.Windows.RoutedEventArgs e) => await LoadOrderAsync();
    }

    private sealed partial class CancelOrderFlow
    {
        /// <summary>
        /// Set by CancelOrderAsync before RunCancelAsync runs; cancelled is read back afterwards.
        /// </summary>
        public PanelOrder activeOrder = null!;
        public bool cancelled;
        public CheckoutState Checkout = null!;
    }
}
