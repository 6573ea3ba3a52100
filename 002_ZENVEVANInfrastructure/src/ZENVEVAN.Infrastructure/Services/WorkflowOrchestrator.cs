/*
 * Sends the user's generation work either to the server API or to the local generation
 * coordinator, and each entry point first calls GetRequiredUserId. Recent operations and task
 * solving go over HTTP. Solving validates the request, reads either a failure code or the result,
 * and writes a successful answer to a temporary DOCX that is registered with the temp-file
 * manager. Generation goes through the coordinator using a linked cancellation source kept under a
 * lock, so starting a new run cancels the one in progress, and CancelGeneration stops the current
 * one.
 */
using System.Net.Http.Json;
using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using ZENVEVAN.Infrastructure.Export;
using ZENVEVAN.Infrastructure.Http;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

public class WorkflowOrchestrator : IWorkflowOrchestrator, IGenerationOperationReader
{
    private readonly IGenerationCoordinator _generationCoordinator;
    private readonly ICurrentUserAccessor _currentUserAccessor;
    private readonly ILogger<WorkflowOrchestrator> _logger;
    private readonly HttpClient _http;
    private readonly IGenerationRequestValidator _validator;
    private readonly ITempFileManager _tempFiles;

    /// <summary>
    /// Source for the generation currently running, or null. It is read and replaced only under
    /// _generationLock.
    /// </summary>
    private CancellationTokenSource? _generationCts;
    private readonly object _generationLock = new();

    public WorkflowOrchestrator(
        IGenerationCoordinator generationCoordinator,
        ICurrentUserAccessor currentUserAccessor,
        ILogger<WorkflowOrchestrator> logger,
        HttpClient http,
        IGenerationRequestValidator validator,
        ITempFileManager tempFiles)
    {
        _generationCoordinator = generationCoordinator;
        _currentUserAccessor = currentUserAccessor;
        _logger = logger;
        _http = http;
        _validator = validator;
        _tempFiles = tempFiles;
    }

    /// <summary>Недавние операции генерации пользователя (новые первыми).</summary>
    public async Task<GenerationOperationStatus[]> GetRecentOperationsAsync(CancellationToken cancellationToken = default)
    {
        // The returned id is discarded; the call stands only as a precondition before contacting
        // the server.
        _currentUserAccessor.GetRequiredUserId();
        using var response = await _http.GetAsync("/api/generation/operations", cancellationToken).ConfigureAwait(false);
        await response.EnsureSuccessOrThrowApiErrorAsync(cancellationToken).ConfigureAwait(false);
        var items = await response.Content.ReadFromJsonAsync<GenerationOperationStatus[]>(cancellationToken).ConfigureAwait(false);
        // A null body becomes an empty array, and sorting by UpdatedAt descending puts the latest
        // operation first.
        return (items ?? []).OrderByDescending(static x => x.UpdatedAt).ToArray();
    }

