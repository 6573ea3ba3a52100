/*
 * Turns a parsed Markdown table into an OpenXml Word table. One fixed table-properties block comes
 * first, then one row per parsed row, with each cell a vertically centred cell holding a paragraph
 * from the shared academic styles. Only the row whose index equals the block's header index gets
 * the header flag. A separate spacing paragraph is offered for callers to place next to the table.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZENVEVAN.Infrastructure.Export;

/// <summary>
/// Builds OpenXml table elements for DOCX export with cell-level formatting options.
/// </summary>
internal static class DocxTableBuilder
{
    /// <summary>Creates an OpenXml table from a Markdown table block with header row formatting.</summary>
    public static Table CreateTable(MarkdownTableBlock block)
    {
        var table = new Table();
        // Table properties are appended before any row, because the Word schema expects tblPr as
        // the first child of a table.
        table.AppendChild(CreateTableProperties());

        for (int rowIndex = 0; rowIndex < block.Rows.Count; rowIndex++)
        {
            bool isHeader = rowIndex == block.HeaderRowIndex;
            var row = new TableRow();
            // When the block comes from the parser, every row has already been padded or trimmed
            // to the first row's width, so rows here share one cell count.
            foreach (string cell in block.Rows[rowIndex])
            {
                row.Append(CreateTableCell(cell, isHeader));
            }
            table.Append(row);
        }

        return table;
    }

    public static Paragraph CreateTableSpacingParagraph()
    {
        // Uses the shared body line spacing and adds 120 twentieths of a point, i.e. 6 pt, after
        // the paragraph.
        return new Paragraph(new ParagraphProperties(new SpacingBetweenLines
        {
            Line = AcademicDocumentStyles.LineSpacing,
            LineRule = LineSpacingRuleValues.Auto,
            After = "120"
        }));
    }

    private static TableProperties CreateTableProperties()
    {
        // Pct width is in fiftieths of a percent, so 5000 stretches the table across the full text
        // width. Every border, including the inside ones, is a single line of size 4 eighths of a
        // point.
        return new TableProperties(
            new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 }),
            new TableLook
            {
                Val = "04A0",
                FirstRow = true,
                LastRow = false,
                FirstColumn = false,
                LastColumn = false,
                NoHorizontalBand = true,
                NoVerticalBand = true
            });
    }

    private static TableCell CreateTableCell(string text, bool isHeader)
    {
        var paragraph = AcademicDocumentStyles.CreateTableCellParagraph(text, isHeader);
        return new TableCell(
            new TableCellProperties(
                new TableCellWidth { Type = TableWidthUnitValues.Auto },
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center }),
            paragraph);
    }
}
