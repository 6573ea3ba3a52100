/*
 * Typed HTTP client for the knowledge-base API, covering collections, the documents in a
 * collection, and search or question queries against one collection. Every method issues one
 * request on the injected HttpClient with a path relative to its base address. Any non-success
 * status throws HttpRequestException through EnsureSuccessStatusCode; otherwise the JSON body is
 * deserialized into the DTO. ConfigureAwait(false) keeps continuations off the caller's
 * synchronization context.
 */
using System.Net.Http.Json;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class KnowledgeApiClient : IKnowledgeApiClient
{
    /// <summary>
    /// Owned and configured by the caller; its BaseAddress must be set for the relative paths to
    /// resolve.
    /// </summary>
    private readonly HttpClient _http;

    public KnowledgeApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<IReadOnlyList<KnowledgeCollectionDto>> GetCollectionsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/knowledge/collections", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The body is read only after the status check, so an error response never reaches the
        // deserializer.
        return (await response.Content.ReadFromJsonAsync<List<KnowledgeCollectionDto>>(cancellationToken).ConfigureAwait(false))!;
    }

    public async Task<KnowledgeCollectionDto> CreateCollectionAsync(
        CreateKnowledgeCollectionRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/knowledge/collections", request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<KnowledgeCollectionDto>(cancellationToken).ConfigureAwait(false)!;
    }

    public async Task<IReadOnlyList<KnowledgeDocumentDto>> GetDocumentsAsync(Guid collectionId, CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync($"api/knowledge/collections/{collectionId}/documents", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<List<KnowledgeDocumentDto>>(cancellationToken).ConfigureAwait(false))!;
    }

    public async Task<KnowledgeDocumentDto> AddDocumentAsync(
        Guid collectionId,
        AddKnowledgeDocumentRequest request,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync($"api/knowledge/collections/{collectionId}/documents", request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<KnowledgeDocumentDto>(cancellationToken).ConfigureAwait(false)!;
    }

    public async Task<IReadOnlyList<KnowledgeSearchResultItem>> SearchAsync(
        Guid collectionId,
        string query,
        CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync(
            $"api/knowledge/collections/{collectionId}/search?q={Uri.EscapeDataString(query)}",
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<List<KnowledgeSearchResultItem>>(cancellationToken).ConfigureAwait(false))!;
    }

    public async Task<KnowledgeQueryResponse> QueryAsync(
        Guid collectionId,
        KnowledgeQueryRequest request,
        CancellationToken cancellationToken = default)
    {
        // Unlike SearchAsync, the query goes in a JSON body via POST and comes back as a single
        // response object rather than a list.
        var response = await _http.PostAsJsonAsync($"api/knowledge/collections/{collectionId}/query", request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<KnowledgeQueryResponse>(cancellationToken).ConfigureAwait(false)!;
    }
}