    /// <summary>
    /// Решение задачи: POST /api/generation/solve. Оплату (баллы/подписку) проверяет и списывает сервер;
    /// при нехватке баллов/подписки результат помечается NeedsUpgrade. Готовое решение сохраняется во временный DOCX.
    /// </summary>
    public async Task<SolveGenerationResult> SolveWithBillingAsync(GenerationRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        _currentUserAccessor.GetRequiredUserId();
        // The operation is set to Solve before validation, overwriting whatever the caller set, so
        // validation sees a solve request.
        request.Operation = ZENVEVAN.Core.Models.GenerationOperation.Solve;
        if (!_validator.Validate(request, out var error))
            return new SolveGenerationResult { Success = false, ErrorMessage = error };

        using var response = await _http.PostAsJsonAsync("/api/generation/solve", request, cancellationToken).ConfigureAwait(false);
        // The body is read as the result only when ReadFailureAsync yields null. Otherwise the
        // failure result built from its error code is used, and an empty body throws
        // solve_result_empty.
        var result = await ApiGenerationService.ReadFailureAsync(response,
                code => new SolveGenerationResult { Success = false, ErrorMessage = code }, cancellationToken).ConfigureAwait(false)
            ?? await response.Content.ReadFromJsonAsync<SolveGenerationResult>(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("solve_result_empty");
        // A response that claims success but carries no content is treated as a failure with code
        // parse_failed.
        if (!result.Success || result.Content is null)
        {
            result.Success = false;
            if (string.IsNullOrWhiteSpace(result.ErrorMessage)) result.ErrorMessage = "parse_failed";
            // The |= keeps a NeedsUpgrade flag the server already set, and adds it for the three
            // billing codes.
            result.NeedsUpgrade |= result.ErrorMessage is "insufficient_balance" or "subscription_required" or "subscription_limit_reached";
            _logger.LogInformation("Решение задачи не выполнено: {Code}", result.ErrorMessage);
            return result;
        }

        var folder = Path.Combine(Path.GetTempPath(), "ZENVEVAN", "solve");
        Directory.CreateDirectory(folder);
        // A fresh GUID in N format keeps file names unique across repeated or concurrent solves.
        var path = Path.Combine(folder, $"solve-{Guid.NewGuid():N}.docx");
        var content = result.Content;
        // Section order sets the document layout. The verification paragraph is null when the
        // server sent no verification.
        await AssistantSimpleDocxExporter.ExportAsync(path, "Решение задачи",
        [
            new AssistantReportSection { Heading = "Условие", Paragraph = request.Problem },
            new AssistantReportSection { Heading = "Ответ", Paragraph = content.Answer },
            new AssistantReportSection { Heading = "Решение", Paragraph = content.Solution },
            new AssistantReportSection { Heading = "Объяснение", Paragraph = content.QualityExplanation },
            new AssistantReportSection { Heading = "Проверка", Paragraph = content.Verification?.Message }
        ], cancellationToken).ConfigureAwait(false);
        // ArtifactPath is set, and the file registered for cleanup, only after ValidateDocx
        // returns.
        GeneratedFile.ValidateDocx(path);
        _tempFiles.RegisterTempFile(path);
        result.ArtifactPath = path;
        return result;
    }

    public Task<int> EstimateCostAsync(GenerationRequest request, CancellationToken cancellationToken = default)
    {
        _currentUserAccessor.GetRequiredUserId();
        return _generationCoordinator.EstimateCostAsync(request, cancellationToken);
    }

    public async Task<GenerationResult> GenerateAsync(GenerationRequest request, IProgress<int>? progress = null, CancellationToken cancellationToken = default)
    {
        _currentUserAccessor.GetRequiredUserId();

        CancellationTokenSource cts;
        lock (_generationLock)
        {
            // Cancelling the previous source stops the earlier run, and the catch tolerates a
            // source that has already been disposed.
            try { _generationCts?.Cancel(); } catch (ObjectDisposedException) { }
            // Linked to the caller's token, so the caller, CancelGeneration or a newer run can
            // each cancel this run.
            cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _generationCts = cts;
        }

        var ct = cts.Token;
        try
        {
            return await _generationCoordinator.GenerateAsync(request, ct, progress).ConfigureAwait(false);
        }
        finally
        {
            lock (_generationLock)
            {
                // Only the run that still owns the field clears it, so a finishing older run never
                // erases a newer run's source.
                if (ReferenceEquals(_generationCts, cts))
                    _generationCts = null;
            }
            cts.Dispose();
        }
    }

    public void CancelGeneration()
    {
        lock (_generationLock)
        {
            if (_generationCts == null) return;
            try
            {
                // When cancellation was already requested, nothing is logged or cancelled again,
                // so repeated calls log once.
                if (!_generationCts.IsCancellationRequested)
                {
                    _logger.LogInformation("Отмена текущей генерации через WorkflowOrchestrator.");
                    _generationCts.Cancel();
                }
            }
            catch (ObjectDisposedException)
            {
                // A source found disposed is dropped from the field.
                _generationCts = null;
            }
        }
    }
}
