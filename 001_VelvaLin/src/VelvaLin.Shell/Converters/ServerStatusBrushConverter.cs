/*
 * Maps a ServerStatus to a brush from the application resources. The parameter picks one of three
 * key sets: "chip", "text", or a default set for any other parameter. A missing resource, or no
 * running application, falls back to gray.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using VelvaLin.Shell.Models;

namespace VelvaLin.Shell.Converters;

public sealed class ServerStatusBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Anything that is not a ServerStatus, including null, is treated as the enum's default
        // value.
        var status = value is ServerStatus s ? s : default;
        // Statuses other than Online and Maintenance all share the red key in each set.
        var key = (parameter as string) switch
        {
            "chip" => status switch
            {
                ServerStatus.Online => "B.GreenText",
                ServerStatus.Maintenance => "B.AmberText",
                _ => "B.RedText",
            },
            "text" => status switch
            {
                ServerStatus.Online => "B.GreenText",
                ServerStatus.Maintenance => "B.Amber",
                _ => "B.Red",
            },
            _ => status switch
            {
                ServerStatus.Online => "B.Green",
                ServerStatus.Maintenance => "B.Amber",
                _ => "B.Red",
            },
        };

        var brush = Application.Current?.TryFindResource(key) as Brush;
        return brush ?? Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
