/*
 * Exports sample work text through IGenerationExportCoordinator from an InfraHost container. The
 * DOCX output is opened with the Open XML SDK and the PDF output with PdfPig. Tests check
 * title-page filling, section and page-number setup, body font, alignment and indents, headings on
 * new pages, captions with markdown tables turned into Word tables, the custom-university profile,
 * PDF pagination and refusal of blank text. Find and FollowsPageBreak inspect only top-level body
 * paragraphs.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;
using Xunit;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;

namespace ZenveVan.Tests.Infrastructure;

/// <summary>«Сохранить как» через IGenerationExportCoordinator, собранный AddInfrastructure.</summary>
public class DocumentExportTests
{
    /// <summary>
    /// One sample covers every paragraph kind the layout tests look for: structural headings, a
    /// numbered section, plain body text, a table caption and a markdown table with its separator
    /// row.
    /// </summary>
    private const string Work = """
        ВВЕДЕНИЕ
        Актуальность темы обусловлена ростом выручки «Ромашки» на 12%.
        1. Теоретические основы анализа
        Выручка — ключевой показатель деятельности.
        Таблица 1 — Динамика выручки
        | Год | Выручка |
        |---|---|
        | 2023 | 100 |
        ЗАКЛЮЧЕНИЕ
        Цели работы достигнуты.
        """;

    private static readonly Student Student = new() { FullName = "Иванов Иван Иванович", Group = "ЭБ-2101", Direction = "38.03.01 Экономика" };
    private static readonly Teacher Teacher = new() { FullName = "Петрова Анна Сергеевна", Position = "доцент", Faculty = "Факультет экономики" };

    /// <summary>
    /// The custom university, faculty and city fields are filled in every request, so output shows
    /// whether export used the catalog entry or the custom fields; only the Other case expects the
    /// custom values.
    /// </summary>
    private static WorkRequest Request(string university = UniversityCatalog.WelreRio) => new()
    {
        WorkType = "Курсовая работа", Discipline = "Макроэкономика", Theme = "Анализ выручки предприятия",
        SelectedUniversity = university, CustomUniversityName = "Томский политехнический университет",
        CustomFacultyName = "Инженерная школа", CustomCity = "Томск",
    };

    private static async Task<string> ExportAsync(ExportFormat format, WorkRequest request, string text)
    {
        // Each call writes into a fresh directory, and the extension is the lowercased enum name,
        // e.g. Docx gives "работа.docx".
        var path = Path.Combine(TestEnvironment.NewDirectory(), "работа." + format.ToString().ToLowerInvariant());
        using var provider = InfraHost.Build();
        await provider.GetRequiredService<IGenerationExportCoordinator>()
            .ExportDocumentAsync(path, format, Student, Teacher, request, text);
        return path;
    }

    /// <summary>
    /// Elements takes only direct children of the body, so paragraphs inside table cells are not
    /// included.
    /// </summary>
    private static List<Paragraph> BodyParagraphs(WordprocessingDocument doc) =>
        doc.MainDocumentPart!.Document.Body!.Elements<Paragraph>().ToList();

    /// <summary>
    /// Single throws when no paragraph, or more than one, starts with the prefix
    /// (case-insensitive), so each prefix used must identify exactly one top-level paragraph.
    /// </summary>
    private static Paragraph Find(List<Paragraph> paragraphs, string start) =>
        paragraphs.Single(p => p.InnerText.StartsWith(start, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// True only if the immediately preceding sibling is a paragraph holding a page-type break; a
    /// break inside the heading itself, or a table before it, gives false.
    /// </summary>
    private static bool FollowsPageBreak(Paragraph paragraph) =>
        paragraph.PreviousSibling() is Paragraph previous
        && previous.Descendants<Break>().Any(b => b.Type?.Value == BreakValues.Page);

    [Fact]
    public async Task DocxTitlePageIsFilledFromStudentTeacherAndRequest()
    {
        using var doc = WordprocessingDocument.Open(await ExportAsync(ExportFormat.Docx, Request(), Work), false);
        var text = string.Join("\n", BodyParagraphs(doc).Select(p => p.InnerText));

        // No input here contains "{", so any brace in the output text came from the export itself.
        Assert.DoesNotContain("{", text);
        // The full university name and city checked here are not in the request; for the default
        // choice they must come from the catalog entry.
        foreach (var value in new[]
                 {
                     Student.FullName, Student.Group, Student.Direction, Teacher.FullName, Teacher.Position, Teacher.Faculty,
                     "Курсовая работа", "Макроэкономика", "Анализ выручки предприятия",
                     "САНКТ-ПЕТЕРБУРГСКИЙ ГОСУДАРСТВЕННЫЙ ЭКОНОМИЧЕСКИЙ УНИВЕРСИТЕТ", "Санкт-Петербург",
                 })
            Assert.Contains(value, text);

        // Титульный лист — отдельный раздел; нумерация основной части начинается с 2 и выводится в нижнем колонтитуле.
        Assert.Contains(doc.MainDocumentPart!.Document.Body!.Descendants<SectionProperties>(), s => s.GetFirstChild<TitlePage>() is not null);
        var finalSection = doc.MainDocumentPart.Document.Body.Descendants<SectionProperties>().Last();
        // The final section must restart page numbering at 2; if PageNumberType is missing the
        // value is null and the assertion fails.
        Assert.Equal(2, finalSection.GetFirstChild<PageNumberType>()?.Start?.Value);
        // The footer that the final section references must contain a PAGE field in its XML.
        var footerId = finalSection.GetFirstChild<FooterReference>()!.Id!.Value!;
        Assert.Contains("PAGE", ((FooterPart)doc.MainDocumentPart.GetPartById(footerId)).Footer.InnerXml);
    }

    [Fact]
    public async Task DocxBodyFollowsGostLayout()
    {
        using var doc = WordprocessingDocument.Open(await ExportAsync(ExportFormat.Docx, Request(), Work), false);
        var paragraphs = BodyParagraphs(doc);

        // Основной текст: кириллица без искажений, Times New Roman 14, по ширине, абзацный отступ 1,25 см.
        var body = Find(paragraphs, "Актуальность");
        Assert.Equal("Актуальность темы обусловлена ростом выручки «Ромашки» на 12%.", body.InnerText);
        var run = body.Descendants<RunProperties>().Single();
        // Word stores font size in half-points, so "28" means 14 pt.
        Assert.Equal(("Times New Roman", "28"), (run.RunFonts!.Ascii!.Value, run.FontSize!.Val!.Value));
        Assert.Equal(JustificationValues.Both, body.ParagraphProperties!.Justification!.Val!.Value);
        // First-line indent is in twentieths of a point: 709 / 1440 inch × 2.54 ≈ 1.25 cm.
        Assert.Equal("709", body.ParagraphProperties.Indentation!.FirstLine!.Value);

        // Разделы и структурные элементы — с новой страницы, полужирные, по центру (профиль СПбГЭУ).
        var section = Find(paragraphs, "1.");
        Assert.True(FollowsPageBreak(section));
        // SingleOrDefault throws on more than one Bold and returns null on none, so the heading
        // must contain exactly one.
        Assert.NotNull(section.Descendants<Bold>().SingleOrDefault());
        Assert.Equal(JustificationValues.Center, section.ParagraphProperties!.Justification!.Val!.Value);
        Assert.True(FollowsPageBreak(Find(paragraphs, "ЗАКЛЮЧЕНИЕ")));

        // Подпись таблицы: слева, без отступа, не жирная, сразу над таблицей из markdown.
        var caption = Find(paragraphs, "Таблица 1");
        Assert.Equal(JustificationValues.Left, caption.ParagraphProperties!.Justification!.Val!.Value);
        Assert.Equal("0", caption.ParagraphProperties.Indentation!.FirstLine!.Value);
        Assert.Empty(caption.Descendants<Bold>());
        // The caption's next sibling must be the table itself, with no paragraph in between.
        var table = Assert.IsType<Table>(caption.NextSibling());
        // The separator row yields no cells, and cells come out row by row in column order.
        Assert.Equal(["Год", "Выручка", "2023", "100"], table.Descendants<TableCell>().Select(c => c.InnerText));
        // Because only top-level paragraphs are checked, this asserts that no markdown table line
        // survived as plain text beside the table.
        Assert.DoesNotContain(paragraphs, p => p.InnerText.Contains('|'));
    }

    [Fact]
    public async Task DocxKeepsSubsectionNumberAndEmptyTableCellInPlace()
    {
        // The middle cell of "| 2023 | | 100 |" is empty; it must stay an empty cell so that "100"
        // remains in the third column.
        const string work = "1. Теоретические основы\n1.1 Понятие выручки\nТекст.\n| Год | План | Факт |\n|---|---|---|\n| 2023 | | 100 |";
        using var doc = WordprocessingDocument.Open(await ExportAsync(ExportFormat.Docx, Request(UniversityCatalog.Other), work), false);

        // The subsection number stays part of the heading text unchanged.
        Assert.Contains(BodyParagraphs(doc), p => p.InnerText == "1.1 Понятие выручки");
        Assert.Equal(["Год", "План", "Факт", "2023", "", "100"], doc.MainDocumentPart!.Document.Body!.Descendants<TableCell>().Select(c => c.InnerText));
    }

    [Fact]
    public async Task DocxForOtherUniversityUsesCustomTitleAndGost732Headings()
    {
        using var doc = WordprocessingDocument.Open(await ExportAsync(ExportFormat.Docx, Request(UniversityCatalog.Other), Work), false);
        var paragraphs = BodyParagraphs(doc);
        var text = string.Join("\n", paragraphs.Select(p => p.InnerText));

        Assert.DoesNotContain("{", text);
        Assert.Contains("Томский политехнический университет", text);
        Assert.Contains("Инженерная школа", text);
        Assert.Contains("Томск", text);
        Assert.DoesNotContain("САНКТ-ПЕТЕРБУРГСКИЙ", text);

        // ГОСТ 7.32: заголовок раздела не центрируется, а начинается с абзацного отступа.
        var section = Find(paragraphs, "1.");
        // Under the Other profile the section heading is not centred and uses the same 709-twip
        // first-line indent as body text.
        Assert.NotEqual(JustificationValues.Center, section.ParagraphProperties!.Justification!.Val!.Value);
        Assert.Equal("709", section.ParagraphProperties.Indentation!.FirstLine!.Value);
    }

    [Fact]
    public async Task PdfCarriesTitleAndTextAndBreaksLongTextIntoPages()
    {
        // 120 lines of about 60 characters each, enough to force more than one PDF page.
        var longText = string.Join("\n", Enumerable.Range(1, 120).Select(i => $"Абзац {i}: выручка предприятия выросла за отчётный период."));
        using var pdf = PdfDocument.Open(await ExportAsync(ExportFormat.Pdf, Request(), longText));
        var words = pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text).ToList();

        Assert.True(pdf.NumberOfPages > 1, $"pages: {pdf.NumberOfPages}");
        Assert.Contains("Иванов", words);
        Assert.Contains("Петрова", words);
        // The work type is expected in capitals on the title page.
        Assert.Contains("КУРСОВАЯ", words);
        // Words split on spaces, so "120:" comes from "Абзац 120:" and shows that the last
        // paragraph reached the PDF.
        Assert.Contains("120:", words);
        Assert.Contains("отчётный", words);
    }

    [Fact]
    public async Task ExportRefusesEmptyText()
    {
        using var provider = InfraHost.Build();
        var path = Path.Combine(TestEnvironment.NewDirectory(), "пусто.docx");
        await Assert.ThrowsAsync<InvalidOperationException>(() => provider.GetRequiredService<IGenerationExportCoordinator>()
            .ExportDocumentAsync(path, ExportFormat.Docx, Student, Teacher, Request(), "  \n "));
        // A refused export must leave no file at the target path.
        Assert.False(File.Exists(path));
    }
}
