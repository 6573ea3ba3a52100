/*
 * Only a boxed true maps to Visible; false, null or any other value gives Collapsed, and
 * ConvertBack returns true only for Visible.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace ZenveVan.WinUI.Platform;

/// <summary>bool → Visibility: true — Visible, иначе Collapsed.</summary>
public sealed class BooleanVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) =>
        value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        value is Visibility.Visible;
}
