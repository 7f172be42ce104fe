/*
 * The first-run card behaves like the consent dialog: when it becomes visible, it fades the
 * overlay in, slides the card up from a 4-unit offset over 150 ms, and queues focus for the done
 * button until layout has run. A mouse press on the backing itself runs the shell view model's
 * first-run skip command.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using VelvaLin.Shell.ViewModels;

namespace VelvaLin.Shell.Views;

// Карточка первого запуска: наложение поверх активной страницы, а не её подмена.
public partial class FirstRunDialog : UserControl
{
    private static readonly TimeSpan AppearDuration = TimeSpan.FromMilliseconds(150);

    public FirstRunDialog()
    {
        InitializeComponent();
        IsVisibleChanged += (_, e) =>
        {
            if (!(e.NewValue is bool shown) || !shown) return;
            Overlay.BeginAnimation(OpacityProperty, CreateAnimation(0d, 1d));
            DialogShift.BeginAnimation(TranslateTransform.YProperty, CreateAnimation(4d, 0d));
            Dispatcher.BeginInvoke(new Action(() => { if (IsVisible) Keyboard.Focus(DoneButton); }), System.Windows.Threading.DispatcherPriority.Loaded);
        };
    }

    private static DoubleAnimationUsingKeyFrames CreateAnimation(double from, double to)
    {
        var animation = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        // The discrete frame at time zero sets the property to from at once, so each showing
        // starts from transparent with the card 4 units lower.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        animation.KeyFrames.Add(new SplineDoubleKeyFrame(
            to,
            KeyTime.FromTimeSpan(AppearDuration),
            new KeySpline(0.25, 0.1, 0.25, 1)));
        animation.Freeze();
        return animation;
    }

    private void OnOverlayMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Presses that start inside the card have a different OriginalSource and are ignored, so
        // only the backing skips.
        if (!ReferenceEquals(e.OriginalSource, Overlay) && !ReferenceEquals(e.OriginalSource, ClickCatcher)) return;
        (DataContext as ShellViewModel)?.FirstRunSkipCommand.Execute(null);
        e.Handled = true;
    }
}
