/*
 * Knowledge API calls with no user id parameter: list and create collections, list and add
 * documents inside a collection addressed by Guid, and search or query one collection.
 */
using System.Collections.Generic;
using ZENVEVAN.Core.DTO.Knowledge;

namespace ZENVEVAN.Core.Interfaces
{
    /// <summary>
    /// Контракт клиента к on-prem Knowledge API (KnowledgeCollection).
    /// Типизированные DTO вместо object.
    /// </summary>
    public interface IKnowledgeApiClient
    {
        Task<IReadOnlyList<KnowledgeCollectionDto>> GetCollectionsAsync(CancellationToken cancellationToken = default);
        Task<KnowledgeCollectionDto> CreateCollectionAsync(CreateKnowledgeCollectionRequest request, CancellationToken cancellationToken = default);

        Task<IReadOnlyList<KnowledgeDocumentDto>> GetDocumentsAsync(Guid collectionId, CancellationToken cancellationToken = default);
        Task<KnowledgeDocumentDto> AddDocumentAsync(Guid collectionId, AddKnowledgeDocumentRequest request, CancellationToken cancellationToken = default);

        /// <summary>
        /// SearchAsync takes a plain query string and returns a list of result items, while
        /// QueryAsync takes a KnowledgeQueryRequest and returns a single KnowledgeQueryResponse.
        /// </summary>
        Task<IReadOnlyList<KnowledgeSearchResultItem>> SearchAsync(Guid collectionId, string query, CancellationToken cancellationToken = default);
        Task<KnowledgeQueryResponse> QueryAsync(Guid collectionId, KnowledgeQueryRequest request, CancellationToken cancellationToken = default);
    }
}
