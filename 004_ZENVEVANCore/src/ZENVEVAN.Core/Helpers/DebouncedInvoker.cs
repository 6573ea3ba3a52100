/*
 * Runs an async action once a set delay passes with no further Schedule call. Each Schedule
 * cancels the pending source under the lock, installs a new one and starts RunAsync without
 * awaiting it. A run still in its delay is cancelled and never reaches the action. With a 300 ms
 * delay and calls at 0, 100 and 250 ms, only the third runs, at about 550 ms.
 */
namespace ZENVEVAN.Core.Helpers;

/// <summary>
/// Коалесцирует частые вызовы: после окна без нового запроса выполняется <paramref name="action"/>.
/// </summary>
public sealed class DebouncedInvoker : IDisposable
{
    private readonly TimeSpan _delay;
    private readonly Func<CancellationToken, Task> _action;
    private readonly object _gate = new();
    /// <summary>
    /// Source of the newest scheduled run, or null when nothing is pending. The run that owns it
    /// disposes it when that run ends.
    /// </summary>
    private CancellationTokenSource? _cts;

    public DebouncedInvoker(TimeSpan delay, Func<CancellationToken, Task> action)
    {
        _delay = delay;
        _action = action;
    }

    public void Schedule()
    {
        CancellationTokenSource next;
        lock (_gate)
        {
            CancelLocked();
            next = new CancellationTokenSource();
            _cts = next;
        }

        // Fire-and-forget: the task is discarded, so the caller never observes exceptions from the
        // action other than cancellation and disposal.
        _ = RunAsync(next);
    }

    public void CancelPending()
    {
        lock (_gate)
        {
            // This only cancels; the running task disposes its own source in its finally block.
            CancelLocked();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // A run still in flight then finds the slot empty and disposes its own source again,
            // which CancellationTokenSource allows.
            CancelLocked();
            DisposeLocked();
        }
    }

    private async Task RunAsync(CancellationTokenSource cts)
    {
        try
        {
            // Reading Token throws ObjectDisposedException if Dispose already ran, and the catch
            // below absorbs it.
            var token = cts.Token;
            // ConfigureAwait(false) means the action may start on a thread-pool thread rather than
            // in the caller's context.
            await Task.Delay(_delay, token).ConfigureAwait(false);
            // The same token reaches the action, so a later Schedule also cancels an action that
            // is already running.
            await _action(token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            /* отменено новым запросом или Dispose */
        }
        catch (ObjectDisposedException)
        {
            /* параллельный Dispose */
        }
        finally
        {
            lock (_gate)
            {
                // If a newer Schedule replaced the slot, only this run's own source is disposed
                // and the newer one is left alone.
                if (ReferenceEquals(_cts, cts))
                {
                    _cts?.Dispose();
                    _cts = null;
                }
                else
                {
                    cts.Dispose();
                }
            }
        }
    }

    private void CancelLocked()
    {
        if (_cts is null) return;
        try
        {
            // Cancel does not dispose; ownership of the source stays with RunAsync.
            _cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            /* CTS уже освобождён; слот очищается в finally */
        }
    }

    private void DisposeLocked()
    {
        if (_cts is null) return;
        _cts.Dispose();
        _cts = null;
    }
}
