/*
 * Draws an image so it fills the element's whole area while keeping its aspect ratio, crops the
 * overflow, and aligns the crop by two fractions. Source, PositionX and PositionY are flagged
 * AffectsRender, so changing any of them redraws through OnRender. ParseCssPosition turns an
 * object-position style string into the pair of fractions those two properties take.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace VelvaLin.Shell.Controls;

/// <summary>
/// Обложка: заполняет область с сохранением пропорций (cover)
/// и позицией фокуса object-position.
/// </summary>
public sealed class CoverImage : FrameworkElement
{
    /// <summary>
    /// Null by default; OnRender draws nothing until a source with a positive size is set.
    /// </summary>
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.Register(nameof(Source), typeof(ImageSource), typeof(CoverImage),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// 0 aligns the image's left edge, 1 its right edge and 0.5 centres it; values outside that
    /// range are clamped when drawing.
    /// </summary>
    public static readonly DependencyProperty PositionXProperty =
        DependencyProperty.Register(nameof(PositionX), typeof(double), typeof(CoverImage),
            new FrameworkPropertyMetadata(0.5d, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PositionYProperty =
        DependencyProperty.Register(nameof(PositionY), typeof(double), typeof(CoverImage),
            new FrameworkPropertyMetadata(0.5d, FrameworkPropertyMetadataOptions.AffectsRender));

    public CoverImage()
    {
        // Clipping keeps the enlarged image from spilling past the element's bounds, on top of the
        // clip pushed in OnRender.
        ClipToBounds = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);
    }

    public ImageSource? Source { get => (ImageSource?)GetValue(SourceProperty); set => SetValue(SourceProperty, value); }
    public double PositionX { get => (double)GetValue(PositionXProperty); set => SetValue(PositionXProperty, value); }
    public double PositionY { get => (double)GetValue(PositionYProperty); set => SetValue(PositionYProperty, value); }

    /// <summary>Размер берётся от контейнера — сама картинка не тянет раскладку.</summary>
    protected override Size MeasureOverride(Size availableSize) => new(0, 0);

    protected override void OnRender(DrawingContext dc)
    {
        ImageSource? source = Source;
        double width = ActualWidth;
        double height = ActualHeight;
        if (source is null || width <= 0 || height <= 0 || source.Width <= 0 || source.Height <= 0)
        {
            return;
        }

        /* cover: масштаб до закрытия области. */
        double scale = Math.Max(width / source.Width, height / source.Height);
        double drawnWidth = source.Width * scale;
        double drawnHeight = source.Height * scale;

        // The overflow is zero or negative, so the fraction slides the image left or up by part of
        // it. Continuing the example with PositionY 0.5: y = (100 − 200) × 0.5 = −50, which shows
        // the vertical middle.
        double x = (width - drawnWidth) * Math.Clamp(PositionX, 0d, 1d);
        double y = (height - drawnHeight) * Math.Clamp(PositionY, 0d, 1d);

        dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, height)));
        dc.DrawImage(source, new Rect(x, y, drawnWidth, drawnHeight));
        dc.Pop();
    }

    /// <summary>
    /// CSS object-position ("center", "55% center", "top") → доли 0..1.
    /// Первое ключевое слово — горизонталь, второе — вертикаль; одно — на обе оси.
    /// </summary>
    public static (double X, double Y) ParseCssPosition(string? css)
    {
        // A keyword for the wrong axis and any token that cannot be parsed fall back to 0.5.
        // Percentages are not clamped here, so "150%" yields 1.5 until OnRender clamps it.
        static double Parse(string p, bool horizontal) => p.ToLowerInvariant() switch
        {
            "center" => 0.5,
            "left" when horizontal => 0d,
            "right" when horizontal => 1d,
            "top" when !horizontal => 0d,
            "bottom" when !horizontal => 1d,
            _ when p.EndsWith('%') && double.TryParse(p[..^1], NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out double percent) => percent / 100d,
            _ => 0.5d,
        };

        if (string.IsNullOrWhiteSpace(css))
        {
            return (0.5, 0.5);
        }

        string[] tokens = css.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double x = Parse(tokens[0], horizontal: true);
        // A single token serves both axes, so "top" gives x 0.5, because top is not a horizontal
        // keyword, and y 0. "55% center" gives (0.55, 0.5), and any tokens after the second are
        // ignored.
        double y = Parse(tokens.Length > 1 ? tokens[1] : tokens[0], horizontal: false);
        return (x, y);
    }
}
