/*
 * Registers temporary files and directories for later cleanup and is IAsyncDisposable.
 */
namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Управляет временными файлами и директориями.
/// </summary>
public interface ITempFileManager : IAsyncDisposable
{
    #region Регистрация

    void RegisterTempFile(string path);
    void RegisterTempDirectory(string path);
    #endregion

    #region Очистка

    /// <summary>
    /// Both cleanup methods return an int count.
    /// </summary>
    Task<int> CleanupAsync();
    Task<int> CleanupOldFilesAsync(TimeSpan olderThan);
    #endregion
}
