using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Per-user флаг "предложение выбора кампании уже показано" — чтобы диалог
/// первого запуска не приходил снова при каждом входе ("не должен появляться при каждом запуске после
/// выбора"). Отдельный ключ от <see cref="IOnboardingService"/> — два разных
/// диалога со своими правилами показа.
/// </summary>
public interface ICampaignChoiceService
{
    /// <returns>true — диалог нужно показать (текущий пользователь его ещё не видел)</returns>
    Task<bool> ShouldShowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Sets the current user's flag so later ShouldShowAsync calls return false. The onboarding
    /// dialog keeps its own separate flag and is not affected.
    /// </summary>
    Task MarkCompletedAsync(CancellationToken cancellationToken = default);
}
