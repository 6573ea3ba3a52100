/*
 * Ties session notifications together. StartAsync starts both polling workers, attaches handlers
 * to the hub's BallotGranted and ModerationUpdated events once, and starts the hub connection.
 * StopAsync detaches the handlers and stops the hub, but makes no call on the workers. The
 * _subscribed flag keeps repeated StartAsync calls from attaching handlers twice, and lets
 * Unsubscribe run from both StopAsync and Dispose. Hub failures other than cancellation are logged
 * and swallowed.
 */
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Уведомления на время сессии пользователя: запускает фоновые проверки модераторских начислений
/// и ответов, подключает SignalR-хаб и переводит его события в немедленную проверку
/// (ballotGranted — баланс и тост, moderationUpdated — непрочитанные ответы и синхронизация предложений,
/// которая убирает локальные копии принятых записей).
/// StartAsync — после входа, StopAsync — при завершении сессии.
/// </summary>
public sealed class ClientSessionNotifications : IDisposable
{
    private readonly IUserNotificationHubClient _hub;
    private readonly ModeratorGrantNotificationWorker _grantWorker;
    private readonly ModeratorReplyNotificationWorker _replyWorker;
    private readonly IBallotBalanceRefreshSignal _balanceRefresh;
    private readonly ISuggestionSyncService _suggestionSync;
    private readonly ILogger<ClientSessionNotifications> _logger;
    /// <summary>
    /// True while the two event handlers are attached to the hub.
    /// </summary>
    private bool _subscribed;

    public ClientSessionNotifications(
        IUserNotificationHubClient hub,
        ModeratorGrantNotificationWorker grantWorker,
        ModeratorReplyNotificationWorker replyWorker,
        IBallotBalanceRefreshSignal balanceRefresh,
        ISuggestionSyncService suggestionSync,
        ILogger<ClientSessionNotifications> logger)
    {
        _hub = hub;
        _grantWorker = grantWorker;
        _replyWorker = replyWorker;
        _balanceRefresh = balanceRefresh;
        _suggestionSync = suggestionSync;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Workers are started on every call, before and independent of the hub connection.
        _grantWorker.Start();
        _replyWorker.Start();
        if (!_subscribed)
        {
            _hub.BallotGranted += OnBallotGranted;
            _hub.ModerationUpdated += OnModerationUpdated;
            _subscribed = true;
        }

        try
        {
            // Cancellation propagates; any other start failure is only logged and the workers keep
            // running.
            await _hub.StartAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Без хаба остаются периодические проверки воркеров.
            _logger.LogWarning(ex, "User notification hub unavailable; polling only");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        // Handlers are detached first, so they are gone even if stopping the hub then fails.
        Unsubscribe();
        try
        {
            await _hub.StopAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "User notification hub stop failed");
        }
    }

    public void Dispose() => Unsubscribe();

    private void Unsubscribe()
    {
        if (!_subscribed)
            return;
        _hub.BallotGranted -= OnBallotGranted;
        _hub.ModerationUpdated -= OnModerationUpdated;
        _subscribed = false;
    }

    /// <summary>
    /// The granted amount is not used. The balance is re-read through the refresh signal, and the
    /// grant worker runs a check with notifyPending set.
    /// </summary>
    private void OnBallotGranted(object? sender, int amount)
    {
        _balanceRefresh.RequestRefresh();
        _grantWorker.TriggerCheck(notifyPending: true);
    }

    private void OnModerationUpdated(object? sender, EventArgs e)
    {
        _replyWorker.TriggerCheck(notifyPending: true);
        // The sync task is started and discarded: the handler returns without waiting, and the
        // task's exceptions are not observed here.
        _ = _suggestionSync.SyncPendingAsync();
    }
}
