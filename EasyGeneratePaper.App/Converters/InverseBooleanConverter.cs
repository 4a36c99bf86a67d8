/*
 * Negates a bool in both directions, so it works in two-way bindings. A value that is not a bool,
 * including null, yields false.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace EasyGeneratePaper.App.Converters;

public class InverseBooleanConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
        {
            return !boolValue;
        }
        return false;
    }
}
