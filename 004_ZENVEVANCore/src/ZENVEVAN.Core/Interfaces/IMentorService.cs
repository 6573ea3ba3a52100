/*
 * Mentor operations that match IMentorApiClient one-to-one, except that every method takes userId
 * as its first argument.
 */
using ZENVEVAN.Core.DTO.Mentor;

namespace ZENVEVAN.Core.Interfaces;

public interface IMentorService
{
    Task<MentorProfileDto> GetProfileAsync(string userId, CancellationToken cancellationToken = default);
    Task<MentorProfileDto> UpdateProfileAsync(string userId, MentorProfileDto profile, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<MentorThreadDto>> GetThreadsAsync(string userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Messages are read per thread, using the userId plus the thread's Guid.
    /// </summary>
    Task<IReadOnlyList<MentorMessageDto>> GetMessagesAsync(string userId, Guid threadId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Chat and plan requests also carry the userId alongside their request DTO.
    /// </summary>
    Task<MentorChatResponse> ChatAsync(string userId, MentorChatRequest request, CancellationToken cancellationToken = default);
    Task<MentorPlanResponse> GeneratePlanAsync(string userId, MentorPlanRequest request, CancellationToken cancellationToken = default);
}
