using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Product analytics events, доступные
/// ViewModel/View через абстракцию в Core, без зависимости от конкретной реализации.
/// </summary>
public interface IProductAnalyticsTracker
{
    /// <summary>
    /// No deduplication is promised here. TrackOnceAsync keys it by settingsKey rather than
    /// eventName, so one event name can fire once per distinct key.
    /// </summary>
    Task TrackAsync(string eventName, IDictionary<string, string>? properties = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Like <see cref="TrackAsync"/>, но дедуплицирует события, вызываемые
    /// реактивно: <paramref name="settingsKey"/> — локальный per-user флаг,
    /// переживающий перезапуск, чтобы событие ушло ровно один раз.
    /// Примеры: <c>generation_started_first_time</c>,
    /// <c>ResumeCampaignSettingsKeys.CampaignReturnedAfterProCompleted</c>.
    /// </summary>
    Task TrackOnceAsync(string settingsKey, string eventName, IDictionary<string, string>? properties = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// `payment_success`: подтверждённый
    /// успех оплаты билетов — только технические числовые поля
    /// (число билетов, сумма в рублях), никакого account id/phone/ФИО.
    /// </summary>
    Task TrackPaymentSuccessAsync(int ballots, decimal amountRub, CancellationToken cancellationToken = default);
}
