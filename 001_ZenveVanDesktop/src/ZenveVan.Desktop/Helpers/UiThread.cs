namespace ZenveVan.Desktop.Helpers;

/// <summary>
/// Marshals a closure onto the UI thread. When unconfigured, or when the current thread
/// already has UI access, it runs the action inline.
/// Background timers/read loops must use this to setter-update bound properties.
/// </summary>
public static class UiThread
{
    private static Action<Action>? _post;
    private static Func<bool>? _hasAccess;

    /// <summary>
    /// Wire the dispatcher (called once from desktop startup). <paramref name="post"/> enqueues
    /// an action onto the UI thread, e.g. <c>a => dispatcher.TryEnqueue(() => a())</c> for the window's <c>DispatcherQueue</c>;
    /// <paramref name="hasAccess"/> e.g. <c>() => dispatcher.HasThreadAccess</c>.
    /// </summary>
    public static void Configure(Action<Action> post, Func<bool> hasAccess)
    {
        _post = post;
        _hasAccess = hasAccess;
    }

    public static void BeginInvoke(Action action)
    {
        // Before Configure, or with thread access, the action runs inline on the calling thread.
        if ((_hasAccess?.Invoke() ?? true) || _post is null)
        {
            action();
            return;
        }
        _post.Invoke(action);
    }

    public static Task InvokeAsync(Func<Task> action)
    {
        // Asynchronous continuations keep awaiters from resuming inside SetResult on the UI
        // thread.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // This becomes an async void lambda; every exception is caught and routed into the task so
        // none escapes to the dispatcher.
        BeginInvoke(async () =>
        {
            try
            {
                await action();
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }
}
