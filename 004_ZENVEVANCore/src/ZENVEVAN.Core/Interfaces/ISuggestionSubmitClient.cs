/*
 * Declares the calls that send teacher, work-type and moderation-message suggestions to the
 * moderation server, each returning a SubmitSuggestionResponse, plus a feedback lookup.
 */
using ZENVEVAN.Core.DTO.Moderation;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Отправка предложений на сервер модерации.</summary>
public interface ISuggestionSubmitClient
{
    Task<SubmitSuggestionResponse> SubmitTeacherAsync(
        SubmitTeacherSuggestionRequest request,
        CancellationToken cancellationToken = default);

    Task<SubmitSuggestionResponse> SubmitWorkTypeAsync(
        SubmitWorkTypeSuggestionRequest request,
        CancellationToken cancellationToken = default);

    Task<SubmitSuggestionResponse> SubmitMessageAsync(
        SubmitModerationMessageRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The user is identified here only by a fingerprint string.
    /// </summary>
    Task<UserFeedbackDto> GetUserFeedbackAsync(
        string userFingerprint,
        CancellationToken cancellationToken = default);
}
