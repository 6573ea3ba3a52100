/*
 * Typed HTTP client for the mentor API. It reads and updates the user's mentor profile, lists
 * conversation threads and their messages, sends chat messages and requests a generated plan. Each
 * method makes one request with the injected HttpClient and throws HttpRequestException on a
 * non-success status through EnsureSuccessStatusCode. Otherwise it returns the JSON body
 * deserialized into the matching DTO.
 */
using System.Net.Http.Json;
using ZENVEVAN.Core.DTO.Mentor;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

public sealed class MentorApiClient : IMentorApiClient
{
    /// <summary>
    /// Supplied by the caller with a base address; relative paths such as "api/mentor/profile"
    /// resolve under it.
    /// </summary>
    private readonly HttpClient _http;

    public MentorApiClient(HttpClient http)
    {
        _http = http;
    }

    public async Task<MentorProfileDto> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/mentor/profile", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MentorProfileDto>(cancellationToken).ConfigureAwait(false)!;
    }

    public async Task<MentorProfileDto> UpdateProfileAsync(MentorProfileDto profile, CancellationToken cancellationToken = default)
    {
        // PUT sends the whole profile, and the method returns the profile as the server sends it
        // back, not the object passed in.
        var response = await _http.PutAsJsonAsync("api/mentor/profile", profile, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MentorProfileDto>(cancellationToken).ConfigureAwait(false)!;
    }

    public async Task<IReadOnlyList<MentorThreadDto>> GetThreadsAsync(CancellationToken cancellationToken = default)
    {
        var response = await _http.GetAsync("api/mentor/threads", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<List<MentorThreadDto>>(cancellationToken).ConfigureAwait(false))!;
    }

    public async Task<IReadOnlyList<MentorMessageDto>> GetMessagesAsync(Guid threadId, CancellationToken cancellationToken = default)
    {
        // The thread id is formatted into the path in the default hyphenated Guid form.
        var response = await _http.GetAsync($"api/mentor/threads/{threadId}/messages", cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<List<MentorMessageDto>>(cancellationToken).ConfigureAwait(false))!;
    }

    public async Task<MentorChatResponse> ChatAsync(MentorChatRequest request, CancellationToken cancellationToken = default)
    {
        // Chat and plan requests are POSTed as JSON, and their response objects come straight from
        // the server's reply.
        var response = await _http.PostAsJsonAsync("api/mentor/chat", request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MentorChatResponse>(cancellationToken).ConfigureAwait(false)!;
    }

    public async Task<MentorPlanResponse> GeneratePlanAsync(MentorPlanRequest request, CancellationToken cancellationToken = default)
    {
        var response = await _http.PostAsJsonAsync("api/mentor/plan", request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<MentorPlanResponse>(cancellationToken).ConfigureAwait(false)!;
    }
}
