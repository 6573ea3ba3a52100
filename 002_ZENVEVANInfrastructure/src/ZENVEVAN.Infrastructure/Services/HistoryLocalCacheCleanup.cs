/*
 * Deletes expired JSON files from the local history cache folder and returns how many it removed;
 * records on the server are not touched. Each file is judged on its own. A file that cannot be
 * read or deleted because of an I/O or access error is logged and skipped, so one bad file does
 * not stop the sweep.
 */
using Microsoft.Extensions.Logging;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Options;
using ZENVEVAN.Core.Utilities;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>
/// Удаляет из локального кэша истории файлы записей, срок хранения которых истёк
/// (GenerationHistoryOptions.RetentionDays); сами записи на сервере остаются.
/// </summary>
public sealed class HistoryLocalCacheCleanup : IHistoryLocalCacheCleanup
{
    private readonly GenerationHistoryOptions _options;
    private readonly ILogger<HistoryLocalCacheCleanup> _logger;

    public HistoryLocalCacheCleanup(GenerationHistoryOptions options, ILogger<HistoryLocalCacheCleanup> logger)
    {
        _options = options;
        _logger = logger;
    }

    public int CleanupExpiredFiles()
    {
        var folder = HistoryLocalCache.DirectoryPath;
        if (!Directory.Exists(folder)) return 0;
        var cutoff = GenerationHistoryRetention.GetCutoffUtc(_options.RetentionDays);
        var removed = 0;
        foreach (var file in Directory.EnumerateFiles(folder, "*.json"))
        {
            try
            {
                var entry = HistoryLocalCache.TryReadFile(file);
                // A file that does not parse into an entry is judged by its last write time
                // instead: it counts as expired when written at or before the retention cutoff.
                var expired = entry is null
                    ? File.GetLastWriteTimeUtc(file) <= cutoff
                    : GenerationHistoryRetention.IsExpired(entry, _options.RetentionDays);
                if (!expired) continue;
                File.Delete(file);
                removed++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Не удалось удалить файл кэша истории {File}.", file);
            }
        }
        if (removed > 0) _logger.LogInformation("Кэш истории: удалено файлов с истёкшим сроком — {Count}.", removed);
        return removed;
    }
}
