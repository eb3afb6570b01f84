/*
 * Maps a bool to Visible or Collapsed and back, and flips both directions when the converter
 * parameter reads "inverse".
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace QuadeLia.Converters;

public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is bool boolValue)
        {
            // The parameter is lowercased before the comparison, so "Inverse" or "INVERSE" also
            // invert, and a null parameter means no inversion.
            bool invert = parameter?.ToString()?.ToLower() == "inverse";

            if (invert)
            {
                return boolValue ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // Any non-bool input, including null, gives Collapsed whatever the parameter says.
        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is Visibility visibility)
        {
            bool invert = parameter?.ToString()?.ToLower() == "inverse";

            if (invert)
            {
                return visibility == Visibility.Collapsed;
            }
            else
            {
                return visibility == Visibility.Visible;
            }
        }

        return false;
    }
}
