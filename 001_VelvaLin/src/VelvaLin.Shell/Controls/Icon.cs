/*
 * Draws one brand glyph, taken from a Geometry resource named I.<Kind>, and scales it from a
 * 24-unit design grid to a square of Size pixels. Kind picks the resource and also the drawing
 * mode: fill only, fill plus stroke, or a round-capped stroke only. Changing Kind drops the cached
 * geometry so the next render looks it up again. Spin starts or stops an endless rotation on a
 * transform the element owns.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelvaLin.Shell.Controls;

/// <summary>
/// Иконка из брендового набора: геометрия из ресурса I.&lt;Kind&gt;,
/// цвет — Foreground, толщина штриха — StrokeThickness.
/// Глифы discord/telegram рисуются заливкой, play — заливкой и штрихом.
/// </summary>
public sealed class Icon : FrameworkElement
{
    /// <summary>
    /// Side of the design grid; glyph paths and stroke widths are given in these units.
    /// </summary>
    private const double ViewBox = 24d;
    /// <summary>
    /// Stroke width in grid units, used when StrokeThickness is NaN and the kind is not pause.
    /// </summary>
    private const double DefaultStroke = 1.7d;

    /// <summary>Глифы, нарисованные заливкой — штрих на них не задан.</summary>
    private static readonly HashSet<string> FilledKinds = new(StringComparer.Ordinal)
    {
        "discord",
        "telegram",
    };

    /// <summary>
    /// Глифы с заливкой и штрихом поверх.
    /// </summary>
    private static readonly HashSet<string> FillAndStrokeKinds = new(StringComparer.Ordinal)
    {
        "play",
    };

    /// <summary>
    /// Clearing _geometry here is what makes a new Kind take effect; without it OnRender would keep
    /// drawing the old path.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(string), typeof(Icon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender,
                static (d, _) => ((Icon)d)._geometry = null));

    /// <summary>
    /// Affects measure as well as render, because MeasureOverride reports exactly Size by Size.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(Icon),
            new FrameworkPropertyMetadata(18d, FrameworkPropertyMetadataOptions.AffectsMeasure
                | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Shares and inherits TextElement.Foreground, so the icon takes its container's text colour
    /// unless set directly, with White as the fallback.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(Icon), new FrameworkPropertyMetadata(
            Brushes.White, FrameworkPropertyMetadataOptions.Inherits
                | FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Переопределение толщины штриха в 24-единицах. NaN — толщина по умолчанию.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Icon),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SpinProperty =
        DependencyProperty.Register(nameof(Spin), typeof(bool), typeof(Icon),
            new PropertyMetadata(false, static (d, e) => ((Icon)d).UpdateSpin((bool)e.NewValue)));

    private Geometry? _geometry;
    private readonly RotateTransform _rotate = new();

    public Icon()
    {
        // Rotating about the centre keeps a spinning icon within its own square.
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = _rotate;
        Focusable = false;
        // The icon never takes focus or hit tests, so it cannot swallow clicks meant for its host.
        IsHitTestVisible = false;
        SnapsToDevicePixels = false;
    }

    public string? Kind { get => (string?)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public double Size { get => (double)GetValue(SizeProperty); set => SetValue(SizeProperty, value); }
    public Brush? Foreground { get => (Brush?)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public bool Spin { get => (bool)GetValue(SpinProperty); set => SetValue(SpinProperty, value); }

    protected override Size MeasureOverride(Size availableSize) => new(Size, Size);

    protected override void OnRender(DrawingContext dc)
    {
        string? kind = Kind;
        if (string.IsNullOrEmpty(kind))
        {
            return;
        }

        // A missing resource is looked up again on every render, because a null result is not
        // cached.
        _geometry ??= TryFindResource("I." + kind) as Geometry;
        if (_geometry is null)
        {
            return;
        }

        // Example: Size 18 gives scale 0.75, so the default stroke of 1.7 renders 1.275 pixels
        // wide.
        double scale = Size / ViewBox;
        dc.PushTransform(new ScaleTransform(scale, scale));
        if (FilledKinds.Contains(kind))
        {
            dc.DrawGeometry(Foreground, null, _geometry);
        }
        else
        {
            /* Штрих задан в 24-единицах и масштабируется тем же PushTransform. */
            double strokeThickness = double.IsNaN(StrokeThickness)
                ? kind == "pause" ? 2.6d : DefaultStroke
                : StrokeThickness;
            var pen = new Pen(Foreground, strokeThickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round,
            };
            dc.DrawGeometry(
                FillAndStrokeKinds.Contains(kind) ? Foreground : null,
                pen,
                _geometry);
        }

        // Undoes the single PushTransform; the early returns come before it, so the stack stays
        // balanced.
        dc.Pop();
    }

    /// <summary>
    /// Stopping removes the animation and sets the base angle to 0, so the glyph comes to rest
    /// upright.
    /// </summary>
    private void UpdateSpin(bool spin)
    {
        if (spin)
        {
            var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
            {
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            };
            _rotate.BeginAnimation(RotateTransform.AngleProperty, anim);
        }
        else
        {
            _rotate.BeginAnimation(RotateTransform.AngleProperty, null);
            _rotate.Angle = 0d;
        }
    }
}
