/*
 * Base view model that adds a short Set helper over the toolkit's SetProperty change notification.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ZenveVan.Desktop.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        => SetProperty(ref field, value, propertyName);
}
