/*
 * Replaces literal placeholder keys with their values in a Word document's main body and in its
 * headers and footers. Apply walks each part, ReplaceInPart takes a snapshot of the part's
 * paragraphs, and ReplaceInParagraph joins a paragraph's Text elements, runs every replacement
 * over that joined string and writes the result back. Because the text is joined first, a key
 * split across several runs still matches.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZENVEVAN.Infrastructure.Export;

/// <summary>
/// Substitutes <c>{{PLACEHOLDER}}</c> tokens in a template copy before export.
/// Rebuilds each paragraph's text across its <c>Text</c> elements so a
/// placeholder that Word split across runs is still replaced.
/// </summary>
internal static class DocxPlaceholderReplacer
{
    public static void Apply(
        WordprocessingDocument document,
        IReadOnlyDictionary<string, string> placeholders)
    {
        if (document.MainDocumentPart?.Document?.Body is null)
        {
            return;
        }

        ReplaceInPart(document.MainDocumentPart.Document.Body, placeholders);

        foreach (HeaderPart header in document.MainDocumentPart.HeaderParts)
        {
            if (header.Header is not null)
            {
                ReplaceInPart(header.Header, placeholders);
            }
        }

        foreach (FooterPart footer in document.MainDocumentPart.FooterParts)
        {
            if (footer.Footer is not null)
            {
                ReplaceInPart(footer.Footer, placeholders);
            }
        }
    }

    private static void ReplaceInPart(
        OpenXmlElement root,
        IReadOnlyDictionary<string, string> placeholders)
    {
        // Takes the paragraphs into a list before any text is rewritten.
        foreach (Paragraph paragraph in root.Descendants<Paragraph>().ToList())
        {
            ReplaceInParagraph(paragraph, placeholders);
        }
    }

    private static void ReplaceInParagraph(
        Paragraph paragraph,
        IReadOnlyDictionary<string, string> placeholders)
    {
        List<Text> texts = paragraph.Descendants<Text>().ToList();
        if (texts.Count == 0)
        {
            return;
        }

        string combined = string.Concat(texts.Select(t => t.Text));
        string replaced = combined;

        foreach ((string placeholder, string value) in placeholders)
        {
            // Replacements run in dictionary order, and each one sees the output of the ones
            // before it. A null value becomes an empty string.
            replaced = replaced.Replace(placeholder, value ?? string.Empty, StringComparison.Ordinal);
        }

        // Leaves paragraphs with no match exactly as they were, runs included.
        if (string.Equals(combined, replaced, StringComparison.Ordinal))
        {
            return;
        }

        // Preserve paragraph properties; collapse runs into the first one.
        if (texts[0].Parent is not Run)
        {
            paragraph.AppendChild(new Run());
        }

        // Example: "{{" and "NAME}}" with the value "Ann" become "Ann" and "". Only the first
        // run's formatting remains.
        texts[0].Text = replaced;
        for (int i = 1; i < texts.Count; i++)
        {
            texts[i].Text = string.Empty;
        }
    }
}
