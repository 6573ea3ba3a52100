/*
 * Declares subscription operations that take no user id parameter, unlike ISubscriptionService, so
 * the caller's identity is not passed through these methods. It covers plans, the current
 * subscription, usage, paged transactions, purchase, cancel, refresh, status and per-task access.
 */
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.Interfaces;

public interface ISubscriptionClient
{
    Task<IReadOnlyList<SubscriptionPlanDto>> GetPlansAsync(CancellationToken cancellationToken = default);
    Task<CurrentSubscriptionDto> GetCurrentAsync(CancellationToken cancellationToken = default);
    Task<SubscriptionUsageResponseDto> GetUsageAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SubscriptionTransactionDto>> GetTransactionsAsync(
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// planId selects the plan; clientRequestId is optional and defaults to null.
    /// </summary>
    Task<SubscriptionPurchaseResponseDto> PurchaseAsync(
        string planId,
        string? clientRequestId = null,
        CancellationToken cancellationToken = default);
    Task<SubscriptionCancelResponseDto> CancelAsync(CancellationToken cancellationToken = default);
    Task<SubscriptionRefreshResponseDto> RefreshAsync(CancellationToken cancellationToken = default);

    Task<SubscriptionStatusDto> GetStatusAsync(CancellationToken cancellationToken = default);
    Task<AssistantTaskAccessDto> GetTaskAccessAsync(AssistantTaskType taskType, CancellationToken cancellationToken = default);
}
