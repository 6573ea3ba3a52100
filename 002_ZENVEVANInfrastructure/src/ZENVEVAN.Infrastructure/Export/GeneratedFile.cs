/*
 * Checks generated DOCX, PDF and PPTX files and publishes files through a validated temporary
 * copy. PublishAsync writes to a uniquely named file beside the target, runs a validator on it,
 * and only then moves it over the destination. DOCX copies and byte writes use ReadDocxVolume as
 * that validator, which throws on an empty body or a body with no visible content and otherwise
 * returns the character counts. CountPdfPages and CountSlides also throw on files with no pages or
 * slides, or with broken slide links.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using UglyToad.PdfPig;

namespace ZENVEVAN.Infrastructure.Export;

public sealed record DocumentTextVolume(int WithSpaces, int WithoutSpaces);

public static class GeneratedFile
{
    /// <summary>
    /// 16 MiB characters per XML part is the limit the Open XML reader accepts before it rejects a
    /// part.
    /// </summary>
    private const long MaxXmlPartCharacters = 16L * 1024 * 1024;

    public static void ValidateDocx(string path) => ReadDocxVolume(path);

    public static DocumentTextVolume ReadDocxVolume(string path)
    {
        using var document = WordprocessingDocument.Open(path, false, new OpenSettings
        {
            MaxCharactersInPart = MaxXmlPartCharacters
        });
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null || !body.HasChildren)
            throw new InvalidDataException("The generated DOCX has no document body.");

        var withSpaces = 0;
        var withoutSpaces = 0;
        // Counts Unicode scalar values, so a surrogate pair counts once. For example, "a b" gives
        // 3 with spaces and 2 without.
        foreach (var text in body.Descendants<Text>())
        {
            foreach (var rune in text.Text.EnumerateRunes())
            {
                withSpaces++;
                if (!Rune.IsWhiteSpace(rune)) withoutSpaces++;
            }
        }
        // A body with only whitespace still passes if it holds a drawing or an Office Math
        // element.
        if (withoutSpaces == 0 &&
            !body.Descendants<DocumentFormat.OpenXml.Wordprocessing.Drawing>().Any() &&
            !body.Descendants<DocumentFormat.OpenXml.Math.OfficeMath>().Any())
            throw new InvalidDataException("The generated DOCX contains no visible content.");
        return new DocumentTextVolume(withSpaces, withoutSpaces);
    }

    public static Task CopyDocxAsync(string source, string destination, CancellationToken cancellationToken = default) =>
        PublishAsync(destination, async temporary =>
        {
            await using var input = File.OpenRead(source);
            await using var output = File.Create(temporary);
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }, ValidateDocx, cancellationToken);

    public static Task WriteDocxAsync(string destination, byte[] contents, CancellationToken cancellationToken = default) =>
        PublishAsync(destination, temporary => File.WriteAllBytesAsync(temporary, contents, cancellationToken),
            ValidateDocx, cancellationToken);

    public static int CountPdfPages(string path)
    {
        using var document = PdfDocument.Open(path);
        if (document.NumberOfPages == 0) throw new InvalidDataException("The generated PDF has no pages.");
        // Each page is loaded so that a damaged page throws here rather than only the page count
        // being read.
        for (var page = 1; page <= document.NumberOfPages; page++) _ = document.GetPage(page);
        return document.NumberOfPages;
    }

    public static int CountSlides(string path)
    {
        using var document = PresentationDocument.Open(path, false, new OpenSettings
        {
            MaxCharactersInPart = MaxXmlPartCharacters
        });
        return CountSlides(document);
    }

    public static int CountSlides(PresentationDocument document)
    {
        var presentationPart = document.PresentationPart;
        var slideIds = presentationPart?.Presentation?.SlideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>().ToArray();
        if (presentationPart is null || slideIds is null || slideIds.Length == 0)
            throw new InvalidDataException("The generated PPTX has no slides.");

        var relationships = new HashSet<string>(StringComparer.Ordinal);
        foreach (var slideId in slideIds)
        {
            var relationshipId = slideId.RelationshipId?.Value;
            // Every slide entry must have a non-empty relationship id that no earlier entry used
            // and that resolves to a slide part with a loaded Slide. Otherwise the whole file is
            // rejected.
            if (string.IsNullOrEmpty(relationshipId) || !relationships.Add(relationshipId) ||
                !presentationPart.TryGetPartById(relationshipId, out var part) ||
                part is not SlidePart { Slide: not null })
                throw new InvalidDataException("The generated PPTX has an invalid slide reference.");
        }
        return slideIds.Length;
    }

    internal static async Task PublishAsync(string path, Func<string, Task> write, Action<string> validate,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The temporary name sits in the target's own directory and keeps its extension, so the
        // final Move is a rename within one folder.
        var target = Path.GetFullPath(path);
        var temporary = Path.Combine(Path.GetDirectoryName(target)!,
            $".zalsalia-{Guid.NewGuid():N}{Path.GetExtension(target)}");
        // CreateNew fails if the name already exists, so this both reserves the temporary file and
        // makes sure this call owns it.
        using (File.Open(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
        try
        {
            await write(temporary).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Validation runs on a thread-pool thread. If it throws, the move is skipped and the
            // destination stays unchanged.
            await Task.Run(() => validate(temporary), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, target, true);
        }
        finally
        {
            // Once the move succeeds, the temporary file no longer exists and the delete does
            // nothing. After a failure it removes the partial file, and any IO or access error
            // from the delete is ignored.
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
