/*
 * Maps a bool bypass flag to a new SolidColorBrush for WPF bindings: true gives the bypassed color
 * and false gives the active color.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace IxdaRia.UI.Converters;

/// <summary>Converts bypass state to appropriate color (green = active, red = bypassed).</summary>
public class BypassColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool isBypassed)
            return new SolidColorBrush(isBypassed
                ? Color.FromRgb(0xEF, 0x44, 0x44)
                : Color.FromRgb(0x10, 0xB9, 0x81));
        // Any value that is not a bool, including null, falls back to the active color instead of
        // failing.
        return new SolidColorBrush(Color.FromRgb(0x10, 0xB9, 0x81));
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The converter is one-way, so binding a brush back to a flag throws.
        throw new NotSupportedException();
    }
}
