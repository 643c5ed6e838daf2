using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace SerialPortTester.Converters;

/// <summary>
/// True when the bound int equals the parameter parsed as an int, e.g. value 1 with parameter "1".
/// </summary>
public class IntToBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is int myValue && int.TryParse(parameter?.ToString(), out int numResult))
        {
            return myValue == numResult;
        }

        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return parameter;
    }
}
