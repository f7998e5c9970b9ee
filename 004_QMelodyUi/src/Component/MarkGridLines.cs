/*
 * Draws a cell grid of horizontal and vertical lines, optionally dashed, plus an optional
 * one-pixel frame around the control. Horizontal lines are counted from 1 at the top and vertical
 * lines from XLineStartIndex at the left. When a counter hits a multiple of its demarcation
 * interval and the matching IsShow flag is set, that line switches to its own brush. YMaxCellCount
 * limits how far down the horizontal lines go and cuts the vertical lines at the same height.
 * Every property change invalidates the visual, and OnRender rebuilds all pens and lines from the
 * current values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace QMelody.Ui.Component
{
    /// <summary>
    /// MarkGridLines
    /// </summary>
    internal class MarkGridLines : Canvas
    {
        /// <summary>
        /// ctor
        /// </summary>
        public MarkGridLines()
        {

        }

        /// <summary>
        /// LinePenThickness
        /// </summary>
        public static readonly DependencyProperty LinePenThicknessProperty =
                                                 DependencyProperty.Register("LinePenThickness",
                                                 typeof(double), typeof(MarkGridLines),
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
        /// IsLinePenDash
        /// </summary>
        public static readonly DependencyProperty IsLinePenDashProperty =
                                                 DependencyProperty.Register("IsLinePenDash",
                                                 typeof(bool), typeof(MarkGridLines),
                                                 new PropertyMetadata(true, OnPropertyChanged));

        /// <summary>
        /// 是否虚线
        /// </summary>
        public bool IsLinePenDash
        {
            // Dashing applies only to the plain grid pen; demarcation and frame pens are always
            // solid.
            get { return (bool)GetValue(IsLinePenDashProperty); }
            set { SetValue(IsLinePenDashProperty, value); }
        }

        /// <summary>
        /// IsShowGridLines
        /// </summary>
        public static readonly DependencyProperty IsShowGridLinesProperty =
                                                 DependencyProperty.Register("IsShowGridLines",
                                                 typeof(bool), typeof(MarkGridLines),
                                                 new PropertyMetadata(true, OnPropertyChanged));

        /// <summary>
        /// 是否显示网格线
        /// </summary>
        public bool IsShowGridLines
        {
            // Turns off both line directions at once. The frame is drawn separately and ignores
            // this flag.
            get { return (bool)GetValue(IsShowGridLinesProperty); }
            set { SetValue(IsShowGridLinesProperty, value); }
        }

        /// <summary>
        /// IsShowYDemarcation
        /// </summary>
        public static readonly DependencyProperty IsShowYDemarcationProperty =
                                                 DependencyProperty.Register("IsShowYDemarcation",
                                                 typeof(bool), typeof(MarkGridLines),
                                                 new PropertyMetadata(false, OnPropertyChanged));

        /// <summary>
        /// 是否显示特殊Y轴刻度
        /// </summary>
        public bool IsShowYDemarcation
        {
            // Demarcation highlighting is off by default, so all lines use GridLinesColor until
            // this flag or IsShowXDemarcation is set.
            get { return (bool)GetValue(IsShowYDemarcationProperty); }
            set { SetValue(IsShowYDemarcationProperty, value); }
        }

        /// <summary>
        /// IsShowXDemarcation
        /// </summary>
        public static readonly DependencyProperty IsShowXDemarcationProperty =
                                                 DependencyProperty.Register("IsShowXDemarcation",
                                                 typeof(bool), typeof(MarkGridLines),
                                                 new PropertyMetadata(false, OnPropertyChanged));

        /// <summary>
        /// 是否显示特殊X轴刻度
        /// </summary>
        public bool IsShowXDemarcation
        {
            get { return (bool)GetValue(IsShowXDemarcationProperty); }
            set { SetValue(IsShowXDemarcationProperty, value); }
        }

        /// <summary>
        /// YDemarcationIndex
        /// </summary>
        public static readonly DependencyProperty YDemarcationIndexProperty =
                                                 DependencyProperty.Register("YDemarcationIndex",
                                                 typeof(int), typeof(MarkGridLines),
                                                 new PropertyMetadata(10, OnPropertyChanged));

        /// <summary>
        /// Y坐标刻度间隔
        /// </summary>
        public int YDemarcationIndex
        {
            // Zero disables Y demarcations; it is checked before the modulo, so there is no
            // division by zero.
            get { return (int)GetValue(YDemarcationIndexProperty); }
            set { SetValue(YDemarcationIndexProperty, value); }
        }

        /// <summary>
        /// YOffset
        /// </summary>
        public static readonly DependencyProperty YOffsetProperty =
                                                 DependencyProperty.Register("YOffset",
                                                 typeof(int), typeof(MarkGridLines),
                                                 new PropertyMetadata(0, OnPropertyChanged));

        /// <summary>
        /// Y轴线条偏移（+值为向上偏移，-值为向下偏移）
        /// 不建议值大于YCellSize
        /// </summary>
        public int YOffset
        {
            // Added to the line counter, not to pixel positions. With YDemarcationIndex 4, an
            // offset of 1 highlights the third line instead of the fourth, one cell higher.
            get { return (int)GetValue(YOffsetProperty); }
            set { SetValue(YOffsetProperty, value); }
        }

        /// <summary>
        /// XDemarcationIndex
        /// </summary>
        public static readonly DependencyProperty XDemarcationIndexProperty =
                                                 DependencyProperty.Register("XDemarcationIndex",
                                                 typeof(int), typeof(MarkGridLines),
                                                 new PropertyMetadata(10, OnPropertyChanged));

        /// <summary>
        /// X坐标刻度间隔
        /// </summary>
        public int XDemarcationIndex
        {
            // Zero disables X demarcations and is guarded the same way as the Y interval.
            get { return (int)GetValue(XDemarcationIndexProperty); }
            set { SetValue(XDemarcationIndexProperty, value); }
        }

        /// <summary>
        /// YDemarcationColor
        /// </summary>
        public static readonly DependencyProperty YDemarcationColorProperty =
                                                 DependencyProperty.Register("YDemarcationColor",
                                                 typeof(Brush), typeof(MarkGridLines),
                                                 new PropertyMetadata(Brushes.Black, OnPropertyChanged));

        /// <summary>
        /// 标记线条颜色
        /// </summary>
        public Brush YDemarcationColor
        {
            get { return (Brush)GetValue(YDemarcationColorProperty); }
            set { SetValue(YDemarcationColorProperty, value); }
        }

        /// <summary>
        /// XDemarcationColor
        /// </summary>
        public static readonly DependencyProperty XDemarcationColorProperty =
                                                 DependencyProperty.Register("XDemarcationColor",
                                                 typeof(Brush), typeof(MarkGridLines),
                                                 new PropertyMetadata(Brushes.Black, OnPropertyChanged));

        /// <summary>
        /// 标记线条颜色
        /// </summary>
        public Brush XDemarcationColor
        {
            get { return (Brush)GetValue(XDemarcationColorProperty); }
            set { SetValue(XDemarcationColorProperty, value); }
        }

        /// <summary>
        /// XOffset
        /// </summary>
        public static readonly DependencyProperty XOffsetProperty =
                                                 DependencyProperty.Register("XOffset",
                                                 typeof(int), typeof(MarkGridLines),
                                                 new PropertyMetadata(0, OnPropertyChanged));

        /// <summary>
        /// X轴线条偏移（-值为向左偏移，正值为向右偏移）
        /// </summary>
        public int XOffset
        {
            // Moves the first vertical line to XCellSize minus XOffset % XCellSize pixels whenever
            // that remainder is nonzero.
            get { return (int)GetValue(XOffsetProperty); }
            set { SetValue(XOffsetProperty, value); }
        }

        /// <summary>
        /// XLineStartIndex
        /// </summary>
        public static readonly DependencyProperty XLineStartIndexProperty =
                                                 DependencyProperty.Register("XLineStartIndex",
                                                 typeof(int), typeof(MarkGridLines),
                                                 new PropertyMetadata(0, OnPropertyChanged));

        /// <summary>
        /// X轴绘制线条起始的索引
        /// </summary>
        public int XLineStartIndex
        {
            // Seeds the vertical line counter. A counter of 0 is never a demarcation, so the first
            // highlighted line is the one whose counter reaches the next nonzero multiple of
            // XDemarcationIndex.
            get { return (int)GetValue(XLineStartIndexProperty); }
            set { SetValue(XLineStartIndexProperty, value); }
        }

        /// <summary>
        /// GridLinesColor
        /// </summary>
        public static readonly DependencyProperty GridLinesColorProperty =
                                                 DependencyProperty.Register("GridLinesColor",
                                                 typeof(Brush), typeof(MarkGridLines),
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
        /// FrameColor
        /// </summary>
        public static readonly DependencyProperty FrameColorProperty =
                                                 DependencyProperty.Register("FrameColor",
                                                 typeof(Brush), typeof(MarkGridLines),
                                                 new PropertyMetadata(Brushes.Black, OnPropertyChanged));

        /// <summary>
        /// 边框线颜色
        /// </summary>
        public Brush FrameColor
        {
            // The frame is always drawn 1 pixel wide, whatever LinePenThickness is.
            get { return (Brush)GetValue(FrameColorProperty); }
            set { SetValue(FrameColorProperty, value); }
        }

        /// <summary>
        /// YCellSize
        /// </summary>
        public static readonly DependencyProperty YCellSizeProperty =
                                                  DependencyProperty.Register("YCellSize",
                                                  typeof(double), typeof(MarkGridLines),
                                                  new PropertyMetadata(10.0, OnPropertyChanged));

        /// <summary>
        /// 竖向单元格大小
        /// </summary>
        public double YCellSize
        {
            get { return (double)GetValue(YCellSizeProperty); }
            set { SetValue(YCellSizeProperty, value); }
        }

        /// <summary>
        /// 向向最大的单元格数
        /// </summary>
        public static readonly DependencyProperty YMaxCellCountProperty =
                                                 DependencyProperty.Register("YMaxCellCount",
                                                 typeof(int), typeof(MarkGridLines),
                                                 new PropertyMetadata(int.MaxValue, OnPropertyChanged));

        /// <summary>
        /// 向向最大的单元格数
        /// </summary>
        public int YMaxCellCount
        {
            // The default int.MaxValue means no limit, and OnRender then uses the full height.
            get { return (int)GetValue(YMaxCellCountProperty); }
            set { SetValue(YMaxCellCountProperty, value); }
        }

        /// <summary>
        /// XCellSize
        /// </summary>
        public static readonly DependencyProperty XCellSizeProperty =
                                                 DependencyProperty.Register("XCellSize",
                                                 typeof(double), typeof(MarkGridLines),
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
        /// IsShowXLines
        /// </summary>
        public static readonly DependencyProperty IsShowXLinesProperty =
                                                 DependencyProperty.Register("IsShowXLines",
                                                 typeof(bool), typeof(MarkGridLines),
                                                 new PropertyMetadata(true, OnPropertyChanged));

        /// <summary>
        /// 显示X轴线条
        /// </summary>
        public bool IsShowXLines
        {
            get { return (bool)GetValue(IsShowXLinesProperty); }
            set { SetValue(IsShowXLinesProperty, value); }
        }

        /// <summary>
        /// 显示边框线条
        /// </summary>
        public static readonly DependencyProperty IsShowFrameLineProperty =
                                                 DependencyProperty.Register("IsShowFrameLine",
                                                 typeof(bool), typeof(MarkGridLines),
                                                 new PropertyMetadata(false, OnPropertyChanged));

        /// <summary>
        /// 显示边框线条
        /// </summary>
        public bool IsShowFrameLine
        {
            // Off by default, and independent of IsShowGridLines.
            get { return (bool)GetValue(IsShowFrameLineProperty); }
            set { SetValue(IsShowFrameLineProperty, value); }
        }

        /// <summary>
        /// IsShowYLines
        /// </summary>
        public static readonly DependencyProperty IsShowYLinesProperty =
                                                 DependencyProperty.Register("IsShowYLines",
                                                 typeof(bool), typeof(MarkGridLines),
                                                 new PropertyMetadata(true, OnPropertyChanged));

        /// <summary>
        /// 显示Y轴线条
        /// </summary>
        public bool IsShowYLines
        {
            get { return (bool)GetValue(IsShowYLinesProperty); }
            set { SetValue(IsShowYLinesProperty, value); }
        }

        /// <summary>
        /// 属性变动
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MarkGridLines grid)
                grid.InvalidateVisual();
        }

        /// <summary>
        /// 绘制
        /// </summary>
        /// <param name="dc"></param>
        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            //获取容器宽高
            double width = this.Width;
            double height = this.Height;

            //检查大小
            if (width <= 0 || height <= 0)
                return;

            //param
            double thickness = LinePenThickness;
            double halfThickness = thickness / 2;

            // Everything except the frame lives in this branch, so turning IsShowGridLines off
            // leaves only the optional frame.
            if (IsShowGridLines)
            {
                //方格线
                Pen linePen_grid = new Pen(GridLinesColor, thickness);
                Pen linePen_XDemarcation = new Pen(XDemarcationColor, thickness);
                Pen linePen_YDemarcation = new Pen(YDemarcationColor, thickness);

                // WPF dash lengths are multiples of the pen thickness. So {0.5, 2} gives dashes
                // half a thickness long with gaps two thicknesses long; at thickness 1 that is 0.5
                // pixel on and 2 off.
                if (IsLinePenDash)
                    linePen_grid.DashStyle = new DashStyle(new List<double>() { 0.5, 2 }, 0);

                // Frozen pens are read-only and can be reused by every DrawLine call without
                // change tracking.
                linePen_grid.Freeze();
                linePen_XDemarcation.Freeze();
                linePen_YDemarcation.Freeze();

                int drawLinesIndex = 1;//CellSize统计数
                double yCellSize = YCellSize;
                double xCellSize = XCellSize;

                //检查网格数设定
                double maxHeight = YMaxCellCount * yCellSize;
                // The height covered by lines is the full height when YMaxCellCount is
                // int.MaxValue. Otherwise it is the smaller of YMaxCellCount * YCellSize and the
                // height, so 5 cells of 10 in a 100-pixel control give 50.
                double showMaxHeight = int.MaxValue == YMaxCellCount ? height : (maxHeight > height ? height : maxHeight);

                //Y轴
                if (IsShowYLines && GridLinesColor != Brushes.Transparent && yCellSize > 0)
                {
                    // Starts one cell below the top, so no grid line is drawn at y = 0.
                    double tmpY = yCellSize;
                    // The yCellSize > 0 check keeps this loop advancing. A line exactly at
                    // showMaxHeight is still drawn, so the 50-pixel example gets lines at 10, 20,
                    // 30, 40 and 50.
                    while (tmpY < height)
                    {
                        //超出最大单元格数区域 break
                        if (tmpY > showMaxHeight)
                            break;

                        double y = tmpY;
                        // A line uses the demarcation pen when (counter + YOffset) %
                        // YDemarcationIndex is 0 and IsShowYDemarcation is set; a zero interval
                        // falls straight through to the grid pen. With interval 4 and no offset,
                        // the line at 40 pixels uses YDemarcationColor.
                        Pen pen = YDemarcationIndex != 0 && ((drawLinesIndex + YOffset) % YDemarcationIndex == 0 && IsShowYDemarcation) ? linePen_YDemarcation : linePen_grid;

                        // Snaps the horizontal line at y to device pixels.
                        dc.PushGuidelineSet(new GuidelineSet(null, new double[] { y - halfThickness, y - halfThickness }));

                        // Horizontal lines always span the whole width, however many vertical
                        // lines there are.
                        dc.DrawLine(pen, new Point(0, y), new Point(width, y));
                        dc.Pop();

                        drawLinesIndex++;
                        tmpY += yCellSize;
                    }
                }

                //X轴
                if (IsShowXLines && GridLinesColor != Brushes.Transparent && xCellSize > 0)
                {
                    int xOffsetPos = XOffset;
                    int xLineStartIdx = XLineStartIndex;

                    // Same first-line rule as XOffset describes: with a cell of 10, offset 3 puts
                    // the first line at 7, offset -3 at 13, and any multiple of 10 at 0. Here int
                    // % double yields a double remainder.
                    double x1 = Math.Abs(xOffsetPos % xCellSize) > 0 ? xCellSize - xOffsetPos % xCellSize : 0;

                    double tmpX = x1;
                    while (tmpX < width)
                    {
                        double x = tmpX;
                        // A counter of 0 is excluded before the modulo, so XLineStartIndex 0 never
                        // highlights the leftmost line. With interval 10, the lines with counters
                        // 10, 20 and so on are highlighted when IsShowXDemarcation is set.
                        Pen pen = XDemarcationIndex != 0 && xLineStartIdx != 0 && xLineStartIdx % XDemarcationIndex == 0 && IsShowXDemarcation ? linePen_XDemarcation : linePen_grid;

                        dc.PushGuidelineSet(new GuidelineSet(new double[] { x + halfThickness, x + halfThickness }, null));
                        // Vertical lines stop at showMaxHeight, the same limit that cuts off the
                        // horizontal lines.
                        dc.DrawLine(pen, new Point(x, 0), new Point(x, showMaxHeight));
                        dc.Pop();

                        // The counter moves on for every line, so demarcations stay one interval
                        // apart.
                        xLineStartIdx++;
                        tmpX += xCellSize;
                    }
                }
            }

            //四条边线
            if (IsShowFrameLine && FrameColor != Brushes.Transparent)
            {
                // The frame pen has a fixed thickness of 1 and no guidelines, independent of
                // LinePenThickness.
                Pen linePen_Frame = new Pen(FrameColor, 1);
                linePen_Frame.Freeze();

                // Edges run along 0 and the full width and height. They are drawn after the grid,
                // so they lie on top of any grid line at the same position.
                dc.DrawLine(linePen_Frame, new Point(0, 0), new Point(0, height));
                dc.DrawLine(linePen_Frame, new Point(width, 0), new Point(width, height));
                dc.DrawLine(linePen_Frame, new Point(0, 0), new Point(width, 0));
                dc.DrawLine(linePen_Frame, new Point(0, height), new Point(width, height));
            }
        }
    }
}
