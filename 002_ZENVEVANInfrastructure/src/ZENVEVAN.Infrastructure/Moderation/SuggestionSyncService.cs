/*
 * Uploads locally stored teacher, work-type and moderation-message suggestions to the server, then
 * reconciles them. A cycle runs under a semaphore: it visits each pending list in turn, records
 * per entry whether its upload succeeded, and finally deletes local teachers and work types that
 * the server reports as approved or merged. The Enqueue methods only start such a cycle. The same
 * fingerprint and app version are sent with every request.
 */
using ZENVEVAN.Core.DTO.Moderation;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Core.Models.Moderation;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Moderation;

public sealed class SuggestionSyncService : ISuggestionSyncService
{
    private readonly ILocalDictionaryStore _store;
    private readonly ISuggestionSubmitClient _submitClient;
    private readonly IClientFingerprintService _fingerprintService;
    private readonly ILogger<SuggestionSyncService> _logger;
    /// <summary>
    /// Allows one cycle at a time. It is entered with a zero timeout, so concurrent callers skip
    /// the cycle rather than queue for it.
    /// </summary>
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    public SuggestionSyncService(
        ILocalDictionaryStore store,
        ISuggestionSubmitClient submitClient,
        IClientFingerprintService fingerprintService,
        ILogger<SuggestionSyncService> logger)
    {
        _store = store;
        _submitClient = submitClient;
        _fingerprintService = fingerprintService;
        _logger = logger;
    }

    public Task EnqueueTeacherSuggestionAsync(LocalTeacherEntry entry, CancellationToken cancellationToken = default)
    {
        return SyncPendingAsync(cancellationToken);
    }

    public Task EnqueueWorkTypeSuggestionAsync(LocalWorkTypeEntry entry, CancellationToken cancellationToken = default)
    {
        return SyncPendingAsync(cancellationToken);
    }

    public Task EnqueueMessageAsync(LocalModerationMessageEntry entry, CancellationToken cancellationToken = default)
    {
        return SyncPendingAsync(cancellationToken);
    }

    /// <summary>
    /// If a cycle is already running, this returns at once without waiting for it, while an already
    /// cancelled token throws before the lock is taken. Once the lock is held, any exception,
    /// cancellation included, is logged and swallowed, and the lock is always released.
    /// </summary>
    public async Task SyncPendingAsync(CancellationToken cancellationToken = default)
    {
        if (!await _syncLock.WaitAsync(0, cancellationToken))
            return;

        try
        {
            await SyncTeachersAsync(cancellationToken);
            await SyncWorkTypesAsync(cancellationToken);
            await SyncMessagesAsync(cancellationToken);
            // Reconciliation runs last, so entries uploaded earlier in this same cycle already
            // carry their server id.
            await RemoveHeldByServerAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Suggestion sync cycle failed");
        }
        finally
        {
            _syncLock.Release();
        }
    }

