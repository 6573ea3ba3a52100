/*
 * The same six knowledge operations as IKnowledgeApiClient, with the same DTOs, except that each
 * call takes a userId first, so callers pass the user explicitly.
 */
using System.Collections.Generic;
using ZENVEVAN.Core.DTO.Knowledge;

namespace ZENVEVAN.Core.Interfaces
{
    public interface IKnowledgeService
    {
        Task<IReadOnlyList<KnowledgeCollectionDto>> GetCollectionsAsync(string userId, CancellationToken cancellationToken = default);
        Task<KnowledgeCollectionDto> CreateCollectionAsync(string userId, CreateKnowledgeCollectionRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// Document, search and query calls take both the userId and the collection Guid.
        /// </summary>
        Task<IReadOnlyList<KnowledgeDocumentDto>> GetDocumentsAsync(string userId, Guid collectionId, CancellationToken cancellationToken = default);
        Task<KnowledgeDocumentDto> AddDocumentAsync(string userId, Guid collectionId, AddKnowledgeDocumentRequest request, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<KnowledgeSearchResultItem>> SearchAsync(string userId, Guid collectionId, string query, CancellationToken cancellationToken = default);
        Task<KnowledgeQueryResponse> QueryAsync(string userId, Guid collectionId, KnowledgeQueryRequest request, CancellationToken cancellationToken = default);
    }
}
