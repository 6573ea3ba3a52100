using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Сервер — единственный источник правды по балансу билетов.
/// Клиент не суммирует локально.
/// </summary>
public interface IBallotService
{
    /// <summary>Текущий баланс пользователя. -1 при ошибке сети (UI должен это учесть).</summary>
    Task<int> GetBalanceAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Зачислить билеты. Серверная идемпотентность по (userId, paymentId): на повторный
    /// запрос с тем же paymentId возвращается уже существующая транзакция, второго
    /// начисления не произойдёт.
    /// </summary>
    Task AddBallotsAsync(string userId, int amount, string reason, string? paymentId = null, CancellationToken cancellationToken = default);

    /// <summary>Списать билеты. false — на сервере не хватает баланса.</summary>
    Task<bool> SpendBallotsAsync(string userId, int amount, string reason, CancellationToken cancellationToken = default);

    /// <summary>История транзакций, новые первыми. Только последние <paramref name="limit"/>.</summary>
    Task<IReadOnlyList<BallotTransaction>> GetHistoryAsync(string userId, int limit, CancellationToken cancellationToken = default);

    /// <summary>Пакеты билетов для покупки (единственный источник цен). null — каталог недоступен.</summary>
    Task<IEnumerable<BallotPurchasePackage>?> GetPurchasePackagesAsync(CancellationToken cancellationToken = default);

    /// <summary>Примеры расхода билетов (только для показа).</summary>
    Task<DTO.BalanceUsageSummary> GetUsageExamplesAsync(CancellationToken cancellationToken = default);
}
