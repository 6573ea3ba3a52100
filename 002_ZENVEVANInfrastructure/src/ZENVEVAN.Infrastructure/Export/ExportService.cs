/*
 * Handles export in three ways. One call routes finished text to the DOCX, PDF or Markdown writer
 * by format. Another writes plain text straight into a minimal DOCX with one paragraph per line. A
 * third packs an existing DOCX into a zip inside a fresh temp folder, and registers that folder
 * and zip with the temp file manager.
 */
using System.IO.Compression;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Security;

namespace ZENVEVAN.Infrastructure.Export;

public class ExportService : IExportService
{
    private readonly DocxExportService _docx;
    private readonly PdfExportService _pdf;
    private readonly MarkdownExportService _md;
    private readonly ITempFileManager _tempFileManager;

    public ExportService(DocxExportService docx, PdfExportService pdf, MarkdownExportService md, ITempFileManager tempFileManager)
    {
        _docx = docx;
        _pdf = pdf;
        _md = md;
        _tempFileManager = tempFileManager;
    }

    public Task ExportAsync(
        string path, ExportFormat format,
        Student student, Teacher teacher, WorkRequest request, string content,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Any format without a case finishes at once and writes nothing.
        return format switch
        {
            ExportFormat.Docx => _docx.ExportAsync(path, student, teacher, request, content, cancellationToken),
            ExportFormat.Pdf => _pdf.ExportAsync(path, student, teacher, request, content, cancellationToken),
            ExportFormat.Markdown => _md.ExportAsync(path, student, teacher, request, content, cancellationToken),
            _ => Task.CompletedTask
        };
    }

    public async Task ExportToDocxAsync(string content, string outputPath, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The token goes to Task.Run, so it only stops work that has not started yet; the Open XML
        // write itself runs synchronously on a pool thread.
        await Task.Run(() =>
        {
            using var document = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
            // CRLF is folded to LF before splitting, so each line becomes exactly one paragraph;
            // empty content still yields one empty paragraph.
            document.AddMainDocumentPart().Document = new Document(new Body(
                content.Replace("\r\n", "\n").Split('\n').Select(line => AcademicDocumentStyles.CreateBodyParagraph(line))));
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<string> ExportToZipAsync(
        string docxPath,
        Student student,
        Teacher teacher,
        WorkRequest request,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(docxPath)) throw new FileNotFoundException("Исходный DOCX-файл не найден.", docxPath);

        // A fresh GUID folder per call keeps two exports within the same minute from clashing over
        // an identical zip name.
        var exportDir = Path.Combine(Path.GetTempPath(), "ZENVEVAN", "zip", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(exportDir);
        _tempFileManager.RegisterTempDirectory(exportDir);

        // The name falls back to Unknown when the student or its name is null, and the raw name is
        // then sanitized with work.zip as the fallback.
        var rawName = $"Работа_{student?.FullName ?? "Unknown"}_{DateTime.Now:yyyyMMdd_HHmm}.zip";
        var zipName = SafeZipEntryName.Sanitize(rawName, "work.zip");
        var zipPath = Path.Combine(exportDir, zipName);
        using (var zip = System.IO.Compression.ZipFile.Open(zipPath, System.IO.Compression.ZipArchiveMode.Create))
        {
            // The archive holds a single entry named after the source file, sanitized with
            // work.docx as the fallback.
            var entryName = SafeZipEntryName.Sanitize(Path.GetFileName(docxPath), "work.docx");
            zip.CreateEntryFromFile(docxPath, entryName);
        }

        _tempFileManager.RegisterTempFile(zipPath);
        return zipPath;
    }
}
