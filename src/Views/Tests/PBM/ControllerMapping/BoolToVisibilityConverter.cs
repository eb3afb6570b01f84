using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace QuadeLia.Views.Tests.PBM.ControllerMapping
{
    /// <summary>
    /// Converts boolean values to WinUI Visibility enum for data binding
    /// Used to show/hide "No profiles" message when the profile list is empty
    /// </summary>
    public class BoolToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, string language)
        {
            // Non-bool input, including null, falls through to Collapsed.
            if (value is bool boolValue)
            {
                // If list is empty (true), show the message (Visible), otherwise hide it (Collapsed)
                return boolValue ? Visibility.Visible : Visibility.Collapsed;
            }
            // Default to collapsed if conversion fails
            return Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, string language)
        {
            if (value is Visibility visibility)
            {
                // Any state other than Visible, including Hidden-like values, converts back to
                // false.
                return visibility == Visibility.Visible;
            }
            return false;
        }
    }
}
