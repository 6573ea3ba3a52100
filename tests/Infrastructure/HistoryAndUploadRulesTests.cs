/*
 * Checks rules kept by infrastructure services from an InfraHost container. History export is
 * allowed only for paid entries inside the seven-day retention set in InfraHost. Uploaded DOCX
 * files are validated by the entry names of their ZIP package. Text is extracted from DOCX and RTF
 * attachments, and a setting can be read back before it is saved.
 */
using System.IO.Compression;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models;
using ZENVEVAN.Infrastructure.FileParsing;

namespace ZenveVan.Tests.Infrastructure;

public class HistoryAndUploadRulesTests
{
    /// <summary>
    /// ageDays moves Timestamp that many days before now, and paid maps to BillingSettled.
    /// </summary>
    private static GenerationHistoryEntry Entry(bool paid, int ageDays) => new()
    {
        UserId = "u1", WorkType = "Реферат", Theme = "Инфляция", StudentName = "Иванов И. И.", TeacherName = "Петрова А. С.",
        GeneratedText = "ВВЕДЕНИЕ\nТекст реферата.", BillingSettled = paid, Timestamp = DateTime.UtcNow.AddDays(-ageDays),
    };

    [Fact]
    public async Task HistoryExportGivesOnlyPaidEntriesWithinRetention()
    {
        using var provider = InfraHost.Build();
        var export = provider.GetRequiredService<IHistoryExportService>();
        var dir = TestEnvironment.NewDirectory();

        // Оплата не подтверждена / срок хранения (7 дней) истёк: файл не создаётся.
        foreach (var (entry, name) in new[] { (Entry(paid: false, ageDays: 1), "unpaid.md"), (Entry(paid: true, ageDays: 8), "expired.md") })
        {
            // Retention comes from GenerationHistory:RetentionDays = 7 in InfraHost, so an entry 8
            // days old is past it while the 6-day entry below is inside it.
            await Assert.ThrowsAsync<InvalidOperationException>(() => export.ExportAsync(entry, Path.Combine(dir, name), ExportFormat.Markdown));
            Assert.False(File.Exists(Path.Combine(dir, name)), name);
        }

        var ok = Path.Combine(dir, "ok.md");
        await export.ExportAsync(Entry(paid: true, ageDays: 6), ok, ExportFormat.Markdown);
        Assert.Contains("Текст реферата.", await File.ReadAllTextAsync(ok));
    }

    /// <summary>
    /// Every entry holds the same "&lt;x/&gt;", so the validation results in these cases can differ
    /// only by entry names.
    /// </summary>
    private static MemoryStream Zip(params string[] entries)
    {
        var stream = new MemoryStream();
        // Disposing the archive writes its central directory; leaveOpen keeps the MemoryStream
        // usable after that, and the position is rewound for reading.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var name in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                    writer.Write("<x/>");
        stream.Position = 0;
        return stream;
    }

    /// <summary>
    /// A null error means the package is accepted. Cases: word/document.xml alone passes, adding
    /// word/vbaProject.bin is rejected as a macro document, and a package without word/document.xml
    /// is reported missing.
    /// </summary>
    [Theory]
    [InlineData(null, "[Content_Types].xml", "word/document.xml")]
    [InlineData("macro_document_not_supported", "[Content_Types].xml", "word/document.xml", "word/vbaProject.bin")]
    [InlineData("missing_document", "[Content_Types].xml", "xl/workbook.xml")]
    public void UploadedDocxMustBeAMacroFreeWordPackage(string? error, params string[] entries)
    {
        using var stream = Zip(entries);
        // Record.Exception catches whatever is thrown, so both the type and the message can be
        // checked below.
        var thrown = Record.Exception(() => FileParserService.ValidateDocxStream(stream));
        Assert.Equal(error, (thrown as InvalidDataException)?.Message);
        // Without this check, an exception of another type in the valid case would pass the
        // message comparison above as null equals null.
        Assert.Equal(error is null, thrown is null);
        Assert.Equal(0, stream.Position); // позиция возвращается для последующего открытия
    }

    [Fact]
    public void NonZipUploadIsRejectedAsInvalidDocx()
    {
        // RTF bytes are not a ZIP archive, so they are rejected as docx_invalid.
        using var stream = new MemoryStream("{\\rtf1 Это не DOCX}"u8.ToArray());
        Assert.Equal("docx_invalid", Assert.Throws<InvalidDataException>(() => FileParserService.ValidateDocxStream(stream)).Message);
    }

    [Fact]
    public async Task AttachedDocxKeepsItsParagraphBreaks()
    {
        var path = Path.Combine(TestEnvironment.NewDirectory(), "условие.docx");
        using (var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new Document(new Body(new Paragraph(new Run(new Text("Логистика малого бизнеса"))), new Paragraph(new Run(new Text("Складская логистика")))));
        using var provider = InfraHost.Build();
        // Two Word paragraphs come back joined by Environment.NewLine, so splitting on it restores
        // them.
        Assert.Equal(["Логистика малого бизнеса", "Складская логистика"], (await provider.GetRequiredService<IFileParser>().ParseFileAsync(path)).Split(Environment.NewLine));
    }

    [Fact]
    public async Task AttachedRtfGivesItsTextNotItsMarkup()
    {
        var path = Path.Combine(TestEnvironment.NewDirectory(), "условие.rtf");
        // The file mixes control words, a font table and character escapes. The parser must drop
        // the markup and return only the visible text, with each \par becoming a plain "\n",
        // unlike the Environment.NewLine used for DOCX.
        File.WriteAllText(path, @"{\rtf1\ansi\ansicpg1251\deff0{\fonttbl{\f0\fcharset204 Times New Roman;}}{\*\generator Msftedit;}\pard\f0\fs28 \'cb\'ee\'e3\'e8\'f1\'f2\'e8\'ea\'e0\par \u1057\'d1\u1082\'ea\u1083\'eb\u1072\'e0\u1076\'e4\par}");
        using var provider = InfraHost.Build();
        Assert.Equal("Логистика\nСклад", await provider.GetRequiredService<IFileParser>().ParseFileAsync(path));
    }

    [Fact]
    public void NullableSettingReadsBackInTheSessionThatSetIt()
    {
        using var provider = InfraHost.Build();
        var settings = provider.GetRequiredService<ISettingsPersistence>();
        settings.Set("Shell.SidebarCollapsed", true); // SettingsPage, затем Shell после следующего входа
        // Read back in the same provider with no SaveAsync in between, as a nullable bool, so the
        // value must be visible before it is persisted.
        Assert.True(settings.Get<bool?>("Shell.SidebarCollapsed"));
    }
}
