/*
 * Pairs the subscription feature flags with the active subscription, which defaults to a free-plan
 * instance.
 */
namespace ZENVEVAN.Core.DTO.Subscriptions;

public sealed class SubscriptionStatusDto
{
    public bool SubscriptionsEnabled { get; set; }
    public bool AssistantRequireSubscription { get; set; }
    public ActiveSubscriptionDto Active { get; set; } = new();
}
