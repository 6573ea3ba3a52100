/*
 * Declares a per-user access layer for assistant features. Every call takes a user id and returns
 * one of: the active subscription, a yes/no access flag, a per-task access verdict, the remaining
 * quota for a feature key, or the subscription status.
 */
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Единый viewer-bound API доступа ко всем функциям Ассистента/генерации.
/// </summary>
public interface ISubscriptionAccessService
{
    Task<ActiveSubscriptionDto> GetActiveSubscriptionAsync(
        string userId,
        CancellationToken cancellationToken = default);

    Task<bool> HasAssistantAccessAsync(
        string userId,
        CancellationToken cancellationToken = default);

    Task<AssistantTaskAccessDto> CanRunAssistantTaskAsync(
        string userId,
        AssistantTaskType taskType,
        CancellationToken cancellationToken = default);

    Task<AssistantFeatureQuotaDto> GetRemainingUsageAsync(
        string userId,
        string featureKey,
        CancellationToken cancellationToken = default);

    Task<SubscriptionStatusDto> GetSubscriptionStatusAsync(
        string userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// CanRunAssistantTaskAsync returns an access DTO, but this method returns only a bool, so the
    /// caller cannot tell from it why consumption was refused.
    /// </summary>
    Task<bool> TryConsumeAssistantTaskAsync(
        string userId,
        AssistantTaskType taskType,
        CancellationToken cancellationToken = default);
}
