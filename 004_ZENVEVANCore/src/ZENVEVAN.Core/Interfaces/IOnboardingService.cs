using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Per-user флаг "onboarding уже показан". Отдельный ключ от
/// <c>IsFirstLaunch</c> в <c>ClientConfigurationProvider</c> — тот про
/// "конфигурация только что загружена", этот про "пользователь уже видел обучение".
/// </summary>
public interface IOnboardingService
{
    /// <returns>true — диалог нужно показать (текущий пользователь его ещё не видел)</returns>
    Task<bool> ShouldShowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the current user's flag so later ShouldShowAsync calls return false. It is independent
    /// of the campaign-choice flag.
    /// </summary>
    Task MarkCompletedAsync(CancellationToken cancellationToken = default);
}
