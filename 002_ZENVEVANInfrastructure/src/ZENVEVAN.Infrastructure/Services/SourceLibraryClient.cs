/*
 * Exposes the server's source-library and scientific-workspace endpoints as typed async calls.
 * Analysis, indexing and scientific processing go through a separate processing client, and every
 * other call uses the main client. Most replies pass through Read, which throws on a non-success
 * status or a null JSON body. Get adds the "api/sources/" prefix to short routes. Ask is sent with
 * an idempotency key tied to its request object, so retrying with the same object reuses the key.
 */
using System.Net.Http.Json;
using ZENVEVAN.Core.DTO.Assistant;
using ZENVEVAN.Core.DTO.Knowledge;
using ZENVEVAN.Core.DTO.Scientific;
using ZENVEVAN.Core.DTO.Subscriptions;
using ZENVEVAN.Infrastructure.Http;

namespace ZENVEVAN.Infrastructure.Services;

/// <summary>HTTP client for the user's source library.</summary>
public sealed class SourceLibraryClient
{
    /// <summary>
    /// processingHttp is used by Analyze, Index and ProcessScientific; without a processing client
    /// it is the same instance as http.
    /// </summary>
    private readonly HttpClient http, processingHttp;
    public SourceLibraryClient(HttpClient http, HttpClient? processing = null)
    {
        this.http = http;
        this.processingHttp = processing ?? http;
    }

    /// <summary>
    /// Get prefixes the route, so "collections" is requested as api/sources/collections.
    /// </summary>
    public Task<List<KnowledgeCollectionDto>> Collections(CancellationToken token) =>
        Get<List<KnowledgeCollectionDto>>("collections", token);
    public Task<List<SourceDocumentDto>> Documents(CancellationToken token) =>
        Get<List<SourceDocumentDto>>("documents", token);

    /// <summary>User's source questions.</summary>
    public Task<List<SourceQuestionDto>> Questions(CancellationToken token) =>
        Get<List<SourceQuestionDto>>("questions", token);

    /// <summary>Analysis quote for one source.</summary>
    public Task<SourceAnalysisQuote> AnalysisQuote(Guid id, CancellationToken token) =>
        Get<SourceAnalysisQuote>($"documents/{id}/analysis/quote", token);

    public async Task<AssistantTaskResult<SourceAnalysisResult>> Analyze(
        SourceAnalysisRequest request, CancellationToken token)
    {
        // Posts through processingHttp, and the finally block disposes the reply even when Read
        // throws on its status.
        var response = await processingHttp.PostAsJsonAsync(
            "api/sources/analysis", request, token);
        try { return await Read<AssistantTaskResult<SourceAnalysisResult>>(response, token); }
        finally { response?.Dispose(); }
    }

    /// <summary>Access state for source queries.</summary>
    public Task<AssistantTaskAccessDto> QueryAccess(CancellationToken token) =>
        Get<AssistantTaskAccessDto>("query-access", token);

    public async Task<KnowledgeQueryResponse> Ask(SourceQueryRequest request, CancellationToken token)
    {
        // PostSubscriptionOperationAsync looks up the key by the request object's reference, so
        // calling Ask again with the same request resends the same Idempotency-Key, while a new
        // object gets a new key.
        var response = await http.PostSubscriptionOperationAsync("api/sources/query", request, token);
        try { return await Read<KnowledgeQueryResponse>(response, token); }
        finally { response?.Dispose(); }
    }

    public async Task<KnowledgeCollectionDto> CreateCollection(string name, CancellationToken token)
    {
        // The name is wrapped in CreateKnowledgeCollectionRequest; the created collection comes
        // back as the body.
        using var response = await http.PostAsJsonAsync("api/sources/collections",
            new CreateKnowledgeCollectionRequest { Name = name }, token);
        return await Read<KnowledgeCollectionDto>(response, token);
    }

    /// <summary>Uploads one file. Rejects local files larger than 10 MB.</summary>
    public async Task<SourceDocumentDto> Upload(Guid collection, string path, CancellationToken token)
    {
        // The size is checked from the opened file before anything is sent; 10 MB here is
        // 10,485,760 bytes, and only the upper bound is enforced.
        await using var file = File.OpenRead(path);
        if (file.Length > 10 * 1024 * 1024)
            throw new InvalidDataException("Файл превышает 10 МБ.");
        using var form = new MultipartFormDataContent();
        // The file is sent as the "file" form field under its own file name, streamed from the
        // open handle.
        form.Add(new StreamContent(file), "file", Path.GetFileName(path));
        using var response = await http.PostAsync(
            $"api/sources/collections/{collection}/upload", form, token);
        return await Read<SourceDocumentDto>(response, token);
    }

