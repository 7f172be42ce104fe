/*
 * Turns a StatusTone into a brush from the application resources. The parameter picks one of three
 * key sets: "iconBg", "title", or a default set for any other parameter. A missing resource, or no
 * running application, falls back to gray.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using VelvaLin.Shell.Models;

namespace VelvaLin.Shell.Converters;

public sealed class ToneBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Non-StatusTone values, including null, are handled as Mute, which lands on each set's
        // fallback key.
        var tone = value is StatusTone t ? t : StatusTone.Mute;
        // The "title" set has no Teal or Amber entries, so those tones share Mute's key there,
        // while the other two sets give each tone its own key.
        var key = (parameter as string) switch
        {
            "iconBg" => tone switch
            {
                StatusTone.Gold => "B.GoldD",
                StatusTone.Green => "B.GreenSoft",
                StatusTone.Teal => "B.TealSoft",
                StatusTone.Amber => "B.AmberSoft",
                StatusTone.Red => "B.RedSoft",
                _ => "B.S3",
            },
            "title" => tone switch
            {
                StatusTone.Gold => "B.Gold2",
                StatusTone.Green => "B.GreenText",
                StatusTone.Red => "B.RedText",
                _ => "B.Ink",
            },
            _ => tone switch
            {
                StatusTone.Gold => "B.Gold2",
                StatusTone.Green => "B.Green",
                StatusTone.Teal => "B.Teal",
                StatusTone.Amber => "B.Amber",
                StatusTone.Red => "B.Red",
                _ => "B.Dim",
            },
        };

        var brush = Application.Current?.TryFindResource(key) as Brush;
        return brush ?? Brushes.Gray;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
