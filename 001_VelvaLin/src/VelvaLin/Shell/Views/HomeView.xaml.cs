/*
 * Holds the home page code-behind and its XAML helpers. One attached property clips an element to
 * a rounded rectangle that follows the element's size. Another fills a shape with a VisualBrush
 * showing the region of a source visual that lies beneath the shape. One converter tests whether
 * two bound values are the same object, and another scales a size by a factor plus an offset.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Visual = System.Windows.Media.Visual;

namespace VelvaLin.Shell.Views;

// Главная страница: серверы, избранные новости и ссылки; разметка в XAML.
public partial class HomeView : UserControl
{
    public HomeView() => InitializeComponent();
}

// Скругляющий клип по фактическому размеру элемента; NaN снимает клип.
public static class HomeClip
{
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.RegisterAttached(
            "Radius", typeof(double), typeof(HomeClip),
            new PropertyMetadata(double.NaN, OnRadiusChanged));

    public static double GetRadius(DependencyObject d) => (double)d.GetValue(RadiusProperty);

    public static void SetRadius(DependencyObject d, double value) => d.SetValue(RadiusProperty, value);

    private static void OnRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        // Always unsubscribe first so repeated radius changes never stack handlers.
        fe.SizeChanged -= OnSizeChanged;
        // NaN removes the clip and leaves the element without a size handler.
        if (double.IsNaN((double)e.NewValue)) { fe.ClearValue(UIElement.ClipProperty); return; }
        fe.SizeChanged += OnSizeChanged;
        Update(fe);
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e) => Update((FrameworkElement)sender);

    private static void Update(FrameworkElement fe)
    {
        // Radius is read from the property each time, so the latest value is used.
        var r = GetRadius(fe);
        if (double.IsNaN(r)) return;
        // For a 200×100 element and radius 8, this gives a 200×100 rectangle with corners rounded
        // by 8.
        var geometry = new RectangleGeometry(new Rect(0, 0, Math.Max(0, fe.ActualWidth), Math.Max(0, fe.ActualHeight)), r, r);
        // A new frozen geometry is built on every resize instead of mutating the old one.
        geometry.Freeze();
        fe.Clip = geometry;
    }
}

// Подложка фигуры: VisualBrush, показывающий ту часть источника, что лежит под самой фигурой.
// Viewbox задаётся в абсолютных координатах и пересчитывается при каждом обновлении разметки.
public static class HomeBackdrop
{
    public static readonly DependencyProperty SourceProperty =
        DependencyProperty.RegisterAttached(
            "Source", typeof(Visual), typeof(HomeBackdrop),
            new PropertyMetadata(null, OnSourceChanged));

    /// <summary>
    /// Private per-shape storage for the Tracker, so it can be disposed when the source changes.
    /// </summary>
    private static readonly DependencyProperty TrackerProperty =
        DependencyProperty.RegisterAttached("Tracker", typeof(Tracker), typeof(HomeBackdrop));

    public static Visual? GetSource(DependencyObject d) => (Visual?)d.GetValue(SourceProperty);

    public static void SetSource(DependencyObject d, Visual? value) => d.SetValue(SourceProperty, value);

    private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only shapes have a Fill to paint, so any other element is ignored.
        if (d is not Shape shape) return;
        (shape.GetValue(TrackerProperty) as Tracker)?.Dispose();
        shape.ClearValue(TrackerProperty);
        if (e.NewValue is Visual source)
            shape.SetValue(TrackerProperty, new Tracker(shape, source));
        else
            shape.ClearValue(Shape.FillProperty);
    }

    /// <summary>
    /// Owns the brush for one shape and listens to LayoutUpdated only while the shape is loaded.
    /// </summary>
    private sealed class Tracker : IDisposable
    {
        private readonly Shape _shape;
        private readonly Visual _source;
        private readonly VisualBrush _brush;
        /// <summary>
        /// Makes Attach and Detach idempotent, because Loaded and Unloaded can fire repeatedly.
        /// </summary>
        private bool _attached;

        public Tracker(Shape shape, Visual source)
        {
            _shape = shape;
            _source = source;
            // Absolute units place the Viewbox in the source's coordinates, and Fill stretches
            // that rectangle onto the shape.
            _brush = new VisualBrush(source)
            {
                ViewboxUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.Fill,
                TileMode = TileMode.None,
            };
            shape.Fill = _brush;
            shape.Loaded += OnLoaded;
            shape.Unloaded += OnUnloaded;
            // A shape that is already loaded gets no Loaded event, so attach now.
            if (shape.IsLoaded) Attach();
        }

        public void Dispose()
        {
            // Fill is left in place; OnSourceChanged either installs a new tracker or clears Fill.
            Detach();
            _shape.Loaded -= OnLoaded;
            _shape.Unloaded -= OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) => Attach();

        private void OnUnloaded(object sender, RoutedEventArgs e) => Detach();

        private void Attach()
        {
            if (_attached) return;
            _attached = true;
            // LayoutUpdated fires after every layout pass, so the Viewbox follows any movement of
            // the shape or the source.
            _shape.LayoutUpdated += OnLayoutUpdated;
            Update();
        }

        private void Detach()
        {
            if (!_attached) return;
            _attached = false;
            _shape.LayoutUpdated -= OnLayoutUpdated;
        }

        private void OnLayoutUpdated(object? sender, EventArgs e) => Update();

        private void Update()
        {
            var size = _shape.RenderSize;
            // A zero-size shape keeps the previous Viewbox.
            if (size.Width <= 0 || size.Height <= 0) return;
            try
            {
                // An untransformed 100×50 shape at (20,30) inside the source gives the Viewbox
                // (20,30,100,50).
                var bounds = _shape.TransformToVisual(_source).TransformBounds(new Rect(size));
                // The Viewbox is assigned only when it changes, so layout passes that move nothing
                // do not touch the brush.
                if (!bounds.IsEmpty && bounds != _brush.Viewbox) _brush.Viewbox = bounds;
            }
            catch (InvalidOperationException) { } // общего предка с источником нет
        }
    }
}

// Истина, когда первые два значения — один и тот же непустой объект.
public sealed class HomeSameItemConverter : IMultiValueConverter
{
    /// <summary>
    /// The == here compares object references, so equal but distinct values are false; a null first
    /// value or fewer than two values also gives false.
    /// </summary>
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
        => values.Length >= 2 && values[0] is not null && values[0] == values[1];

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => targetTypes.Select(_ => Binding.DoNothing).ToArray();
}

// Доля от размера: параметр — множитель или строка «множитель [смещение]»; без размера — без ограничения.
public sealed class HomeFractionConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A value that is not a double counts as 0.
        var size = value is double v ? v : 0d;
        // A missing or zero size means no limit, for example an unbounded MaxWidth.
        if (size <= 0) return double.PositiveInfinity;
        var factor = 1d;
        var offset = 0d;
        if (parameter is double p)
        {
            factor = p;
        }
        else if (parameter is string text)
        {
            var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Unparsable tokens keep their defaults, and tokens after the second are ignored.
            if (parts.Length > 0 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedFactor)) factor = parsedFactor;
            if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedOffset)) offset = parsedOffset;
        }
        // With "0.5 -20" and size 300 the result is 130, and a negative result becomes 0.
        return Math.Max(0d, size * factor + offset);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
