using System;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping
{
    /// <summary>
    /// Converts boolean values to background brushes for highlighting matching profiles
    /// </summary>
    public class BoolToBackgroundConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Only a boxed true highlights; false, null or a non-bool value gets the transparent
            // brush.
            if (value is bool boolValue && boolValue)
            {
                // Return semi-transparent green background for compatible profiles
                return new SolidColorBrush(Windows.UI.Color.FromArgb(26, 75, 241, 0));
            }
            // Return transparent background for non-matching profiles
            return new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            // One-way only; a two-way binding on this converter throws when the target changes.
            throw new NotSupportedException();
        }
    }
}
