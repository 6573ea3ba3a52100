/*
 * Tracks overlapping network operations with a shared atomic counter and raises BusyChanged only
 * when the app goes from idle to busy and back. Each BeginBusy returns a scope whose Dispose
 * releases that one count.
 */
using System;
using System.Threading;
using ZENVEVAN.Core.Interfaces;

namespace ZENVEVAN.Infrastructure.Services;

public class AppNetworkState : IAppNetworkState
{
    private int _busyCount;

    public bool IsBusy => _busyCount > 0;

    public event EventHandler<bool>? BusyChanged;

    public IDisposable BeginBusy()
    {
        // Only the 0 to 1 transition raises the event. With two overlapping calls, the first
        // raises true and the second raises nothing; false fires when the last scope is disposed.
        if (Interlocked.Increment(ref _busyCount) == 1)
        {
            BusyChanged?.Invoke(this, true);
        }

        return new BusyScope(this);
    }

    private void EndBusy()
    {
        if (Interlocked.Decrement(ref _busyCount) == 0)
        {
            BusyChanged?.Invoke(this, false);
        }
    }

    private sealed class BusyScope : IDisposable
    {
        private readonly AppNetworkState _state;
        private bool _disposed;

        public BusyScope(AppNetworkState state)
        {
            _state = state;
        }

        public void Dispose()
        {
            // Repeated Dispose on one scope decrements only once, so the shared counter is not
            // released twice for a single BeginBusy.
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _state.EndBusy();
        }
    }
}
