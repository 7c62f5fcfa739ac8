/*
 * The records that the panel client reads and the app shows: the signed-in session, nodes, the
 * subscription and its quota, traffic, announcements, plans, orders, invites and tickets.
 */
namespace CalroTor.Core.Services;

/// <summary>A signed-in session; PanelUrl is the gateway origin it belongs to.</summary>
public sealed record AccountSession(string Token, string Email, Uri? PanelUrl = null);

public sealed record PanelNode(string Name, IReadOnlyList<string> Tags);

/// <summary>The user's plan, its quota and the subscription link the proxy profile comes from.</summary>
public sealed record PanelSubscription(int? PlanId, string? PlanName, long? TrafficLimitBytes, DateTimeOffset? ExpirationDate,
    PanelTrafficQuota? Quota, bool? AllowsRenewal, bool? IsListed, string? SubscribeUrl);
public sealed record PanelTrafficQuota(long LimitBytes, long UsedBytes, long RemainingBytes);
public sealed record PanelTrafficRecord(DateTimeOffset RecordedAt, long UploadedBytes, long DownloadedBytes, long? CountedBytes);
public sealed record PanelAnnouncement(int Id, string Title, string Content, DateTimeOffset PublishedAt);
public sealed record PanelAnnouncementPage(IReadOnlyList<PanelAnnouncement> Announcements, bool HasMore);
public sealed record PanelRegistrationRequirements(bool RequiresEmailCode, bool RequiresInviteCode, bool RequiresCaptcha);

/// <summary>Billing periods in the order the store lists them; money amounts are in cents.</summary>
public enum PanelPeriod { Monthly, Quarterly, HalfYearly, Yearly, TwoYearly, ThreeYearly, Onetime, ResetTraffic }
public sealed record PanelPlan(int Id, string Name, string? Content, long? TransferGb, int? RemainingCapacity,
    IReadOnlyDictionary<PanelPeriod, decimal> Prices)
{
    /// <summary>The price for the period when the plan can be bought now, else null.</summary>
    public decimal? Purchasable(PanelPeriod period)
        => RemainingCapacity is null or > 0 && Prices.TryGetValue(period, out var price) ? price : null;
}
/// <summary>A way to pay; its fee is a fixed part plus a percentage of the amount, in the same cents as the amount.</summary>
public sealed record PanelPaymentMethod(int Id, string Name, decimal FixedFeeCents, decimal FeePercent);
public enum PanelCheckoutKind { External, AwaitingConfirmation }
public sealed record PanelCheckout(PanelCheckoutKind Kind, Uri? Url);
public enum PanelOrderStatus { Unknown, Pending, Processing, Active, Paid, Canceled, Completed, Credited, AccountCredited }
public sealed record PanelOrder(string OrderNumber, PanelOrderStatus Status, string? PlanName, PanelPeriod? Period, decimal AmountDue,
    decimal BalanceApplied, DateTimeOffset? CreatedAt);
public sealed record PanelInviteStatistics(int InvitedCount, decimal? CommissionRatePercent, decimal? PendingCommissionCents,
    decimal? AvailableCommissionCents);
public sealed record PanelInviteCode(string Code, Uri? ShareUrl, DateTimeOffset? CreatedAt);
public sealed record PanelInviteOverview(PanelInviteStatistics Statistics, IReadOnlyList<PanelInviteCode> Codes, PanelCommissionOptions? CommissionOptions = null);
public sealed record PanelCommissionOptions(string CurrencyCode, bool WithdrawalsClosed, IReadOnlyList<string> WithdrawalMethods);
public sealed record PanelCommissionRecord(string OrderNumber, DateTimeOffset? CreatedAt, decimal OrderAmountCents, decimal CommissionAmountCents);
public sealed record PanelCommissionPage(IReadOnlyList<PanelCommissionRecord> Records, bool HasMore);
public enum PanelSupportTicketStatus { AwaitingSupport, Answered, Locked, Closed }
public sealed record PanelSupportTicket(int Id, string Subject, PanelSupportTicketStatus Status, DateTimeOffset? CreatedAt, DateTimeOffset? UpdatedAt);
public sealed record PanelSupportTicketMessage(int Id, string Text, bool IsFromCurrentUser, DateTimeOffset? CreatedAt);
public sealed record PanelSupportTicketDetail(PanelSupportTicket Ticket, IReadOnlyList<PanelSupportTicketMessage> Messages, bool CanReply, bool CanClose);
