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
    AppendixTitle
}
