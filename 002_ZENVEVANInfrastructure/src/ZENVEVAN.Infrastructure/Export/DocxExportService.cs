/*
 * Runs the injected document generator on the thread pool so callers can await it. Cancellation is
 * checked only before the work starts.
 */
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Export;

public class DocxExportService
{
    private readonly IDocumentGenerator _documentGenerator;

    public DocxExportService(IDocumentGenerator documentGenerator)
    {
        _documentGenerator = documentGenerator;
    }

    public Task ExportAsync(
        string path,
        Student student,
        Teacher teacher,
        WorkRequest request,
        string content,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.Run(() => _documentGenerator.GenerateDocx(path, student, teacher, request, content), cancellationToken);
    }
}
