/*
 * Packs a generated document and its attachments into a new ZIP file at outputPath, creating the
 * parent folder first. Entry names come from SafeZipEntryName.Sanitize applied to each file name,
 * with separate fallbacks for the document and for attachments.
 */
using System.IO.Compression;
using ZENVEVAN.Core.Security;

namespace ZENVEVAN.Core.Services;

public static class GenerationZipExporter
{
    public static void CreateArchive(string outputPath, string docxPath, IEnumerable<string> attachmentPaths)
    {
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("Путь к ZIP не указан.", nameof(outputPath));
        }

        var directory = Path.GetDirectoryName(outputPath);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Create mode requires a new file, so an existing file at outputPath makes this throw.
        using var archive = ZipFile.Open(outputPath, ZipArchiveMode.Create);
        if (!string.IsNullOrWhiteSpace(docxPath) && File.Exists(docxPath))
        {
            var docxEntryName = SafeZipEntryName.Sanitize(Path.GetFileName(docxPath), "work.docx");
            archive.CreateEntryFromFile(docxPath, docxEntryName);
        }

        // Missing attachments are skipped silently, as is a missing document, so the archive may
        // hold only some of the files or none.
        foreach (var attachmentPath in attachmentPaths.Where(File.Exists))
        {
            var entryName = SafeZipEntryName.Sanitize(Path.GetFileName(attachmentPath), "file");
            if (!string.IsNullOrWhiteSpace(entryName))
            {
                archive.CreateEntryFromFile(attachmentPath, entryName);
            }
        }
    }
}
