using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VelvaLin.Shell.Views;

/// <summary>
/// Notification banner. Listens for the bound view model's ToastVersion change and
/// re-triggers a lift-and-fade on every bump.
/// </summary>
public partial class Toast : UserControl
{
    private static readonly TimeSpan AppearDuration = TimeSpan.FromMilliseconds(200);

    private static readonly KeySpline CssEase = CreateEase();

    private INotifyPropertyChanged? _viewModel;

    public Toast()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = e.NewValue as INotifyPropertyChanged;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "ToastVersion")
        {
            return;
        }

        if (Dispatcher.CheckAccess())
        {
            PlayAppear();
            return;
        }

        // The change may be raised off the UI thread; hop onto it before
        // mutating any WPF animation state.
        _ = Dispatcher.InvokeAsync(PlayAppear);
    }

    private void PlayAppear()
    {
        ToastBox.BeginAnimation(UIElement.OpacityProperty, CreateShowAnimation());
        ToastShift.BeginAnimation(TranslateTransform.YProperty, CreateAnimation(4, 0));
    }

    private static DoubleAnimationUsingKeyFrames CreateAnimation(double from, double to)
    {
        var anim = new DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(AppearDuration), CssEase));
        anim.Freeze();
        return anim;
    }

    // Появление, затем тост держится ShownFor и гаснет.
    private static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(4);

    private static DoubleAnimationUsingKeyFrames CreateShowAnimation()
    {
        var anim = new DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(1, KeyTime.FromTimeSpan(AppearDuration), CssEase));
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, KeyTime.FromTimeSpan(ShownFor)));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(ShownFor + AppearDuration), CssEase));
        anim.Freeze();
        return anim;
    }

    private static KeySpline CreateEase()
    {
        var spline = new KeySpline(0.25, 0.1, 0.25, 1.0);
        spline.Freeze();
        return spline;
    }
}
