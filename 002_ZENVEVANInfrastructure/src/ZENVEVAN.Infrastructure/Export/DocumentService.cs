/*
 * Produces the final academic .docx by filling a university title-page template and appending the
 * generated text as styled content. GenerateDocx derives the settings and formatting profile from
 * the request, copies the template over path, then opens the copy to set or remove the topic block
 * and replace placeholders. It then drops the template's trailing section properties and appends a
 * title section break. Next it walks the normalized lines, emitting markdown tables as Word
 * tables, rebuilding the table of contents, and styling every other line by its classified kind.
 * Last, it attaches the body's final section properties to the last appended block.
 */
using System.Collections.Generic;
using ZENVEVAN.Core.Formatting;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Core.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZENVEVAN.Infrastructure.Export;

public class DocumentService : IDocumentGenerator
{
    /// <summary>
    /// Supplies the document context: which template file to use and the placeholder values to
    /// substitute.
    /// </summary>
    private readonly ITitlePageService _titlePageService;

    public DocumentService(ITitlePageService titlePageService)
    {
        _titlePageService = titlePageService;
    }

    public void GenerateDocx(string path, Student student, Teacher teacher, WorkRequest request, string content)
    {
        var universitySettings = UniversityTitlePageSettings.FromWorkRequest(request);
        var formattingProfile = DocumentFormattingProfile.FromUniversitySettings(universitySettings);
        var context = _titlePageService.CreateDocumentContext(student, teacher, request, universitySettings);

        // The template is looked up under a Resources folder beside the running application, so it
        // must be deployed with the binaries.
        var templatePath = Path.Combine(AppContext.BaseDirectory, "Resources", context.Template.ResourceFileName);

        if (!File.Exists(templatePath))
        {
            // Thrown before anything is written, so no partial output file is left behind in this
            // case.
            throw new FileNotFoundException(
                $"Шаблон титульного листа {context.Template.ResourceFileName} не найден.",
                templatePath);
        }

        var directory = Path.GetDirectoryName(path);

        // A bare file name has no directory part, so nothing is created and the file goes to the
        // current directory.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        // Any existing file at path is replaced; all later edits work on this copy, never on the
        // template.
        File.Copy(templatePath, path, overwrite: true);

        using (var document = WordprocessingDocument.Open(path, true))
        {
            if (request.IncludeTopicOnTitlePage)
                DocxTitleTopicBlock.ApplyWorkInput(document, request);
            else
                DocxTitleTopicBlock.Remove(document);
            DocxPlaceholderReplacer.Apply(document, context.Placeholders);
            DocxSectionSetup.EnableUpdateFieldsOnOpen(document);

            var mainPart = document.MainDocumentPart!;
            var body = mainPart.Document.Body!;
            // Only the last body-level SectionProperties is removed. New final section properties
            // are attached after the content, so the content rather than the template sets the
            // final section.
            var lastSectionProperties = body.Elements<SectionProperties>().LastOrDefault();
            lastSectionProperties?.Remove();

            body.AppendChild(DocxSectionSetup.CreateTitleSectionBreakParagraph());

            // lineContext carries enumeration state from one line to the next, so lines must be
            // classified in document order.
            var lines = NormalizeContentLines(AcademicTextSanitizer.Clean(content)).ToList();
            var lineContext = new AcademicLineClassificationContext();
            // After a contents heading, lines are dropped until a heading-kind line appears, so a
            // written-out contents list never reaches the output.
            var inTocSkipBlock = false;
            // Stays true until the first block is emitted, so the first heading gets no page break
            // right after the title section break.
            var suppressLeadingBreak = true;
            // Tracks the last appended element, which later receives the final section properties.
            OpenXmlElement? lastBlock = null;

            for (var index = 0; index < lines.Count; index++)
            {
                var line = lines[index];
                // The whole line is dropped, including any text that shares the line with the
                // break marker.
                if (DocxContentLineClassifier.ContainsExplicitPageBreak(line))
                    continue;
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                if (MarkdownTableParser.TryParseBlock(lines, index, out var table, out var nextIndex))
                {
                    body.AppendChild(DocxTableBuilder.CreateTable(table));
                    var spacer = DocxTableBuilder.CreateTableSpacingParagraph();
                    body.AppendChild(spacer);
                    lastBlock = spacer;
                    suppressLeadingBreak = false;
                    index = nextIndex - 1;
                    continue;
                }

                if (inTocSkipBlock)
                {
                    var pendingKind = GostDocumentFormatting.Classify(line, lineContext);
                    if (pendingKind is AcademicLineKind.StructuralHeading
                        or AcademicLineKind.SectionHeading
                        or AcademicLineKind.SubsectionHeading)
                        inTocSkipBlock = false;
                    else
                        continue;
                }

                if (DocxContentLineClassifier.IsTableOfContentsHeading(line))
                {
                    if (!suppressLeadingBreak)
                        body.AppendChild(AcademicDocumentStyles.CreatePageBreakParagraph());

                    // The heading text is always the fixed upper-case form, whatever casing the
                    // source line used.
                    var tocTitle = AcademicDocumentStyles.CreateStructuralHeadingParagraph("СОДЕРЖАНИЕ", formattingProfile);
                    body.AppendChild(tocTitle);
                    // Only a Word field is inserted here; the skipped source lines are never
                    // turned into contents entries.
                    if (formattingProfile.InsertWordTableOfContents)
                        body.AppendChild(DocxFieldBuilder.CreateTableOfContentsParagraph());

                    lastBlock = tocTitle;
                    inTocSkipBlock = true;
                    suppressLeadingBreak = false;
                    continue;
                }

                // Entry-like lines are also dropped when they appear outside a contents block.
                if (DocxContentLineClassifier.IsTocEntryLine(line))
                    continue;

                var kind = GostDocumentFormatting.Classify(line, lineContext);
                var displayText = GostDocumentFormatting.NormalizeDisplayText(line, kind, formattingProfile);

                if (GostDocumentFormatting.RequiresPageBreakBefore(kind) && !suppressLeadingBreak)
                    body.AppendChild(AcademicDocumentStyles.CreatePageBreakParagraph());

                var paragraph = kind switch
                {
                    AcademicLineKind.StructuralHeading => AcademicDocumentStyles.CreateStructuralHeadingParagraph(displayText, formattingProfile),
                    AcademicLineKind.SectionHeading => AcademicDocumentStyles.CreateSectionHeadingParagraph(displayText, formattingProfile),
                    AcademicLineKind.SubsectionHeading => AcademicDocumentStyles.CreateSubsectionHeadingParagraph(displayText, formattingProfile),
                    AcademicLineKind.AppendixDesignation => AcademicDocumentStyles.CreateAppendixDesignationParagraph(displayText, formattingProfile),
                    AcademicLineKind.AppendixTitle => AcademicDocumentStyles.CreateAppendixTitleParagraph(displayText, formattingProfile),
                    AcademicLineKind.BibliographyEntry => AcademicDocumentStyles.CreateBibliographyEntryParagraph(displayText, formattingProfile),
                    AcademicLineKind.ListItem => AcademicDocumentStyles.CreateListItemParagraph(displayText, formattingProfile),
                    AcademicLineKind.FigureCaption or AcademicLineKind.TableCaption
                        => AcademicDocumentStyles.CreateCaptionParagraph(displayText, false),
                    AcademicLineKind.FigurePlaceholder => AcademicDocumentStyles.CreateFigurePlaceholderParagraph(displayText),
                    AcademicLineKind.TableNote => AcademicDocumentStyles.CreateCaptionParagraph(displayText, tableNote: true),
                    _ => AcademicDocumentStyles.CreateBodyParagraph(displayText, formattingProfile)
                };

                body.AppendChild(paragraph);
                lastBlock = paragraph;

                // The context is updated only after the paragraph is built, so Classify saw the
                // state from the preceding lines.
                GostDocumentFormatting.UpdateEnumerationContext(line, kind, lineContext);
                suppressLeadingBreak = false;
            }

            // When the last block is a paragraph, the section properties go into its paragraph
            // properties. Any other element gets a new paragraph to carry them. If nothing was
            // emitted, none are added.
            if (lastBlock is Paragraph lastParagraph)
            {
                lastParagraph.ParagraphProperties ??= new ParagraphProperties();
                lastParagraph.ParagraphProperties.Append(DocxSectionSetup.CreateFinalBodySectionProperties(mainPart, formattingProfile));
            }
            else if (lastBlock is not null)
            {
                body.AppendChild(new Paragraph(DocxSectionSetup.CreateFinalBodySectionProperties(mainPart, formattingProfile)));
            }

            mainPart.Document.Save();
        }
    }

    /// <summary>
    /// Trims every line and collapses each run of blank lines into one empty string. For example,
    /// "a\r\n\r\n\r\nb" yields "a", "", "b".
    /// </summary>
    private static IEnumerable<string> NormalizeContentLines(string cleanContent)
    {
        var parts = cleanContent.Replace("\r\n", "\n").Split('\n');
        var previousEmpty = false;

        foreach (var rawPart in parts)
        {
            var part = rawPart.Trim();

            if (string.IsNullOrWhiteSpace(part))
            {
                if (!previousEmpty)
                {
                    previousEmpty = true;
                    yield return string.Empty;
                }

                continue;
            }

            previousEmpty = false;
            yield return part;
        }
    }
}
