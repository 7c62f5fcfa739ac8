/*
 * The workspace's links to the window: the providers of the current client, account and
 * subscription, the navigation, notice and session callbacks, the interface language, the view's
 * lifetime, the scope check that every page runs after an await, and the map of local order
 * payment checks.
 */
using System.Globalization;
using CalroTor.Core.Services;
using CalroTor.Windows.Localization;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews
{
    private readonly CancellationTokenSource lifetime = new();
    private readonly Dictionary<string, OrderCheck> paymentChecks = [];
    private AccountSession? monitoredAccount;
    private readonly Func<string> language;

    public WorkspaceViews(Func<PanelClient?> clientProvider, Func<AccountSession?> accountProvider, Func<AccountSession?, bool, Task> sessionSetter, Action<string> navigate, Func<string> language, Action<string>? notify = null, Func<Task>? refreshConfiguration = null, TicketMonitor? ticketMonitor = null, Func<PanelSubscription?>? subscriptionProvider = null)
    {
        ClientProvider = clientProvider;
        AccountProvider = accountProvider;
        SessionSetter = sessionSetter;
        Navigate = navigate;
        this.language = language;
        Notify = notify;
        RefreshConfiguration = refreshConfiguration;
        TicketMonitor = ticketMonitor ?? new();
        SubscriptionProvider = subscriptionProvider;
    }

    public event Action? AccountScopeChanged;

    public Func<PanelClient?> ClientProvider { get; }
    public Func<AccountSession?> AccountProvider { get; }
    public Func<AccountSession?, bool, Task> SessionSetter { get; }
    public Action<string> Navigate { get; }
    public Action<string>? Notify { get; }
    public Func<Task>? RefreshConfiguration { get; }
    public TicketMonitor TicketMonitor { get; }
    /// <summary>The account's subscription last seen by the window; null while none is known.</summary>
    public Func<PanelSubscription?>? SubscriptionProvider { get; }

    private CultureInfo UiCulture => UiLanguage.Culture(language());

    private string Localize(string zh, string en) => UiLanguage.IsEnglish(language()) ? en : zh;

    private string L(string zh, string en) => Localize(zh, en);

    /// <summary>
    /// Whether English is shown: every caller passes it to a parameter named english.
    /// </summary>
    private bool PreferEnglishMessages() => UiLanguage.IsEnglish(language());

    private (PanelClient Client, AccountSession Session)? CurrentAccount()
        => ClientProvider() is { } client && AccountProvider() is { } session ? (client, session) : null;

    private bool TryGetCurrentAccount(out (PanelClient Client, AccountSession Session) current)
    {
        current = CurrentAccount() ?? default;
        return current.Client is not null;
    }

    /// <summary>
    /// Throws OperationCanceledException when the token is cancelled or the client or account no
    /// longer matches the one a request was started with.
    /// </summary>
    private void ConfirmScope(PanelClient client, AccountSession session, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (ClientProvider() != client || AccountProvider() != session)
        {
            throw new OperationCanceledException();
        }
    }

    private OrderCheck? LookupCheck(string orderNumber) => paymentChecks.GetValueOrDefault(orderNumber);

    private OrderCheck GetCheck(string orderNumber, AccountSession session, PanelOrderStatus status)
    {
        if (!paymentChecks.TryGetValue(orderNumber, out OrderCheck? check))
        {
            check = new OrderCheck(status);
            paymentChecks[orderNumber] = check;
        }

        return check;
    }
}
