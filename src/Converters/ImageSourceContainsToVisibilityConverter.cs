/*
 * Shows an element only when the text of an image source contains the converter parameter, using
 * an ordinal, case-insensitive comparison.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;

namespace QuadeLia.Converters;

public class ImageSourceContainsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        string filter = parameter as string ?? string.Empty;
        // Without a non-blank filter the result is always Collapsed.
        if (string.IsNullOrWhiteSpace(filter))
        {
            return Visibility.Collapsed;
        }

        // A BitmapImage with no UriSource falls to the default arm and is matched by its ToString
        // text; a null value becomes empty and never matches.
        string? sourceText = value switch
        {
            BitmapImage bmp when bmp.UriSource != null => bmp.UriSource.ToString(),
            Uri uri => uri.ToString(),
            string s => s,
            _ => value?.ToString() ?? string.Empty
        };

        return sourceText.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
