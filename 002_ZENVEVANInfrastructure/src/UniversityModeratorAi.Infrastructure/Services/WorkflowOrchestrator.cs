using ZENVEVAN.Core.DTO;
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Services;

public class WorkflowOrchestrator : IWorkflowOrchestrator
{
    private readonly IGenerationCoordinator _generationCoordinator;
    private readonly ICurrentUserAccessor _currentUserAccessor;
    private readonly ILogger<WorkflowOrchestrator> _logger;

    private CancellationTokenSource? _generationCts;
    private readonly object _generationLock = new();

    public WorkflowOrchestrator(
        IGenerationCoordinator generationCoordinator,
        ICurrentUserAccessor currentUserAccessor,
        ILogger<WorkflowOrchestrator> logger)
    {
        _generationCoordinator = generationCoordinator;
        _currentUserAccessor = currentUserAccessor;
        _logger = logger;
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
            try { _generationCts?.Cancel(); } catch (ObjectDisposedException) { }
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
                if (!_generationCts.IsCancellationRequested)
                {
                    _logger.LogInformation("Отмена текущей генерации через WorkflowOrchestrator.");
                    _generationCts.Cancel();
                }
            }
            catch (ObjectDisposedException)
            {
                _generationCts = null;
            }
        }
    }
}
