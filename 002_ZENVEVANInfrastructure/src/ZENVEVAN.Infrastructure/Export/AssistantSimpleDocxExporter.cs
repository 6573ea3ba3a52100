/*
 * Builds a plain Word document from a title and a list of sections. ExportAsync checks
 * cancellation and then runs the synchronous Export on the thread pool. Export creates the file at
 * path and writes a bold title and an empty spacer paragraph. For each section it then writes a
 * heading, one paragraph per non-blank text line, bullet lines and a closing spacer. The three
 * Create helpers differ only in run formatting, indentation and spacing after the paragraph.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZENVEVAN.Infrastructure.Export;

public static class AssistantSimpleDocxExporter
{
    public static Task ExportAsync(
        string path,
        string title,
        IReadOnlyList<AssistantReportSection> sections,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The token only stops the task if it is cancelled before the delegate starts; Export
        // itself never checks it, so a running export finishes.
        return Task.Run(() => Export(path, title, sections), cancellationToken);
    }

    private static void Export(
        string path,
        string title,
        IReadOnlyList<AssistantReportSection> sections)
    {
        using var document = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = document.AddMainDocumentPart();
        main.Document = new Document(new Body());

        // The body was created just above, so the null-forgiving operator cannot hide a missing
        // body here.
        var body = main.Document.Body!;

        // Font sizes are in half-points, so 28 gives a 14 pt title and 22 gives 11 pt section
        // headings.
        body.Append(CreateHeading(title, fontSizeHalfPoints: 28));
        body.Append(new Paragraph(new Run(new Text(string.Empty))));

        foreach (var section in sections)
        {
            // A section is skipped only when all three parts are empty; a section holding only
            // blank bullets still gets its trailing spacer.
            if (string.IsNullOrWhiteSpace(section.Heading)
                && string.IsNullOrWhiteSpace(section.Paragraph)
                && (section.Bullets is null || section.Bullets.Count == 0))
                continue;

            if (!string.IsNullOrWhiteSpace(section.Heading))
                body.Append(CreateHeading(section.Heading, fontSizeHalfPoints: 22));

            if (!string.IsNullOrWhiteSpace(section.Paragraph))
            {
                // TrimEntries also strips a trailing '\r', so "A\r\n\r\nB" yields just "A" and "B"
                // as two paragraphs.
                foreach (var line in section.Paragraph.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    body.Append(CreateBodyParagraph(line));
            }

            if (section.Bullets is not null)
            {
                foreach (var bullet in section.Bullets)
                {
                    if (string.IsNullOrWhiteSpace(bullet)) continue;
                    body.Append(CreateBulletParagraph(bullet));
                }
            }

            body.Append(new Paragraph(new Run(new Text(string.Empty))));
        }

        main.Document.Save();
    }

    /// <summary>
    /// Spacing After is in twentieths of a point: 120 is 6 pt here, 80 is 4 pt and 60 is 3 pt in
    /// the helpers below.
    /// </summary>
    private static Paragraph CreateHeading(string text, int fontSizeHalfPoints) =>
        new(
            new ParagraphProperties(
                new SpacingBetweenLines { After = "120" }),
            new Run(
                new RunProperties(
                    new Bold(),
                    new FontSize { Val = fontSizeHalfPoints.ToString() }),
                new Text(text) { Space = SpaceProcessingModeValues.Preserve }));

    private static Paragraph CreateBodyParagraph(string text) =>
        new(
            new ParagraphProperties(
                new SpacingBetweenLines { After = "80" }),
            new Run(
                new Text(text) { Space = SpaceProcessingModeValues.Preserve }));

    private static Paragraph CreateBulletParagraph(string text) =>
        new(
            new ParagraphProperties(
                new Indentation { Left = "720", Hanging = "360" },
                new SpacingBetweenLines { After = "60" }),
            new Run(
                new Text("• " + text) { Space = SpaceProcessingModeValues.Preserve }));
}
