/*
 * Coordinates export: ExportDocumentAsync writes one formatted document from the generation inputs
 * and the generated text.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

public interface IGenerationExportCoordinator
{
    Task ExportDocumentAsync(
        string outputPath,
        ExportFormat format,
        Student student,
        Teacher teacher,
        WorkRequest workRequest,
        string generatedText,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// tempDocxPath is nullable, so a ZIP can be requested with or without a DOCX alongside
    /// sourceFiles.
    /// </summary>
    Task ExportZipAsync(
        string outputPath,
        string? tempDocxPath,
        IEnumerable<string> sourceFiles,
        CancellationToken cancellationToken = default);
}
