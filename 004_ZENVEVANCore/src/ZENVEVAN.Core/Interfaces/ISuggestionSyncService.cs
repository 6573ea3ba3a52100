/*
 * Declares a queue-and-sync contract: teacher, work-type and moderation-message entries are
 * enqueued from local records, and SyncPendingAsync sends them on.
 */
using ZENVEVAN.Core.Models.Moderation;

namespace ZENVEVAN.Core.Interfaces;

/// <summary>Отправка предложений преподавателей, видов работ и сообщений модераторам.</summary>
public interface ISuggestionSyncService
{
    /// <summary>
    /// Takes no entry argument, so it works over whatever was enqueued earlier.
    /// </summary>
    Task SyncPendingAsync(CancellationToken cancellationToken = default);

    Task EnqueueTeacherSuggestionAsync(
        LocalTeacherEntry entry,
        CancellationToken cancellationToken = default);

    Task EnqueueWorkTypeSuggestionAsync(
        LocalWorkTypeEntry entry,
        CancellationToken cancellationToken = default);

    Task EnqueueMessageAsync(
        LocalModerationMessageEntry entry,
        CancellationToken cancellationToken = default);
}
