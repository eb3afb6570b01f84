using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace QuadeLia.Converters;

/// <summary>
/// Shows an element only when its text is non-empty; Invert shows it only when the text is empty.
/// </summary>
public class StringNullOrEmptyToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var hasText = !string.IsNullOrEmpty(value as string);
        return hasText != Invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
