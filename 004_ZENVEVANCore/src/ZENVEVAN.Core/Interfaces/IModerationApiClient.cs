/*
 * Curator-side moderation calls: paged lists of pending teacher suggestions, pending work-type
 * suggestions and messages, plus statistics and a similar-teacher lookup; suggestions are
 * approved, rejected or merged by long id, and messages are resolved, archived or deferred.
 */
using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Models.Moderation;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>
/// Серверная модерация. Все куратор-эндпоинты
/// авторизуются тем же Bearer-токеном, что и остальные запросы клиента:
/// запрос выполняется от имени куратора.
/// </summary>
public interface IModerationApiClient
{
    Task<IReadOnlyList<TeacherSuggestion>> GetPendingTeachersAsync(int page, int pageSize, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkTypeSuggestion>> GetPendingWorkTypesAsync(int page, int pageSize, CancellationToken cancellationToken = default);
    /// <summary>
    /// status is nullable, so messages can be listed with or without a status filter, paged like
    /// the pending lists.
    /// </summary>
    Task<IReadOnlyList<ModerationMessage>> GetMessagesAsync(string? status, int page, int pageSize, CancellationToken cancellationToken = default);
    Task<ModerationStatisticsDto> GetStatisticsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Похожие записи того же автора — кандидаты на объединение дублей.
    /// </summary>
    Task<IReadOnlyList<SimilarTeacherDto>> FindSimilarTeachersAsync(long suggestionId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Approve and reject exist for both suggestion kinds, each approve with its own request body;
    /// both rejects share one RejectSuggestionRequest type.
    /// </summary>
    Task ApproveTeacherAsync(long id, ApproveTeacherSuggestionRequest request, CancellationToken cancellationToken = default);
    Task ApproveWorkTypeAsync(long id, ApproveWorkTypeSuggestionRequest request, CancellationToken cancellationToken = default);
    Task RejectTeacherAsync(long id, RejectSuggestionRequest request, CancellationToken cancellationToken = default);
    Task RejectWorkTypeAsync(long id, RejectSuggestionRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Merge exists only for teacher suggestions, matching the similar-teacher lookup above.
    /// </summary>
    Task MergeTeacherAsync(long id, MergeTeacherSuggestionRequest request, CancellationToken cancellationToken = default);

    Task ResolveMessageAsync(long id, ResolveMessageRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// Archive and defer take only the message id, while resolve also sends a
    /// ResolveMessageRequest.
    /// </summary>
    Task ArchiveMessageAsync(long id, CancellationToken cancellationToken = default);
    Task DeferMessageAsync(long id, CancellationToken cancellationToken = default);
}
