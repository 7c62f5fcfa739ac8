/*
 * Builds three account workspace views on the same pattern: controls are locked or guarded while a
 * request runs, `ConfirmScope` is called before and after each awaited client call, and
 * cancellation of the caller's token silently ends the work. One action generates an invite code
 * and then reloads through a callback. Another runs a dialog that loads commission options, then
 * either moves commission to the balance or submits a withdrawal after checking that the available
 * amount is unchanged. The last loads plans and orders, shows open orders first, and lays out plan
 * cards for the chosen billing period.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    private async Task GenerateInviteCodeAsync(
        (PanelClient Client, AccountSession Session) current,
        StackPanel root,
        CancellationToken token,
        TextBlock feedback,
        Func<string, Task> loadAsync)
    {
        // The whole panel stays disabled until the finally block, so repeated clicks cannot start
        // a second request while one is running.
        root.IsEnabled = false;
        Report(feedback, L("正在生成…", "Generating…"));

        try
        {
            // Scope is checked again after the create call, before reloading, so a result is not
            // shown once the token has been cancelled or the check fails.
            ConfirmScope(current.Client, current.Session, token);
            await current.Client.CreateInviteCodeAsync(current.Session, token);
            ConfirmScope(current.Client, current.Session, token);
            await loadAsync(L("邀请码已生成。", "Invite code generated."));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Errors that arrive after cancellation are dropped so a closed view gets no message.
            if (!token.IsCancellationRequested) Report(feedback, ApiMessage(exception), true);
        }
        finally
        {
            root.IsEnabled = true;
        }
    }

    /// <summary>
    /// The transfer and withdrawal dialog's state. ShowCommission fills the fields and attaches the
    /// handlers before the dialog is shown.
    /// </summary>
    private sealed class CommissionDialogState
    {
        public WorkspaceViews Workspace = null!;
        public PanelClient activeClient = null!;
        public AccountSession activeSession = null!;
        public decimal available;
        public bool withdraw;
        public string title = null!;
        public Window window = null!;
        public StackPanel root = null!;
        public CancellationTokenSource cancellation = null!;
        public CancellationToken token;
        public TextBlock feedback = null!;
        public bool busy;
        public bool submissionAttempted;

        // While a submission is running the window refuses to close, unless `lifetime` is already
        // cancelled.
        internal void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs args) => args.Cancel = busy && !Workspace.lifetime.IsCancellationRequested;
        // Closing the dialog cancels `cancellation`, ending any work still waiting on it.
        internal void OnWindowClosed(object? sender, EventArgs e) => cancellation.Cancel();

        internal async Task LoadOptionsAsync()
        {
            // Every render clears the dialog's content panel and builds the view again from the
            // heading down.
            root.Children.Clear();
            Add(root, Heading(title));
            Add(root, Note(Workspace.L("正在查询佣金设置…", "Loading commission options…")));
            try
            {
                var latestOptions = await activeClient.CommissionOptionsAsync(activeSession, token);
                Workspace.ConfirmScope(activeClient, activeSession, token);
                RenderCommission(latestOptions);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                if (token.IsCancellationRequested) return;
                root.Children.Clear();
                Add(root, Heading(title));
                Add(root, Note(Workspace.ApiMessage(exception)));
                // Try Again runs this same loader again, so a failed fetch can be retried any
                // number of times without reopening the dialog.
                Add(root, Actions(ActionButton(Workspace.L("重试", "Try Again"), LoadOptionsAsync), ButtonFor(Workspace.L("关闭", "Close"), window.Close)));
            }
        }

        internal void RenderCommission(PanelCommissionOptions options)
        {
            root.Children.Clear();
            Add(root, Heading(title));
            // `available` is the amount passed in when the dialog opened, formatted in the
            // currency from the fetched options.
            Add(root, Card(Across(Note(Workspace.L("可用佣金", "Available commission")), Text(Workspace.Money(available, options.CurrencyCode), 18, "TextBrush", true))));
            // In withdrawal mode this box holds the payment account; in transfer mode it holds the
            // amount.
            var amountOrAccount = new TextBox();
            ComboBox? methods = null;
            if (withdraw)
            {
                // A withdrawal needs open withdrawals and at least one method; otherwise only
                // Close is offered.
                if (options.WithdrawalsClosed || options.WithdrawalMethods.Count == 0)
                {
                    Add(root, Note(Workspace.L("暂时无法提现。", "Withdrawals are currently unavailable.")));
                    Add(root, Actions(ButtonFor(Workspace.L("关闭", "Close"), window.Close)));
                    return;
                }
                Add(root, Note(Workspace.L("提现申请将以工单形式提交，等待审核。", "Your withdrawal request will be submitted as a support ticket for review.")));
                // The first method is preselected, which is safe because the check above ensures
                // the list is not empty.
                methods = Choice(options.WithdrawalMethods.Select(method => (method, method)), options.WithdrawalMethods[0]);
                Add(root, Field(Workspace.L("收款方式", "Payment method"), methods));
                Add(root, Field(Workspace.L("收款账号", "Payment account"), amountOrAccount));
            }
            else
            {
                Add(root, Note(Workspace.L("佣金将划转至账户余额。", "Commission will be moved to your account balance.")));
                Add(root, Field(Workspace.L($"划转金额（{options.CurrencyCode}）", $"Transfer amount ({options.CurrencyCode})"), amountOrAccount));
            }
            Add(root, feedback);
            var confirm = ActionButton(withdraw ? Workspace.L("提交提现申请", "Submit Withdrawal") : Workspace.L("确认划转", "Confirm Transfer"), async () =>
            {
                // Extra clicks while a submission is in progress are ignored.
                if (busy) return;
                var raw = amountOrAccount.Text.Trim();
                if (withdraw && (raw.Length == 0 || methods is null || SelectedRef<string>(methods) is null))
                {
                    Report(feedback, Workspace.L("请填写收款账号并选择收款方式。", "Select a payment method and enter your payment account."), true);
                    amountOrAccount.Focus();
                    return;
                }
                var transferCents = withdraw
                    ? null
                    : Workspace.TransferCents(raw, available);
                if (!withdraw && transferCents is null)
                {
                    Report(feedback, Workspace.L("请填写大于零、不超过可用佣金的金额，最多保留两位小数。", "Enter an amount above zero and within your available commission, with up to two decimal places."), true);
                    amountOrAccount.Focus();
                    return;
                }

                busy = true;
                amountOrAccount.IsEnabled = false;
                if (methods is not null) methods.IsEnabled = false;
                var completed = false;
                Report(feedback, Workspace.L("正在提交…", "Submitting…"));
                try
                {
                    Workspace.ConfirmScope(activeClient, activeSession, token);
                    // A fresh overview is fetched before any money moves. If its available
                    // commission differs from the figure the dialog opened with, nothing is
                    // submitted and the user must reopen the dialog.
                    var latest = await activeClient.InviteOverviewAsync(activeSession, token);
                    Workspace.ConfirmScope(activeClient, activeSession, token);
                    if (latest.Statistics.AvailableCommissionCents != available)
                    {
                        submissionAttempted = true;
                        Report(feedback, Workspace.L("可用佣金已更新，请关闭窗口后重试。", "The available commission changed. Close this window and try again."), true);
                        return;
                    }
                    submissionAttempted = true;
                    // Only one of the two requests is sent: the withdrawal uses the selected
                    // method and the raw account text, and the transfer uses the validated cents.
                    if (withdraw)
                        await activeClient.RequestCommissionWithdrawalAsync(SelectedRef<string>(methods!)!, raw, activeSession, token);
                    else
                        await activeClient.TransferCommissionAsync(transferCents!.Value, activeSession, token);
                    Workspace.ConfirmScope(activeClient, activeSession, token);
                    completed = true;
                    Workspace.Notify?.Invoke(withdraw ? Workspace.L("提现申请已提交。", "Withdrawal request submitted.") : Workspace.L("佣金已划转至账户余额。", "Commission transferred to your account balance."));
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                {
                    if (!token.IsCancellationRequested) Report(feedback, Workspace.ApiMessage(exception), true);
                }
                finally
                {
                    busy = false;
                    amountOrAccount.IsEnabled = true;
                    if (methods is not null) methods.IsEnabled = true;
                }
                // Close runs only after the finally block has cleared `busy`; otherwise the
                // Closing handler would cancel the close.
                if (completed) window.Close();
            }, true);
            Add(root, Actions(confirm, ButtonFor(Workspace.L("关闭", "Close"), window.Close)));
        }

        // Options are fetched once the window has loaded, so the dialog first shows a loading
        // note.
        internal async void OnWindowLoaded(object sender, RoutedEventArgs e) => await LoadOptionsAsync();
    }

    /// <summary>
    /// The store page's state for one Store call: the optional purchase and the owning view.
    /// </summary>
    private sealed class StorePageState
    {
        public WorkspaceViews Workspace = null!;
        public SubscriptionPurchaseAction? purchase;

        internal Task RenderPlansAsync(StackPanel root, CancellationToken token)
            => new PlansContext { StorePage = this, root = root, token = token }.LoadPlansAsync();
    }

    private sealed class PlansContext
    {
        public StorePageState StorePage = null!;
        public StackPanel root = null!;
        public CancellationToken token;
        // Lives outside the loader, so a Refresh keeps the chosen period while it is still
        // offered.
        public PanelPeriod? selectedPeriod;

        internal async Task LoadPlansAsync()
        {
            var views = StorePage.Workspace;
            if (token.IsCancellationRequested) return;
            if (!views.TryGetCurrentAccount(out var current))
            {
                views.MissingAccount(root, views.L("登录后可浏览当前可购买的订阅。", "Sign in to browse available subscriptions."), null, "\uE719");
                return;
            }

            // Nothing is rendered until both plans and open orders are available.
            await views.ShowLoad(root, token, views.L("正在加载套餐…", "Loading plans…"), new PlanLoadContext { current = current, Host = this }.LoadPlansAndOrdersAsync, "\uE719");
        }

        internal void RenderPlans(IReadOnlyList<PanelPlan> plans, IReadOnlyList<PanelOrder> orders, PanelClient activeClient, AccountSession activeSession)
        {
            var views = StorePage.Workspace;
            var purchase = StorePage.purchase;
            root.Children.Clear();
            // Only orders whose effective status is Pending or Processing count as open, and they
            // get a card above the plans.
            var activeOrders = orders.Where(order => views.EffectiveStatus(order) is
                PanelOrderStatus.Pending or PanelOrderStatus.Processing).ToArray();
            if (activeOrders.Length > 0)
                root.Children.Add(Card(WorkspaceStyle.WorkspaceSectionHeader("\uE916", views.L("未结订单", "Open orders"), views.OrderBlock(activeOrders), CommerceAction(ButtonFor(views.L("查看订单记录", "Order History"), () => views.Navigate("orders")), "\uE8A5")), 12));
            var planCards = new PlanCards { activeOrders = activeOrders, activeClient = activeClient, activeSession = activeSession, plans = plans, Host = this };
            // Periods follow the enum's value order and include only those for which at least one
            // plan returns a price.
            var periods = Enum.GetValues<PanelPeriod>().Where(period => plans.Any(plan => plan.Purchasable(period) is not null)).ToArray();
            if (periods.Length == 0)
            {
                root.Children.Add(Card(WorkspaceStyle.WorkspaceSectionHeader("\uE719", views.L("暂无可购买的套餐", "No plans available"), views.L("有新套餐上架时，会显示在这里。", "New plans will appear here when available."), CommerceAction(ActionButton(views.L("刷新", "Refresh"), LoadPlansAsync), "\uE72C")), 16));
                // Open orders are still rendered even when no plan can be bought.
                planCards.RenderActiveOrders();
                return;
            }
            // The filter does not depend on the period itself, so this is the first offered period
            // when the purchase is a renewal, and null otherwise.
            var preferredPeriod = periods.Where(period => purchase?.Kind == SubscriptionPurchaseKind.Renew).Select(period => (PanelPeriod?)period).FirstOrDefault();
            if (selectedPeriod is null || !periods.Contains(selectedPeriod.Value))
                selectedPeriod = preferredPeriod ?? periods[0];
            var renewal = purchase?.Kind == SubscriptionPurchaseKind.Renew;
            var emptyText = renewal && preferredPeriod is null ? views.L("当前套餐暂无可续费周期。", "Renewal is unavailable for your current plan.") : null;
            var picker = Choice(periods.Select(period => (PanelPeriods.Title(period, views.PreferEnglishMessages()), period)), selectedPeriod.Value);
            var pickerLabel = LayoutFactory.Gap(LayoutFactory.Text(views.L("计费周期", "Billing period"), 12, "MutedBrush"), 0, 0, 8, 0);
            // The combo box gets an accessible name because its visible label is a separate text
            // element.
            AutomationProperties.SetName(picker, views.L("计费周期", "Billing period"));
            root.Children.Add(Card(WorkspaceStyle.WorkspaceSectionHeader("\uE719", views.L("可选套餐", "Available plans"), emptyText, LayoutFactory.Row(pickerLabel, picker)), 14));
            var cards = new UniformGrid { Columns = 2, Margin = new Thickness(-5, 0, -5, 0) };
            root.Children.Add(cards);
            planCards.cards = cards;
            planCards.picker = picker;
            planCards.renewal = renewal;

            planCards.RebuildCards();
            // Every size change reflows the cards; a new period, stored in selectedPeriod so a
            // later reload keeps it, rebuilds them.
            cards.SizeChanged += planCards.OnCardsSizeChanged;
            picker.SelectionChanged += planCards.OnPeriodSelected;
            planCards.RenderActiveOrders();
        }
    }
}
