/*
 * Carries the editable title, collection and favorite flag of a source document.
 */
namespace ZENVEVAN.Core.DTO.Knowledge;

public sealed record UpdateSourceRequest(string Title, Guid CollectionId, bool IsFavorite);
