/*
 * Splits an uploaded PDF, DOCX, plain-text or Markdown byte array into labelled text sections,
 * choosing the branch by file extension, and hands .xml to TeiSourceReader. Each branch limits
 * work before or while it expands content: input size, PDF page count, DOCX entry count and
 * declared uncompressed size, and the running size of extracted text. It reports failures as
 * InvalidDataException codes. Chunks then cuts one section into windows of about target
 * characters, preferring line or sentence ends and keeping the section's page and location.
 */
using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace ZENVEVAN.Infrastructure.FileParsing;

public sealed record SourceSection(int? PageNumber, string Location, string Text);
/// <summary>
/// In the branches here, only PDF sets PageNumber and PageCount, and UnreadablePages counts its
/// whitespace-only pages; DOCX and text return null and 0.
/// </summary>
public sealed record SourceExtraction(
    IReadOnlyList<SourceSection> Sections, int? PageCount, int UnreadablePages);

/// <summary>Чтение неизменяемого источника в разделы без отбрасывания текста.</summary>
public static class SourceDocumentReader
{
    public const int MaxFileBytes = 10 * 1024 * 1024;
    /// <summary>
    /// Limits expanded content: UTF-8 bytes of PDF page text, summed DOCX entry lengths, and
    /// characters per Open XML part.
    /// </summary>
    private const int MaxExpandedBytes = 64 * 1024 * 1024;

    public static SourceExtraction Read(byte[] bytes, string fileName, CancellationToken token)
    {
        if (bytes.Length == 0 || bytes.Length > MaxFileBytes)
            throw new InvalidDataException("source_size_invalid");
        using var input = new MemoryStream(bytes, writable: false);
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (extension == ".xml") return TeiSourceReader.Read(bytes, token);
        switch (extension)
        {
            case ".pdf":
                // A file that is only renamed to .pdf fails here with invalid_pdf before PdfPig
                // parses it.
                if (!bytes.AsSpan().StartsWith("%PDF-"u8))
                    throw new InvalidDataException("invalid_pdf");
                using (var document = PdfDocument.Open(input))
                {
                    if (document.NumberOfPages > 10_000)
                        throw new InvalidDataException("source_too_complex");
                    var sections = new List<SourceSection>();
                    int unreadable = 0;
                    long expandedBytes = 0;
                    foreach (var page in document.GetPages())
                    {
                        token.ThrowIfCancellationRequested();
                        var text = ContentOrderTextExtractor.GetText(page).Replace("\0", "");
                        // The byte count runs across pages, so the 64 MiB cap applies to the whole
                        // document.
                        expandedBytes += Encoding.UTF8.GetByteCount(text);
                        if (expandedBytes > MaxExpandedBytes)
                            throw new InvalidDataException("source_too_complex");
                        // Blank pages are counted but still added as sections, so page numbering
                        // has no gaps.
                        if (string.IsNullOrWhiteSpace(text)) unreadable++;
                        sections.Add(new(page.Number, $"Страница {page.Number}", text));
                    }
                    return new(sections, document.NumberOfPages, unreadable);
                }
            case ".docx":
                // The first pass reads only the uncompressed lengths declared in the zip and
                // rejects oversized archives before the Open XML SDK expands anything. Because
                // leaveOpen is true, input can be rewound and opened a second time.
                using (var archive = new ZipArchive(input, ZipArchiveMode.Read, true))
                {
                    long expanded = 0;
                    if (archive.Entries.Count > 4096)
                        throw new InvalidDataException("source_too_complex");
                    foreach (var entry in archive.Entries)
                    {
                        token.ThrowIfCancellationRequested();
                        expanded += entry.Length;
                        if (expanded > MaxExpandedBytes)
                            throw new InvalidDataException("source_too_complex");
                    }
                }
                input.Position = 0;
                using (var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument
                    .Open(input, false, new DocumentFormat.OpenXml.Packaging.OpenSettings {
                        MaxCharactersInPart = MaxExpandedBytes }))
                {
                    var body = document.MainDocumentPart?.Document?.Body
                        ?? throw new InvalidDataException("invalid_docx");
                    var sections = new List<SourceSection>();
                    var current = "Документ";
                    // Every top-level element is counted, including empty ones that produce no
                    // section, so a block number keeps its position in the document.
                    int blockNumber = 0;
                    foreach (var element in body.ChildElements)
                    {
                        token.ThrowIfCancellationRequested();
                        blockNumber++;
                        // A table becomes one line per row, with its cells joined by " | ".
                        var text = element is DocumentFormat.OpenXml.Wordprocessing.Table table
                            ? string.Join("\n", table.Elements<DocumentFormat.OpenXml.Wordprocessing.TableRow>()
                                .Select(row => string.Join(" | ", row.Elements<DocumentFormat.OpenXml.Wordprocessing.TableCell>()
                                    .Select(cell => cell.InnerText))))
                            : element.InnerText;
                        if (element is DocumentFormat.OpenXml.Wordprocessing.Paragraph paragraph)
                        {
                            var style = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                            // A paragraph whose style starts with Heading or Заголовок becomes the
                            // label for the blocks that follow, cut to 220 characters. The heading
                            // paragraph is also emitted under its own label.
                            if (style is not null && (style.StartsWith("Heading", StringComparison.OrdinalIgnoreCase)
                                || style.StartsWith("Заголовок", StringComparison.OrdinalIgnoreCase)))
                                current = text.Length > 220 ? text[..220] : text;
                        }
                        if (!string.IsNullOrWhiteSpace(text))
                            sections.Add(new(null, $"{current} · блок {blockNumber}",
                                text.Replace("\0", "")));
                    }
                    return new(sections, null, 0);
                }
            case ".txt" or ".md":
                // Strict UTF-8 decoding throws on invalid bytes, but a byte order mark can switch
                // the encoding.
                using (var reader = new StreamReader(input, new UTF8Encoding(false, true),
                    detectEncodingFromByteOrderMarks: true))
                {
                    var content = reader.ReadToEnd();
                    if (content.Contains('\0')) throw new InvalidDataException("invalid_text");
                    token.ThrowIfCancellationRequested();
                    // After CRLF is normalised, blocks split on a blank line and only empty pieces
                    // are dropped. For "a\n\n\nb" this gives "a" and "\nb".
                    return new(content.Replace("\r\n", "\n").Split("\n\n",
                        StringSplitOptions.RemoveEmptyEntries)
                        .Select((p, i) => new SourceSection(null, $"Раздел {i + 1}", p)).ToArray(), null, 0);
                }
            default: throw new InvalidDataException("source_format_unsupported");
        }
    }

