/*
 * Turns a 0..1 progress value and a track width into a fill width for a MultiBinding.
 */
using System.Globalization;
using System.Windows.Data;

namespace VelvaLin.Shell.Converters;

/// <summary>
/// Ширина заливки прогресса: MultiBinding [значение 0..1, ширина трека].
/// </summary>
public sealed class ProgressWidthConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        double value = values.Length > 0 && values[0] is double v ? v : 0d;
        double width = values.Length > 1 && values[1] is double w ? w : 0d;
        // Example: 0.4 with width 200 gives 80, and 1.5 clamps to 200; missing or non-double
        // inputs count as 0.
        return Math.Max(0d, width * Math.Clamp(value, 0d, 1d));
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => Array.Empty<object>();
}
