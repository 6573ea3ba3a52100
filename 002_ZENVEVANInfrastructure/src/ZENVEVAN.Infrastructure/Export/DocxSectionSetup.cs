using ZENVEVAN.Core.Formatting;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace ZENVEVAN.Infrastructure.Export;

/// <summary>
/// Section- and field-level DOCX setup used by the exporter.
/// </summary>
internal static class DocxSectionSetup
{
    /// <summary>
    /// Ensures <c>DocumentSettingsPart</c> contains a single
    /// <c>&lt;w:updateFields w:val="1"/&gt;</c> so Word prompts to refresh
    /// computed fields (TOC, PAGE) on open.
    /// </summary>
    public static void EnableUpdateFieldsOnOpen(WordprocessingDocument doc)
    {
        DocumentSettingsPart settingsPart = doc.MainDocumentPart.DocumentSettingsPart
            ?? doc.MainDocumentPart.AddNewPart<DocumentSettingsPart>();

        settingsPart.Settings ??= new Settings();
        settingsPart.Settings.RemoveAllChildren<UpdateFieldsOnOpen>();
        settingsPart.Settings.Append(new UpdateFieldsOnOpen { Val = true });
        settingsPart.Settings.Save();
    }

    /// <summary>
    /// Adds a default footer part carrying a centered <c>PAGE</c> field and
    /// replaces the final section's <c>FooterReference</c> list.
    /// Returns the new reference so callers can inspect or further adjust it.
    /// </summary>
    public static FooterReference AttachNumberedFooter(MainDocumentPart mainPart, SectionProperties sectionProps)
    {
        FooterPart footerPart = mainPart.AddNewPart<FooterPart>();
        string footerId = mainPart.GetIdOfPart(footerPart);

        footerPart.Footer = new Footer(DocxFieldBuilder.CreatePageNumberFooterParagraph());
        footerPart.Footer.Save();

        sectionProps.RemoveAllChildren<FooterReference>();
        sectionProps.Append(
            new FooterReference
            {
                Type = HeaderFooterValues.Default,
                Id = footerId
            });

        return sectionProps.Elements<FooterReference>().Last();
    }

    /// <summary>
    /// Title section-break block: a paragraph whose <c>ParagraphProperties</c>
    /// carries a <c>SectionProperties</c> closing the title section
    /// (NextPage) with <c>TitlePage</c>, followed by a page break run.
    /// </summary>
    public static Paragraph CreateTitleSectionBreakParagraph()
    {
        return new Paragraph(
                new ParagraphProperties(
                    new SectionProperties(
                        new SectionType { Val = SectionMarkValues.NextPage },
                        new TitlePage())),
                new Run(new Break { Type = BreakValues.Page }));
    }

    /// <summary>
    /// Final body section: the shared <c>CreateBodySectionProperties</c>
    /// output with a footer attached and the numbering restart injected.
    /// </summary>
    public static SectionProperties CreateFinalBodySectionProperties(
        MainDocumentPart mainPart,
        DocumentFormattingProfile profile)
    {
        SectionProperties sectionProps = AcademicDocumentStyles.CreateBodySectionProperties(profile);
        AttachNumberedFooter(mainPart, sectionProps);
        // Restart body page numbering at 2 so the title page that precedes this section keeps number 1.
        sectionProps.Append(new PageNumberType { Start = 2 });
        return sectionProps;
    }
}
