using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZENVEVAN.Infrastructure.Export;

/// <summary>
/// Produces Word complex fields (§ Layout — TOC, page numbers) so that
/// Word itself computes real values at open time and the «Обновить поля»
/// prompt fires (see DocxSectionSetup.EnableUpdateFieldsOnOpen).
/// </summary>
internal static class DocxFieldBuilder
{
    /// <summary>
    /// A centered paragraph carrying only a <c>PAGE</c> field.
    /// </summary>
    public static Paragraph CreatePageNumberFooterParagraph()
    {
        Paragraph paragraph = new(
            new ParagraphProperties(
                new Justification { Val = JustificationValues.Center }));
        foreach (Run run in CreateFieldRunPair("PAGE"))
        {
            paragraph.Append(run);
        }

        return paragraph;
    }

    /// <summary>
    /// A paragraph carrying a <c>TOC</c> field switch string
    /// <c> TOC \o "1-3" \h \z \u </c>, followed by a single space result so
    /// Word has something to replace when the field is updated.
    /// </summary>
    public static Paragraph CreateTableOfContentsParagraph()
    {
        return new(
            CreateFieldBeginRun(),
            new Run(new FieldCode(" TOC \\o \"1-3\" \\h \\z \\u ")
            {
                Space = SpaceProcessingModeValues.Preserve
            }),
            CreateFieldSeparateRun(),
            new Run(new Text(" ") { Space = SpaceProcessingModeValues.Preserve }),
            CreateFieldEndRun());
    }

    private static Run CreateFieldBeginRun() => new(
        new FieldChar { FieldCharType = FieldCharValues.Begin });

    private static Run CreateFieldSeparateRun() => new(
        new FieldChar { FieldCharType = FieldCharValues.Separate });

    private static Run CreateFieldEndRun() => new(
        new FieldChar { FieldCharType = FieldCharValues.End });

    /// <summary>
    /// Begin + FieldCode(<paramref name="instruction"/>) + Separate +
    /// placeholder result "1" + End.  Word replaces the placeholder result
    /// when the field is updated.
    /// </summary>
    private static IEnumerable<Run> CreateFieldRunPair(string instruction)
    {
        yield return CreateFieldBeginRun();
        yield return new Run(
            new FieldCode(instruction) { Space = SpaceProcessingModeValues.Preserve });
        yield return CreateFieldSeparateRun();
        yield return new Run(new Text("1") { Space = SpaceProcessingModeValues.Preserve });
        yield return CreateFieldEndRun();
    }
}
