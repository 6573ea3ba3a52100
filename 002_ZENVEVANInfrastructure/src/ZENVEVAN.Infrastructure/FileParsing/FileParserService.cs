/*
 * Turns a file on disk into plain text, picking a reader by the file's lower-cased extension.
 * Plain text and Markdown are read directly, RTF goes through a hand-written control-word
 * stripper, DOCX is read paragraph by paragraph with the Open XML SDK, and PDF is read page by
 * page with PdfPig. Every branch caps the result at MaxCharactersPerFile characters and appends a
 * truncation notice when it cuts. ParseFile and ParseFileAsync share the same dispatch.
 * ValidateDocxStream is a separate static check of a DOCX package that always rewinds the stream
 * to where it started.
 */
using System.Threading.Tasks;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.FileParsing
{
    public class FileParserService : IFileParser
    {
        private const int MaxCharactersPerFile = 100_000;

        public string ParseFile(string filePath)
        {
            var extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            return extension switch
            {
                ".txt" or ".md" => ReadTextFileWithLimit(filePath),
                ".rtf" => TruncateIfNeeded(StripRtf(System.IO.File.ReadAllText(filePath))),
                ".docx" => ParseDocx(filePath),
                ".pdf" => ParsePdf(filePath),
                ".doc" => throw new NotSupportedException("Формат DOC не поддерживается. Откройте файл в Word и сохраните как DOCX."),
                _ => throw new NotSupportedException($"Формат {extension} не поддерживается")
            };
        }

        public async Task<string> ParseFileAsync(string filePath, CancellationToken cancellationToken = default)
        {
            // Cancellation is checked once, up front. DOCX and PDF then run synchronously on the
            // thread pool through Task.Run, whose token only stops the work from starting, so a
            // parse already under way runs to the end.
            cancellationToken.ThrowIfCancellationRequested();

            var extension = System.IO.Path.GetExtension(filePath).ToLowerInvariant();
            return extension switch
            {
                ".txt" or ".md" => await ReadTextFileWithLimitAsync(filePath, cancellationToken).ConfigureAwait(false),
                ".rtf" => await ParseRtfAsync(filePath, cancellationToken).ConfigureAwait(false),
                ".docx" => await Task.Run(() => ParseDocx(filePath), cancellationToken).ConfigureAwait(false),
                ".pdf" => await Task.Run(() => ParsePdf(filePath), cancellationToken).ConfigureAwait(false),
                ".doc" => throw new NotSupportedException("Формат DOC не поддерживается. Откройте файл в Word и сохраните как DOCX."),
                _ => throw new NotSupportedException($"Формат {extension} не поддерживается")
            };
        }

        /// <summary>
        /// Reads in 4096-char chunks, so the builder never holds more than the limit. When a chunk
        /// would cross the limit, only the remaining allowance is kept: after 24 full chunks
        /// (98,304 chars), a 25th would reach 102,400, so 1,696 chars are appended before the
        /// notice. A file of exactly 100,000 chars gets no notice because the test is strict.
        /// </summary>
        private string ReadTextFileWithLimit(string filePath)
        {
            var sb = new System.Text.StringBuilder(MaxCharactersPerFile);
            using var reader = new System.IO.StreamReader(filePath, System.Text.Encoding.UTF8);
            var buffer = new char[4096];
            var totalRead = 0;
            int read;
            while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                if (totalRead + read > MaxCharactersPerFile)
                {
                    var allowed = MaxCharactersPerFile - totalRead;
                    sb.Append(buffer, 0, allowed);
                    // The leading "\n" plus AppendLine put the notice on its own line with a
                    // trailing newline, which the async path does not add.
                    sb.AppendLine("\n[Текст был обрезан из-за ограничения длины.]");
                    break;
                }
                sb.Append(buffer, 0, read);
                totalRead += read;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Unlike the synchronous reader, this loads the whole file into memory and slices
        /// afterwards. FileShare.ReadWrite lets the file be opened while another process still has
        /// it open for writing.
        /// </summary>
        private async Task<string> ReadTextFileWithLimitAsync(string filePath, CancellationToken cancellationToken)
        {
            await using var stream = new System.IO.FileStream(
                filePath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite);
            using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
            var content = await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
            if (content.Length <= MaxCharactersPerFile)
                return content;

            return content[..MaxCharactersPerFile] + "\n[Текст был обрезан из-за ограничения длины.]";
        }

        /// <summary>
        /// Descendants also finds paragraphs nested inside tables, and each paragraph's InnerText
        /// becomes one line. If any link of the MainDocumentPart/Document/Body chain is missing,
        /// the joined text is empty and the same InvalidOperationException is thrown as for a
        /// whitespace-only document.
        /// </summary>
        private string ParseDocx(string path)
        {
            using var stream = new System.IO.FileStream(
                path,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite);
            using var doc = WordprocessingDocument.Open(stream, false);
            var text = string.Join(Environment.NewLine, doc.MainDocumentPart?.Document?.Body?.Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Select(p => p.InnerText) ?? []);
            if (string.IsNullOrWhiteSpace(text))
                throw new InvalidOperationException("DOCX не содержит извлекаемого текста.");
            return TruncateIfNeeded(text);
        }

        private string ParsePdf(string path)
        {
            using var stream = new System.IO.FileStream(
                path,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite);
            var parsingOptions = new ParsingOptions { UseLenientParsing = true };
            using var document = PdfDocument.Open(stream, parsingOptions);
            var text = new System.Text.StringBuilder();
            foreach (var page in document.GetPages())
            {
                // Whitespace-only pages are skipped, so blank pages add no empty lines.
                var pageText = ContentOrderTextExtractor.GetText(page);
                if (!string.IsNullOrWhiteSpace(pageText))
                    text.AppendLine(pageText);
            }

            // Every page is extracted before truncation, so a large PDF is parsed in full even
            // when only the first 100,000 characters are kept. A result with no text, such as a
            // scan without a text layer, throws instead of returning an empty string.
            var result = text.ToString().Trim();
            if (string.IsNullOrEmpty(result))
                throw new InvalidOperationException("PDF не содержит извлекаемого текста. Возможно, это скан без текстового слоя или защищённый файл.");

            return TruncateIfNeeded(result);
        }

        /// <summary>
        /// The length cap is applied after stripping, so it counts visible text rather than markup.
        /// </summary>
        private static async Task<string> ParseRtfAsync(string filePath, CancellationToken cancellationToken)
        {
            await using var stream = new System.IO.FileStream(
                filePath,
                System.IO.FileMode.Open,
                System.IO.FileAccess.Read,
                System.IO.FileShare.ReadWrite);
            using var reader = new System.IO.StreamReader(stream);
            return TruncateIfNeeded(StripRtf(await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false)));
        }

        private static string StripRtf(string rtf)
        {
            var sb = new System.Text.StringBuilder(rtf.Length);
            var groups = new System.Collections.Generic.Stack<bool>();
            var skip = false;
            var ucSkip = 1;
            var pending = 0;
            var codePage = 1252;
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            for (var i = 0; i < rtf.Length; i++)
            {
                var c = rtf[i];
                if (c == '{') { groups.Push(skip); continue; }
                if (c == '}') { skip = groups.Count > 0 && groups.Pop(); pending = 0; continue; }
                if (c == '\r' || c == '\n') continue;
                if (c != '\\' || i + 1 >= rtf.Length)
                {
                    if (pending > 0) pending--; else if (!skip) sb.Append(c);
                    continue;
                }
                c = rtf[++i];
                if (c == '\'' && i + 2 < rtf.Length)
                {
                    // If the two characters after the quote don't parse as hex, code stays 0; i +=
                    // 2 skips them either way.
                    int.TryParse(rtf.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber, null, out var code);
                    i += 2;
                    if (pending > 0) pending--; else if (!skip) sb.Append(System.Text.Encoding.GetEncoding(codePage).GetChars([(byte)code]));
                    continue;
                }
                // The letters form the word, and an optional '-' plus digits form the parameter,
                // which is 0 when absent. A single trailing space is a delimiter and is consumed;
                // otherwise i steps back so the loop's i++ lands on the next real character.
                if (char.IsAsciiLetter(c))
                {
                    var start = i;
                    while (i < rtf.Length && char.IsAsciiLetter(rtf[i])) i++;
                    var word = rtf[start..i];
                    var numStart = i;
                    if (i < rtf.Length && rtf[i] == '-') i++;
                    while (i < rtf.Length && char.IsAsciiDigit(rtf[i])) i++;
                    int.TryParse(rtf.AsSpan(numStart, i - numStart), out var param);
                    if (i >= rtf.Length || rtf[i] != ' ') i--;
                    switch (word)
                    {
                        case "par": case "line": if (!skip) sb.Append('\n'); break;
                        case "tab": if (!skip) sb.Append('\t'); break;
                        case "uc": ucSkip = param; break;
                        case "ansicpg": codePage = param; break;
                        case "u": if (!skip) sb.Append((char)(param < 0 ? param + 65536 : param)); pending = ucSkip; break;
                        case "fonttbl": case "colortbl": case "stylesheet": case "info": case "pict":
                        case "listtable": case "listoverridetable": case "rsidtbl": skip = true; break;
                    }
                    continue;
                }
                // Control symbols: \* marks the group as ignorable, \~ is a space,
                // backslash-newline is a paragraph break, and escaped backslashes or braces are
                // literal. Any other symbol is dropped.
                if (c == '*') skip = true;
                else if (c == '~') { if (!skip) sb.Append(' '); }
                else if (c == '\n' || c == '\r') { if (!skip) sb.Append('\n'); }
                else if (c is '\\' or '{' or '}') { if (pending > 0) pending--; else if (!skip) sb.Append(c); }
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Cuts at exactly MaxCharactersPerFile characters and then appends the notice, so a
        /// truncated result ends up slightly longer than the limit.
        /// </summary>
        private static string TruncateIfNeeded(string text)
        {
            if (text.Length <= MaxCharactersPerFile)
                return text;

            return text[..MaxCharactersPerFile] + "\n[Текст был обрезан из-за ограничения длины.]";
        }

        /// <summary>
        /// Проверяет, что поток — целый DOCX (ZIP с word/document.xml, без макросов и «zip-бомб»),
        /// и возвращает позицию потока в начало, чтобы вызывающий мог открыть документ.
        /// </summary>
        public static void ValidateDocxStream(System.IO.Stream stream, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(stream);
            if (!stream.CanRead || !stream.CanSeek)
                throw new System.IO.InvalidDataException("docx_stream_not_seekable");
            const int maxEntries = 10_000;
            const long maxUncompressed = 512L * 1024 * 1024;
            var start = stream.Position;
            try
            {
                using var zip = OpenZip(stream);
                if (zip.Entries.Count > maxEntries)
                    throw new System.IO.InvalidDataException("docx_too_many_parts");
                long total = 0;
                var hasDocument = false;
                var hasContentTypes = false;
                foreach (var entry in zip.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    total += entry.Length;
                    // An entry can also fail on its own, when it expands more than 200 times and
                    // exceeds 1 MiB uncompressed. For example, 300 MiB stored in 1 MiB gives a
                    // ratio of 300 and is rejected while the running total is still under 512 MiB.
                    // The ratio uses integer division, and entries with CompressedLength 0 skip
                    // the test.
                    if (total > maxUncompressed || (entry.CompressedLength > 0 && entry.Length / entry.CompressedLength > 200 && entry.Length > 1024 * 1024))
                        throw new System.IO.InvalidDataException("docx_too_large");
                    hasDocument |= entry.FullName.Equals("word/document.xml", StringComparison.OrdinalIgnoreCase);
                    hasContentTypes |= entry.FullName.Equals("[Content_Types].xml", StringComparison.OrdinalIgnoreCase);
                    if (entry.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase))
                        throw new System.IO.InvalidDataException("macro_document_not_supported");
                }
                if (!hasDocument || !hasContentTypes)
                    throw new System.IO.InvalidDataException("missing_document");
            }
            catch (System.IO.InvalidDataException) { throw; }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Other failures are wrapped as docx_invalid. InvalidDataException is rethrown as
                // is so the specific codes above survive, and cancellation passes through
                // unwrapped.
                throw new System.IO.InvalidDataException("docx_invalid", ex);
            }
            finally
            {
                // Runs on success and on failure alike, so the caller can reopen the stream from
                // its original position.
                stream.Position = start;
            }
        }

        /// <summary>
        /// Rewraps ZipArchive's own InvalidDataException under docx_invalid; the outer catch
        /// rethrows InvalidDataException unchanged, so without this the library's message would
        /// escape instead of the code.
        /// </summary>
        private static System.IO.Compression.ZipArchive OpenZip(System.IO.Stream stream)
        {
            try { return new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read, leaveOpen: true); }
            catch (System.IO.InvalidDataException ex) { throw new System.IO.InvalidDataException("docx_invalid", ex); }
        }

        public Task<string> ExtractTextAsync(string filePath, CancellationToken cancellationToken = default)
            => ParseFileAsync(filePath, cancellationToken);
    }
}
