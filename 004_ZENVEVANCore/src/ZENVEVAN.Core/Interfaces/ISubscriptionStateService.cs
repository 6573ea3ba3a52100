/*
 * Exposes the client-side subscription state (current subscription, usage, plans and transactions)
 * with an IsLoading flag and a StateChanged event that listeners subscribe to. SyncAfterLoginAsync
 * and RefreshAsync are its async load calls.
 */
using ZENVEVAN.Core.DTO.Subscriptions;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Клиентское состояние подписки.
/// </summary>
public interface ISubscriptionStateService
{
    /// <summary>
    /// Current and Usage are nullable, so readers must handle their absence.
    /// </summary>
    CurrentSubscriptionDto? Current { get; }
    SubscriptionUsageResponseDto? Usage { get; }
    IReadOnlyList<SubscriptionPlanDto> Plans { get; }
    IReadOnlyList<SubscriptionTransactionDto> Transactions { get; }
    bool IsLoading { get; }
    event EventHandler? StateChanged;

    Task SyncAfterLoginAsync(CancellationToken cancellationToken = default);
    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Отмена подписки.
    /// </summary>
    Task<bool> CancelAsync(CancellationToken cancellationToken = default);
}
