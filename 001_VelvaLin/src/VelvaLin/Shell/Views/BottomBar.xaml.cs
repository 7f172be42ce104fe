/*
 * Sizes a fill element under the shell content to match the client's progress, and picks the main
 * button's style from its state. When the DataContext changes, the bar moves its PropertyChanged
 * subscription to the new view model's client. Relevant changes are handled on the UI thread and
 * passed to UpdateBar, which either sets the width at once or animates it. The converter maps
 * PrimaryButtonStyle values to styles and falls back to Gold.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Animation;
using VelvaLin.Shell.Models;
using VelvaLin.Shell.ViewModels;

namespace VelvaLin.Shell.Views;

// Полоса прогресса внизу окна: показывает долю выполнения клиента под всем контентом шелла.
public partial class BottomBar : UserControl
{
    /// <summary>
    /// Length of each animated width change.
    /// </summary>
    private static readonly Duration BarDuration = new(TimeSpan.FromMilliseconds(250));

    private ClientStateViewModel? _client;
    /// <summary>
    /// Fraction applied last; animated updates that would apply the same fraction again are
    /// skipped.
    /// </summary>
    private double _barFraction = double.NaN;
    /// <summary>
    /// Whether progress was visible at the last notification, so the notification that makes it
    /// appear can be detected.
    /// </summary>
    private bool _progressShown;

    public BottomBar()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        // The fill width is in absolute pixels, so a track resize recomputes it at once without
        // animation.
        BarTrack.SizeChanged += (_, _) => UpdateBar(animate: false);
    }

    private void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribe from the previous client first, or its notifications would keep moving this
        // bar.
        if (_client is not null) _client.PropertyChanged -= OnClientPropertyChanged;
        _client = (e.NewValue as ShellViewModel)?.Client;
        if (_client is not null) _client.PropertyChanged += OnClientPropertyChanged;
        // Seed the flag from the new client so its next change is not mistaken for the bar
        // appearing.
        _progressShown = _client?.ShowProgress == true;
        UpdateBar(animate: false);
    }

    private void OnClientPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it passes the filter.
        if (!string.IsNullOrEmpty(e.PropertyName)
            && e.PropertyName != nameof(ClientStateViewModel.Progress)
            && e.PropertyName != nameof(ClientStateViewModel.ShowProgress)
            && e.PropertyName != nameof(ClientStateViewModel.State)) return;
        // Notifications may arrive off the UI thread; re-post to the dispatcher before touching
        // elements.
        if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(() => OnClientPropertyChanged(sender, e)); return; }
        var shown = _client?.ShowProgress == true;
        var appearing = shown && !_progressShown;
        _progressShown = shown;
        // Animate only while progress stays visible: becoming visible at 0.4 snaps to 0.4, a later
        // 0.6 animates, and hiding snaps.
        UpdateBar(animate: shown && !appearing);
    }

    // Доля полосы: прогресс клиента, зажатый в 0..1.
    private void UpdateBar(bool animate)
    {
        var fraction = _client is null
            ? 0d
            : Math.Clamp(_client.Progress, 0d, 1d);
        var trackWidth = BarTrack.ActualWidth;
        // Only animated updates are skipped; instant ones always reapply, because a resize changes
        // the width while the fraction stays the same.
        if (animate && fraction.Equals(_barFraction)) return;
        _barFraction = fraction;
        var width = Math.Max(0, trackWidth * fraction);
        if (!animate || trackWidth <= 0)
        {
            // An active animation would override the local Width, so it is removed before the
            // value is set.
            BarFill.BeginAnimation(WidthProperty, null);
            BarFill.Width = width;
            return;
        }
        // SnapshotAndReplace starts from the current animated width, so a change mid-animation
        // continues from where the bar is.
        BarFill.BeginAnimation(WidthProperty, new DoubleAnimation(width, BarDuration), HandoffBehavior.SnapshotAndReplace);
    }
}

// Стиль главной кнопки по её состоянию; недостающие стили заменяются золотым.
public sealed class PrimaryButtonStyleConverter : IValueConverter
{
    public Style? Gold { get; set; }

    public Style? Neutral { get; set; }

    public Style? Running { get; set; }

    /// <summary>
    /// Unset styles fall back: Running with no Running style gives Gold, and unknown values also
    /// give Gold.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        PrimaryButtonStyle.Neutral => Neutral ?? Gold,
        PrimaryButtonStyle.Running => Running ?? Gold,
        _ => Gold,
    };

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
