/*
 * Desktop service that checks arguments and source files, then hands the work to the launcher,
 * export, dialog or preview service and logs each outcome. Argument and missing-file errors are
 * thrown before any delegated call. Exceptions from the delegated step are logged as errors and
 * rethrown unchanged, so callers still see the original failure.
 */
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZenveVan.Desktop.Services;

public class PreviewUiService : IPreviewUiService
{
    private readonly IDialogService _dialogService;
    private readonly IExportService _exportService;
    private readonly IPreviewService _previewService;
    private readonly ISafeLauncherService _safeLauncher;
    private readonly ILogger<PreviewUiService> _logger;

    public PreviewUiService(
        IDialogService dialogService,
        IExportService exportService,
        IPreviewService previewService,
        ISafeLauncherService safeLauncher,
        ILogger<PreviewUiService> logger)
    {
        // Every dependency is required; a null one fails construction at once instead of at first
        // use.
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
        _previewService = previewService ?? throw new ArgumentNullException(nameof(previewService));
        _safeLauncher = safeLauncher ?? throw new ArgumentNullException(nameof(safeLauncher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task OpenDocxAsync(string docxPath, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(docxPath))
        {
            throw new ArgumentException("Путь к файлу не может быть пустым.", nameof(docxPath));
        }

        // The missing-file check sits outside the try, so it logs only a warning and is not logged
        // again as an error.
        if (!File.Exists(docxPath))
        {
            _logger.LogWarning("Файл для открытия не существует: {Path}", docxPath);
            throw new FileNotFoundException("Файл не найден.", docxPath);
        }

        try
        {
            _logger.LogInformation("Открытие DOCX-файла: {Path}", docxPath);
            // The launcher is called synchronously; the token is not consulted here.
            _safeLauncher.OpenLocalFile(docxPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Не удалось открыть файл: {Path}", docxPath);
            // A bare throw keeps the original exception and stack trace for the caller.
            throw;
        }

        // The launch has already finished, so the returned task completes as soon as the method
        // returns.
        await Task.CompletedTask;
    }

    public async Task<string> ExportToZipAsync(
        string docxPath,
        Student student,
        Teacher teacher,
        WorkRequest workRequest,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(docxPath))
        {
            throw new ArgumentException("Путь к DOCX не может быть пустым.", nameof(docxPath));
        }

        // The null checks follow the path check, so a blank path is reported before any missing
        // model.
        if (student == null) throw new ArgumentNullException(nameof(student));
        if (teacher == null) throw new ArgumentNullException(nameof(teacher));
        if (workRequest == null) throw new ArgumentNullException(nameof(workRequest));

        // The source file is checked only after all arguments are valid.
        if (!File.Exists(docxPath))
        {
            _logger.LogWarning("Исходный DOCX-файл не существует: {Path}", docxPath);
            throw new FileNotFoundException("Исходный DOCX-файл не найден.", docxPath);
        }

        try
        {
            _logger.LogInformation(
                "Экспорт работы в ZIP: студент {Student}, преподаватель {Teacher}",
                student.FullName, teacher.FullName);

            // ConfigureAwait(false) lets the logging and return that follow run off the caller's
            // synchronization context.
            var zipPath = await _exportService.ExportToZipAsync(
                docxPath, student, teacher, workRequest, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("ZIP-архив создан: {Path}", zipPath);
            // The path returned by the export service is passed through as is.
            return zipPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при создании ZIP-архива.");
            throw;
        }
    }

    public async Task<string?> SaveFileAsync(string sourcePath, string suggestedFileName, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new ArgumentException("Исходный путь не может быть пустым.", nameof(sourcePath));
        }

        if (string.IsNullOrWhiteSpace(suggestedFileName))
        {
            throw new ArgumentException("Предлагаемое имя файла не может быть пустым.", nameof(suggestedFileName));
        }

        if (!File.Exists(sourcePath))
        {
            _logger.LogWarning("Исходный файл для сохранения не существует: {Path}", sourcePath);
            throw new FileNotFoundException("Исходный файл не найден.", sourcePath);
        }

        try
        {
            _logger.LogInformation("Сохранение файла: {Source} как {Suggested}", sourcePath, suggestedFileName);
            // The filter string uses pipe-separated label and pattern pairs: Word documents first,
            // then all files.
            var destinationPath = await _dialogService.SaveFileDialogAsync(
                "Документ Word|*.docx|Все файлы|*.*", suggestedFileName, cancellationToken);

            // A null or empty result means the user closed the dialog, which the method reports as
            // null rather than as an error.
            if (string.IsNullOrEmpty(destinationPath))
            {
                _logger.LogInformation("Пользователь отменил сохранение файла.");
                return null;
            }

            // Any file already at the chosen destination is replaced. The copy itself takes no
            // cancellation token.
            File.Copy(sourcePath, destinationPath, overwrite: true);
            _logger.LogInformation("Файл сохранён: {Destination}", destinationPath);
            return destinationPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при сохранении файла.");
            throw;
        }
    }

    public async Task ShowPreviewAsync(
        string generatedText,
        Student student,
        Teacher teacher,
        WorkRequest workRequest,
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only text counts as empty and is rejected before the models are checked.
        if (string.IsNullOrWhiteSpace(generatedText))
        {
            throw new ArgumentException("Сгенерированный текст не может быть пустым.", nameof(generatedText));
        }

        if (student == null) throw new ArgumentNullException(nameof(student));
        if (teacher == null) throw new ArgumentNullException(nameof(teacher));
        if (workRequest == null) throw new ArgumentNullException(nameof(workRequest));

        try
        {
            _logger.LogInformation("Показ предпросмотра для студента {Student}", student.FullName);
            // Exceptions from preview generation, including cancellation, reach the catch below
            // and are logged before being rethrown.
            await _previewService.GeneratePreviewAsync(
                generatedText, student, teacher, workRequest, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при отображении предпросмотра.");
            throw;
        }
    }
}
