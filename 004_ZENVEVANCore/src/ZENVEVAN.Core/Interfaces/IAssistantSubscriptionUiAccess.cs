/*
 * Lets the assistant UI read, per feature key, the subscription state and the subscribe-button
 * text, refresh one feature, and hear AccessChanged when access changes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

public enum AssistantSubscriptionUiMode
{
    IncludedInPlan,
    NoSubscription,
    LimitExhausted,
    LegacyBallotBilling,
    // Имена, под которыми режим читают вызывающие
    SubscriptionIncluded = IncludedInPlan,
    /// <summary>
    /// LegacyBilling equals LegacyBallotBilling, so either name matches the same state.
    /// </summary>
    LegacyBilling = LegacyBallotBilling
}

/// <summary>Доступ UI ассистента в режиме подписки (ADR-0027).</summary>
public interface IAssistantSubscriptionUiAccess
{
    bool IsSubscriptionBillingActive { get; }

    event System.EventHandler? AccessChanged;

    AssistantSubscriptionUiState GetFeatureState(string featureKey);

    string GetSubscribeButtonLabel(string featureKey);

    Task RefreshFeatureAsync(string featureKey, CancellationToken cancellationToken = default);
}
