/*
 * Exports one GenerationHistoryEntry to outputPath in the chosen ExportFormat.
 */
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

public interface IHistoryExportService
{
    Task ExportAsync(GenerationHistoryEntry entry, string outputPath, ExportFormat format, CancellationToken cancellationToken = default);
}
