/*
 * Builds the Word (OpenXML) elements for an academic-style document: an A4 section with margins
 * from the profile, plus heading, body, caption, table-cell, figure-placeholder and page-break
 * paragraphs. All text runs come from CreateRun, so they share one font, one size and black
 * colour. The paragraph factories differ only in spacing, alignment, indentation and weight. The
 * profile-based factories read DocumentFormattingProfile flags and pass them to the private
 * heading or body builders. IsSectionHeading asks GostDocumentFormatting.Classify whether a plain
 * line is a heading.
 */
using ZENVEVAN.Core.Formatting;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZENVEVAN.Infrastructure.Export;

internal static class AcademicDocumentStyles
{
    public const string FontName = "Times New Roman";
    /// <summary>
    /// Font size is in half-points, so 28 gives 14 pt, set for both regular and complex-script
    /// text.
    /// </summary>
    public const string FontSizeHalfPoints = "28";
    /// <summary>
    /// With the Auto line rule this value is in 240ths of a line, so 360 gives 1.5 line spacing.
    /// </summary>
    public const string LineSpacing = "360";
    /// <summary>
    /// 709 twips / 1440 per inch × 2.54 ≈ 1.25 cm first-line indent.
    /// </summary>
    public const string FirstLineIndentTwips = "709";

    /// <summary>
    /// 11906 × 16838 twips is A4 portrait. Top and bottom share one vertical value, cast to int
    /// because the schema types those two as signed. Left and right are assigned directly.
    /// </summary>
    public static SectionProperties CreateBodySectionProperties(DocumentFormattingProfile profile) =>
        new(
            new PageSize
            {
                Width = 11906U,
                Height = 16838U
            },
            new PageMargin
            {
                Left = profile.MarginLeftTwips,
                Right = profile.MarginRightTwips,
                Top = (int)profile.MarginVerticalTwips,
                Bottom = (int)profile.MarginVerticalTwips,
                Header = 708U,
                Footer = 708U,
                Gutter = 0U
            });

    public static Paragraph CreateStructuralHeadingParagraph(string text, DocumentFormattingProfile profile) =>
        CreateHeadingParagraph(
            text,
            center: true,
            firstLineIndent: false,
            bold: profile.UseBoldStructuralHeadings);

    /// <summary>
    /// When profile.IsWelreRio is set, the heading is centered with no indent. Otherwise it is
    /// left-aligned with the first-line indent. Bold follows UseBoldSectionHeadings either way.
    /// </summary>
    public static Paragraph CreateSectionHeadingParagraph(string text, DocumentFormattingProfile profile) =>
        CreateHeadingParagraph(
            text,
            center: profile.IsWelreRio,
            firstLineIndent: !profile.IsWelreRio,
            bold: profile.UseBoldSectionHeadings);

    /// <summary>
    /// justify: true only takes effect because center is false. The result is a fully justified,
    /// indented heading that reuses the section-heading bold flag.
    /// </summary>
    public static Paragraph CreateSubsectionHeadingParagraph(string text, DocumentFormattingProfile profile) =>
        CreateHeadingParagraph(
            text,
            center: false,
            firstLineIndent: true,
            bold: profile.UseBoldSectionHeadings,
            justify: true);

    /// <summary>
    /// Bold, left-aligned and unindented. Unlike the profile-based factories, which always leave
    /// outline level 0, this overload lets the caller set the level.
    /// </summary>
    public static Paragraph CreateHeadingParagraph(string text, int outlineLevel = 0)
    {
        return CreateHeadingParagraph(text, center: false, firstLineIndent: false, bold: true, outlineLevel: outlineLevel);
    }

    /// <summary>
    /// "1.2 Methods" gives 1, while "Introduction" (no leading digit) and "2024" (no dot) give 0. A
    /// numbered line of 100 or more trimmed characters also gives 0.
    /// </summary>
    public static int GetHeadingOutlineLevel(string text)
    {
        string trimmed = text.Trim();
        return trimmed.Length > 0 && trimmed.Length < 100 && char.IsDigit(trimmed[0]) && trimmed.Contains('.') ? 1 : 0;
    }

