/*
 * Lets a class keep one current CancellationTokenSource in a field guarded by a lock object the
 * caller supplies. Replace cancels the old source and installs a new one, Release clears the field
 * once a run finishes, and CancelAndDispose tears it down. Replace and Release always lock the
 * gate, while CancelAndDispose locks only when a gate is passed.
 */
namespace ZENVEVAN.Core.Helpers;

public static class CancellationTokenSourceSwap
{
    /// <summary>Заменяет CTS на новый; ранее выданные <see cref="CancellationToken"/> отменяются.</summary>
    public static CancellationTokenSource Replace(ref CancellationTokenSource? field, object gate)
    {
        lock (gate)
        {
            // Cancelling the old source runs its registered callbacks synchronously while the gate
            // is still held.
            CancelAndDispose(ref field);
            var cts = new CancellationTokenSource();
            field = cts;
            return cts;
        }
    }

    /// <summary>Сбрасывает ссылку только если она всё ещё указывает на <paramref name="cts" />, затем освобождает его.</summary>
    public static void Release(ref CancellationTokenSource? field, object gate, CancellationTokenSource cts)
    {
        lock (gate)
        {
            // A newer Replace may already have installed another source. This check leaves that
            // one in place, while this cts is still disposed.
            if (ReferenceEquals(field, cts))
                field = null;
        }

        cts.Dispose();
    }

    public static void CancelAndDispose(ref CancellationTokenSource? field, object? gate = null)
    {
        if (gate is not null)
        {
            lock (gate)
                CancelAndDisposeCore(ref field);
            return;
        }

        CancelAndDisposeCore(ref field);
    }

    private static void CancelAndDisposeCore(ref CancellationTokenSource? field)
    {
        var cts = field;
        if (cts is null) return;
        // The field is cleared before Cancel, so it is null even if a callback's exception escapes
        // Cancel.
        field = null;
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            /* параллельный Dispose */
        }

        cts.Dispose();
    }
}
