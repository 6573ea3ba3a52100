using System.Net.Http.Json;
using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Moderation;

public sealed class SuggestionSubmitClient : ISuggestionSubmitClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<SuggestionSubmitClient> _logger;

    public SuggestionSubmitClient(HttpClient httpClient, ILogger<SuggestionSubmitClient> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public Task<SubmitSuggestionResponse> SubmitTeacherAsync(
        SubmitTeacherSuggestionRequest request,
        CancellationToken cancellationToken = default) =>
        PostAsync("/api/suggestions/teachers", request, cancellationToken);

    public Task<SubmitSuggestionResponse> SubmitWorkTypeAsync(
        SubmitWorkTypeSuggestionRequest request,
        CancellationToken cancellationToken = default) =>
        PostAsync("/api/suggestions/worktypes", request, cancellationToken);

    public Task<SubmitSuggestionResponse> SubmitMessageAsync(
        SubmitModerationMessageRequest request,
        CancellationToken cancellationToken = default) =>
        PostAsync("/api/suggestions/messages", request, cancellationToken);

    public async Task<UserFeedbackDto> GetUserFeedbackAsync(string userFingerprint, CancellationToken cancellationToken = default)
    {
        var url = $"/api/suggestions/feedback?userFingerprint={Uri.EscapeDataString(userFingerprint)}";
        var response = await _httpClient.GetAsync(url, cancellationToken);

        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogWarning("Get feedback failed {Status}: {Body}", (int)response.StatusCode, body);
            throw new HttpRequestException($"Не удалось загрузить ответы модерации: {(int)response.StatusCode}");
        }

        var result = await response.Content.ReadFromJsonAsync<UserFeedbackDto>(cancellationToken);
        return result ?? new UserFeedbackDto();
    }

    private async Task<SubmitSuggestionResponse> PostAsync<T>(string url, T payload, CancellationToken cancellationToken)
    {
        var response = await _httpClient.PostAsJsonAsync(url, payload, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            _logger.LogWarning("Suggestion submit failed {Status}: {Body}", (int)response.StatusCode, body);
            throw new HttpRequestException($"Не удалось отправить предложение: {(int)response.StatusCode}");
        }

        var result = await response.Content.ReadFromJsonAsync<SubmitSuggestionResponse>(cancellationToken);
        return result ?? new SubmitSuggestionResponse();
    }
}
