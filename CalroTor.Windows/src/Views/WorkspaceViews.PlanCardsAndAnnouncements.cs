/*
 * Builds the workspace's store and announcement screens from three helper objects, each holding
 * the state for one screen. PlanLoadContext reads plans and open orders concurrently and passes
 * both to the host's RenderPlans. PlanCards adds a resume section for open orders and a grid of
 * plan cards for the selected billing period. It rebuilds the grid when the period changes and
 * reflows it when the grid resizes. AnnouncementPanel keeps loaded announcements keyed by id,
 * fetches further pages on demand and switches between a list view and a detail view. Its loading
 * and showingDetail flags decide whether a finished load redraws the list.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CalroTor.Core.Services;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    private sealed class PlanLoadContext
    {
        public (PanelClient Client, AccountSession Session) current;
        public PlansContext Host;

        /// <summary>
        /// Both reads start before either is awaited, so they run concurrently. If either faults,
        /// WhenAll rethrows and nothing is rendered. ConfirmScope runs only after both finish, and
        /// the later awaits just collect results that are already complete.
        /// </summary>
        internal async Task LoadPlansAndOrdersAsync()
        {
            var plansTask = current.Client.PlansAsync(current.Session, Host.token);
            var activeTask = ReadOpenOrders(current.Client, current.Session, Host.token);
            await Task.WhenAll(plansTask, activeTask);
            Host.StorePage.Workspace.ConfirmScope(current.Client, current.Session, Host.token);
            var plans = await plansTask;
            var orders = await activeTask;
            Host.RenderPlans(plans, orders, current.Client, current.Session);
        }
    }

    private sealed class PlanCards
    {
        public PanelOrder[] activeOrders;
        public PanelClient activeClient;
        public AccountSession activeSession;
        public IReadOnlyList<PanelPlan> plans;
        public UniformGrid cards;
        public bool renewal;
        public ComboBox picker;
        public PlansContext Host;

        /// <summary>
        /// Adds a resume section to Host.root only when at least one order is open, with one card
        /// per order showing its number and effective status. Each View Order button opens checkout
        /// for that order alone, with no plan, period or price, and reloads plans and orders after
        /// ShowCheckout returns.
        /// </summary>
        internal void RenderActiveOrders()
        {
            if (activeOrders.Length == 0) return;
            var views = Host.StorePage.Workspace;
            var resume = Column(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", views.Localize("继续处理订单", "Resume an Order"), null, null));
            foreach (var order in activeOrders)
            {
                var view = CommerceAction(ActionButton(views.Localize("查看订单", "View Order"), async () =>
                {
                    views.ShowCheckout(Owner(Host.root), activeClient, activeSession, null, null, 0, order, null, null);
                    await Host.LoadPlansAsync();
                }, false), "\uE76C");
                var status = views.EffectiveStatus(order);
                var detail = $"{order.OrderNumber} · {views.StatusText(status)}";
                Add(resume, LayoutFactory.Card(WorkspaceStyle.WorkspaceSectionHeader("\uE8A5", views.OrderName(order), detail, view), 10, "SurfaceAltBrush", 10), 8);
            }
            Host.root.Children.Add(Card(resume, 16));
        }

        /// <summary>
        /// Returns false when plans is empty. A period counts as priced if at least one plan has an
        /// entry for it in Prices.
        /// </summary>
        internal bool HasPricedPeriod(PanelPeriod period)
        {
            return plans.Any(plan => plan.Prices.ContainsKey(period));
        }

        internal bool HasPreferredPlan(PanelPeriod period)
        {
            return plans.Any(plan => IsPreferredStorePlan(plan, period, Host.StorePage.purchase));
        }

        /// <summary>
        /// Example: if the cards are not laid out yet and root width is 0, the width becomes 0 + 10
        /// = 10. That hits the &lt;=10 branch and gives 2 columns. A width of 600 gives 2, 900
        /// gives 3 and 300 gives 1.
        /// </summary>
        internal void UpdateColumns()
        {
            var availableWidth = cards.ActualWidth > 0
                ? cards.ActualWidth
                : Host.root.ActualWidth + 10;
            var columnCount = availableWidth >= 720 ? 3 : availableWidth >= 440 || availableWidth <= 10 ? 2 : 1;
            var childCount = cards.Children.Count;
            // The count is capped by the number of cards, with a floor of 1. So 900 pixels with
            // two cards gives 2 columns and an empty grid gives 1. Columns is assigned only when
            // the value changes.
            columnCount = Math.Min(columnCount, Math.Max(1, childCount));
            if (cards.Columns != columnCount) cards.Columns = columnCount;
        }

        internal void RebuildCards()
        {
            var views = Host.StorePage.Workspace;
            cards.Children.Clear();
            // With no period selected, GetValueOrDefault falls back to the default PanelPeriod
            // value.
            var period = Host.selectedPeriod.GetValueOrDefault();
            // Keeps only plans priced for the period and sorts recommended ones first.
            // OrderByDescending on the bool puts true before false, and LINQ ordering is stable,
            // so plans keep their incoming order within each group.
            var visiblePlans = plans
                .Where(plan => plan.Prices.ContainsKey(period))
                .Select(plan => (Plan: plan, Recommended: IsPreferredStorePlan(plan, period, Host.StorePage.purchase)))
                .OrderByDescending(item => item.Recommended);
            foreach (var item in visiblePlans)
            {
                var plan = item.Plan;
                var price = plan.Prices[period];
                // A card counts as a renewal only when the screen is in renewal mode and the plan
                // is the preferred one. That changes the button text, its accessible name and the
                // badge to Current plan, and passes a confirmation label to checkout. Other cards
                // pass null.
                var renewPlan = renewal && item.Recommended;
                // The handler captures this iteration's plan, price and renewal flag. It passes
                // the open orders to checkout through OrderBlock, and plans and orders are
                // reloaded after ShowCheckout returns.
                var action = CommerceAction(ActionButton(renewPlan ? views.Localize("续费", "Renew") : views.Localize("选择套餐", "Choose Plan"), async () =>
                {
                    views.ShowCheckout(Owner(Host.root), activeClient, activeSession,
                        plan, period, price, null, views.OrderBlock(activeOrders),
                        renewPlan ? views.Localize("确认续费", "Confirm Renewal") : null);
                    await Host.LoadPlansAsync();
                }, true), "\uE76C");
                AutomationProperties.SetName(action, renewPlan
                    ? views.Localize($"续费 {plan.Name}", $"Renew {plan.Name}")
                    : views.Localize($"选择套餐 {plan.Name}", $"Choose plan {plan.Name}"));
                var recommended = item.Recommended
                    ? renewPlan ? views.Localize("当前套餐", "Current plan") : views.Localize("推荐", "Recommended")
                    : null;
                var content = new Grid();
                content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                LayoutFactory.Put(content, views.PlanSummary(plan, price, period, 5, recommended), 0, 0);
                LayoutFactory.Put(content, LayoutFactory.Gap(action, 14, 0, 0, 0), 0, 1);
                var border = LayoutFactory.Card(content, 16, "SurfaceBrush", 14);
                border.Margin = new Thickness(5, 0, 5, 10);
                cards.Children.Add(border);
            }
            // Columns are recomputed after the rebuild because the cap depends on how many cards
            // were just added.
            UpdateColumns();
        }

        internal void OnCardsSizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateColumns();
        }

        internal void OnPeriodSelected(object sender, SelectionChangedEventArgs e)
        {
            // Selections that yield no PanelPeriod are ignored, leaving the current period and
            // cards unchanged.
            if (Selected<PanelPeriod>(picker) is not { } period) return;
            Host.selectedPeriod = period;
            RebuildCards();
        }
    }

    private sealed class AnnouncementPanel
    {
        public CancellationTokenSource cancellation;
        /// <summary>
        /// True while the detail view or the session-expired message is shown. This stops a
        /// finishing load from redrawing the list over it.
        /// </summary>
        public bool showingDetail;
        public StackPanel root;
        public string title;
        public WorkspaceViews Context;
        public Window window;
        /// <summary>
        /// TryAdd keeps the first copy of each id, so an announcement repeated on a later page is
        /// not shown twice.
        /// </summary>
        public Dictionary<int, PanelAnnouncement> notices;
        /// <summary>
        /// The page to fetch next. Null means no further pages, and LoadPageAsync then does
        /// nothing.
        /// </summary>
        public int? nextPage;
        public TextBlock feedback;
        /// <summary>
        /// Set while a page request runs. It blocks overlapping LoadPageAsync calls and disables
        /// the load button.
        /// </summary>
        public bool loading;
        public CancellationToken token;

        internal void OnCancelRequested(object sender, EventArgs e)
        {
            cancellation.Cancel();
        }

        internal async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            await LoadPageAsync();
        }

        internal void RenderList()
        {
            showingDetail = false;
            root.Children.Clear();
            Add(root, Across(Heading(title, 24), ButtonFor(Context.Localize("关闭", "Close"), window.Close, false)), 10);
            // The empty-state message appears only when nothing is loaded and no more pages exist.
            // With no notices but a pending page, the button below offers Try Again instead.
            if (notices.Count == 0 && nextPage is null)
            {
                Add(root, Message(Context.Localize("暂无公告", "No announcements"), Context.Localize("新公告会显示在这里。", "New announcements will appear here."), null, null), 10);
            }
            foreach (var notice in notices.Values)
            {
                var name = string.IsNullOrWhiteSpace(notice.Title) ? Context.Localize("公告", "Announcement") : PlainText(notice.Title);
                var content = PlainText(notice.Content);
                // Previews are cut at 124 characters plus an ellipsis, so a 200-character text
                // shows as 125 characters. Shorter text is shown whole, and empty text gets no
                // preview line.
                var preview = content.Length > 124 ? content[..124] + "…" : content;
                var summary = Column(Heading(name, 16), Note(Context.DateText(notice.PublishedAt)));
                if (preview.Length > 0) Add(summary, Note(preview), 6);
                var open = ButtonFor(Context.Localize("查看", "Read"), () => ShowDetail(name, content, notice.PublishedAt), false);
                // Say which announcement the button opens: several identically named
                // "Read" buttons in a row cannot be told apart.
                AutomationProperties.SetName(open, Context.Localize($"查看公告 {name}", $"Read announcement {name}"));
                Add(root, Card(Across(summary, open), 15), 10);
            }
            Add(root, feedback, 10);
            if (nextPage is not null)
            {
                // A pending page with no notices means the first page did not load, hence the Try
                // Again label. The button is disabled while a load runs.
                var more = ActionButton(notices.Count == 0 ? Context.Localize("重试", "Try Again") : Context.Localize("加载更多", "Load More"),
                    LoadPageAsync, false);
                more.IsEnabled = !loading;
                Add(root, Actions(more), 10);
            }
        }

        /// <summary>
        /// Replaces the list with the chosen announcement. The back button redraws the list from
        /// notices, so pages that finished loading meanwhile appear then.
        /// </summary>
        internal void ShowDetail(string name, string content, DateTimeOffset? published)
        {
            showingDetail = true;
            root.Children.Clear();
            Add(root, Actions(ButtonFor(Context.Localize("返回公告", "Back to Announcements"), RenderList, false)), 10);
            Add(root, Card(Column(Heading(name, 24), Note(Context.DateText(published)), Text(content, 14, "TextBrush", false)), 20), 10);
        }

        internal async Task LoadPageAsync()
        {
            // Returns without acting while a load runs, after the last page, or after
            // cancellation.
            if (loading || nextPage is not { } page || token.IsCancellationRequested) return;
            // Without an account, it hands the panel to MissingAccount with a sign-in message and
            // returns before loading is set, so a later call can try again.
            if (Context.CurrentAccount() is not { } current)
            {
                Context.MissingAccount(root, Context.Localize("登录后可查看服务公告。", "Sign in to read service announcements."), window, null);
                return;
            }
            loading = true;
            // The first load replaces the whole panel with a loading note. Later loads keep the
            // list and report progress in the feedback line.
            if (notices.Count == 0)
            {
                root.Children.Clear(); Add(root, Heading(title, 24), 10); Add(root, Note(Context.Localize("正在加载公告…", "Loading announcements…")), 10);
            }
            else Report(feedback, Context.Localize("正在加载…", "Loading…"), false);
            try
            {
                var result = await current.Client.AnnouncementsAsync(current.Session, page, token);
                // If ConfirmScope throws, nothing from this page is merged and nextPage stays, so
                // the same page is requested again.
                Context.ConfirmScope(current.Client, current.Session, token);
                foreach (var notice in result.Announcements) notices.TryAdd(notice.Id, notice);
                // The int.MaxValue check stops page + 1 from overflowing. Page 3 with HasMore
                // gives 4, and no HasMore gives null, which ends paging.
                nextPage = result.HasMore && page < int.MaxValue ? page + 1 : null;
                Report(feedback, null, false);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (PanelException exception) when (exception.Kind == PanelErrorKind.Unauthorized)
            {
                // An unauthorized error replaces the panel with a session-expired message. Setting
                // showingDetail keeps the finally block from redrawing the list over it.
                if (!token.IsCancellationRequested)
                {
                    showingDetail = true;
                    // Surface the session error even when an earlier announcements
                    // read populated the overview, instead of keeping stale entries beside it.
                    Failure(root, Context.Localize("登录已过期", "Session expired"), Context.ApiMessage(exception), Context.SignInButton(window), null);
                }
            }
            catch (Exception read)
            {
                // Other failures leave nextPage unchanged and show the error in feedback, so the
                // redrawn list offers the same page again.
                if (token.IsCancellationRequested) return;
                Report(feedback, Context.ApiMessage(read), true);
            }
            finally
            {
                // Runs on every path, including the return after cancellation. The list is redrawn
                // only when not cancelled and no detail or session message is showing.
                loading = false;
                if (!token.IsCancellationRequested && !showingDetail) RenderList();
            }
        }
    }
}
