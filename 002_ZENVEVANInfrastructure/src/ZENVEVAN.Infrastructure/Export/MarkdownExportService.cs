/*
 * Writes the content verbatim to the path as text, with null content giving an empty file;
 * student, teacher and request are not used.
 */
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Export;

public class MarkdownExportService
{
    public async Task ExportAsync(
        string path,
        Student student,
        Teacher teacher,
        WorkRequest request,
        string content,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        await File.WriteAllTextAsync(path, content ?? string.Empty, cancellationToken).ConfigureAwait(false);
    }
}
