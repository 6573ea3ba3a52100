/*
 * Keeps the current user's available balance as a bindable value and reloads it from the ballot
 * service. Reloads happen on user request, on background polls, and when the shared refresh signal
 * fires. Overlapping requests share one in-flight read. A user-facing request that arrives during
 * a read makes the loop read once more and turns on error reporting. Results are dropped when a
 * newer request is waiting or the user changed meanwhile. Derived classes supply Dispatch for
 * signal handlers and can switch reporting off through CanReportErrors.
 */
using ZENVEVAN.Core.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace ZENVEVAN.Infrastructure.Services;

public abstract class SessionBalanceState : INotifyPropertyChanged, IDisposable
{
    private readonly IBallotService _api;
    private readonly ICurrentUserAccessor _user;
    private readonly IBallotBalanceRefreshSignal _signal;
    private readonly IErrorHandler _errors;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _lifetime = new();
    private Task? _active;
    /// <summary>
    /// _pending marks a user-facing request that arrived during a read, _reportErrors routes
    /// failures to the error handler, and _notifying is set only while this instance raises the
    /// shared signal itself.
    /// </summary>
    private bool _pending, _reportErrors, _notifying, _disposed;
    private int _available;
    private bool _loading, _failed;

    protected SessionBalanceState(IBallotService api, ICurrentUserAccessor user,
        IBallotBalanceRefreshSignal signal, IErrorHandler errors, ILogger logger)
    {
        _api = api; _user = user; _signal = signal; _errors = errors; _logger = logger;
        _signal.RefreshRequested += OnRefreshRequested;
    }

    /// <summary>
    /// OnRefreshRequested hands its refresh to this method, so derived classes decide where that
    /// refresh runs.
    /// </summary>
    protected abstract void Dispatch(Action action);
    protected virtual bool CanReportErrors => true;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raises PropertyChanged only when the value actually changes; the caller name fills in the
    /// property, so the Available setter reports "Available".
    /// </summary>
    private void SetProperty<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }

    /// <summary>Available balance of the current user.</summary>
    public int Available { get => _available; private set => SetProperty(ref _available, value); }
    /// <summary>True while a user-facing refresh is being loaded.</summary>
    public bool Loading { get => _loading; private set => SetProperty(ref _loading, value); }
    /// <summary>True when the latest refresh failed.</summary>
    public bool Failed { get => _failed; private set => SetProperty(ref _failed, value); }

    /// <summary>User-facing read. Failure is exposed through Failed and reported.</summary>
    public Task RefreshAsync() => RequestAsync(background: false);

    /// <summary>Background poll. Failure is exposed through Failed without reporting.</summary>
    public Task PollAsync() => RequestAsync(background: true);

    /// <summary>Signals other listeners to refresh and waits for this instance's read.</summary>
    public Task RefreshAfterOperationAsync()
    {
        if (_disposed) return Task.CompletedTask;
        // Set while raising the signal, so this instance's own dispatched handler skips its
        // refresh if it runs meanwhile; the RefreshAsync below then does the single read.
        _notifying = true;
        try { _signal.RequestRefresh(); }
        finally { _notifying = false; }
        return RefreshAsync();
    }

    private void OnRefreshRequested(object? sender, EventArgs args)
    {
        Dispatch(() => { if (!_notifying) RefreshAsync(); });
    }

    private Task RequestAsync(bool background)
    {
        if (_disposed) return Task.CompletedTask;
        var active = _active;
        // Joins the running read: a user-facing call asks for one more pass and turns reporting
        // on, while a background call just returns the same task.
        if (active is not null)
        {
            if (!background) { _pending = true; _reportErrors = true; }
            return active;
        }

        // ReadAsync is not awaited; callers wait on this task instead, which the finally block in
        // ReadAsync always completes.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Stored before ReadAsync starts, because ReadAsync can finish synchronously, and its
        // finally must be the one that clears _active.
        _active = completion.Task;
        _reportErrors = !background;
        ReadAsync(completion, background);
        return completion.Task;
    }

    private async Task ReadAsync(TaskCompletionSource completion, bool background)
    {
        try
        {
            Loading = !background;
            do
            {
                // Cleared at the start of each pass, so only requests arriving during this pass
                // force another one.
                _pending = false;
                try
                {
                    var owner = _user.GetRequiredUserId();
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    // Each pass gets 20 seconds, and the link to _lifetime lets Dispose cancel it.
                    deadline.CancelAfter(TimeSpan.FromSeconds(20));
                    var balance = await _api.GetBalanceAsync(owner, deadline.Token);
                    // Keeps a result only if no newer request arrived and the user id is
                    // unchanged; after a mid-read user switch, the old user's balance is
                    // discarded.
                    if (!_disposed && !_pending && owner == _user.GetRequiredUserId())
                    {
                        Available = balance;
                        Failed = false;
                    }
                }
                catch (Exception) when (_disposed)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Jumps to the loop condition, which is true here, so a failed pass is retried
                    // without setting Failed.
                    if (_pending) continue;
                    Failed = true;
                    _logger.LogDebug(ex, "Available balance refresh failed");
                    if (_reportErrors && CanReportErrors) _errors.Handle(ex, "обновление баланса");
                }
            } while (_pending && !_disposed);
        }
        catch (Exception ex) { completion.TrySetException(ex); }
        finally
        {
            // Clearing _active lets the next request start a fresh read; TrySetResult does nothing
            // if an exception was already set.
            _active = null;
            Loading = false;
            completion.TrySetResult();
        }
    }

    /// <summary>Cancels in-flight reads and detaches from the refresh signal.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _signal.RefreshRequested -= OnRefreshRequested;
        // Cancelling cancels the linked deadline of a running pass, whose exception the
        // disposed-case catch swallows.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
