/*
 * Avalonia binding converter that upper-cases strings with the current culture, turns null into an
 * empty string and passes any other value through unchanged. Converting back returns the value as
 * it is.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Bririlix.Services
{
    public class StringToUpperConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
            {
                value = string.Empty;
            }

            if (value is string str)
            {
                return str.ToUpper();
            }

            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value;
        }
    }
}
