/*
 * Immutable records carry the input and output of a scientific-source search, a saved pairing of a
 * source with a work, and progress snapshots for processing that pairing. They hold data only and
 * share no state.
 */
namespace ZENVEVAN.Core.DTO.Scientific;

public sealed record ScientificSearchResult(IReadOnlyList<AcademicSource> Sources, IReadOnlyList<string> Warnings, bool FromCache);
public sealed record ScientificSelectionDto(Guid Id, Guid WorkId, AcademicSource Source, Guid? DocumentId, string ProcessingStatus, string ErrorCode);

public sealed record ScientificSearchRequest
{
    public string Query { get; init; } = "";
    public string? Doi { get; init; }
    public int? YearFrom { get; init; }
    public int? YearTo { get; init; }
    public string? Type { get; init; }
    public bool OpenAccessOnly { get; init; }
    /// <summary>
    /// Pages count from one, with 20 items per page unless the caller sets otherwise.
    /// </summary>
    public int Page { get; init; } = 1;
    public int PageSize { get; init; } = 20;
    public Guid? WorkId { get; init; }
}
public sealed record ScientificProcessingProgress(
    Guid SelectionId,
    Guid WorkId,
    string State,
    string Stage,
    Guid? DocumentId,
    string? ErrorCode,
    int ChunkCount,
    bool Terminal);
