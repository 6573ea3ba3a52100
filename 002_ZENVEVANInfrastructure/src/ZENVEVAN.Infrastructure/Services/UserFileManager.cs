/*
 * Keeps the user's attached file paths with a running total of their sizes. It admits only
 * existing files with a supported extension, at most 5 MB each and 50 MB together, and no
 * duplicates. AddFilesAsync runs each path through ValidateFileAsync, logs and skips rejected
 * paths, then appends each accepted path and adds its length to the total. RemoveFile reads the
 * file length again and subtracts it, and Clear resets both the list and the total.
 */
using System.Collections.ObjectModel;
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

public class UserFileManager : IUserFileManager
{
    private readonly ILogger<UserFileManager> _logger;
    private readonly IErrorHandler _errorHandler;
    private readonly long _maxTotalSizeBytes = 50 * 1024 * 1024;   // 50 МБ
    private readonly long _maxSingleFileSizeBytes = 5 * 1024 * 1024; // 5 МБ

    public UserFileManager(ILogger<UserFileManager> logger, IErrorHandler errorHandler)
    {
        _logger = logger;
        _errorHandler = errorHandler;
        Files = new ObservableCollection<string>();
    }

    public ObservableCollection<string> Files { get; }
    public long MaxTotalSizeBytes => _maxTotalSizeBytes;
    public long MaxSingleFileSizeBytes => _maxSingleFileSizeBytes;
    /// <summary>
    /// Validation checks new files against this running sum instead of rescanning the disk.
    /// </summary>
    public long CurrentTotalSizeBytes { get; private set; }

    public async Task<int> AddFilesAsync(IEnumerable<string> filePaths, CancellationToken cancellationToken = default)
    {
        int added = 0;
        foreach (var filePath in filePaths)
        {
            // Validation sees totals already raised by earlier paths in the same call. For
            // example, a batch can be cut at the first file that would pass 50 MB, while a later,
            // smaller file may still fit.
            var error = await ValidateFileAsync(filePath, cancellationToken);
            if (error is not null)
            {
                _logger.LogWarning("Файл {FilePath} не прошёл проверку: {Error}", filePath, error);
                continue;
            }

            try
            {
                var fileInfo = new FileInfo(filePath);
                Files.Add(filePath);
                CurrentTotalSizeBytes += fileInfo.Length;
                added++;
                _logger.LogDebug("Файл добавлен: {FilePath} ({Size} байт)", filePath, fileInfo.Length);
            }
            catch (Exception ex)
            {
                _errorHandler.Handle(ex, "добавление файла");
            }
        }
        return added;
    }

    public void RemoveFile(string filePath)
    {
        // Unknown paths are ignored, so the total is never reduced for a file that was not
        // counted.
        if (!Files.Contains(filePath))
            return;

        try
        {
            var fileInfo = new FileInfo(filePath);
            Files.Remove(filePath);
            CurrentTotalSizeBytes -= fileInfo.Length;
            _logger.LogDebug("Файл удалён: {FilePath}", filePath);
        }
        catch (Exception ex)
        {
            _errorHandler.Handle(ex, "удаление файла");
        }
    }

    public void Clear()
    {
        Files.Clear();
        CurrentTotalSizeBytes = 0;
        _logger.LogDebug("Список файлов очищен");
    }

    public async Task<string?> ValidateFileAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
            return "Файл не существует.";

        try
        {
            var fileInfo = new FileInfo(filePath);
            // Checks run in this order: single size, duplicate, total size, extension. The first
            // failing check supplies the returned message, and null means the file is accepted.
            if (fileInfo.Length > _maxSingleFileSizeBytes)
                return $"Размер файла превышает {_maxSingleFileSizeBytes / (1024 * 1024)} МБ.";

            if (Files.Contains(filePath))
                return "Файл уже добавлен.";

            // Example: with 48 MB listed, a 3 MB file gives 51 MB and is rejected. A 2 MB file
            // reaches exactly 50 MB and passes, because the check is strictly greater-than.
            if (CurrentTotalSizeBytes + fileInfo.Length > _maxTotalSizeBytes)
                return $"Общий размер файлов превысит {_maxTotalSizeBytes / (1024 * 1024)} МБ.";

            var extension = Path.GetExtension(filePath).ToLowerInvariant();
            if (!DocumentAttachConstants.IsSupportedExtension(filePath))
                return "Неподдерживаемый формат файла: " + extension;

            return null;
        }
        catch (Exception ex)
        {
            // An error while reading file info is logged and returned as a message instead of
            // being thrown, so AddFilesAsync simply skips that path.
            _logger.LogError(ex, "Ошибка при проверке файла {FilePath}", filePath);
            return "Не удалось прочитать файл.";
        }
    }
}
