using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Persistent локальная очередь коротких действий вместо немедленного сетевого вызова
/// Не храним целое UI-состояние — только маленький kind +
/// payload-JSON (параметры отложенного действия).
/// </summary>
public interface IOfflineActionQueue
{
    /// <summary>
    /// PeekAsync returns entries without dequeuing them. Call RemoveAsync with an entry's Guid once
    /// its action has been handled, or it comes back on the next peek.
    /// </summary>
    Task EnqueueAsync(string kind, string payloadJson, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<OfflineActionEntry>> PeekAsync(CancellationToken cancellationToken = default);
    Task RemoveAsync(Guid id, CancellationToken cancellationToken = default);
}
