/*
 * Keeps the user's attachment paths in an observable collection for UI binding, together with
 * total and per-file size limits and the current total size.
 */
using System.Collections.ObjectModel;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Управляет вложениями пользователя.
/// </summary>
public interface IUserFileManager
{
    #region Коллекция и лимиты

    /// <summary>
    /// ObservableCollection raises change notifications, so bound views see additions and removals.
    /// </summary>
    ObservableCollection<string> Files { get; }
    long MaxTotalSizeBytes { get; }
    long MaxSingleFileSizeBytes { get; }
    long CurrentTotalSizeBytes { get; }
    #endregion

    #region Методы

    Task<int> AddFilesAsync(IEnumerable<string> filePaths,
        CancellationToken cancellationToken = default);
    void RemoveFile(string filePath);
    void Clear();
    Task<string?> ValidateFileAsync(string filePath,
        CancellationToken cancellationToken = default);
    #endregion
}
