/*
 * The panel client's plans, orders, checkout, invites, commission and support-ticket calls, sent
 * the same way as the account calls. Payment itself happens on the panel's payment page: checkout
 * only hands back where to pay, and an order stays pending until the panel says otherwise.
 */
using System.Text.Json;

namespace CalroTor.Core.Services;

public sealed partial class PanelClient
{
    /// <summary>
    /// The await is needed: Task&lt;PanelPlan[]&gt; does not convert to
    /// Task&lt;IReadOnlyList&lt;PanelPlan&gt;&gt;, but the awaited array does convert to the
    /// interface.
    /// </summary>
    public async Task<IReadOnlyList<PanelPlan>> PlansAsync(AccountSession session, CancellationToken token)
        => await SendAsync<PanelPlan[]>(HttpMethod.Get, "shop/plans", null, session, token);

    /// <summary>
    /// This awaits for the same array-to-list conversion that PlansAsync needs.
    /// </summary>
    public async Task<IReadOnlyList<PanelPaymentMethod>> PaymentMethodsAsync(AccountSession session, CancellationToken token)
        => await SendAsync<PanelPaymentMethod[]>(HttpMethod.Get, "shop/payment-methods", null, session, token);

    /// <summary>Places an order for a plan and period; the answer is the new order's number.</summary>
    public Task<string> PlaceOrderAsync(int planId, PanelPeriod period, AccountSession session, CancellationToken token)
        => SendAsync<string>(HttpMethod.Post, "shop/orders", new { planId, period }, session, token);

    /// <summary>
    /// A null method sends methodId as null. The order number goes in the body, so it needs no
    /// escaping.
    /// </summary>
    public Task<PanelCheckout> CheckoutAsync(string orderNumber, PanelPaymentMethod? method, AccountSession session, CancellationToken token)
        => SendAsync<PanelCheckout>(HttpMethod.Post, "shop/checkout", new { orderNumber, methodId = method?.Id }, session, token);

    /// <summary>
    /// All orders come back in one call, and PendingOrdersAsync filters this list locally.
    /// </summary>
    public async Task<IReadOnlyList<PanelOrder>> OrdersAsync(AccountSession session, CancellationToken token)
        => await SendAsync<PanelOrder[]>(HttpMethod.Get, "shop/orders", null, session, token);

    /// <summary>
    /// Only Pending and Processing orders are kept. For example, one of each plus a third order in
    /// any other state gives two.
    /// </summary>
    public async Task<IReadOnlyList<PanelOrder>> PendingOrdersAsync(AccountSession session, CancellationToken token)
        => (await OrdersAsync(session, token)).Where(order => order.Status is PanelOrderStatus.Pending or PanelOrderStatus.Processing).ToArray();

    /// <summary>
    /// The number is escaped so it stays a single path segment; an order number A/1 is sent as
    /// A%2F1.
    /// </summary>
    public Task<PanelOrder> OrderDetailsAsync(string orderNumber, AccountSession session, CancellationToken token)
        => SendAsync<PanelOrder>(HttpMethod.Get, "shop/orders/" + Uri.EscapeDataString(orderNumber), null, session, token);

    /// <summary>Cancels a pending order; the panel refuses orders that are no longer pending.</summary>
    public Task CancelOrderAsync(string orderNumber, AccountSession session, CancellationToken token)
        => SendAsync<JsonElement>(HttpMethod.Post, "shop/orders/" + Uri.EscapeDataString(orderNumber) + "/cancel", new { }, session, token);

    public Task<PanelInviteOverview> InviteOverviewAsync(AccountSession session, CancellationToken token)
        => SendAsync<PanelInviteOverview>(HttpMethod.Get, "invite", null, session, token);

    /// <summary>
    /// JsonElement accepts any JSON answer, so only a failed send surfaces to the caller. The
    /// posted body is the empty object {}.
    /// </summary>
    public Task CreateInviteCodeAsync(AccountSession session, CancellationToken token)
        => SendAsync<JsonElement>(HttpMethod.Post, "invite/codes", new { }, session, token);

