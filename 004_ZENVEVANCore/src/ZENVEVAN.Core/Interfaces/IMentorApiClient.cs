/*
 * Mentor client calls with no user id parameter: read and update the profile, list threads and a
 * thread's messages by Guid, send a chat request, and request a plan.
 */
using ZENVEVAN.Core.DTO.Mentor;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Контракт клиента к серверному AI-Ментору
/// (<c>/api/mentor/*</c>). Запросы автоматически подписываются
/// Bearer-токеном сессии — сервер сам заполняет user_id.
/// </summary>
public interface IMentorApiClient
{
    Task<MentorProfileDto> GetProfileAsync(CancellationToken cancellationToken = default);
    Task<MentorProfileDto> UpdateProfileAsync(MentorProfileDto profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MentorThreadDto>> GetThreadsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MentorMessageDto>> GetMessagesAsync(Guid threadId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Chat and plan generation each take a request DTO and return a matching response DTO.
    /// </summary>
    Task<MentorChatResponse> ChatAsync(MentorChatRequest request, CancellationToken cancellationToken = default);
    Task<MentorPlanResponse> GeneratePlanAsync(MentorPlanRequest request, CancellationToken cancellationToken = default);
}
