/*
 * Classifies a subscription as having no plan, being expired or being out of traffic, then picks
 * upgrade, renew or purchase from that result. The checks run in order, so an expired plan is
 * reported as expired even when its traffic is also used up.
 */
namespace CalroTor.Windows;

using CalroTor.Core.Services;

/// <summary>Native quota-plan state and CTA decisions for the compact subscription screen.</summary>
static class SubscriptionPlans
{
    public static SubscriptionPlanIssue? Issue(this PanelSubscription plan, DateTimeOffset now)
    {
        if (plan.PlanId is null && plan.PlanName is null &&
            plan.TrafficLimitBytes is null or 0) return SubscriptionPlanIssue.NoPlan;
        if (plan.ExpirationDate is { } expiration && expiration <= now) return SubscriptionPlanIssue.Expired;
        if (plan.Quota is { LimitBytes: > 0, RemainingBytes: 0 }) return SubscriptionPlanIssue.TrafficExhausted;
        return null;
    }

    public static SubscriptionPurchaseAction PurchaseAction(this PanelSubscription plan, SubscriptionPlanIssue? issue)
    {
        if (issue == SubscriptionPlanIssue.TrafficExhausted && plan.Quota is { } quota)
            return new SubscriptionPurchaseAction(SubscriptionPurchaseKind.Upgrade, plan.PlanId, quota.LimitBytes);
        // Unknown renewal or listing flags count as allowed, so only an explicit false blocks
        // renewal; an expired, explicitly unlisted plan falls through to Purchase.
        if (plan.PlanId is { } id && plan.AllowsRenewal != false && !(issue == SubscriptionPlanIssue.Expired && plan.IsListed == false))
            return new SubscriptionPurchaseAction(SubscriptionPurchaseKind.Renew, id);
        return new SubscriptionPurchaseAction(SubscriptionPurchaseKind.Purchase);
    }
}
