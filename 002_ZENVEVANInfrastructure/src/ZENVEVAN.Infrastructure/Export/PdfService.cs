/*
 * Renders one A4 PDF with QuestPDF, using 2 cm margins and 12 pt default text. A single column of
 * items spaced 8 pt apart holds a centred title block, then the content as one text block, then a
 * closing city-and-year line. Missing student, teacher or work type values print as empty text
 * rather than throwing.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using ZENVEVAN.Core.Models;

namespace ZENVEVAN.Infrastructure.Export;

public class PdfService
{
    public void GeneratePdf(string path, Student student, Teacher teacher, string workType, string content)
    {
        Document.Create(document =>
        {
            document.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(2, Unit.Centimetre);
                page.DefaultTextStyle(style => style.FontSize(12));

                page.Content().Column(column =>
                {
                    column.Spacing(8);

                    column.Item().AlignCenter().Text("МИНИСТЕРСТВО НАУКИ И ВЫСШЕГО ОБРАЗОВАНИЯ РФ").Bold();
                    column.Item().AlignCenter().Text("ФГБОУ ВО «САНКТ-ПЕТЕРБУРГСКИЙ ГОСУДАРСТВЕННЫЙ ЭКОНОМИЧЕСКИЙ УНИВЕРСИТЕТ»").Bold();
                    column.Item().AlignCenter().Text(teacher?.Faculty ?? string.Empty);
                    // The work type is upper-cased with invariant casing, so the title does not
                    // depend on the thread culture, and is set at 16 pt bold.
                    column.Item().AlignCenter().PaddingVertical(12).Text(workType?.ToUpperInvariant() ?? string.Empty).Bold().FontSize(16);
                    column.Item().AlignCenter().Text(student?.FullName ?? string.Empty);
                    column.Item().AlignCenter().Text("Группа: " + (student?.Group ?? string.Empty));
                    column.Item().AlignCenter().Text("Направление: " + (student?.Direction ?? string.Empty));
                    column.Item().AlignCenter().PaddingTop(8).Text(
                        "Преподаватель: " + (teacher?.FullName ?? string.Empty) + ", " + (teacher?.Position ?? string.Empty));

                    column.Item().PaddingTop(24).Text(content ?? string.Empty);
                    // The year comes from the local clock at generation time.
                    column.Item().AlignCenter().PaddingTop(24).Text($"Санкт-Петербург, {DateTime.Now.Year}");
                });
            });
        }).GeneratePdf(path);
    }
}
