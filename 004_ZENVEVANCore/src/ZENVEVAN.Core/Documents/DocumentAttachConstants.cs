/*
 * Decides which file types attaching accepts and which it can extract text from, and supplies
 * dialog filters and user messages. Both checks return false for null or blank paths and compare
 * extensions ignoring case.
 */
using System;
using System.IO;
using System.Linq;

namespace ZENVEVAN.Core.Documents;

public static class DocumentAttachConstants
{
    public static readonly string[] SupportedExtensions = [".txt", ".md", ".pdf", ".docx", ".doc", ".rtf"];

    /// <summary>
    /// Same list without .doc: for a path ending in report.DOC, IsSupportedExtension returns true
    /// and IsParsableExtension returns false.
    /// </summary>
    public static readonly string[] ParsableExtensions = [".txt", ".md", ".pdf", ".docx", ".rtf"];

    public const string OpenFileDialogFilter =
        "Документы|*.docx;*.doc;*.pdf;*.txt;*.md;*.rtf|Все файлы|*.*";

    public const string OpenFileDialogFilterMultiselect =
        "Документы (*.docx;*.doc;*.pdf;*.txt;*.md;*.rtf)|*.docx;*.doc;*.pdf;*.txt;*.md;*.rtf|Все файлы (*.*)|*.*";

    public const int DefaultPreviewCharacterLimit = 2000;

    public const string EmptyTextMessage =
        "Не удалось извлечь текст из файла. Попробуйте DOCX, PDF или TXT.";

    public const string LegacyDocMessage =
        "Формат DOC не поддерживается. Откройте файл в Word и сохраните как DOCX.";

    public static bool IsSupportedExtension(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        // GetExtension keeps the leading dot, as the arrays do; a name without an extension gives
        // an empty string, which matches no entry.
        var extension = Path.GetExtension(filePath);
        return SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    public static bool IsParsableExtension(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return false;

        var extension = Path.GetExtension(filePath);
        return ParsableExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }
}
