/*
 * Tracks temporary files and folders registered from anywhere and deletes them on cleanup or
 * disposal. Paths go into thread-safe bags. CleanupAsync deletes every registered file and then
 * every registered folder recursively. CleanupOldFilesAsync prunes by age only inside registered
 * folders, and disposal, sync or async, runs CleanupAsync once. All work is done synchronously
 * even though the methods return tasks.
 */
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Управление временными файлами и папками с гарантированной очисткой.
/// </summary>
public sealed class TempFileManager : ITempFileManager, IAsyncDisposable, IDisposable
{
    private readonly ILogger<TempFileManager> _logger;
    /// <summary>
    /// ConcurrentBag allows registration from several threads. It keeps duplicates and is never
    /// emptied here, so a path stays registered for the life of the instance.
    /// </summary>
    private readonly ConcurrentBag<string> _tempFiles = new();
    private readonly ConcurrentBag<string> _tempDirectories = new();
    private bool _disposed;

    public TempFileManager(ILogger<TempFileManager> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _logger.LogInformation("TempFileManager инициализирован.");
    }

    /// <inheritdoc />
    public void RegisterTempFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Путь не может быть пустым.", nameof(path));
        }

        // A path that does not exist yet is still registered, only with a warning, so a caller can
        // register it before creating the file.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            _logger.LogWarning("Регистрируемый путь не существует: {Path}", path);
        }

        _tempFiles.Add(path);
        _logger.LogDebug("Зарегистрирован временный файл: {Path}", path);
    }

    /// <inheritdoc />
    public void RegisterTempDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("Путь не может быть пустым.", nameof(path));
        }

        if (!Directory.Exists(path))
        {
            _logger.LogWarning("Регистрируемая папка не существует: {Path}", path);
        }

        _tempDirectories.Add(path);
        _logger.LogDebug("Зарегистрирована временная папка: {Path}", path);
    }

    /// <inheritdoc />
    public Task<int> CleanupAsync()
    {
        var deletedCount = 0;

        // Files are handled before folders, and each deletion is tried on its own so one failure
        // does not stop the rest. Because the bags are never emptied, a second call retries the
        // same paths and counts only those still present.
        foreach (var file in _tempFiles)
        {
            try
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                    _logger.LogDebug("Удалён временный файл: {Path}", file);
                    deletedCount++;
                }
                else
                {
                    _logger.LogDebug("Файл уже отсутствует: {Path}", file);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось удалить временный файл {Path}", file);
            }
        }

        foreach (var dir in _tempDirectories)
        {
            try
            {
                if (Directory.Exists(dir))
                {
                    // Recursive deletion removes the whole tree. The folder counts as one toward
                    // the returned total, however many entries it held.
                    Directory.Delete(dir, recursive: true);
                    _logger.LogDebug("Удалена временная папка: {Path}", dir);
                    deletedCount++;
                }
                else
                {
                    _logger.LogDebug("Папка уже отсутствует: {Path}", dir);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Не удалось удалить временную папку {Path}", dir);
            }
        }

        _logger.LogInformation("Очистка временных файлов завершена, удалено {Count} объектов.", deletedCount);
        return Task.FromResult(deletedCount);
    }

    /// <inheritdoc />
    public Task<int> CleanupOldFilesAsync(TimeSpan olderThan)
    {
        // The cutoff is now minus olderThan, in UTC, and is compared with each file's last write
        // time. With olderThan of one hour, a file last written 90 minutes ago is deleted and one
        // written 30 minutes ago is kept.
        var threshold = DateTime.UtcNow - olderThan;
        var deletedCount = 0;

        // Only registered folders that still exist are scanned. Individually registered files play
        // no part in age-based cleanup.
        foreach (var directory in _tempDirectories.Where(Directory.Exists))
        {
            try
            {
                foreach (var file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        var info = new FileInfo(file);
                        if (info.LastWriteTimeUtc < threshold)
                        {
                            File.Delete(file);
                            _logger.LogDebug(
                                "Удалён старый файл: {Path} (возраст {Age})",
                                file,
                                DateTime.UtcNow - info.LastWriteTimeUtc);
                            deletedCount++;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Не удалось удалить старый файл {Path}", file);
                    }
                }

                // Удаляем пустые подпапки
                var subdirectories = Directory.GetDirectories(directory, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Length);

                // Sorting by path length, longest first, visits deeper folders before their
                // parents. A parent emptied by removing its children can therefore go in the same
                // pass. The registered root folder itself is never returned by GetDirectories, so
                // it is kept.
                foreach (var subdir in subdirectories)
                {
                    if (!Directory.EnumerateFileSystemEntries(subdir).Any())
                    {
                        try
                        {
                            Directory.Delete(subdir);
                            _logger.LogDebug("Удалена пустая папка: {Path}", subdir);
                        }
                        catch
                        {
                            // Папка может быть уже удалена или занята, пропускаем
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ошибка при очистке старой папки {Path}", directory);
            }
        }

        _logger.LogInformation("Очистка старых файлов завершена, удалено {Count} файлов.", deletedCount);
        return Task.FromResult(deletedCount);
    }

    /// <inheritdoc />
    public async ValueTask DisposeAsync()
    {
        // The flag makes disposal run at most once, so a Dispose after DisposeAsync does nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        try
        {
            await CleanupAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Ошибка при очистке временных файлов");
        }
    }

    public void Dispose()
    {
        // Blocking here does not wait on real asynchronous work, because CleanupAsync does
        // everything before returning an already completed task.
        DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
