namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Фоновая очистка локального кэша истории:
/// удаляет связанные файлы у записей старше настроенного cutoff,
/// оставляя метаданные записи.
/// </summary>
public interface IHistoryLocalCacheCleanup
{
    /// <summary>
    /// Synchronous and returns an int, so call it from the background path the summary describes.
    /// </summary>
    int CleanupExpiredFiles();
}
