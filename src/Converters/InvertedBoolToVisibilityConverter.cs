/*
 * Shows an element when a bool is false and hides it when the bool is true; ConvertBack maps
 * Collapsed back to true.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace QuadeLia.Converters;

public class InvertedBoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool boolValue)
        {
            return boolValue ? Visibility.Collapsed : Visibility.Visible;
        }

        // Non-bool input, including null, gives Collapsed rather than Visible.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is Visibility visibility)
        {
            return visibility == Visibility.Collapsed;
        }

        // Anything other than a Visibility converts back to false.
        return false;
    }
}
