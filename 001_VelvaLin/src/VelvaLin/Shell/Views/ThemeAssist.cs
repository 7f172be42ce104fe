using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VelvaLin.Shell.Views;

/// <summary>
/// Attached properties for XAML styles: corner radius, hover fill and stroke, a press
/// animation flag, rounded clipping of the host element, and a pop-in animation.
/// </summary>
public static class ThemeAssist
{
    /// <summary>Rounds every corner of the control's border by this radius.</summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.RegisterAttached(
            "CornerRadius",
            typeof(CornerRadius),
            typeof(ThemeAssist),
            new FrameworkPropertyMetadata(new CornerRadius(0)));

    /// <summary>The border fill shown while the pointer rests over the control.</summary>
    public static readonly DependencyProperty HoverBackgroundProperty =
        DependencyProperty.RegisterAttached(
            "HoverBackground",
            typeof(Brush),
            typeof(ThemeAssist),
            new FrameworkPropertyMetadata(null));

    /// <summary>The border stroke shown while the pointer rests over the control.</summary>
    public static readonly DependencyProperty HoverBorderBrushProperty =
        DependencyProperty.RegisterAttached(
            "HoverBorderBrush",
            typeof(Brush),
            typeof(ThemeAssist),
            new FrameworkPropertyMetadata(null));

    /// <summary>Whether styles animate the control while it is pressed.</summary>
    public static readonly DependencyProperty AnimatePressProperty =
        DependencyProperty.RegisterAttached(
            "AnimatePress",
            typeof(bool),
            typeof(ThemeAssist),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// Radius of a rounded-rectangle clip on the host element, refreshed on SizeChanged.
    /// NaN removes the clip.
    /// </summary>
    public static readonly DependencyProperty ClipRadiusProperty =
        DependencyProperty.RegisterAttached(
            "ClipRadius",
            typeof(double),
            typeof(ThemeAssist),
            new PropertyMetadata(double.NaN, OnClipRadiusChanged));

    public static CornerRadius GetCornerRadius(DependencyObject d)
    {
        return (CornerRadius)d.GetValue(CornerRadiusProperty);
    }

    public static void SetCornerRadius(DependencyObject d, CornerRadius value)
    {
        d.SetValue(CornerRadiusProperty, value);
    }

    public static Brush? GetHoverBackground(DependencyObject d)
    {
        return (Brush?)d.GetValue(HoverBackgroundProperty);
    }

    public static void SetHoverBackground(DependencyObject d, Brush? value)
    {
        d.SetValue(HoverBackgroundProperty, value);
    }

    public static Brush? GetHoverBorderBrush(DependencyObject d)
    {
        return (Brush?)d.GetValue(HoverBorderBrushProperty);
    }

    public static void SetHoverBorderBrush(DependencyObject d, Brush? value)
    {
        d.SetValue(HoverBorderBrushProperty, value);
    }

    public static bool GetAnimatePress(DependencyObject d)
    {
        return (bool)d.GetValue(AnimatePressProperty);
    }

    public static void SetAnimatePress(DependencyObject d, bool value)
    {
        d.SetValue(AnimatePressProperty, value);
    }

    public static double GetClipRadius(DependencyObject d)
    {
        return (double)d.GetValue(ClipRadiusProperty);
    }

    public static void SetClipRadius(DependencyObject d, double value)
    {
        d.SetValue(ClipRadiusProperty, value);
    }

    private static void OnClipRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe)
        {
            return;
        }

        // Detach first so a radius change cannot stack subscriptions.
        fe.SizeChanged -= OnClipHostSizeChanged;
        if (double.IsNaN((double)e.NewValue))
        {
            fe.ClearValue(UIElement.ClipProperty);
            return;
        }

        fe.SizeChanged += OnClipHostSizeChanged;
        UpdateClip(fe);
    }

    private static void OnClipHostSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateClip((FrameworkElement)sender);
    }

    private static void UpdateClip(FrameworkElement fe)
    {
        double r = GetClipRadius(fe);
        if (double.IsNaN(r))
        {
            return;
        }

        var clip = new RectangleGeometry(
            new Rect(0, 0, fe.ActualWidth, fe.ActualHeight), r, r);
        clip.Freeze();
        fe.Clip = clip;
    }

    /// <summary>
    /// Fades and lifts the host into view whenever it becomes visible.
    /// </summary>
    public static readonly DependencyProperty PopInProperty =
        DependencyProperty.RegisterAttached(
            "PopIn",
            typeof(bool),
            typeof(ThemeAssist),
            new PropertyMetadata(false, OnPopInChanged));

    /// <summary>Length of the pop-in animation.</summary>
    private static readonly TimeSpan PopDuration = TimeSpan.FromMilliseconds(140);

    private static readonly KeySpline EaseOut = CreateFrozenSpline(0.0, 0.0, 0.58, 1.0);

    public static bool GetPopIn(DependencyObject d)
    {
        return (bool)d.GetValue(PopInProperty);
    }

    public static void SetPopIn(DependencyObject d, bool value)
    {
        d.SetValue(PopInProperty, value);
    }

    private static void OnPopInChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not UIElement element)
        {
            return;
        }

        // Detach first so false→true cycles cannot stack subscriptions.
        element.IsVisibleChanged -= OnPopInVisibleChanged;
        if (e.NewValue is true)
        {
            element.IsVisibleChanged += OnPopInVisibleChanged;
        }
    }

    private static void OnPopInVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is UIElement element && e.NewValue is true)
        {
            PlayPopIn(element);
        }
    }

    private static void PlayPopIn(UIElement element)
    {
        element.BeginAnimation(UIElement.OpacityProperty, CreatePopAnimation(0, 1));

        // RenderTransform is typically Transform.Identity placeholder or null until set;
        // replace placeholders with a real transform so the slide has a vehicle, but
        // leave any other transform alone rather than clobbering it.
        Transform? existing = element.RenderTransform;
        TranslateTransform? lift;
        if (existing is TranslateTransform t)
        {
            lift = t.IsFrozen ? t.Clone() : t;
            if (lift != t)
            {
                element.RenderTransform = lift;
            }
        }
        else if (existing is null || existing == Transform.Identity)
        {
            lift = new TranslateTransform();
            element.RenderTransform = lift;
        }
        else
        {
            return;
        }

        lift.BeginAnimation(TranslateTransform.YProperty, CreatePopAnimation(-4, 0));
    }

    private static DoubleAnimationUsingKeyFrames CreatePopAnimation(double from, double to)
    {
        var anim = new DoubleAnimationUsingKeyFrames();
        anim.FillBehavior = FillBehavior.Stop;
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(PopDuration), EaseOut));
        anim.Freeze();
        return anim;
    }

    private static KeySpline CreateFrozenSpline(double x1, double y1, double x2, double y2)
    {
        var spline = new KeySpline(x1, y1, x2, y2);
        spline.Freeze();
        return spline;
    }
}
