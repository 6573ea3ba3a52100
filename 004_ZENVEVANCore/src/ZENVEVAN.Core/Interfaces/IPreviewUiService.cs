/*
 * UI-facing preview actions: open a DOCX, show a preview from generated text, export a ZIP, or
 * save a copy of a file.
 */
using System.Threading;
using System.Threading.Tasks;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Core.Interfaces;

public interface IPreviewUiService
{
    Task OpenDocxAsync(string docxPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// ZIP export and save both return a nullable path, so callers must handle null.
    /// </summary>
    Task<string?> ExportToZipAsync(string docxPath, Student student, Teacher teacher, WorkRequest workRequest, CancellationToken cancellationToken = default);
    Task<string?> SaveFileAsync(string sourcePath, string suggestedFileName, CancellationToken cancellationToken = default);
    Task ShowPreviewAsync(string generatedText, Student student, Teacher teacher, WorkRequest workRequest, CancellationToken cancellationToken = default);
}
