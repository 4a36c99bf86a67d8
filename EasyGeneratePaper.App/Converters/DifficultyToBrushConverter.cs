/*
 * Picks a difficulty badge brush from a bound number. Values up to 3 get green, up to 7 orange and
 * anything higher red. A value that is not a boxed double, such as an int or null, gets grey.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EasyGeneratePaper.App.Converters;

/// <summary>难度徽章：1-3 易绿 / 4-7 中橙 / 8-10 难红。</summary>
public class DifficultyToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not double d)
        {
            return DefaultBrush;
        }

        // Both bounds are inclusive: 3.0 is easy, 3.5 medium, 7.0 still medium and 7.1 hard.
        if (d <= 3)
        {
            return EasyBrush;
        }
        if (d <= 7)
        {
            return MediumBrush;
        }
        return HardBrush;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Each colour is one static brush shared by every converted binding.
    /// </summary>
    private static readonly SolidColorBrush EasyBrush = new(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly SolidColorBrush MediumBrush = new(Color.FromRgb(0xFF, 0x98, 0x00));
    private static readonly SolidColorBrush HardBrush = new(Color.FromRgb(0xE5, 0x39, 0x35));
    private static readonly SolidColorBrush DefaultBrush = new(Color.FromRgb(0x9E, 0x9E, 0x9E));
}
