/*
 * Carries the chosen purchase kind with an optional plan and allowance; only Renew gets renewal
 * wording, and any other kind shows the buy-a-plan title.
 */
namespace CalroTor.Windows;

/// <summary>Action and copy for a native quota-plan purchase prompt.</summary>
sealed record SubscriptionPurchaseAction(SubscriptionPurchaseKind Kind, int? PlanId = null, long? CurrentAllowanceBytes = null)
{
    public string Title(bool english) => Kind == SubscriptionPurchaseKind.Renew
        ? (english ? "Renew" : "续费")
        : (english ? "Buy a Plan" : "购买套餐");
}
