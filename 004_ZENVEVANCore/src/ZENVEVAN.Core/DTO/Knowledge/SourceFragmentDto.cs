/*
 * Holds one ordered text fragment of a document, optionally tied to a page and section.
 */
namespace ZENVEVAN.Core.DTO.Knowledge;

public sealed record SourceFragmentDto(
    Guid Id,
    Guid DocumentId,
    int Index,
    int? PageNumber,
    string? Section,
    string Text);
