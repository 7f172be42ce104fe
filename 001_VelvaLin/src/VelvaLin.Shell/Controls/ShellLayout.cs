/*
 * Two inheriting attached flags, for compact layout and Russian locale, that an element can set
 * once so that every descendant reads the same value through the Get accessors.
 */
using System.Windows;

namespace VelvaLin.Shell.Controls;

/// <summary>
/// Наследуемые признаки раскладки окна: компактный режим
/// (порог ширины — <see cref="CompactWidthThreshold"/>) и русская локаль.
/// </summary>
public static class ShellLayout
{
    /// <summary>
    /// Width boundary for compact mode; nothing in this class compares against it, so IsCompact
    /// changes only when set.
    /// </summary>
    public const double CompactWidthThreshold = 1100d;

    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.RegisterAttached("IsCompact", typeof(bool), typeof(ShellLayout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty IsRussianProperty =
        DependencyProperty.RegisterAttached("IsRussian", typeof(bool), typeof(ShellLayout),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsCompact(DependencyObject d) => (bool)d.GetValue(IsCompactProperty);
    public static void SetIsCompact(DependencyObject d, bool value) => d.SetValue(IsCompactProperty, value);

    public static bool GetIsRussian(DependencyObject d) => (bool)d.GetValue(IsRussianProperty);
    public static void SetIsRussian(DependencyObject d, bool value) => d.SetValue(IsRussianProperty, value);
}
