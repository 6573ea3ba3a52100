using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Синхронизация включённости функций ассистента с сервера (ADR-0020 §6).</summary>
public interface IAssistantFeatureSyncService
{
    /// <summary>
    /// Returns no data; the synced switches are read elsewhere.
    /// </summary>
    Task SyncFromServerAsync(CancellationToken cancellationToken = default);
}
