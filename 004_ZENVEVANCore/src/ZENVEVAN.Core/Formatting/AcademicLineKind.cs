/*
 * Labels each line of academic text with one kind. Members after TableNote are aliases that reuse
 * earlier values, so two aliases of one value cannot both appear as case labels in one switch.
 */
namespace ZENVEVAN.Core.Formatting;

/// <summary>Типизированная строка академического текста (ГОСТ 7.32 / ВКР).</summary>
public enum AcademicLineKind
{
    Empty,
    Body,
    StructuralHeading,
    SectionHeading,
    SubsectionHeading,
    BibliographyEntry,
    ListItem,
    TableCaption,
    TableContinuation,
    FigureCaption,
    FigurePlaceholder,
    AppendixDesignation,
    AppendixTitle,
    TocEntry,
    FormattingSample,
    FormattingSampleHeading,
    HeadingContinuation,
    TableNote,

    // Имена из других версий классификатора — те же виды строк.
    Paragraph = Body,
    /// <summary>
    /// Heading, MainHeading, SpecialHeading, SourceHeading and StructuralSection all equal
    /// StructuralHeading, so Heading == SourceHeading is true.
    /// </summary>
    Heading = StructuralHeading,
    MainHeading = StructuralHeading,
    SpecialHeading = StructuralHeading,
    SourceHeading = StructuralHeading,
    StructuralSection = StructuralHeading,
    ChapterHeading = SectionHeading,
    Chapter = SectionHeading,
    OrderedSectionHeading = SectionHeading,
    Subheading = SubsectionHeading,
    SubHeading = SubsectionHeading,
    Section = SubsectionHeading,
    AppendixHeading = AppendixDesignation
}
