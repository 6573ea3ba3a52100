using System;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Settings;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Сервис фоновых и ручных проверок обновлений.
/// </summary>
public interface IAutoUpdateService
{
    /// <summary>Текущий статус жизненного цикла обновления.</summary>
    UpdateStatus CurrentStatus { get; }

    /// <summary>Краткое сообщение о состоянии для UI.</summary>
    string StatusMessage { get; }

    /// <summary>Признак того, что идёт ручная проверка или применение.</summary>
    bool IsUpdateBusy { get; }

    /// <summary>Событие изменения статуса или сообщения.</summary>
    event EventHandler? StatusChanged;

    /// <summary>
    /// Запланировать фоновую проверку после старта окна (один раз за сессию).
    /// </summary>
    void ScheduleCheckOnStartup();

    /// <summary>
    /// Выполнить ручную проверку обновлений с UI-обратной связью.
    /// </summary>
    Task CheckAndApplyUpdatesAsync(CancellationToken cancellationToken = default);
}
