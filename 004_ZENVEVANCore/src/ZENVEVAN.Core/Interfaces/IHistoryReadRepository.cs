/*
 * Read side of generation history: the whole list, one page chosen by page number and size, or one
 * entry by int id; GetByIdAsync returns a nullable entry.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

public interface IHistoryReadRepository
{
    Task<List<GenerationHistoryEntry>> GetAllAsync(CancellationToken cancellationToken = default);
    Task<PaginatedHistoryResponse> GetPageAsync(int page, int pageSize, CancellationToken cancellationToken = default);
    Task<GenerationHistoryEntry?> GetByIdAsync(int id, CancellationToken cancellationToken = default);
}
