/*
 * Runs the suggestion sync in the background every two minutes until disposed. Start launches the
 * loop once on the thread pool. A failed sync is logged and the loop carries on, while
 * cancellation ends it. Dispose cancels the token, waits up to two seconds for the loop to stop,
 * then disposes the token source.
 */
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace ZENVEVAN.Infrastructure.Moderation;

public sealed class SuggestionSyncBackgroundWorker : IDisposable
{
    private readonly ISuggestionSyncService _syncService;
    private readonly ILogger<SuggestionSyncBackgroundWorker> _logger;
    private readonly CancellationTokenSource _cts = new();
    private Task? _loopTask;
    private bool _disposed;

    public SuggestionSyncBackgroundWorker(ISuggestionSyncService syncService, ILogger<SuggestionSyncBackgroundWorker> logger)
    {
        _syncService = syncService;
        _logger = logger;
    }

    public void Start()
    {
        if (_loopTask != null)
            return;

        _loopTask = Task.Run(RunLoopAsync);
    }

    private async Task RunLoopAsync()
    {
        CancellationToken token;
        // Reading Token throws if Dispose has already released the source before the loop got to
        // run; in that case the loop simply exits.
        try
        {
            token = _cts.Token;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        while (!token.IsCancellationRequested)
        {
            try
            {
                await _syncService.SyncPendingAsync(token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException and not ObjectDisposedException)
            {
                _logger.LogWarning(ex, "Background suggestion sync failed");
            }

            try
            {
                await Task.Delay(TimeSpan.FromMinutes(2), token);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        try
        {
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        try
        {
            // The bounded wait gives a running sync time to see the cancellation before the token
            // source is disposed. Any exception from the wait is ignored.
            _loopTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
        }

        _cts.Dispose();
    }
}
