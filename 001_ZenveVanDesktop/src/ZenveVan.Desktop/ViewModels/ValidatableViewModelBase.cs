/*
 * Adds INotifyDataErrorInfo support to view models by keeping a list of error messages per
 * property. Derived classes set properties through SetValidated, which calls their
 * ValidateProperty only when the value changed. They report the results with SetErrors or
 * ClearErrors, which raise ErrorsChanged and a HasErrors change for bindings.
 */
using System.Collections;
using System.ComponentModel;

namespace ZenveVan.Desktop.ViewModels;

public abstract class ValidatableViewModelBase : ViewModelBase, INotifyDataErrorInfo
{
    private readonly Dictionary<string, List<string>> _errors = new();

    /// <summary>
    /// This works because a property is stored only with a non-empty list; an empty result removes
    /// its key instead.
    /// </summary>
    public bool HasErrors => _errors.Count > 0;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    public IEnumerable GetErrors(string? propertyName)
    {
        // A null or empty name returns the errors of every property as one flat sequence.
        if (string.IsNullOrEmpty(propertyName))
        {
            foreach (var list in _errors.Values)
                foreach (var error in list)
                    yield return error;
            yield break;
        }

        if (_errors.TryGetValue(propertyName, out var propertyErrors))
        {
            foreach (var error in propertyErrors)
                yield return error;
        }
    }

    protected void SetErrors(string propertyName, IEnumerable<string> errors)
    {
        // Blank messages are dropped; if none remain, the property counts as valid.
        var list = errors.Where(e => !string.IsNullOrWhiteSpace(e)).ToList();
        if (list.Count == 0)
            _errors.Remove(propertyName);
        else
            _errors[propertyName] = list;

        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        OnPropertyChanged(nameof(HasErrors));
    }

    protected void ClearErrors(string? propertyName = null)
    {
        if (propertyName is null)
        {
            // The keys are copied before Clear so that each formerly invalid property still gets
            // its own ErrorsChanged.
            var props = _errors.Keys.ToList();
            _errors.Clear();
            foreach (var prop in props)
                ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(prop));
        }
        else if (_errors.Remove(propertyName))
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        }

        OnPropertyChanged(nameof(HasErrors));
    }

    protected bool SetValidated<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        if (!SetProperty(ref field, value, propertyName))
            return false;
        if (!string.IsNullOrEmpty(propertyName))
            ValidateProperty(propertyName);
        return true;
    }

    protected abstract void ValidateProperty(string propertyName);
    protected virtual void ValidateAll() { }
}
