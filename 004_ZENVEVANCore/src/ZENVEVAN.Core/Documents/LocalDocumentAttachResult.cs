/*
 * Describes the outcome of attaching one local file, built by two factories: Failed sets only the
 * message, and Ok fills the path, both texts and CharCount. Init-only properties keep a result
 * unchanged after creation.
 */
namespace ZENVEVAN.Core.Documents;

/// <summary>Результат прикрепления локального файла к сообщению ассистента.</summary>
public sealed class LocalDocumentAttachResult
{
    public bool Success { get; init; }

    public string? FilePath { get; init; }

    public string PlainText { get; init; } = string.Empty;

    public string PreviewText { get; init; } = string.Empty;

    public int CharCount { get; init; }

    public string? UserMessage { get; init; }

    public static LocalDocumentAttachResult Failed(string userMessage) =>
        new() { Success = false, UserMessage = userMessage };

    /// <summary>
    /// CharCount comes from plainText, so a 5000-character file shown with a 2000-character preview
    /// reports 5000.
    /// </summary>
    public static LocalDocumentAttachResult Ok(
        string filePath,
        string plainText,
        string previewText) =>
        new()
        {
            Success = true,
            FilePath = filePath,
            PlainText = plainText,
            PreviewText = previewText,
            CharCount = plainText.Length
        };
}
