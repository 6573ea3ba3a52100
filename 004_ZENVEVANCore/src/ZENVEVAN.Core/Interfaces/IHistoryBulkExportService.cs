/*
 * Bulk export of history, driven entirely by one HistoryBulkExportRequest.
 */
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Core.Interfaces;

public interface IHistoryBulkExportService
{
    Task ExportAsync(HistoryBulkExportRequest request, CancellationToken cancellationToken = default);
}
