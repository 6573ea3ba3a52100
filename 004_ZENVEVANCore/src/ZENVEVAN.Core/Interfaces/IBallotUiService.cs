using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// UI-обёртка над <see cref="IBallotService"/>: отображение баланса во вкладке
/// генерации, диалог покупки пакетов билетов, обновление после успешной оплаты.
/// </summary>
public interface IBallotUiService
{
    /// <summary>Кэшированный баланс. Не вызывает сеть.</summary>
    int Balance { get; }

    /// <summary>Срабатывает после любого изменения баланса (успешная оплата, GetBalanceAsync).</summary>
    event EventHandler<int> BalanceChanged;

    /// <summary>
    /// Доступные пакеты для покупки. Достаётся сразу из локальной конфигурации,
    /// без сетевого запроса — чтобы открытие диалога покупки билетов не ждало сеть.
    /// </summary>
    IReadOnlyList<BallotPackage> AvailablePackages { get; }

    /// <summary>Перезагружает баланс с сервера.</summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);

    /// <summary>Открыть диалог покупки пакетов. true — покупка успешно завершена.</summary>
    Task<bool> ShowPurchaseDialogAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Инициировать покупку одного пакета. Для реального провайдера открывает
    /// браузер с формой и переводит транзакцию в "ожидает подтверждения";
    /// зачисление билетов и <see cref="BalanceChanged"/> происходят после
    /// подтверждения оплаты.
    /// Идемпотентно по (userId, paymentId) — повторный вызов для того же пакета не
    /// списывает дважды и не начисляет второй раз.
    /// </summary>
    Task<bool> PurchasePackageAsync(BallotPackage package, CancellationToken cancellationToken = default);
}
