/*
 * Builds a new SolidColorBrush on each call from an "AARRGGBB" or "RRGGBB" string with optional
 * '#', and returns a gray brush for anything it cannot parse.
 */
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace QuadeLia.Converters;

public class HexToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string colorHex && !string.IsNullOrEmpty(colorHex))
        {
            try
            {
                // Every '#' is removed, not only a leading one, and no whitespace is trimmed, so a
                // padded string fails both length checks.
                colorHex = colorHex.Replace("#", string.Empty);
                // Eight digits are read as alpha, red, green and blue; e.g. "80FF0000" gives alpha
                // 128 and red 255.
                if (colorHex.Length == 8)
                {
                    byte a = System.Convert.ToByte(colorHex.Substring(0, 2), 16);
                    byte r = System.Convert.ToByte(colorHex.Substring(2, 2), 16);
                    byte g = System.Convert.ToByte(colorHex.Substring(4, 2), 16);
                    byte b = System.Convert.ToByte(colorHex.Substring(6, 2), 16);
                    return new SolidColorBrush(Windows.UI.Color.FromArgb(a, r, g, b));
                }
                else if (colorHex.Length == 6)
                {
                    byte r = System.Convert.ToByte(colorHex.Substring(0, 2), 16);
                    byte g = System.Convert.ToByte(colorHex.Substring(2, 2), 16);
                    byte b = System.Convert.ToByte(colorHex.Substring(4, 2), 16);
                    // Six digits get full opacity, 255.
                    return new SolidColorBrush(Windows.UI.Color.FromArgb(255, r, g, b));
                }
            }
            catch (Exception)
            {
                // Convert.ToByte with base 16 throws on a non-hex character, which lands here.
                return new SolidColorBrush(Microsoft.UI.Colors.Gray);
            }
        }
        
        // Null, empty, or any length other than 6 or 8 falls through to gray.
        return new SolidColorBrush(Microsoft.UI.Colors.Gray);
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
