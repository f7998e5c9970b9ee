/*
 * Strokes an open polyline through the Points collection onto a Canvas, then sizes the control to
 * the line's extent. Changing the colour, thickness or points invalidates the visual, so OnRender
 * rebuilds a frozen StreamGeometry from the points each time. A null or empty collection draws
 * nothing and leaves Width and Height unchanged.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QMelody.Ui.Component;

class WaveFormPolyLine : Canvas
{
    public static readonly DependencyProperty LineColorProperty = DependencyProperty.Register(
        nameof(LineColor),
        typeof(Brush),
        typeof(WaveFormPolyLine), new PropertyMetadata(Brushes.Blue, OnPropertyChanged));

    public Brush LineColor
    {
        get => (Brush)GetValue(LineColorProperty);
        set => SetValue(LineColorProperty, value);
    }

    public static readonly DependencyProperty LinePenThicknessProperty = DependencyProperty.Register(
        nameof(LinePenThickness),
        typeof(double),
        typeof(WaveFormPolyLine), new PropertyMetadata(1.0, OnPropertyChanged));

    public double LinePenThickness
    {
        get => (double)GetValue(LinePenThicknessProperty);
        set => SetValue(LinePenThicknessProperty, value);
    }

    /// <summary>
    /// The default PointCollection is a single object, and every instance that has not set its own
    /// collection uses it.
    /// </summary>
    public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
        nameof(Points),
        typeof(PointCollection),
        typeof(WaveFormPolyLine), new PropertyMetadata(new PointCollection(), OnPropertyChanged));

    public PointCollection Points
    {
        get => (PointCollection)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is WaveFormPolyLine model)
        {
            model.InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext dc)
    {
        var geometry = new StreamGeometry();
        var pointCollection = Points;
        if(pointCollection == null || pointCollection.Count <= 0)
        {
            return;
        }
        using (StreamGeometryContext context = geometry.Open())
        {
            // The first point opens the figure and the remaining points are joined in order. The
            // figure is left open, and because no fill brush is passed to DrawGeometry, only the
            // stroke shows.
            context.BeginFigure(pointCollection.FirstOrDefault(), true, false);
            context.PolyLineTo(pointCollection.Skip(1).ToArray(), true, false);
        }
        geometry.Freeze();

        var pen = new Pen(LineColor, LinePenThickness);
        // A miter limit of 1 cuts sharp corners short, so steep peaks do not spike past their
        // points.
        pen.MiterLimit = 1.0;
        pen.Freeze();
        dc.DrawGeometry(null, pen, geometry);

        // Bounds covers only the points, not the pen width, and is measured from the lowest X and
        // Y. For example, points (5,0) and (25,10) give Width 20 and Height 10.
        Width = geometry.Bounds.Width;
        Height = geometry.Bounds.Height;
    }
}
