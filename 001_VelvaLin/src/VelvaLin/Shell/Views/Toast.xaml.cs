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
        ToastBox.BeginAnimation(UIElement.OpacityProperty, CreateAnimation(0, 1, ShownFor));
        ToastShift.BeginAnimation(TranslateTransform.YProperty, CreateAnimation(4, 0));
    }

    // Появление; с holdFor значение держится до этого времени и возвращается обратно (тост гаснет).
    private static DoubleAnimationUsingKeyFrames CreateAnimation(double from, double to, TimeSpan? holdFor = null)
    {
        var anim = new DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(AppearDuration), CssEase));
        if (holdFor is { } hold)
        {
            anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(to, KeyTime.FromTimeSpan(hold)));
            anim.KeyFrames.Add(new SplineDoubleKeyFrame(from, KeyTime.FromTimeSpan(hold + AppearDuration), CssEase));
        }
        anim.Freeze();
        return anim;
    }

    // Сколько тост держится, прежде чем погаснуть.
    private static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(4);

    private static KeySpline CreateEase()
    {
        var spline = new KeySpline(0.25, 0.1, 0.25, 1.0);
        spline.Freeze();
        return spline;
    }
}
