/*
 * Upload limits: file count, total upload size and allowed extensions.
 */
namespace ZENVEVAN.Core.Models;

public class FileLimits
{
    /// <summary>
    /// Always reads 10, because the empty setter discards any assigned value.
    /// </summary>
    public int MaxFiles
    {
        get => 10;
        set { }
    }

    /// <summary>
    /// Alias of MaxTotalUploadBytes, whose default 10 * 1024 * 1024 is 10,485,760 bytes.
    /// </summary>
    public long MaxTotalSizeBytes
    {
        get => MaxTotalUploadBytes;
        set => MaxTotalUploadBytes = value;
    }

    public long MaxTotalUploadBytes { get; set; } = 10 * 1024 * 1024;

    public string[] AllowedExtensions { get; set; } = [".txt", ".md", ".pdf", ".docx", ".doc", ".rtf"];
}
