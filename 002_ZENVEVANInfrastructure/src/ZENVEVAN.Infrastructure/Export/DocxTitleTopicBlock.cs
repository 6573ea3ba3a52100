/*
 * Fills in or strips the topic block on a generated Word title page. Each pass looks only at
 * paragraphs directly under the body, finds the one whose combined text contains the {THEME}
 * placeholder, and treats the paragraph just before it as its label. ApplyWorkInput uses the
 * profile for the request's work type either to turn the block into practice-type and
 * practice-base lines or to rename the label. Remove deletes the placeholder paragraph, and also
 * its label when the label text matches.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Export;

internal static class DocxTitleTopicBlock
{
    public static void ApplyWorkInput(WordprocessingDocument document, WorkRequest request)
    {
        // The paragraph list is copied before any edits, so a paragraph inserted below is not
        // visited again in the same loop.
        var profile = WorkInputProfile.For(request.WorkType);
        var paragraphs = document.MainDocumentPart?.Document?.Body?.Elements<Paragraph>().ToList();
        if (paragraphs is null) return;
        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index];
            if (!TextOf(paragraph).Contains("{THEME}", StringComparison.Ordinal)) continue;
            var label = index > 0 ? paragraphs[index - 1] : null;
            if (profile.ShowPracticeFields)
            {
                // The label is renamed only when it still holds the template's "на тему:" text;
                // labels that differ are left as they are.
                if (label is not null && TextOf(label).Trim().Equals("на тему:", StringComparison.OrdinalIgnoreCase))
                    SetText(label, "Вид практики:");
                SetText(paragraph, request.PracticeKind);
                // A deep clone keeps the placeholder's paragraph and run formatting for the new
                // "База практики" line.
                var location = (Paragraph)paragraph.CloneNode(true);
                SetText(location, "База практики: " + request.PracticeOrganization);
                paragraph.InsertAfterSelf(location);
            }
            else if (profile.MainFieldLabel != "Тема" && label is not null &&
                     TextOf(label).Trim().Equals("на тему:", StringComparison.OrdinalIgnoreCase))
            {
                SetText(label, profile.MainFieldLabel + ":");
            }
        }
    }

    /// <summary>
    /// Writes the whole value into the first Text element and removes the rest, so the first run's
    /// formatting carries the new text. A paragraph with no text gets a plain new run.
    /// </summary>
    private static void SetText(Paragraph paragraph, string value)
    {
        var texts = paragraph.Descendants<Text>().ToList();
        if (texts.Count == 0)
        {
            paragraph.AppendChild(new Run(new Text(value)));
            return;
        }
        texts[0].Text = value;
        foreach (var extra in texts.Skip(1)) extra.Remove();
    }

    /// <summary>
    /// Only a preceding label of "на тему:" or "Вариант (тема):" is deleted along with the
    /// placeholder; any other preceding paragraph stays.
    /// </summary>
    public static void Remove(WordprocessingDocument document)
    {
        var body = document.MainDocumentPart?.Document?.Body;
        if (body is null) return;

        var paragraphs = body.Elements<Paragraph>().ToList();
        for (var index = 0; index < paragraphs.Count; index++)
        {
            var paragraph = paragraphs[index];
            if (!TextOf(paragraph).Contains("{THEME}", StringComparison.Ordinal)) continue;
            if (index > 0)
            {
                var label = paragraphs[index - 1];
                if (string.Equals(TextOf(label).Trim(), "на тему:", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(TextOf(label).Trim(), "Вариант (тема):", StringComparison.OrdinalIgnoreCase))
                    label.Remove();
            }
            paragraph.Remove();
        }
    }

    /// <summary>
    /// Word may split "{THEME}" across several runs, so the texts are joined before searching.
    /// </summary>
    private static string TextOf(Paragraph paragraph) => string.Concat(paragraph.Descendants<Text>().Select(text => text.Text));
}
