/*
 * Checks a local file path, extracts its text through the injected parser and returns a result
 * with the full text and a shortened preview. The checks run in order: existence, supported
 * extension, a separate rejection of .doc, then parsing. Each failed check returns a Failed result
 * with a user-facing message; a NotSupportedException from the parser becomes one too, while other
 * exceptions propagate.
 */
using ZENVEVAN.Core.Documents;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Documents;

/// <inheritdoc />
public sealed class LocalDocumentAttachService : ILocalDocumentAttachService
{
    private readonly IFileParser _fileParser;

    public LocalDocumentAttachService(IFileParser fileParser)
    {
        _fileParser = fileParser;
    }

    /// <summary>
    /// File dialog filter made of description|patterns pairs: a documents group and an all-files
    /// group.
    /// </summary>
    public string OpenFileDialogFilter =>
        "Документы|*.docx;*.doc;*.pdf;*.txt;*.md;*.rtf|Все файлы|*.*";

    public async Task<LocalDocumentAttachResult> AttachFromPathAsync(
        string filePath,
        int previewCharacterLimit = DocumentAttachConstants.DefaultPreviewCharacterLimit,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return LocalDocumentAttachResult.Failed("Файл не найден.");
        }

        if (!DocumentAttachConstants.IsSupportedExtension(filePath))
        {
            var ext = Path.GetExtension(filePath);
            return LocalDocumentAttachResult.Failed($"Неподдерживаемый формат файла: {ext}");
        }

        // .doc gets its own message telling the user to resave the file as DOCX.
        if (Path.GetExtension(filePath).Equals(".doc", StringComparison.OrdinalIgnoreCase))
        {
            return LocalDocumentAttachResult.Failed(
                "Формат DOC не поддерживается. Откройте файл в Word и сохраните как DOCX.");
        }

        try
        {
            var content = await _fileParser.ParseFileAsync(filePath, cancellationToken).ConfigureAwait(false);
            // Whitespace-only text also counts as failed extraction.
            if (string.IsNullOrWhiteSpace(content))
            {
                return LocalDocumentAttachResult.Failed("Не удалось извлечь текст из файла. Попробуйте DOCX, PDF или TXT.");
            }

            var preview = BuildPreview(content, previewCharacterLimit);
            return LocalDocumentAttachResult.Ok(filePath, content, preview);
        }
        catch (NotSupportedException ex)
        {
            return LocalDocumentAttachResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Cuts longer text at the limit and appends an ellipsis, e.g. limit 5 on "abcdefgh" gives
    /// "abcde…"; a negative limit makes the range throw.
    /// </summary>
    private static string BuildPreview(string text, int limit)
    {
        if (text.Length <= limit)
        {
            return text;
        }

        return text[..limit] + "…";
    }
}
