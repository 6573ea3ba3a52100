/*
 * Builds a DOCX preview of generated text in a temp subfolder, checks the produced file with
 * GeneratedFile.ValidateDocx, opens it with the launcher and returns its path. The path is
 * registered with ITempFileManager before the file is written. The registration therefore already
 * exists when the export, the validation or cancellation throws partway through.
 */
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.Export;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Предпросмотр работы: оформляет текст в DOCX с титульным листом во временной папке и открывает его.
/// Возвращает путь к файлу предпросмотра.
/// </summary>
public sealed class PreviewService : IPreviewService
{
    private readonly IExportService _export;
    private readonly ITempFileManager _tempFiles;
    private readonly ISafeLauncherService _launcher;
    private readonly ILogger<PreviewService> _logger;

    public PreviewService(IExportService export, ITempFileManager tempFiles, ISafeLauncherService launcher, ILogger<PreviewService> logger)
    {
        _export = export;
        _tempFiles = tempFiles;
        _launcher = launcher;
        _logger = logger;
    }

    public async Task<string> GeneratePreviewAsync(string content, Student student, Teacher teacher, WorkRequest request, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Текст для предпросмотра пуст.", nameof(content));
        var folder = Path.Combine(Path.GetTempPath(), "ZENVEVAN", "preview");
        Directory.CreateDirectory(folder);
        // The "N" format gives 32 hex digits without hyphens, so repeated previews get distinct
        // file names in the shared folder.
        var path = Path.Combine(folder, $"preview-{Guid.NewGuid():N}.docx");
        _tempFiles.RegisterTempFile(path);
        await _export.ExportAsync(path, ExportFormat.Docx, student, teacher, request, content, cancellationToken).ConfigureAwait(false);
        GeneratedFile.ValidateDocx(path);
        // Cancellation is checked after export and validation but before launching, so a cancelled
        // preview is never opened.
        cancellationToken.ThrowIfCancellationRequested();
        _logger.LogInformation("Предпросмотр сформирован: {Path}", path);
        _launcher.OpenLocalFile(path);
        return path;
    }
}
