/*
 * Shows an element only when an int value equals the integer parsed from a string converter
 * parameter; e.g. value 2 with parameter "2" gives Visible.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace QuadeLia.Converters;

public class IntToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is int intValue)
        {
            string? paramString = parameter as string;
            // A non-string or unparseable parameter, or a non-int value, gives Collapsed.
            if (paramString != null && int.TryParse(paramString, out int targetValue))
            {
                return intValue == targetValue ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        return Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