    private async Task SyncTeachersAsync(CancellationToken cancellationToken)
    {
        var entries = await _store.GetPendingTeacherUploadsAsync(cancellationToken);
        // Each entry is handled on its own: a failure, cancellation included, marks only that
        // entry Failed with the exception message, and the loop moves on. If saving that Failed
        // state throws too, the exception ends the whole cycle.
        foreach (var entry in entries)
        {
            try
            {
                var response = await _submitClient.SubmitTeacherAsync(new SubmitTeacherSuggestionRequest
                {
                    FullName = entry.FullName,
                    Position = entry.Position,
                    Faculty = entry.Faculty,
                    University = entry.University,
                    ClientVersion = _fingerprintService.GetAppVersion(),
                    UserFingerprint = _fingerprintService.GetFingerprint(),
                    Source = "desktop-dictionaries"
                }, cancellationToken);

                // The server's id is stored so RemoveHeldByServerAsync can later match this entry.
                entry.UploadStatus = LocalUploadStatus.Uploaded;
                entry.ServerSuggestionId = response.Id;
                entry.LastError = null;
                await _store.UpdateLocalTeacherAsync(entry, cancellationToken);
                _logger.LogInformation("Teacher suggestion uploaded for local #{LocalId}", entry.LocalId);
            }
            catch (Exception ex)
            {
                entry.UploadStatus = LocalUploadStatus.Failed;
                entry.LastError = ex.Message;
                await _store.UpdateLocalTeacherAsync(entry, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Same per-entry success and failure handling as for teachers, but without the Source field or
    /// a success log line.
    /// </summary>
    private async Task SyncWorkTypesAsync(CancellationToken cancellationToken)
    {
        var entries = await _store.GetPendingWorkTypeUploadsAsync(cancellationToken);
        foreach (var entry in entries)
        {
            try
            {
                var response = await _submitClient.SubmitWorkTypeAsync(new SubmitWorkTypeSuggestionRequest
                {
                    Name = entry.Name,
                    Structure = entry.Structure,
                    ModerationComment = entry.ModerationComment,
                    ClientVersion = _fingerprintService.GetAppVersion(),
                    UserFingerprint = _fingerprintService.GetFingerprint()
                }, cancellationToken);

                entry.UploadStatus = LocalUploadStatus.Uploaded;
                entry.ServerSuggestionId = response.Id;
                entry.LastError = null;
                await _store.UpdateLocalWorkTypeAsync(entry, cancellationToken);
            }
            catch (Exception ex)
            {
                entry.UploadStatus = LocalUploadStatus.Failed;
                entry.LastError = ex.Message;
                await _store.UpdateLocalWorkTypeAsync(entry, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Модератор принял предложение: запись есть на сервере, и серверная запись главнее локальной
    /// — локальная копия удаляется.
    /// </summary>
    private async Task RemoveHeldByServerAsync(CancellationToken cancellationToken)
    {
        var teachers = await _store.GetLocalTeachersAsync(cancellationToken);
        var workTypes = await _store.GetLocalWorkTypesAsync(cancellationToken);
        if (!teachers.Any(e => e.ServerSuggestionId is not null) && !workTypes.Any(e => e.ServerSuggestionId is not null))
            return; // нечего сверять — без лишнего запроса на каждом цикле синхронизации
        var feedback = await _submitClient.GetUserFeedbackAsync(_fingerprintService.GetFingerprint(), cancellationToken);
        // Keys are (Kind, Id) pairs taken from suggestions whose status is exactly "Approved" or
        // "Merged". For example, ("Teacher", 42, "Approved") removes the local teacher whose
        // ServerSuggestionId is 42, while a local work type with id 42 is kept because the kind
        // differs. Comparisons are case-sensitive.
        var held = feedback.Suggestions.Where(s => s.Status is "Approved" or "Merged").Select(s => (s.Kind, (long?)s.Id)).ToHashSet();
        foreach (var entry in teachers.Where(e => held.Contains(("Teacher", e.ServerSuggestionId))))
            await _store.RemoveLocalTeacherAsync(entry.LocalId, cancellationToken);
        foreach (var entry in workTypes.Where(e => held.Contains(("WorkType", e.ServerSuggestionId))))
            await _store.RemoveLocalWorkTypeAsync(entry.LocalId, cancellationToken);
    }

    /// <summary>
    /// Messages follow the same per-entry pattern but store the server's id as ServerMessageId.
    /// RemoveHeldByServerAsync never removes them.
    /// </summary>
    private async Task SyncMessagesAsync(CancellationToken cancellationToken)
    {
        var entries = await _store.GetPendingMessageUploadsAsync(cancellationToken);
        foreach (var entry in entries)
        {
            try
            {
                var response = await _submitClient.SubmitMessageAsync(new SubmitModerationMessageRequest
                {
                    Type = entry.Type.ToString(),
                    Message = entry.Message,
                    AppVersion = _fingerprintService.GetAppVersion(),
                    UserFingerprint = _fingerprintService.GetFingerprint()
                }, cancellationToken);

                entry.UploadStatus = LocalUploadStatus.Uploaded;
                entry.ServerMessageId = response.Id;
                entry.LastError = null;
                await _store.UpdateLocalMessageAsync(entry, cancellationToken);
            }
            catch (Exception ex)
            {
                entry.UploadStatus = LocalUploadStatus.Failed;
                entry.LastError = ex.Message;
                await _store.UpdateLocalMessageAsync(entry, cancellationToken);
            }
        }
    }
}
