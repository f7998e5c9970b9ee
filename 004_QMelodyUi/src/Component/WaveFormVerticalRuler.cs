/*
 * Draws a vertical scale whose tick lines fill the right quarter of the control, with numeric
 * labels to their left, centred on a zero line taken from the VerticalData model. Any change to
 * the line brush, thickness or model invalidates the visual. OnRender then checks the size and the
 * model, and hands the Percentage and Number unit types to PercentageRuler; other unit types draw
 * nothing. PercentageRuler draws the zero tick first. It then walks upward with positive labels
 * and downward with negative labels, one MajorInterval per step, until it leaves the control or
 * reaches MaxNumber.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QMelody.Ui.Component
{
    /// <summary>
    /// 波形垂直标尺（音高）
    /// </summary>
    internal class WaveFormVerticalRuler : Canvas
    {
        /// <summary>
        /// ctor
        /// </summary>
        public WaveFormVerticalRuler()
        {
        }

        /// <summary>
        /// LineColor
        /// </summary>
        public static readonly DependencyProperty LineColorProperty =
                                            DependencyProperty.Register("LineColor",
                                            typeof(Brush),
                                            typeof(WaveFormVerticalRuler),
                                            new PropertyMetadata(Brushes.Gray, OnPropertyChanged));

        /// <summary>
        /// LineColor
        /// </summary>
        public Brush LineColor
        {
            get { return (Brush)GetValue(LineColorProperty); }
            set { SetValue(LineColorProperty, value); }
        }

        /// <summary>
        /// LinePenThickness
        /// </summary>
        public static readonly DependencyProperty LinePenThicknessProperty =
                                            DependencyProperty.Register("LinePenThickness",
                                            typeof(double),
                                            typeof(WaveFormVerticalRuler),
                                            new PropertyMetadata(1.0, OnPropertyChanged));

        /// <summary>
        /// LinePenThickness
        /// </summary>
        public double LinePenThickness
        {
            get { return (double)GetValue(LinePenThicknessProperty); }
            set { SetValue(LinePenThicknessProperty, value); }
        }

        /// <summary>
        /// VerticalData
        /// </summary>
        public static readonly DependencyProperty VerticalDataProperty =
                                            DependencyProperty.Register("VerticalData",
                                            typeof(Model.Ruler.WaveVerticalRulerModel),
                                            typeof(WaveFormVerticalRuler),
                                            new FrameworkPropertyMetadata(null,
                                            FrameworkPropertyMetadataOptions.AffectsRender,
                                            OnPropertyChanged));

        /// <summary>
        /// VerticalData
        /// </summary>
        public Model.Ruler.WaveVerticalRulerModel VerticalData
        {
            // A null model leaves the control blank, because OnRender returns before drawing
            // anything.
            get { return (Model.Ruler.WaveVerticalRulerModel)GetValue(VerticalDataProperty); }
            set { SetValue(VerticalDataProperty, value); }
        }

        /// <summary>
        /// 属性改变
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WaveFormVerticalRuler ruler)
                ruler.InvalidateVisual();
        }

        /// <summary>
        /// 绘制
        /// </summary>
        /// <param name="dc"></param>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // Reads the Width and Height properties rather than the laid-out size, so the ruler
            // only draws when given explicit positive dimensions.
            double width = this.Width;
            double height = this.Height;

            if (width <= 0 || height <= 0)
                return;

            if (VerticalData == null)
                return;

            QMelody.Ui.Enum.RulerUnitType type = VerticalData.UnitType;
            switch (type)
            {
                case QMelody.Ui.Enum.RulerUnitType.Percentage:
                case QMelody.Ui.Enum.RulerUnitType.Number:
                    PercentageRuler(dc);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 百分比标尺
        /// </summary>
        /// <param name="dc"></param>
        private void PercentageRuler(DrawingContext dc)
        {
            //标尺容器
            double width = this.Width;
            double height = this.Height;

            //VerticalRulerModel
            Model.Ruler.WaveVerticalRulerModel data = this.VerticalData;

            //设置
            double majorInterval = data.MajorInterval;
            // Pixel step between ticks is 0.25 less than the model's PixelsPerScale, so a
            // PixelsPerScale of 20.25 puts ticks exactly 20 pixels apart.
            double oneScaleDis = data.PixelsPerScale - 0.25;
            double center = data.CenterPosition;

            //线条颜色
            if (this.LineColor == Brushes.Transparent)
                return;

            //线条
            double thickness = this.LinePenThickness;
            double halfThickness = thickness / 2;
            Pen linePen = new Pen(this.LineColor, thickness);
            // Freezing makes the pen read-only, so WPF can reuse it for every tick in this pass
            // without change tracking.
            linePen.Freeze();

            //字体
            Typeface typeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            double fontSize = data.FontSize;
            double halfFontSize = fontSize / 2;
            SolidColorBrush fontBrush = Brushes.Black;

            //标尺
            double n = 0;
            // Ticks run from three quarters of the width to the right edge, which leaves the left
            // part for labels.
            double tmpX = width - width / 4;
            // The zero line sits at CenterPosition, and values grow away from it in both
            // directions.
            double location = center + 0;//原点偏移量

            // A guideline at the tick's y snaps the horizontal line to device pixels, so thin
            // lines stay sharp.
            dc.PushGuidelineSet(new GuidelineSet(null, new double[] { location - halfThickness, location - halfThickness }));
            dc.DrawLine(linePen, new Point(tmpX, location), new Point(width, location));
            dc.Pop();

            FormattedText qtext = new FormattedText($"{n}", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, fontBrush);
            // The zero label starts at x = fontSize and is raised by half the font size, so it
            // sits roughly level with its tick.
            dc.DrawText(qtext, new Point(fontSize, location - halfFontSize));

            n = majorInterval;
            double tmpY = center - oneScaleDis;
            // Walks upward one step at a time. With center 100, step 20 and MajorInterval 10, it
            // draws labels 10, 20, 30 and 40 at y 80, 60, 40 and 20, and stops when y reaches 0.
            while (tmpY > 0f)
            {
                double y = tmpY;
                // Stops before drawing the tick whose value equals MaxNumber. The test is exact
                // equality on doubles, so it only triggers when the repeated additions of
                // MajorInterval land exactly on MaxNumber.
                if (n == data.MaxNumber)//达到最大值
                    break;

                double x = width - width / 4;
                dc.PushGuidelineSet(new GuidelineSet(null, new double[] { y - halfThickness, y - halfThickness }));
                dc.DrawLine(linePen, new Point(x, y), new Point(width, y));
                dc.Pop();

                FormattedText text = new FormattedText($"{n}", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, fontBrush);
                double offset = halfFontSize;
                double position = y - offset;

                // A label near the top would start above the control, so its top is clamped to 0.
                double dV = position > 0 ? position : 0;

                dc.DrawText(text, new Point(fontSize / 2, dV));

                n += majorInterval;
                tmpY -= oneScaleDis;
            }

            // The second pass mirrors the first below the zero line, with negative values and the
            // same pixel step.
            n = -majorInterval;
            double tmpY2 = center + oneScaleDis;
            while (tmpY2 < height)
            {
                double y = tmpY2;

                // Mirrors the upper limit by stopping before the tick equal to the negated
                // MaxNumber.
                if (n == -data.MaxNumber)//达到最小值
                    break;

                double x = width - width / 4;
                dc.PushGuidelineSet(new GuidelineSet(null, new double[] { y - halfThickness, y - halfThickness }));
                dc.DrawLine(linePen, new Point(x, y), new Point(width, y));
                dc.Pop();

                FormattedText text = new FormattedText($"{n}", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, fontBrush);
                double offset = halfFontSize;
                double position = y - offset;

                // A label whose bottom would pass the control's height is pushed up so that it
                // ends exactly at the bottom edge.
                double dV = position + text.Height > height ? (height - text.Height) : position;

                // Negative labels start at fontSize / 6, left of the positive labels, which start
                // at fontSize / 2.
                dc.DrawText(text, new Point(fontSize / 6, dV));

                n -= majorInterval;
                tmpY2 += oneScaleDis;
            }
        }
    }
}
