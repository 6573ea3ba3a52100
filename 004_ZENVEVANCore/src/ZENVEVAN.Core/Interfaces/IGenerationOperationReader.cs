/*
 * Contract for fetching the statuses of recent generation operations.
 */
using ZENVEVAN.Core.DTO;

namespace ZENVEVAN.Core.Interfaces;

public interface IGenerationOperationReader
{
    Task<GenerationOperationStatus[]> GetRecentOperationsAsync(CancellationToken cancellationToken = default);
}
