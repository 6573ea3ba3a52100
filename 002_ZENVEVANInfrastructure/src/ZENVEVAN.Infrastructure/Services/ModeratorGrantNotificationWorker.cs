/*
 * Polls the current user's ballot history every 45 seconds and shows an in-app toast for each new
 * positive transaction whose reason contains the moderator-grant prefix. The highest grant id
 * already handled is stored per user in settings persistence and acts as a watermark. A stored
 * value of 0 means no baseline yet, and -1 means the history was empty when first checked. Start
 * launches the loop once, TriggerCheck runs an extra check outside the loop, and Dispose cancels
 * the loop and waits briefly for it to finish. After showing toasts the watermark is saved and a
 * balance refresh is requested.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class ModeratorGrantNotificationWorker : IDisposable
{
    /// <summary>
    /// Used both to detect grants, where it may appear anywhere in the reason, and to strip a
    /// leading copy from the toast text.
    /// </summary>
    public const string ModeratorGrantReasonPrefix = "Начисление модератором:";

    private readonly IBallotService _ballotService;
    private readonly IAuthenticationService _authenticationService;
    private readonly ICurrentUserAccessor _currentUserAccessor;
    private readonly ISettingsPersistence _settingsPersistence;
    private readonly IInAppToastService _toastService;
    private readonly IBallotBalanceRefreshSignal _balanceRefreshSignal;
    private readonly ILogger<ModeratorGrantNotificationWorker> _logger;
    /// <summary>
    /// Stays null until Start runs, so a second Start call is ignored.
    /// </summary>
    private Task? _loopTask;
    private bool _disposed;
    private readonly CancellationTokenSource _cts = new();

    public ModeratorGrantNotificationWorker(
        IBallotService ballotService,
        IAuthenticationService authenticationService,
        ICurrentUserAccessor currentUserAccessor,
        ISettingsPersistence settingsPersistence,
        IInAppToastService toastService,
        IBallotBalanceRefreshSignal balanceRefreshSignal,
        ILogger<ModeratorGrantNotificationWorker> logger)
    {
        _ballotService = ballotService;
        _authenticationService = authenticationService;
        _currentUserAccessor = currentUserAccessor;
        _settingsPersistence = settingsPersistence;
        _toastService = toastService;
        _balanceRefreshSignal = balanceRefreshSignal;
        _logger = logger;
    }

    public void Start()
    {
        if (_loopTask is not null)
        {
            return;
        }

        _loopTask = Task.Run(RunLoopAsync);
    }

    private async Task RunLoopAsync()
    {
        // The token is read inside a try because Dispose may have disposed the source before
        // Task.Run executes the loop.
        CancellationToken token;
        try
        {
            token = _cts.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        while (!token.IsCancellationRequested)
        {
            try
            {
                // The loop always passes notifyPending false, so it never creates a baseline when
                // grants already exist; only TriggerCheck(true) does.
                await CheckAsync(notifyPending: false, token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
            {
                _logger.LogDebug(ex, "Moderator grant notification check failed");
            }

            try
            {
                await Task.Delay(TimeSpan.FromSeconds(45), token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Starts the check without awaiting it and without cancellation, so Dispose does not stop it.
    /// </summary>
    public void TriggerCheck(bool notifyPending = false)
    {
        _ = CheckAsync(notifyPending, CancellationToken.None);
    }

    internal async Task CheckAsync(bool notifyPending, CancellationToken cancellationToken = default)
    {
        if (!_authenticationService.IsAuthenticated)
        {
            return;
        }

        // Returning here leaves the watermark unchanged, so grants that arrive while no toast
        // subscriber exists are shown once a subscriber appears.
        if (!_toastService.HasSubscribers)
        {
            return;
        }

        string userId;
        try
        {
            userId = _currentUserAccessor.GetRequiredUserId();
        }
        catch
        {
            return;
        }
        // Reloads settings before the read below so that the watermark reflects what is stored.
        await _settingsPersistence.LoadAsync(cancellationToken).ConfigureAwait(false);

        // Only the latest 25 transactions are examined, so grants that fall outside this window
        // are never shown.
        var transactions = await _ballotService.GetHistoryAsync(userId, limit: 25, cancellationToken).ConfigureAwait(false);
        var grants = transactions
            .Where(IsModeratorGrant)
            .OrderBy(t => t.Id)
            .ToList();

        var lastSeenKey = GetLastSeenKey(userId);
        // A missing key reads as 0, which means no baseline.
        var lastSeenId = _settingsPersistence.Get<long?>(lastSeenKey) ?? 0;

        if (grants.Count == 0)
        {
            // Пустая история — тоже точка отсчёта (-1): иначе первое начисление ушло бы в контекст без тоста.
            if (lastSeenId == 0)
            {
                _settingsPersistence.Set(lastSeenKey, -1L);
                await _settingsPersistence.SaveAsync(cancellationToken).ConfigureAwait(false);
            }
            return;
        }

        if (lastSeenId == 0 && !notifyPending)
        {
            return;
        }

        if (lastSeenId == 0)
        {
            // First notify-enabled check: save context only, no history dump.
            _settingsPersistence.Set(lastSeenKey, grants.Max(t => t.Id));
            await _settingsPersistence.SaveAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Because grants are sorted by Id, toasts appear oldest first. For example, with a
        // watermark of 10 and grant ids 8, 12 and 15, two toasts are shown for 12 and 15 and the
        // watermark becomes 15. With a watermark of -1, every grant in the window counts as new.
        var newGrants = grants.Where(t => t.Id > lastSeenId).ToList();
        if (newGrants.Count == 0)
        {
            return;
        }

        foreach (var grant in newGrants)
        {
            // The reason has its prefix stripped and is then cut to 140 characters. A blank result
            // falls back to the generic message below.
            var reason = NotificationTextHelper.Truncate(FormatReason(grant.Reason), 140);
            _toastService.Show(new InAppToast
            {
                Title = $"+{grant.Amount} баллов",
                Message = string.IsNullOrWhiteSpace(reason)
                    ? "Модератор начислил баллы."
                    : reason,
                Kind = InAppToastKind.Success,
                Duration = TimeSpan.FromSeconds(8)
            });
        }

        _settingsPersistence.Set(lastSeenKey, newGrants.Max(t => t.Id));
        await _settingsPersistence.SaveAsync(cancellationToken).ConfigureAwait(false);
        // The balance refresh is only requested when at least one toast was shown.
        _balanceRefreshSignal.RequestRefresh();
    }

    private static string GetLastSeenKey(string userId) => $"LastSeenModeratorGrantTx:{userId}";

    private static bool IsModeratorGrant(BallotTransaction transaction) =>
        transaction.Amount > 0 &&
        transaction.Reason.Contains(ModeratorGrantReasonPrefix, StringComparison.Ordinal);

    private static string FormatReason(string reason)
    {
        var trimmed = reason.Trim();
        if (trimmed.StartsWith(ModeratorGrantReasonPrefix, StringComparison.Ordinal))
        {
            // For example, the prefix followed by "  bonus " yields "bonus". If only the prefix is
            // present, the whole trimmed reason is returned instead.
            var note = trimmed[ModeratorGrantReasonPrefix.Length..].Trim();
            if (!string.IsNullOrWhiteSpace(note))
            {
                return note;
            }
        }

        return trimmed;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            // Waits at most 2 seconds. Any failure is ignored so that disposal always reaches the
            // token source disposal.
            _loopTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        _cts.Dispose();
    }
}
