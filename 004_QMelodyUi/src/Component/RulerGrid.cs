/*
 * Draws a row of vertical grid lines, one every XCellSize pixels. Every XDemarcationIndex-th line
 * runs the full height in its own brush and carries an increasing number near the top, while the
 * other lines fill only the bottom quarter. A line counter that starts at LineStartIndex decides
 * which lines are demarcations. XOffset shifts where the first line falls within a cell. Each
 * property change invalidates the visual, and OnRender redraws everything from the current values.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QMelody.Ui.Component
{
    /// <summary>
    /// 简易标尺组件
    /// </summary>
    internal class RulerGrid : Canvas
    {
        /// <summary>
        /// ctor
        /// </summary>
        public RulerGrid()
        {

        }

        /// <summary>
        /// GridLinesColor
        /// </summary>
        public static readonly DependencyProperty GridLinesColorProperty =
                                                 DependencyProperty.Register("GridLinesColor",
                                                 typeof(Brush), typeof(RulerGrid),
                                                 new PropertyMetadata(Brushes.Gray, OnPropertyChanged));

        /// <summary>
        /// 网格线颜色
        /// </summary>
        public Brush GridLinesColor
        {
            get { return (Brush)GetValue(GridLinesColorProperty); }
            set { SetValue(GridLinesColorProperty, value); }
        }

        /// <summary>
        /// LinePenThickness
        /// </summary>
        public static readonly DependencyProperty LinePenThicknessProperty =
                                                 DependencyProperty.Register("LinePenThickness",
                                                 typeof(double), typeof(RulerGrid),
                                                 new PropertyMetadata(1.0, OnPropertyChanged));

        /// <summary>
        /// 线条粗细
        /// </summary>
        public double LinePenThickness
        {
            get { return (double)GetValue(LinePenThicknessProperty); }
            set { SetValue(LinePenThicknessProperty, value); }
        }

        /// <summary>
        /// LineStartIndex
        /// </summary>
        public static readonly DependencyProperty LineStartIndexProperty =
                                                 DependencyProperty.Register("LineStartIndex",
                                                 typeof(int), typeof(RulerGrid),
                                                 new PropertyMetadata(0, OnPropertyChanged));

        /// <summary>
        /// 绘制线条起始的索引
        /// </summary>
        public int LineStartIndex
        {
            // Seeds the line counter, so it decides which of the drawn lines are demarcations.
            // With XDemarcationIndex 10, a value of 3 makes the eighth line (counter 10) the first
            // demarcation.
            get { return (int)GetValue(LineStartIndexProperty); }
            set { SetValue(LineStartIndexProperty, value); }
        }

        /// <summary>
        /// XOffset
        /// </summary>
        public static readonly DependencyProperty XOffsetProperty =
                                                 DependencyProperty.Register("XOffset",
                                                 typeof(int), typeof(RulerGrid),
                                                 new PropertyMetadata(0, OnPropertyChanged));

        /// <summary>
        /// X轴线条偏移（-值为向左偏移，正值为向右偏移）
        /// </summary>
        public int XOffset
        {
            // Pixel shift applied to the first line's position, using the x1 rule in OnRender.
            get { return (int)GetValue(XOffsetProperty); }
            set { SetValue(XOffsetProperty, value); }
        }

        /// <summary>
        /// XDemarcationIndex
        /// </summary>
        public static readonly DependencyProperty XDemarcationIndexProperty =
                                                 DependencyProperty.Register("XDemarcationIndex",
                                                 typeof(int), typeof(RulerGrid),
                                                 new PropertyMetadata(10, OnPropertyChanged));

        /// <summary>
        /// X坐标刻度间隔
        /// </summary>
        public int XDemarcationIndex
        {
            // Zero turns demarcations off instead of causing a division by zero.
            get { return (int)GetValue(XDemarcationIndexProperty); }
            set { SetValue(XDemarcationIndexProperty, value); }
        }

        /// <summary>
        /// XDemarcationStartNumber
        /// </summary>
        public static readonly DependencyProperty XDemarcationStartNumberProperty =
                                                 DependencyProperty.Register("XDemarcationStartNumber",
                                                 typeof(int), typeof(RulerGrid),
                                                 new PropertyMetadata(1, OnPropertyChanged));

        /// <summary>
        /// X坐标第0个刻度初始值
        /// </summary>
        public int XDemarcationStartNumber
        {
            // Number printed on the first demarcation; each later demarcation adds 1.
            get { return (int)GetValue(XDemarcationStartNumberProperty); }
            set { SetValue(XDemarcationStartNumberProperty, value); }
        }

        /// <summary>
        /// XDemarcationColor
        /// </summary>
        public static readonly DependencyProperty XDemarcationColorProperty =
                                                 DependencyProperty.Register("XDemarcationColor",
                                                 typeof(Brush), typeof(RulerGrid),
                                                 new PropertyMetadata(Brushes.Black, OnPropertyChanged));

        /// <summary>
        /// XDemarcationColor
        /// </summary>
        public Brush XDemarcationColor
        {
            get { return (Brush)GetValue(XDemarcationColorProperty); }
            set { SetValue(XDemarcationColorProperty, value); }
        }

        /// <summary>
        /// XMaxCellCount
        /// </summary>
        public static readonly DependencyProperty YMaxCellCountProperty =
                                                 DependencyProperty.Register("XMaxCellCount",
                                                 typeof(int), typeof(RulerGrid),
                                                 new PropertyMetadata(int.MaxValue, OnPropertyChanged));

        /// <summary>
        /// 最大的单元格数
        /// </summary>
        public int XMaxCellCount
        {
            get { return (int)GetValue(YMaxCellCountProperty); }
            set { SetValue(YMaxCellCountProperty, value); }
        }

        /// <summary>
        /// XCellSize
        /// </summary>
        public static readonly DependencyProperty XCellSizeProperty =
                                                 DependencyProperty.Register("XCellSize",
                                                 typeof(double), typeof(RulerGrid),
                                                 new PropertyMetadata(10.0, OnPropertyChanged));

        /// <summary>
        /// 横向单元格大小
        /// </summary>
        public double XCellSize
        {
            get { return (double)GetValue(XCellSizeProperty); }
            set { SetValue(XCellSizeProperty, value); }
        }

        /// <summary>
        /// 属性变动
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is RulerGrid grid)
                grid.InvalidateVisual();
        }

        /// <summary>
        /// 绘制控件
        /// </summary>
        /// <param name="dc"></param>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            //get params
            double width = this.Width;
            double height = this.Height;

            // Width and Height here are the explicit size properties, and a zero or negative size
            // draws nothing.
            if (width <= 0 || height <= 0)
                return;

            //param
            double thickness = LinePenThickness;
            double halfThickness = thickness / 2;

            Brush demarcationBrush = XDemarcationColor;

            // Both pens are built before the transparency and cell size checks. They are frozen so
            // WPF can reuse them without change tracking.
            Pen linePen_grid = new Pen(GridLinesColor, thickness);
            Pen linePen_Demarcation = new Pen(demarcationBrush, thickness);
            linePen_grid.Freeze();
            linePen_Demarcation.Freeze();

            // A local copy is incremented per label, so drawing never changes the property itself.
            int demarcationStart = XDemarcationStartNumber;
            double xCellSize = XCellSize;

            double xOffsetPos = XOffset;
            // The first line sits at XCellSize minus the remainder of XOffset by XCellSize, or at
            // 0 when there is no remainder. With a cell of 10, offset 3 gives 7 and offset 20
            // gives 0. Offset -3 gives 13, because the C# % operator keeps the sign of the
            // dividend.
            double x1 = Math.Abs(xOffsetPos % xCellSize) > 0 ? xCellSize - xOffsetPos % xCellSize : 0;
            int drawLinesIndex = LineStartIndex;

            //check
            if (GridLinesColor == Brushes.Transparent || xCellSize <= 0)
                return;

            //x轴
            double tmpX = x1;
            // The guard above returns when XCellSize is not positive, so this loop always
            // advances. Its brush test is a reference comparison with the shared
            // Brushes.Transparent.
            while (tmpX < width)
            {
                double x = tmpX;

                // XDemarcationIndex != 0 is tested first, so the integer % never divides by zero.
                // With LineStartIndex 0 and XDemarcationIndex 10, the lines with counters 0, 10
                // and 20 are demarcations.
                bool isDemarcation = (XDemarcationIndex != 0 && drawLinesIndex % XDemarcationIndex == 0);
                Pen pen = isDemarcation ? linePen_Demarcation : linePen_grid;

                // Demarcation lines start at the top and the others at three quarters of the
                // height, so all of them end on the bottom edge.
                double locationY = isDemarcation ? 0 : (height - height / 4);

                // A guideline at x snaps the vertical line to device pixels.
                dc.PushGuidelineSet(new GuidelineSet(new double[] { x + halfThickness, x + halfThickness }, null));
                dc.DrawLine(pen, new Point(x, locationY), new Point(x, height));
                dc.Pop();

                // The counter advances for every line, demarcation or not.
                drawLinesIndex++;

                if (isDemarcation)
                {
                    FormattedText qtextX = new FormattedText($"{demarcationStart}", System.Globalization.CultureInfo.CurrentCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                        12,
                        Brushes.Black);

                    // The label goes 4 pixels right of its line and one eighth of the height from
                    // the top, in black text of size 12.
                    dc.DrawText(qtextX, new Point(x + 4, height / 8));

                    // The label number moves only on demarcations, so with the default start of 1,
                    // counters 0, 10 and 20 are labelled 1, 2 and 3.
                    demarcationStart++;
                }

                tmpX += xCellSize;
            }
        }
    }
}
