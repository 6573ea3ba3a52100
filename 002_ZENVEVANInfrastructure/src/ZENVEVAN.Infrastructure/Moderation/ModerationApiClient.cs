using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Moderation;
using ZENVEVAN.Core.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ZENVEVAN.Infrastructure.Moderation;

public sealed class ModerationApiClient : IModerationApiClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<ModerationApiClient> _logger;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public ModerationApiClient(
        HttpClient httpClient,
        IOptions<ModerationOptions> options,
        ILogger<ModerationApiClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<IReadOnlyList<TeacherSuggestion>> GetPendingTeachersAsync(int page, int pageSize, CancellationToken cancellationToken = default)
    {
        return await GetAsync<List<TeacherSuggestion>>($"/api/moderation/teachers/pending?page={page}&pageSize={pageSize}", cancellationToken)
               ?? new List<TeacherSuggestion>();
    }

    public async Task<IReadOnlyList<WorkTypeSuggestion>> GetPendingWorkTypesAsync(int page, int pageSize, CancellationToken cancellationToken = default)
    {
        return await GetAsync<List<WorkTypeSuggestion>>($"/api/moderation/worktypes/pending?page={page}&pageSize={pageSize}", cancellationToken)
               ?? new List<WorkTypeSuggestion>();
    }

    public async Task<IReadOnlyList<ModerationMessage>> GetMessagesAsync(string? status, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        var url = $"/api/moderation/messages?page={page}&pageSize={pageSize}";
        if (!string.IsNullOrWhiteSpace(status))
        {
            url += $"&status={Uri.EscapeDataString(status)}";
        }

        return await GetAsync<List<ModerationMessage>>(url, cancellationToken) ?? new List<ModerationMessage>();
    }

    public Task<ModerationStatisticsDto> GetStatisticsAsync(CancellationToken cancellationToken = default)
    {
        return GetRequiredAsync<ModerationStatisticsDto>("/api/moderation/statistics", cancellationToken);
    }

    public async Task<IReadOnlyList<SimilarTeacherDto>> FindSimilarTeachersAsync(long suggestionId, CancellationToken cancellationToken = default)
    {
        return await GetAsync<List<SimilarTeacherDto>>($"/api/moderation/teachers/{suggestionId}/similar", cancellationToken)
               ?? new List<SimilarTeacherDto>();
    }

    public Task ApproveTeacherAsync(long id, ApproveTeacherSuggestionRequest request, CancellationToken cancellationToken = default) =>
        PostAsync($"/api/moderation/teachers/{id}/approve", request, cancellationToken);

    public Task ApproveWorkTypeAsync(long id, ApproveWorkTypeSuggestionRequest request, CancellationToken cancellationToken = default) =>
        PostAsync($"/api/moderation/worktypes/{id}/approve", request, cancellationToken);

    public Task RejectTeacherAsync(long id, RejectSuggestionRequest request, CancellationToken cancellationToken = default) =>
        PostAsync($"/api/moderation/teachers/{id}/reject", request, cancellationToken);

    public Task RejectWorkTypeAsync(long id, RejectSuggestionRequest request, CancellationToken cancellationToken = default) =>
        PostAsync($"/api/moderation/worktypes/{id}/reject", request, cancellationToken);

    public Task MergeTeacherAsync(long id, MergeTeacherSuggestionRequest request, CancellationToken cancellationToken = default) =>
        PostAsync($"/api/moderation/teachers/{id}/merge", request, cancellationToken);

    public Task ResolveMessageAsync(long id, ResolveMessageRequest request, CancellationToken cancellationToken = default) =>
        PostAsync($"/api/moderation/messages/{id}/resolve", request ?? new ResolveMessageRequest(), cancellationToken);

    public Task ArchiveMessageAsync(long id, CancellationToken cancellationToken = default) =>
        PostAsync($"/api/moderation/messages/{id}/archive", new EmptyRequest(), cancellationToken);

    public Task DeferMessageAsync(long id, CancellationToken cancellationToken = default) =>
        PostAsync($"/api/moderation/messages/{id}/defer", new EmptyRequest(), cancellationToken);

    private async Task<T?> GetAsync<T>(string url, CancellationToken cancellationToken)
    {
        var response = await _httpClient.GetAsync(url, cancellationToken);
        await EnsureSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken);
    }

    private async Task<T> GetRequiredAsync<T>(string url, CancellationToken cancellationToken)
    {
        var result = await GetAsync<T>(url, cancellationToken);
        return result ?? throw new InvalidOperationException($"Empty response from {url}");
    }

    private async Task PostAsync<T>(string url, T payload, CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(url, payload, cancellationToken);
        await EnsureSuccessAsync(response);
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        var body = await response.Content.ReadAsStringAsync();
        _logger.LogWarning("Moderation API error {Status}: {Body}", (int)response.StatusCode, body);
        throw new HttpRequestException($"Moderation API error {(int)response.StatusCode}");
    }

    private sealed class EmptyRequest
    {
    }
}
