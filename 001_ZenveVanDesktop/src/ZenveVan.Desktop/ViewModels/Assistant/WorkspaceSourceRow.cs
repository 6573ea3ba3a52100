/*
 * Builds one row for a workspace source list, using the attached document when there is one and
 * the academic source otherwise.
 */
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.DTO.Scientific;

namespace ZenveVan.Desktop.ViewModels.Assistant;

public sealed record WorkspaceSourceRow(SourceDocumentDto Document, AcademicSource Source)
{
    /// <summary>
    /// The prefixes keep document and source keys apart even when their ids are equal.
    /// </summary>
    public string Key => Document is { } doc ? $"document:{doc.Id}" : $"source:{Source.SourceId}";

    public string Title => Document?.Title ?? Source.Title;

    public string Subtitle => Document is { } doc
        ? string.Join(" · ", doc.FileName, doc.SizeLabel, doc.StatusLabel)
        : string.Join(" · ", SourceSearchTypes.Label(Source.Type), Source.AuthorsLabel, Source.DetailsLabel);
}
