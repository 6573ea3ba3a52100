using ZenveVan.Desktop.Helpers;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Core.Errors;
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace ZenveVan.Desktop.Services;

/// <summary>
/// Holds the latest subscription state and raises StateChanged on the UI thread whenever IsLoading
/// or the data changes.
/// </summary>
public sealed class SubscriptionStateService : ISubscriptionStateService
{
    private readonly ISubscriptionClient _client;
    private readonly IUserNotificationService _notifications;
    private readonly IErrorHandler _errorHandler;
    private readonly ILogger<SubscriptionStateService> _logger;

    private CurrentSubscriptionDto _current = Unknown();
    private SubscriptionUsageResponseDto? _usage;
    private IReadOnlyList<SubscriptionPlanDto> _plans = Array.Empty<SubscriptionPlanDto>();
    private IReadOnlyList<SubscriptionTransactionDto> _transactions = Array.Empty<SubscriptionTransactionDto>();
    private bool _isLoading;

    public SubscriptionStateService(
        ISubscriptionClient client,
        IUserNotificationService notifications,
        IErrorHandler errorHandler,
        ILogger<SubscriptionStateService> logger)
    {
        _client = client;
        _notifications = notifications;
        _errorHandler = errorHandler;
        _logger = logger;
    }

    public CurrentSubscriptionDto Current => _current;
    public SubscriptionUsageResponseDto? Usage => _usage;
    public IReadOnlyList<SubscriptionPlanDto> Plans => _plans;
    public IReadOnlyList<SubscriptionTransactionDto> Transactions => _transactions;
    public bool IsLoading => _isLoading;

    public event EventHandler? StateChanged;

    public async Task SyncAfterLoginAsync(CancellationToken cancellationToken = default)
    {
        await LoadAllAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        // A second refresh started while a load is running returns at once, so its caller gets no
        // fresh data.
        if (_isLoading)
            return;

        _isLoading = true;
        NotifyStateChanged();
        try
        {
            var refreshed = await _client.RefreshAsync(cancellationToken).ConfigureAwait(false);
            // A missing Current falls back to Unknown(), which keeps access closed.
            _current = refreshed.Current ?? Unknown();
            _usage = refreshed.Usage;
            // Only the first page of 50 transactions is kept.
            var transactions = await _client.GetTransactionsAsync(1, 50, cancellationToken).ConfigureAwait(false);
            _transactions = transactions;
            // Plans are fetched once and reused on later refreshes.
            if (_plans.Count == 0)
            {
                var plans = await _client.GetPlansAsync(cancellationToken).ConfigureAwait(false);
                _plans = plans;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Subscription refresh failed, falling back to partial reload");
            // LoadAllAsync raises and clears IsLoading itself, and the finally below notifies once
            // more.
            await LoadAllAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _isLoading = false;
            NotifyStateChanged();
        }
    }

    public async Task<bool> CancelAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _client.CancelAsync(cancellationToken).ConfigureAwait(false);
            if (!result.Success)
            {
                _notifications.ShowError(
                    UserFacingErrorMapper.MapOptionalDetail(result.ErrorMessage, "Не удалось отменить подписку."));
                return false;
            }

            // The end date is shown only when access lasts to the end of the period and the server
            // sent it. Example: 05.03.2025 in local time.
            if (result.CancelAtPeriodEnd && result.AccessUntil.HasValue)
                _notifications.ShowInfo(
                    $"Подписка отменена. Доступ сохранится до {result.AccessUntil.Value.ToLocalTime():dd.MM.yyyy}.");
            else
                _notifications.ShowInfo("Подписка отменена.");

            // Returns true even if this refresh is skipped because a load is already running.
            await RefreshAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "отмена подписки");
            return false;
        }
    }

    private async Task LoadAllAsync(CancellationToken cancellationToken)
    {
        _isLoading = true;
        NotifyStateChanged();
        try
        {
            // On failure plans are not cleared, so a list loaded earlier survives while the other
            // fields are reset.
            var plans = await _client.GetPlansAsync(cancellationToken).ConfigureAwait(false);
            _plans = plans;
            var current = await _client.GetCurrentAsync(cancellationToken).ConfigureAwait(false);
            _current = current;
            var usage = await _client.GetUsageAsync(cancellationToken).ConfigureAwait(false);
            _usage = usage;
            var transactions = await _client.GetTransactionsAsync(1, 50, cancellationToken).ConfigureAwait(false);
            _transactions = transactions;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Subscription state load failed");
            _current = Unknown();
            _usage = null;
            _transactions = Array.Empty<SubscriptionTransactionDto>();
        }
        finally
        {
            _isLoading = false;
            NotifyStateChanged();
        }
    }

    // Пока сервер не ответил (до входа, при ошибке): подписка обязательна и не оформлена — доступ закрыт.
    private static CurrentSubscriptionDto Unknown() => new() { SubscriptionsEnabled = true, AssistantRequireSubscription = true };

    private void NotifyStateChanged()
    {
        // Because ConfigureAwait(false) may leave this off the UI thread, the event is posted
        // there and handlers run later.
        UiThread.BeginInvoke(() => StateChanged?.Invoke(this, EventArgs.Empty));
    }
}