    public static Paragraph CreateBodyParagraph(string text, bool firstLineIndent = true) =>
        CreateBodyParagraph(text, firstLineIndent, justify: true);

    /// <summary>
    /// A null firstLineIndent defers to profile.UseBodyFirstLineIndent, and an explicit value
    /// overrides it. The text is always justified.
    /// </summary>
    public static Paragraph CreateBodyParagraph(
        string text,
        DocumentFormattingProfile profile,
        bool? firstLineIndent = null) =>
        CreateBodyParagraph(text, firstLineIndent ?? profile.UseBodyFirstLineIndent, justify: true);

    public static Paragraph CreatePageBreakParagraph() =>
        new(new Run(new Break { Type = BreakValues.Page }));

    /// <summary>
    /// Continuation labels reuse the caption layout: left-aligned, unindented, with 120 twips
    /// after.
    /// </summary>
    public static Paragraph CreateTableContinuationParagraph(string text) =>
        CreateCaptionParagraph(text, centered: false);

    /// <summary>
    /// Header cells are centered and bold, and data cells are left-aligned. 60 twips (3 pt) above
    /// and below keeps rows compact.
    /// </summary>
    public static Paragraph CreateTableCellParagraph(string text, bool isHeader) =>
        new(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Line = LineSpacing,
                    LineRule = LineSpacingRuleValues.Auto,
                    Before = "60",
                    After = "60"
                },
                new Justification
                {
                    Val = isHeader
                        ? JustificationValues.Center
                        : JustificationValues.Left
                },
                new Indentation { FirstLine = "0" }),
            CreateRun(text, bold: isHeader));

    // tableNote: примечание под таблицей — слева, с отступом после, отделяющим его от текста.
    public static Paragraph CreateCaptionParagraph(string text, bool centered = false, bool tableNote = false) =>
        new(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Line = LineSpacing,
                    LineRule = LineSpacingRuleValues.Auto,
                    After = tableNote ? "240" : "120"
                },
                new Justification
                {
                    Val = centered
                        ? JustificationValues.Center
                        : JustificationValues.Left
                },
                new Indentation { FirstLine = "0" }),
            CreateRun(text));

    /// <summary>
    /// Passing true means the profile has no effect on the result, which is an indented, justified
    /// body paragraph.
    /// </summary>
    public static Paragraph CreateBibliographyEntryParagraph(string text, DocumentFormattingProfile profile) =>
        CreateBodyParagraph(text, profile, firstLineIndent: true);

    public static Paragraph CreateListItemParagraph(string text, DocumentFormattingProfile profile) =>
        CreateBodyParagraph(text, profile, firstLineIndent: true);

    /// <summary>
    /// Centered italic text with 120 twips before and 60 after.
    /// </summary>
    public static Paragraph CreateFigurePlaceholderParagraph(string text) =>
        new(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Line = LineSpacing,
                    LineRule = LineSpacingRuleValues.Auto,
                    Before = "120",
                    After = "60"
                },
                new Justification { Val = JustificationValues.Center },
                new Indentation { FirstLine = "0" }),
            CreateRun(text, italic: true));

    /// <summary>
    /// Uses the same formatting as the appendix title: centered, unindented, bold per
    /// UseBoldSectionHeadings.
    /// </summary>
    public static Paragraph CreateAppendixDesignationParagraph(string text, DocumentFormattingProfile profile) =>
        CreateHeadingParagraph(
            text,
            center: true,
            firstLineIndent: false,
            bold: profile.UseBoldSectionHeadings);

    public static Paragraph CreateAppendixTitleParagraph(string text, DocumentFormattingProfile profile) =>
        CreateHeadingParagraph(
            text,
            center: true,
            firstLineIndent: false,
            bold: profile.UseBoldSectionHeadings);

    private static Paragraph CreateHeadingParagraph(
        string text,
        bool center,
        bool firstLineIndent,
        bool bold,
        bool justify = false,
        int outlineLevel = 0)
    {
        // Center takes precedence over justify: with both true the heading is centered, and with
        // neither it is left-aligned.
        JustificationValues justification = center
            ? JustificationValues.Center
            : justify
                ? JustificationValues.Both
                : JustificationValues.Left;

        // 240 twips before and 120 after give 12 pt and 6 pt. The outline level is always written,
        // and Word shows level 0 as its top level.
        ParagraphProperties paragraphProperties = new(
            new SpacingBetweenLines
            {
                Line = LineSpacing,
                LineRule = LineSpacingRuleValues.Auto,
                Before = "240",
                After = "120"
            },
            new Justification { Val = justification },
            new OutlineLevel { Val = outlineLevel });

        if (firstLineIndent)
        {
            // Indentation is inserted ahead of Justification rather than appended, because the
            // WordprocessingML schema requires ind to precede jc inside paragraph properties.
            paragraphProperties.InsertBefore(
                new Indentation { FirstLine = FirstLineIndentTwips },
                paragraphProperties.GetFirstChild<Justification>());
        }

        return new Paragraph(
            paragraphProperties,
            CreateRun(text, bold: bold));
    }

    private static Paragraph CreateHangingIndentParagraph(string text, bool justify) =>
        new(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Line = LineSpacing,
                    LineRule = LineSpacingRuleValues.Auto,
                    After = "120"
                },
                new Justification
                {
                    Val = justify
                        ? JustificationValues.Both
                        : JustificationValues.Left
                },
                new Indentation
                {
                    Hanging = FirstLineIndentTwips,
                    FirstLine = "0"
                }),
            CreateRun(text));

    /// <summary>
    /// Both public overloads leave bold false and justify true.
    /// </summary>
    private static Paragraph CreateBodyParagraph(string text, bool firstLineIndent, bool justify, bool bold = false)
    {
        Paragraph paragraph = new(
            new ParagraphProperties(
                new SpacingBetweenLines
                {
                    Line = LineSpacing,
                    LineRule = LineSpacingRuleValues.Auto,
                    After = "120"
                },
                new Justification
                {
                    Val = justify
                        ? JustificationValues.Both
                        : JustificationValues.Left
                }));

        if (firstLineIndent)
        {
            // The indent is placed ahead of the justification element for the same schema-order
            // reason as in the heading builder.
            paragraph.ParagraphProperties?.InsertBefore(
                new Indentation { FirstLine = FirstLineIndentTwips },
                paragraph.ParagraphProperties.GetFirstChild<Justification>());
        }

        paragraph.Append(CreateRun(text, bold));
        return paragraph;
    }

    /// <summary>
    /// Sets the font for ASCII, high-ANSI and complex-script characters so that mixed text renders
    /// alike. The colour is fixed to black rather than inherited.
    /// </summary>
    private static Run CreateRun(string text, bool bold = false, bool italic = false)
    {
        RunProperties runProperties = new(
            new RunFonts
            {
                Ascii = FontName,
                HighAnsi = FontName,
                ComplexScript = FontName
            },
            new FontSize { Val = FontSizeHalfPoints },
            new FontSizeComplexScript { Val = FontSizeHalfPoints },
            new Color { Val = "000000" });

        if (bold)
        {
            runProperties.Append(new Bold());
        }

        if (italic)
        {
            runProperties.Append(new Italic());
        }

        // Preserve keeps leading and trailing spaces, which XML whitespace handling would
        // otherwise drop.
        return new Run(
            runProperties,
            new Text(text) { Space = SpaceProcessingModeValues.Preserve });
    }

    public static bool IsSectionHeading(string line)
    {
        // A new context is built on each call, so nothing carries over between lines. True covers
        // structural, section, subsection, appendix and ordered-section headings.
        var kind = GostDocumentFormatting.Classify(line, new AcademicLineClassificationContext());
        return kind is AcademicLineKind.StructuralSection
            or AcademicLineKind.SectionHeading
            or AcademicLineKind.SubsectionHeading
            or AcademicLineKind.AppendixHeading
            or AcademicLineKind.OrderedSectionHeading;
    }
}
