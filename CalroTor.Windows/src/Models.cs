/*
 * Declares four internal enums of plain values; member order fixes their underlying integers,
 * counted from zero.
 */
namespace CalroTor.Windows;

internal enum SubscriptionPlanIssue
{
    NoPlan,
    Expired,
    TrafficExhausted
}

internal enum SubscriptionPurchaseKind
{
    Purchase,
    Renew,
    Upgrade
}

internal enum SupportTicketLoadState
{
    Idle,
    Loading,
    Loaded,
    Failed,
    Expired
}

internal enum AccountMode
{
    SignIn,
    Register,
    Reset
}
