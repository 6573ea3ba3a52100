/*
 * Wraps delegates as ICommand objects for view-model bindings, in synchronous and asynchronous
 * forms; each parameterless class adapts its delegates to the generic class with an object
 * parameter. Parameters are converted by RelayCommand<T>.Cast, which the async command reuses. The
 * async command holds a running flag, so CanExecute stays false until its task ends. Both kinds
 * raise CanExecuteChanged through UiThread.BeginInvoke.
 */
using System.Diagnostics;
using System.Windows.Input;

namespace ZenveVan.Desktop.Helpers;

/// <summary>Синхронная команда без параметра.</summary>
public class RelayCommand : RelayCommand<object?>
{
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : base(execute is null ? null! : _ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }
}

/// <summary>Синхронная команда с параметром; параметр чужого типа передаётся как default.</summary>
public class RelayCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public RelayCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(Cast(parameter)) ?? true;

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter)) _execute(Cast(parameter));
    }

    public void RaiseCanExecuteChanged() => UiThread.BeginInvoke(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));

    /// <summary>
    /// Any parameter that is not a T, including null, becomes default(T); for a reference or
    /// nullable T that is null.
    /// </summary>
    internal static T Cast(object? parameter) => parameter is T value ? value : default!;
}

/// <summary>Асинхронная команда без параметра.</summary>
public class AsyncRelayCommand : AsyncRelayCommand<object?>
{
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : base(execute is null ? null! : _ => execute(), canExecute is null ? null : _ => canExecute())
    {
    }
}

/// <summary>
/// Асинхронная команда с параметром: пока операция выполняется, повторный запуск не принимается
/// (CanExecute == false), по окончании CanExecuteChanged поднимается снова.
/// </summary>
public class AsyncRelayCommand<T> : ICommand
{
    private readonly Func<T, Task> _execute;
    private readonly Func<T, bool>? _canExecute;
    private int _running;

    public AsyncRelayCommand(Func<T, Task> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool IsRunning => Volatile.Read(ref _running) != 0;

    public bool CanExecute(object? parameter) => !IsRunning && (_canExecute?.Invoke(RelayCommand<T>.Cast(parameter)) ?? true);

    /// <summary>
    /// Declared async void because ICommand.Execute returns void; exceptions are traced here rather
    /// than escaping to the caller.
    /// </summary>
    public async void Execute(object? parameter)
    {
        try
        {
            await ExecuteAsync(parameter);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"Команда завершилась с ошибкой: {ex}");
        }
    }

    public async Task ExecuteAsync(object? parameter)
    {
        // The predicate is checked first. The compare-exchange then claims the flag, and a call
        // that finds it already set returns without running the delegate.
        if (!CanExecute(parameter) || Interlocked.CompareExchange(ref _running, 1, 0) != 0) return;
        RaiseCanExecuteChanged();
        try
        {
            await _execute(RelayCommand<T>.Cast(parameter));
        }
        finally
        {
            // The flag is cleared before CanExecuteChanged is raised, so listeners that query
            // CanExecute again see the command as available.
            Volatile.Write(ref _running, 0);
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => UiThread.BeginInvoke(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
}
