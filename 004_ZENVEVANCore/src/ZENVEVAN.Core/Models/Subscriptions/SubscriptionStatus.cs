/*
 * Lists subscription states; Pending is value 0, the default of an unset field.
 */
namespace ZENVEVAN.Core.Models.Subscriptions;

public enum SubscriptionStatus
{
    Pending = 0,
    Active = 1,
    Cancelled = 2,
    Expired = 3,
    PastDue = 4,
    Frozen = 5,
}
