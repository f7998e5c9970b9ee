/*
 * Draws a waveform's background grid on a Canvas: vertical lines at each subdivision of a
 * horizontal time ruler and, for percentage rulers, horizontal lines stepped out above and below a
 * red centre axis. All four dependency properties send their changes through one callback that
 * invalidates the visual, so OnRender runs again and draws from the current ruler models. OnRender
 * stops when Width or Height is zero or negative, and otherwise draws the time lines before the
 * level lines. Both drawing paths draw nothing when LineColor is the Brushes.Transparent instance,
 * and both use guideline sets to snap lines to device pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Ruler;

namespace QMelody.Ui.Component;

class WaveFormGridLine : Canvas
{
    public WaveFormGridLine()
    {
    }

    /// <summary>
    /// Transparency is detected by reference against Brushes.Transparent, so a separately created
    /// transparent brush still draws its lines.
    /// </summary>
    public static readonly DependencyProperty LineColorProperty = DependencyProperty.Register(
        nameof(LineColor),
        typeof(Brush),
        typeof(WaveFormGridLine), new PropertyMetadata(Brushes.Gray, OnPropertyChanged));

    public Brush LineColor
    {
        get => (Brush)GetValue(LineColorProperty);
        set => SetValue(LineColorProperty, value);
    }

    public static readonly DependencyProperty LinePenThicknessProperty = DependencyProperty.Register(
        nameof(LinePenThickness),
        typeof(double),
        typeof(WaveFormGridLine), new PropertyMetadata(1.0, OnPropertyChanged));

    public double LinePenThickness
    {
        get => (double)GetValue(LinePenThicknessProperty);
        set => SetValue(LinePenThicknessProperty, value);
    }

    public static readonly DependencyProperty VerticalDataProperty = DependencyProperty.Register(
        nameof(VerticalData),
        typeof(WaveVerticalRulerModel),
        typeof(WaveFormGridLine),
        new FrameworkPropertyMetadata(default(WaveVerticalRulerModel), FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged));

    public WaveVerticalRulerModel VerticalData
    {
        get => (WaveVerticalRulerModel)GetValue(VerticalDataProperty);
        set => SetValue(VerticalDataProperty, value);
    }

    public static readonly DependencyProperty HorizontalDataProperty = DependencyProperty.Register(
        nameof(HorizontalData),
        typeof(WaveHorizontalRulerModel),
        typeof(WaveFormGridLine),
        new FrameworkPropertyMetadata(default(WaveHorizontalRulerModel), FrameworkPropertyMetadataOptions.AffectsRender, OnPropertyChanged));

    public WaveHorizontalRulerModel HorizontalData
    {
        get => (WaveHorizontalRulerModel)GetValue(HorizontalDataProperty);
        set => SetValue(HorizontalDataProperty, value);
    }

    /// <summary>
    /// This callback is shared by all four properties. Invalidating here makes OnRender run again
    /// even for LineColor and thickness, which are registered without AffectsRender.
    /// </summary>
    private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is WaveFormGridLine model)
        {
            model.InvalidateVisual();
        }
    }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // These are the Width and Height properties, not the laid-out size. A zero or negative
        // value stops all drawing.
        var w = Width;
        var h = Height;
        if(w <= 0 || h <= 0)
        {
            return ;
        }
        DrawingHorizontal(dc);
        DrawingVertical(dc);
    }

    /// <summary>
    /// Draws one near-full-height vertical line per ruler subdivision, from StartPosition to the
    /// right edge. The spacing is PixelPerSecond * MajorInterval / Divisions. With 100 px per
    /// second, a major interval of 1 and 10 divisions, a line falls every 0.1 s, 10 px apart.
    /// </summary>
    private void DrawingHorizontal(DrawingContext dc)
    {
        if (HorizontalData == null)
        {
            return;
        }
        if(LineColor == Brushes.Transparent)
        {
            return;
        }
        var w = Width;
        var h = Height;

        var penThickness = LinePenThickness;
        var middleLineOffsetX = penThickness / 2;

        var horizontalData = HorizontalData;
        var pen = new Pen(LineColor, penThickness);
        pen.Freeze();
        double startNumber = horizontalData.StartNumber;
        double pixelPerSecond = horizontalData.PixelPerSecond;
        double majorInterval = horizontalData.MajorInterval;
        int divisions = horizontalData.Divisions;
        var pixelPerInterval = pixelPerSecond * majorInterval / divisions;
        // With a zero or negative step, the loop below would never reach the right edge.
        if (pixelPerInterval <= 0)
        {
            return;
        }
        var startPosition = horizontalData.StartPosition;
        // When StartNumber is not on a subdivision, it is moved up to the next one and
        // StartPosition is shifted by the matching pixels. For example, StartNumber 0.25 with a
        // 0.1 step becomes ((int)2.5 + 1) steps = 0.3, and the first line moves (0.3 - 0.25) / 0.1
        // * 10 = 5 px to the right.
        if (startNumber % (majorInterval / divisions) != 0)
        {
            startNumber = (((int)(startNumber / (majorInterval / divisions))) + 1) * (majorInterval / divisions);
            startPosition += (startNumber - horizontalData.StartNumber) / (majorInterval / divisions) * pixelPerInterval;
        }

        double pixelScale = startPosition;

        for(;pixelScale < w; pixelScale += pixelPerInterval)
        {
            var position = pixelScale;
            // The guideline sits half a pen width to the right of the line, so a line of the
            // configured thickness lands on whole device pixels instead of spreading across two.
            dc.PushGuidelineSet(new GuidelineSet(new double[] { position + middleLineOffsetX, position + middleLineOffsetX }, null));
            // Lines run from y = 1 to h - 1, leaving one pixel clear at the top and bottom.
            dc.DrawLine(pen, new Point(position, (1)), new Point(position, h - 1));
            dc.Pop();
        }
    }

    /// <summary>
    /// Only the Percentage and AbsolutePercentage units produce horizontal lines. Any other unit
    /// leaves the level axis without a grid.
    /// </summary>
    private void DrawingVertical(DrawingContext dc)
    {
        if(VerticalData == null)
        {
            return;
        }
        var unit = VerticalData.UnitType;
        switch (unit)
        {
            case RulerUnitType.Percentage:
            case RulerUnitType.AbsolutePercentage:
                PercentageRuler(dc);
                break;
            default: break;
        }
    }

    /// <summary>
    /// Draws a red one-pixel axis at CenterPosition, then lines in the configured colour every
    /// PixelsPerScale - 0.25 px: upward while above y = 0, and downward while below h. A counter
    /// advances by MajorInterval per line and ends a side when it equals MaxNumber. With
    /// MajorInterval 25 and MaxNumber 100, lines at 25, 50 and 75 are drawn and the fourth step
    /// breaks, giving three lines on each side. The test is exact equality, so if MaxNumber is not
    /// a multiple of MajorInterval, only the canvas edges end the loops.
    /// </summary>
    private void PercentageRuler(DrawingContext dc)
    {
        var w = Width;
        var h = Height;
        var verticalData = VerticalData;
        var verticalDataCount = verticalData.MajorInterval;
        var scale = verticalData.PixelsPerScale - 0.25;
        var centerLocation = verticalData.CenterPosition;
        // Returning here also leaves out the red axis, not just the grid lines.
        if (LineColor == Brushes.Transparent)
        {
            return;
        }
        var linePenThickness = LinePenThickness;
        var middleLineOffsetX = linePenThickness / 2;
        var primaryColorPen = new Pen(LineColor, linePenThickness);
        primaryColorPen.Freeze();
        var verticalDataIndex = 0.0;
        var redPen = new Pen(Brushes.Red, 1);
        redPen.Freeze();
        
        var startX = 1;
        var tailX = w - 1;
        var centerY = centerLocation;


        // Snapping uses half of LinePenThickness, even though the axis pen is 1 px wide.
        dc.PushGuidelineSet(new GuidelineSet(null, new double[] { centerY - middleLineOffsetX, centerY - middleLineOffsetX }));
        dc.DrawLine(redPen, new Point(startX, centerY), new Point(tailX, centerY));//原轴线
        dc.Pop();

        verticalDataIndex = verticalDataCount;
        for (var pixelScale = centerLocation - scale; pixelScale > 0; pixelScale -= scale)
        {
            var position = pixelScale;
            if (verticalDataIndex == verticalData.MaxNumber)
            {
                break;
            }
            dc.PushGuidelineSet(new GuidelineSet(null, new double[] { position - middleLineOffsetX, position - middleLineOffsetX }));
            dc.DrawLine(primaryColorPen, new Point(startX, position), new Point(tailX, position));//上边的线
            dc.Pop();
            verticalDataIndex += verticalDataCount;
        }

        // The lower side counts downward and stops at -MaxNumber, mirroring the upper loop.
        verticalDataIndex = -verticalDataCount;
        for (var pixelScale = centerLocation + scale; pixelScale < h; pixelScale += scale)
        {
            var position = pixelScale;
            if (verticalDataIndex == -verticalData.MaxNumber)
            {
                break;
            }
            dc.PushGuidelineSet(new GuidelineSet(null, new double[] { position - middleLineOffsetX, position - middleLineOffsetX }));
            dc.DrawLine(primaryColorPen, new Point(startX, position), new Point(tailX, position));//下边的线
            dc.Pop();
            verticalDataIndex -= verticalDataCount;
        }
    }
}