    /// <summary>
    /// The offset is placed into the query string as given, for example offset=40 gives
    /// documents/{id}/fragments?offset=40.
    /// </summary>
    public Task<List<SourceFragmentDto>> Fragments(Guid id, int offset, CancellationToken token) =>
        Get<List<SourceFragmentDto>>($"documents/{id}/fragments?offset={offset}", token);

    public async Task<List<SourceSearchHit>> Search(string query, Guid[] ids, CancellationToken token)
    {
        // The query and the document ids go in the JSON body as one SourceSearchRequest.
        using var response = await http.PostAsJsonAsync("api/sources/search",
            new SourceSearchRequest(query, ids), token);
        return await Read<List<SourceSearchHit>>(response, token);
    }

    /// <summary>Uploads a plain-text note as a non-empty .txt source (≤10 MB).</summary>
    public async Task<SourceDocumentDto> UploadText(Guid collection, string name,
        string text, CancellationToken token)
    {
        // The limit counts UTF-8 bytes, not characters: 6,000,000 Cyrillic letters take 12,000,000
        // bytes and are rejected, and an empty note gives 0 bytes and is rejected too.
        var bytes = System.Text.Encoding.UTF8.GetBytes(text);
        if (bytes.Length > 10 * 1024 * 1024 || bytes.Length == 0)
            throw new InvalidDataException("Некорректный размер заметки.");
        using var form = new MultipartFormDataContent();
        using var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("text/plain");
        // The note title becomes the file name without control characters,
        // slashes and backslashes.
        var safeName = new string(name.Where(c => !char.IsControl(c) && c != '/' && c != '\\').ToArray()).Trim();
        // Control characters, '/' and '\' are removed from the title and spaces are trimmed:
        // "Отчёт/2" becomes "Отчёт2.txt", and a title of only such characters falls back to
        // "Заметка.txt".
        form.Add(content, "file", (safeName.Length == 0 ? "Заметка" : safeName) + ".txt");
        using var response = await http.PostAsync(
            $"api/sources/collections/{collection}/upload", form, token);
        return await Read<SourceDocumentDto>(response, token);
    }

    public async Task Update(Guid id, UpdateSourceRequest request, CancellationToken token)
    {
        // Only the status is checked; any response body is ignored.
        using var response = await http.PutAsJsonAsync($"api/sources/documents/{id}", request, token);
        response.EnsureSuccessStatusCode();
    }

    public async Task Delete(Guid id, CancellationToken token)
    {
        using var response = await http.DeleteAsync($"api/sources/documents/{id}", token);
        response.EnsureSuccessStatusCode();
    }

