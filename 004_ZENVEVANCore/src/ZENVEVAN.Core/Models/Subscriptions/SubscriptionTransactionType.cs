/*
 * Lists the event types in subscription history, each with an explicit value.
 */
namespace ZENVEVAN.Core.Models.Subscriptions;

public enum SubscriptionTransactionType
{
    Started = 1,
    Renewed = 2,
    Cancelled = 3,
    Expired = 4,
    PlanChanged = 5,
    BonusBallotsCredited = 6,
    /// <summary>
    /// LimitReset is 13 but is declared between 6 and 7, so numeric order differs from declaration
    /// order.
    /// </summary>
    LimitReset = 13,
    RenewalFailed = 7,
    AdminGranted = 8,
    AdminExtended = 9,
    AdminCancelled = 10,
    AdminFrozen = 11,
    AdminResumed = 12,
    LimitBonus = 14,
}
