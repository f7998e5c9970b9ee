/*
 * Draws a time ruler of evenly spaced minor ticks along the bottom of the control, where every
 * Divisions-th tick is taller and labelled. OnRender reads the start value, start pixel, pixels
 * per second, MajorInterval and Divisions from the HorizontalData model. It snaps the first tick
 * to the next multiple of the minor step and works out where that tick falls in the major/minor
 * cycle. It then steps right one minor interval at a time until it reaches the control's width.
 * Changing the brush, thickness or model invalidates the visual, which triggers a redraw.
 */
using QMelody.Ui.Model.Ruler;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QMelody.Ui.Component
{
    /// <summary>
    /// 波形水平标尺组件（时间刻度）
    /// </summary>
    internal class WaveFormHorizontalRuler : Canvas
    {
        /// <summary>
        /// ctor
        /// </summary>
        public WaveFormHorizontalRuler()
        {

        }

        /// <summary>
        /// LineColor
        /// </summary>
        public static readonly DependencyProperty LineColorProperty =
                                            DependencyProperty.Register("LineColor",
                                            typeof(Brush),
                                            typeof(WaveFormHorizontalRuler),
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
                                            typeof(WaveFormHorizontalRuler),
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
        /// HorizontalData
        /// </summary>
        public static readonly DependencyProperty HorizontalDataProperty =
                                            DependencyProperty.Register("HorizontalData",
                                            typeof(WaveHorizontalRulerModel),
                                            typeof(WaveFormHorizontalRuler),
                                            new FrameworkPropertyMetadata(null,
                                            FrameworkPropertyMetadataOptions.AffectsRender,
                                            OnPropertyChanged));

        /// <summary>
        /// HorizontalData
        /// </summary>
        public WaveHorizontalRulerModel HorizontalData
        {
            // A null model makes OnRender return before drawing anything.
            get { return (WaveHorizontalRulerModel)GetValue(HorizontalDataProperty); }
            set { SetValue(HorizontalDataProperty, value); }
        }

        /// <summary>
        /// 属性改变
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is WaveFormHorizontalRuler ruler)
                ruler.InvalidateVisual();
        }

        /// <summary>
        /// 绘制控件
        /// </summary>
        /// <param name="dc"></param>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            //get width & height
            double width = this.Width;
            double height = this.Height;

            //is size empty
            if (width <= 0 || height <= 0)
                return;

            //HorizontalData
            if (HorizontalData == null)
                return;

            //LineColor
            if (this.LineColor == Brushes.Transparent)
                return;

            //LinePen
            double thickness = this.LinePenThickness;
            double halfThickness = thickness / 2;
            Pen linePen = new Pen(LineColor, thickness);
            linePen.Freeze();

            //data
            WaveHorizontalRulerModel data = HorizontalData;

            //get params
            double startNumber = data.StartNumber;
            double rulerStart = data.StartPosition;

            //pixelPerScale
            double pixelPerSecond = data.PixelPerSecond;

            // time = majorInterval / divisions
            // pixel = time * pixelsPerSecond
            double majorInterval = data.MajorInterval;

            // The minor tick spacing below is PixelPerSecond times MajorInterval divided by
            // Divisions, so 100, 1 and 10 give 10 pixels. A zero or negative spacing returns
            // early, which also keeps the drawing loop from never advancing.
            int division = data.Divisions;

            //pixelMinInterval
            double pixelMinInterval = (pixelPerSecond * majorInterval) / division;

            //check
            if (pixelMinInterval <= 0)
                return;

            //调整开始位置
            double rulerStartPosition = rulerStart;
            // When StartNumber is not on a minor step, the first tick moves to the next one: with
            // a minor step of 0.1, a StartNumber of 0.25 becomes 0.3.
            if (startNumber % (majorInterval / division) != 0)
            {
                //调整到下一个最小刻度值表示的整数倍
                startNumber = ((int)(startNumber / (majorInterval / division)) + 1) *
                                      (majorInterval / division);

                // The start pixel moves right by the skipped value in minor steps times the
                // spacing: (0.3 - 0.25) / 0.1 * 10 = 5 pixels.
                rulerStartPosition += (startNumber - data.StartNumber) /
                                      (majorInterval / division) * pixelMinInterval;
            }

            //大刻度
            double tmpNumber = Math.Ceiling(startNumber / majorInterval) * majorInterval;

            //刻度数计算
            double num = (data.StartNumber /
                         (majorInterval / division) * pixelMinInterval) /
                         pixelMinInterval;

            // tmpNumber is the first major value at or after the adjusted start (0.3 rounds up to
            // 1). num reduces to StartNumber counted in minor steps (2.5), and its ceiling modulo
            // Divisions (3) is the first tick's place in the cycle. So the ticks at 0.3 to 0.9 are
            // minor, and the tick for 1.0, at 75 pixels, is major.
            int divisionIncrease = (int)Math.Ceiling(num) % division;

            // When the start was moved but num is still a whole number, the cycle position
            // advances by one more.
            if (rulerStartPosition != rulerStart && num - Math.Floor(num) == 0)
                divisionIncrease++;

            //标尺
            double tmpX = rulerStartPosition;
            while (tmpX < width)
            {
                //for At the very beginning.
                double x = tmpX;

                // A counter at a multiple of Divisions marks a major tick. The counter is then
                // reset to 0 and incremented, so it runs from 1 to Divisions between major ticks.
                // With StartNumber 0 the counter starts at 0, so the first tick is major.
                bool isMadjorScale = divisionIncrease % division == 0 ? true : false;

                divisionIncrease = isMadjorScale ? 0 : divisionIncrease;
                divisionIncrease++;

                //大小刻度
                Pen linePenTmp = linePen;
                // Major ticks span the lower half of the height, and minor ticks the lower
                // quarter.
                double y = isMadjorScale ? height - height / 2 : height - height / 4;

                // A guideline at x snaps the vertical line to device pixels.
                dc.PushGuidelineSet(new GuidelineSet(new double[] { x + halfThickness, x + halfThickness }, null));
                dc.DrawLine(linePenTmp, new Point(x, y), new Point(x, height));
                dc.Pop();

                if (isMadjorScale)
                {
                    // The label shows the major value multiplied by 1000, formatted with the
                    // current culture, so 1 is printed as "1000".
                    FormattedText qtext = new FormattedText($"{(tmpNumber * 1000)}", System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                        12,
                        Brushes.Black);

                    // Text starts 4 pixels right of the tick and 6 pixels above its top.
                    dc.DrawText(qtext, new Point(x + 4, y - 6f));

                    // Only major ticks advance the label value, so consecutive labels differ by
                    // exactly one MajorInterval.
                    tmpNumber += majorInterval;
                }

                tmpX += pixelMinInterval;
            }
        }
    }
}
