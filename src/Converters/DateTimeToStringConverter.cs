/*
 * Formats a DateTime for display as an abbreviated month, a two-digit day and the year, then "at"
 * and a 12-hour time with an AM/PM designator, using the current culture's names.
 */
using Microsoft.UI.Xaml.Data;
using System;

namespace QuadeLia.Converters;

public class DateTimeToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is DateTime dateTime)
        {
            return dateTime.ToString("MMM dd, yyyy 'at' h:mm tt");
        }
        if (value is DateTime?)
        {
            DateTime? nullableDateTime = (DateTime?)value;
            if (nullableDateTime.HasValue)
            {
                return nullableDateTime.Value.ToString("MMM dd, yyyy 'at' h:mm tt");
            }

            return "Date not available";
        }
        // Null or any non-DateTime value gives the text "Invalid date".
        return "Invalid date";
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException("DateTimeToStringConverter does not support ConvertBack");
    }
}
