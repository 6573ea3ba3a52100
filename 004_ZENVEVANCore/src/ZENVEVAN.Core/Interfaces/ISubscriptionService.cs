/*
 * Declares subscription operations on the service side. Each per-user method takes a userId, while
 * GetPlansAsync, TrySettleSubscriptionPaymentAsync and ProcessLifecycleAsync take none. Besides
 * reading plans, the current subscription, usage and paged transactions, it covers purchase from a
 * request DTO, cancel and refresh, an assistant access check and consumption for a task type,
 * settlement of a payment by id, and a lifecycle pass that returns an int count.
 */
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Models.Assistant;

namespace ZENVEVAN.Core.Interfaces;

public interface ISubscriptionService
{
    Task<IReadOnlyList<SubscriptionPlanDto>> GetPlansAsync(CancellationToken cancellationToken = default);
    Task<CurrentSubscriptionDto> GetCurrentAsync(string userId, CancellationToken cancellationToken = default);
    Task<SubscriptionUsageResponseDto> GetUsageAsync(string userId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<SubscriptionTransactionDto>> GetTransactionsAsync(
        string userId,
        int page,
        int pageSize,
        CancellationToken cancellationToken = default);
    /// <summary>
    /// Инициирует покупку подписки.
    /// </summary>
    Task<SubscriptionPurchaseResponseDto> PurchaseAsync(
        string userId,
        SubscriptionPurchaseRequestDto request,
        CancellationToken cancellationToken = default);
    Task<SubscriptionCancelResponseDto> CancelAsync(string userId, CancellationToken cancellationToken = default);
    Task<SubscriptionRefreshResponseDto> RefreshAsync(string userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns a check DTO, while TryConsumeAssistantUsageAsync returns only a bool for the same
    /// user and task type.
    /// </summary>
    Task<SubscriptionAccessCheckDto> CheckAssistantAccessAsync(
        string userId,
        AssistantTaskType taskType,
        CancellationToken cancellationToken = default);
    Task<bool> TryConsumeAssistantUsageAsync(
        string userId,
        AssistantTaskType taskType,
        CancellationToken cancellationToken = default);
    /// <summary>Проводит оплату подписочного платежа.</summary>
    Task<bool> TrySettleSubscriptionPaymentAsync(Guid paymentId, CancellationToken cancellationToken = default);
    /// <summary>Обрабатывает жизненный цикл подписок.</summary>
    Task<int> ProcessLifecycleAsync(CancellationToken cancellationToken = default);
}
