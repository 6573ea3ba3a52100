/*
 * Write side of history: save a full GenerationHistoryEntry, or delete one by the same int id used
 * for reads.
 */
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

public interface IHistoryWriteRepository
{
    Task SaveAsync(GenerationHistoryEntry entry, CancellationToken cancellationToken = default);
    Task DeleteAsync(int id, CancellationToken cancellationToken = default);
}
