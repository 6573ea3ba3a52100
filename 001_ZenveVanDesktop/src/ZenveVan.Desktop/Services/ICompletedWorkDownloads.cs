/*
 * Cancellable asynchronous save from a source .docx path, returning a nullable string.
 */
namespace ZenveVan.Desktop.Services;

public interface ICompletedWorkDownloads
{
    Task<string?> SaveAsync(string sourceDocxPath, CancellationToken cancellationToken = default);
}
