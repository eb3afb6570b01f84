/*
 * Turns a hex color string into a brush. It first looks for a shared app brush resource for a
 * small set of known values, then builds a new SolidColorBrush from the digits, and uses a fixed
 * gray brush for anything it cannot use.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace QuadeLia.Converters;

public class CellHexToAppBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string hexColor && !string.IsNullOrWhiteSpace(hexColor))
        {
            // Whitespace and a leading '#' are removed and the letters uppercased, so the lookup
            // table matches in any letter case; e.g. " #ff4da6ff" becomes "FF4DA6FF".
            string normalized = hexColor.Trim().TrimStart('#').ToUpperInvariant();
            
            if (normalized.Length == 8)
            {
                // With eight digits the first two are alpha and are dropped, so an ARGB string
                // matches the same table entry as its six-digit RGB form.
                normalized = normalized.Substring(2);
            }

            ResourceDictionary resources = Application.Current.Resources;

            // Two different six-digit values lead to each of the three resource keys; anything
            // else gives null and skips the resource lookup.
            string? resourceKey = normalized switch
            {
                "E5E5E5" => "CellGrayBrush",
                "4DA6FF" => "CellBlueBrush",
                "FFCC00" => "CellYellowBrush",
                "D7D7D7" => "CellGrayBrush",
                "87AEFF" => "CellBlueBrush",
                "F6E58C" => "CellYellowBrush",
                _ => null
            };
            
            if (resourceKey != null && resources.TryGetValue(resourceKey, out object? brushObj))
            {
                // A key that is missing from the resources, or that holds something other than a
                // SolidColorBrush, falls through to parsing.
                if (brushObj is SolidColorBrush appBrush)
                {
                    return appBrush;
                }
            }
            
            try
            {
                // Parsing works on the trimmed raw input rather than the normalized string;
                // HexNumber accepts either letter case, and a non-hex character throws into the
                // catch.
                string hex = hexColor.Trim().TrimStart('#');
                
                if (hex.Length == 8)
                {
                    byte a = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                    byte r = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
                    byte g = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
                    byte b = byte.Parse(hex.Substring(6, 2), NumberStyles.HexNumber);
                    return new SolidColorBrush(Color.FromArgb(a, r, g, b));
                }
                else if (hex.Length == 6)
                {
                    byte r = byte.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);
                    byte g = byte.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);
                    byte b = byte.Parse(hex.Substring(4, 2), NumberStyles.HexNumber);
                    return new SolidColorBrush(Color.FromArgb(255, r, g, b));
                }
            }
            catch
            {
                // Fall through to default
            }
        }
        
        // Reached for null, blank, wrong-length or unparseable input: an opaque brush with red,
        // green and blue all 128.
        return new SolidColorBrush(Color.FromArgb(255, 128, 128, 128));
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
