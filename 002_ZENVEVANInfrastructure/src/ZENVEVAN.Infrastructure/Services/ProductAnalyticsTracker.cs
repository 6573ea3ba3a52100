/*
 * A thin facade over IProductAnalyticsService that adds a once-only variant and a typed payment
 * event. TrackOnceAsync loads settings, checks a boolean flag, sets it and saves, all under a
 * semaphore, and sends the event only when the flag was unset. Because the flag is persisted, the
 * event is still suppressed after a restart.
 */
using System.Globalization;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Типизированный фасад аналитики для ViewModel. TrackOnceAsync хранит локальный per-user флаг
/// в настройках, чтобы реактивное событие ушло один раз и после перезапуска.
/// </summary>
public sealed class ProductAnalyticsTracker : IProductAnalyticsTracker
{
    private readonly IProductAnalyticsService _analytics;
    private readonly ISettingsPersistence _settings;
    private readonly ICurrentUserAccessor _currentUser;
    private readonly SemaphoreSlim _onceLock = new(1, 1);

    public ProductAnalyticsTracker(IProductAnalyticsService analytics, ISettingsPersistence settings, ICurrentUserAccessor currentUser)
    {
        _analytics = analytics;
        _settings = settings;
        _currentUser = currentUser;
    }

    public Task TrackAsync(string eventName, IDictionary<string, string>? properties = null, CancellationToken cancellationToken = default) =>
        _analytics.TrackAsync(eventName, properties, cancellationToken);

    public async Task TrackOnceAsync(string settingsKey, string eventName, IDictionary<string, string>? properties = null, CancellationToken cancellationToken = default)
    {
        var userId = _currentUser.TryGetUserId();
        // Example: settingsKey "first_generation" with user id "42" becomes "first_generation:42";
        // with no user id the bare key is used, shared by everyone on this settings store.
        var key = string.IsNullOrEmpty(userId) ? settingsKey : $"{settingsKey}:{userId}";

        // The semaphore makes the load-check-set-save sequence atomic within this instance, so two
        // concurrent calls cannot both find the flag unset and both send.
        await _onceLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _settings.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (_settings.Get(key, false))
                return;

            // The flag is saved before the event is sent, and the send happens outside the lock,
            // so an event whose send fails is not retried by a later call.
            _settings.Set(key, true);
            await _settings.SaveAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _onceLock.Release();
        }

        await _analytics.TrackAsync(eventName, properties, cancellationToken).ConfigureAwait(false);
    }

    public Task TrackPaymentSuccessAsync(int ballots, decimal amountRub, CancellationToken cancellationToken = default) =>
        _analytics.TrackAsync("payment_success", new Dictionary<string, string>
        {
            ["ballots"] = ballots.ToString(CultureInfo.InvariantCulture),
            ["amount_rub"] = amountRub.ToString(CultureInfo.InvariantCulture),
        }, cancellationToken);
}
