/*
 * Holds per-window state shared by dialogs and notifications: the window, a closing flag, and a
 * session generation counter that EndSession increments. UI work queued through Notify or
 * OnUiAsync captures the generation first and is dropped or cancelled if the counter moved or the
 * window started closing. Dialogs shown through ShowDialogAsync are tracked so EndSession can hide
 * them all.
 */
using ZenveVan.Desktop.Helpers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace ZenveVan.WinUI.Platform;

public sealed class WindowContext
{
    /// <summary>
    /// Dialogs currently shown through ShowDialogAsync; an entry is added before ShowAsync and
    /// removed when it returns.
    /// </summary>
    private readonly HashSet<ContentDialog> _dialogs = [];

    public Window? Window { get; set; }

    public bool IsClosing { get; set; }

    public int SessionGeneration { get; private set; }

    /// <summary>
    /// The generation is bumped first, so callbacks that run while the dialogs are being hidden
    /// already see the new session and cancel.
    /// </summary>
    public void EndSession()
    {
        SessionGeneration++;
        CloseDialogs();
        SessionEnded?.Invoke();
    }

    public event Action? SessionEnded;

    public FrameworkElement? Root => Window?.Content as FrameworkElement;

    public event Action<string, InfoBarSeverity>? Notification;

    public async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        if (IsClosing) throw new OperationCanceledException();
        _dialogs.Add(dialog);
        var root = Root;
        // Keeps the dialog's theme matched to the root's actual theme, including changes while it
        // is open.
        void Theme(FrameworkElement sender, object args) => dialog.RequestedTheme = root?.ActualTheme ?? ElementTheme.Default;
        if (root != null) { Theme(root, EventArgs.Empty); root.ActualThemeChanged += Theme; }
        try { return await dialog.ShowAsync(); }
        finally { if (root != null) root.ActualThemeChanged -= Theme; _dialogs.Remove(dialog); }
    }

    public void CloseDialogs()
    {
        // Iterates a copy, because each dialog's own ShowDialogAsync removes it from the set once
        // it closes.
        foreach (var dialog in _dialogs.ToArray()) dialog.Hide();
    }

    public void Notify(string text, InfoBarSeverity severity)
    {
        var generation = SessionGeneration;
        if (!IsClosing)
            UiThread.BeginInvoke(() =>
            {
                if (!IsClosing && generation == SessionGeneration)
                    Notification?.Invoke(text, severity);
            });
    }

    public Task<T> OnUiAsync<T>(Func<Task<T>> action)
    {
        if (IsClosing) return Task.FromCanceled<T>(new CancellationToken(true));
        var generation = SessionGeneration;
        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the TrySet
        // calls on the UI thread.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        UiThread.BeginInvoke(async () =>
        {
            try
            {
                _ = IsClosing || generation != SessionGeneration
                    ? throw new OperationCanceledException()
                    : true;
                var result = await action();
                // Checked again after the action, since a session can end while a dialog is open;
                // the result is then discarded and the task is cancelled.
                if (IsClosing || generation != SessionGeneration) completion.TrySetCanceled();
                else completion.TrySetResult(result);
            }
            catch (OperationCanceledException) { completion.TrySetCanceled(); }
            catch (Exception exception) { completion.TrySetException(exception); }
        });
        return completion.Task;
    }
}