    public static IEnumerable<SourceSection> Chunks(SourceSection section, int target = 1800,
        int overlap = 0)
    {
        // Arguments are checked here, when Chunks is called, because Split is a separate iterator
        // that runs only when enumerated.
        ArgumentNullException.ThrowIfNull(section);
        if (target is < 256 or > 8192) throw new ArgumentOutOfRangeException(nameof(target));
        if (overlap < 0 || overlap >= target / 2) throw new ArgumentOutOfRangeException(nameof(overlap));
        return Split();

        IEnumerable<SourceSection> Split()
        {
            var text = section.Text;
            int start = 0;
            while (start < text.Length)
            {
                int length = Math.Min(target, text.Length - start);
                if (start + length < text.Length)
                {
                    // The backward search stays inside the current window. With target 1800 at
                    // start 0, a '.' at 1500 reaches the 900 threshold and gives a 1501-character
                    // chunk, but a '.' at 600 is ignored and the chunk stays at 1800.
                    var boundary = text.LastIndexOfAny(new[] { '\n', '.', '!', '?' },
                        start + length - 1, length);
                    if (boundary >= start + target / 2) length = boundary - start + 1;
                    // Moves the cut back one character when it would separate a surrogate pair.
                    if (char.IsHighSurrogate(text[start + length - 1]) && char.IsLowSurrogate(text[start + length]))
                        length--;
                }
                var end = start + length;
                yield return section with { Text = text[start..(start + length)] };
                if (end == text.Length) break;
                // With overlap 200, a chunk ending at 1501 makes the next start 1301, moved
                // forward one if that lands inside a surrogate pair.
                var next = end - overlap;
                if (next > 0 && char.IsLowSurrogate(text[next]) && char.IsHighSurrogate(text[next - 1])) next++;
                // A window that does not advance raises an error instead of looping forever.
                if (next <= start) throw new InvalidDataException("source_chunking_no_progress");
                start = next;
            }
        }
    }
}
