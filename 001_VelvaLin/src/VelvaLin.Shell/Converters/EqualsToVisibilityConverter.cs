/*
 * Makes an element visible when the bound value's text equals, ignoring case, any '|'-separated
 * option in the parameter; a leading '!' inverts this.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace VelvaLin.Shell.Converters;

public sealed class EqualsToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var raw = parameter?.ToString() ?? string.Empty;
        var inverted = raw.StartsWith('!');
        if (inverted) raw = raw[1..];
        var parts = raw.Split('|');
        var match = parts.Any(x => string.Equals(value?.ToString(), x, StringComparison.OrdinalIgnoreCase));
        // Example: with parameter "!a|b" and value "B", the value matches, and XOR with the
        // inversion gives Collapsed.
        return (match ^ inverted) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
