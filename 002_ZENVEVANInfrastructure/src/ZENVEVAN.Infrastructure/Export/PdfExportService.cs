/*
 * Adapts the export call to the synchronous PDF generator, passing only the work type from the
 * request; generation runs on a pool thread, and the token only prevents a start.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Export;

public class PdfExportService
{
    private readonly PdfService _pdfService;

    public PdfExportService(PdfService pdfService)
    {
        _pdfService = pdfService;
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
        return Task.Run(() => { _pdfService.GeneratePdf(path, student, teacher, request.WorkType, content); }, cancellationToken);
    }
}