    public async Task<byte[]> Original(Guid id, CancellationToken token)
    {
        // The whole file body is read into one byte array in memory, with no size limit here.
        using var response = await http.GetAsync($"api/sources/documents/{id}/original", token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    /// <summary>
    /// Routes passed here are relative to api/sources/; the scientific calls below build full paths
    /// themselves.
    /// </summary>
    private async Task<T> Get<T>(string route, CancellationToken token)
    {
        using var response = await http.GetAsync("api/sources/" + route, token);
        return await Read<T>(response, token);
    }

    /// <summary>
    /// A non-success status throws HttpRequestException before the body is read, and a JSON literal
    /// null becomes an InvalidDataException.
    /// </summary>
    private static async Task<T> Read<T>(HttpResponseMessage response, CancellationToken token)
    {
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<T>(token)
            ?? throw new InvalidDataException("Пустой ответ библиотеки.");
    }

    public Task<SourceIndexStatus> IndexStatus(Guid document, CancellationToken token) =>
        Get<SourceIndexStatus>($"documents/{document}/index", token);

    /// <summary>
    /// Index starts indexing with a POST of an empty JSON object on processingHttp, while
    /// IndexStatus only reads the state with a GET.
    /// </summary>
    public async Task<SourceIndexStatus> Index(Guid document, CancellationToken token)
    {
        using var response = await processingHttp.PostAsJsonAsync(
            $"api/sources/documents/{document}/index", new { }, token);
        return await Read<SourceIndexStatus>(response, token);
    }

    public async Task<Guid> CreateScientificWorkspace(CancellationToken token)
    {
        using var response = await http.PostAsJsonAsync("api/scientific/workspaces", new { }, token);
        // Only WorkId is taken from the returned body.
        return (await Read<ScientificWorkspaceResponse>(response, token)).WorkId;
    }

    public async Task<Guid[]> ScientificWorkspaces(CancellationToken token)
    {
        using var response = await http.GetAsync("api/scientific/workspaces", token);
        return await Read<Guid[]>(response, token);
    }

    public async Task<ScientificSearchResult> ScientificSearch(
        ScientificSearchRequest request, CancellationToken token)
    {
        using var response = await http.PostAsJsonAsync(
            "api/scientific/search", request, token);
        return await Read<ScientificSearchResult>(response, token);
    }

    public async Task<ScientificSearchResult> LibrarySearch(
        string provider, ScientificSearchRequest request, CancellationToken token)
    {
        // The provider is escaped as one path segment, so "a/b" is sent as "a%2Fb".
        using var response = await http.PostAsJsonAsync(
            "api/scientific/library-search/" + Uri.EscapeDataString(provider),
            request, token);
        return await Read<ScientificSearchResult>(response, token);
    }

    public async Task<ScientificSelectionDto[]> ScientificSources(Guid work, CancellationToken token)
    {
        using var response = await http.GetAsync($"api/scientific/workspaces/{work}/sources", token);
        return await Read<ScientificSelectionDto[]>(response, token);
    }

    public async Task<ScientificSelectionDto> SelectScientific(Guid work, string source,
        CancellationToken token)
    {
        // The anonymous body is serialized with the web defaults of System.Net.Http.Json, so its
        // property is sent as "sourceId".
        using var response = await http.PostAsJsonAsync(
            $"api/scientific/workspaces/{work}/sources", new { SourceId = source }, token);
        return await Read<ScientificSelectionDto>(response, token);
    }

    public async Task<ScientificSelectionDto> VerifyScientific(Guid work, Guid id,
        CancellationToken token)
    {
        using var response = await http.PostAsJsonAsync(
            $"api/scientific/workspaces/{work}/sources/{id}/verify", new { }, token);
        return await Read<ScientificSelectionDto>(response, token);
    }

    public async Task<ScientificSelectionDto> ProcessScientific(Guid work, Guid id,
        CancellationToken token)
    {
        // Runs processing through processingHttp and returns the selection, while
        // StartScientificProcessing, ScientificProcessing and CancelScientificProcessing start,
        // poll and cancel it through /processing on the main client.
        using var response = await processingHttp.PostAsJsonAsync(
            $"api/scientific/workspaces/{work}/sources/{id}/process", new { }, token);
        return await Read<ScientificSelectionDto>(response, token);
    }

    public async Task<ScientificProcessingProgress> StartScientificProcessing(
        Guid work, Guid id, CancellationToken token)
    {
        using var response = await http.PostAsJsonAsync(
            $"api/scientific/workspaces/{work}/sources/{id}/processing", new { }, token);
        return await Read<ScientificProcessingProgress>(response, token);
    }

    public async Task<ScientificProcessingProgress> ScientificProcessing(
        Guid work, Guid id, CancellationToken token)
    {
        using var response = await http.GetAsync(
            $"api/scientific/workspaces/{work}/sources/{id}/processing", token);
        return await Read<ScientificProcessingProgress>(response, token);
    }

    public async Task<ScientificProcessingProgress> CancelScientificProcessing(
        Guid work, Guid id, CancellationToken token)
    {
        using var response = await http.PostAsJsonAsync(
            $"api/scientific/workspaces/{work}/sources/{id}/processing/cancel", new { }, token);
        return await Read<ScientificProcessingProgress>(response, token);
    }

    public async Task DeleteScientific(Guid work, Guid id, CancellationToken token)
    {
        // Like Delete, this checks only the status and reads no body.
        using var response = await http.DeleteAsync(
            $"api/scientific/workspaces/{work}/sources/{id}", token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Maps the body returned when a scientific workspace is created.
    /// </summary>
    private sealed record ScientificWorkspaceResponse(Guid WorkId);
}