    /// <summary>
    /// This is a plain GET with no body, read into PanelCommissionOptions.
    /// </summary>
    public Task<PanelCommissionOptions> CommissionOptionsAsync(AccountSession session, CancellationToken token)
        => SendAsync<PanelCommissionOptions>(HttpMethod.Get, "invite/commission", null, session, token);

    /// <summary>
    /// The page number goes into the query without any local check, so zero or a negative page is
    /// sent as it is.
    /// </summary>
    public Task<PanelCommissionPage> CommissionDetailsAsync(int page, AccountSession session, CancellationToken token)
        => SendAsync<PanelCommissionPage>(HttpMethod.Get, $"invite/commission/records?page={page}", null, session, token);

    /// <summary>Moves commission into the account balance; the panel refuses more than is available.</summary>
    public Task TransferCommissionAsync(long cents, AccountSession session, CancellationToken token)
        => SendAsync<JsonElement>(HttpMethod.Post, "invite/commission/transfer", new { cents }, session, token);

    /// <summary>
    /// The method and account are sent exactly as given, with no local validation or trimming.
    /// </summary>
    public Task RequestCommissionWithdrawalAsync(string method, string account, AccountSession session, CancellationToken token)
        => SendAsync<JsonElement>(HttpMethod.Post, "invite/commission/withdraw", new { method, account }, session, token);

    /// <summary>
    /// This awaits for the array-to-list conversion, as PlansAsync does.
    /// </summary>
    public async Task<IReadOnlyList<PanelSupportTicket>> SupportTicketsAsync(AccountSession session, CancellationToken token)
        => await SendAsync<PanelSupportTicket[]>(HttpMethod.Get, "tickets", null, session, token);

    /// <summary>
    /// The integer id is formatted straight into the path, so no escaping is needed.
    /// </summary>
    public Task<PanelSupportTicketDetail> SupportTicketAsync(int id, AccountSession session, CancellationToken token)
        => SendAsync<PanelSupportTicketDetail>(HttpMethod.Get, $"tickets/{id}", null, session, token);

    /// <summary>
    /// The level is passed through as a number. The subject and message are sent as given, because
    /// TrimSupportTicketText is a separate call.
    /// </summary>
    public Task SubmitSupportTicketAsync(string subject, string message, int level, AccountSession session, CancellationToken token)
        => SendAsync<JsonElement>(HttpMethod.Post, "tickets", new { subject, message, level }, session, token);

    /// <summary>
    /// This uses the same id-in-path form as SupportTicketAsync, with the reply text as the only
    /// body field.
    /// </summary>
    public Task ReplyToSupportTicketAsync(int id, string message, AccountSession session, CancellationToken token)
        => SendAsync<JsonElement>(HttpMethod.Post, $"tickets/{id}/reply", new { message }, session, token);

    /// <summary>
    /// It posts an empty object, and the answer is ignored as in the other action calls.
    /// </summary>
    public Task CloseSupportTicketAsync(int id, AccountSession session, CancellationToken token)
        => SendAsync<JsonElement>(HttpMethod.Post, $"tickets/{id}/close", new { }, session, token);

    /// <summary>Trims white space at both ends; the inside of the text is kept as typed.</summary>
    public static string TrimSupportTicketText(string value) => value.Trim();
}

/// <summary>Display names of billing periods.</summary>
public static class PanelPeriods
{
    /// <summary>
    /// Chinese is returned when english is false. Any other value gets the traffic-reset title,
    /// whether it is another member or a number outside the enum.
    /// </summary>
    public static string Title(PanelPeriod period, bool english) => period switch
    {
        PanelPeriod.Monthly => english ? "Monthly" : "月付",
        PanelPeriod.Quarterly => english ? "Quarterly" : "季付",
        PanelPeriod.HalfYearly => english ? "Half-yearly" : "半年付",
        PanelPeriod.Yearly => english ? "Yearly" : "年付",
        PanelPeriod.TwoYearly => english ? "Two years" : "两年付",
        PanelPeriod.ThreeYearly => english ? "Three years" : "三年付",
        PanelPeriod.Onetime => english ? "One-time" : "一次性",
        _ => english ? "Traffic reset" : "流量重置",
    };
}
