/*
 * Reports a document's indexing progress; NewlyIndexedChunks defaults to zero when it is omitted.
 */
namespace ZENVEVAN.Core.DTO.Knowledge;

public sealed record SourceIndexStatus(
    Guid DocumentId,
    string Status,
    int IndexedChunks,
    int TotalChunks,
    int NewlyIndexedChunks = 0);
