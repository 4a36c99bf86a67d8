/*
 * Converts a bool to a WPF Visibility for bindings, and any value that is not a bool counts as
 * false. A parameter string "Invert", in any letter case, flips the value before it is mapped.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace EasyGeneratePaper.App.Converters;

public class BooleanToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var bVal = value is bool b && b;
        
        var paramStr = parameter as string;
        if (paramStr != null && paramStr.Equals("Invert", StringComparison.OrdinalIgnoreCase))
        {
            bVal = !bVal;
        }

        // False maps to Collapsed rather than Hidden, so the element also gives up its layout
        // space.
        return bVal ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The Invert parameter is ignored here, so an inverted binding converts back unflipped.
        return value is Visibility v && v == Visibility.Visible;
    }
}
