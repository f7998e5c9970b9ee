/*
 * Rebuilds the shapes and point lists that the wave-editing canvas binds to, working from the
 * loaded wav file, the synthesized sample list, the horizontal ruler settings and the selection,
 * amplitude-node and range fields. Each generator here clears its own collection and refills it
 * from scratch in canvas pixel coordinates. It then normally raises a change notification under
 * the matching property name. Most shapes are kept to a horizontal band from StartOffset to Width
 * minus StartOffset. GenerateEditWavAreaContent calls the generators in a fixed order, because the
 * vertical grid pass can rewrite the ruler's PixelPerScale, which later passes read.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Speech.Recognition;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using StreamReader = System.IO.StreamReader;
using HwndSource = System.Windows.Interop.HwndSource;
using Matrix = System.Windows.Media.Matrix;
using Point = System.Windows.Point;

#endregion

namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel: GalaSoft.MvvmLight.ViewModelBase
    {
        #region Methods
        /// <summary>
        /// Builds light gray vertical lines at each ruler tick, running the full height. When the
        /// ruler is unzoomed it first refits PixelPerScale. It then gets a tick interval from
        /// GetDecimalDrawScale, snaps the first tick down to a multiple of that interval, and steps
        /// right by IntervalLength.
        /// </summary>
        private void GenerateEditWavAreaVerticalGridLines()
        {
            // Clearing comes before the guards, so any early return below leaves the list empty;
            // those returns also skip the change notification at the end.
            _editWavAreaVerticalGridLines.Clear();

            // Both width and height must exceed 13 pixels (7 + 5 + 1), otherwise nothing is drawn.
            if (_editWavAreaSize.Height <= 7 + 5 + 1)
            {
                return;
            }

            if (_editWavAreaSize.Width <= 7 + 5 + 1)
            {
                return;
            }

            // The time unit needs the wav sample rate, and a sample count of zero or less leaves
            // nothing to scale.
            if (_wavFile == null)
            {
                return;
            }

            if (_synthesizeSampleCount <= 0)
            {
                return;
            }

            // At Ratio 1, the range Minimum..Maximum is fitted into the width minus 14 pixels.
            // Example: Width 513, range 0..1000 and ValuePerScale 10 give (513 - 13 - 1) / 1000 *
            // 10 = 4.99 pixels per scale step. Any other Ratio keeps the stored PixelPerScale.
            if (_synthesizeEditorHRulerProperties.Ratio == 1)
            {
                _synthesizeEditorHRulerProperties.PixelPerScale = 
                    (_editWavAreaSize.Width - (7 + 5 + 1) - 1) / (_synthesizeEditorHRulerProperties.Maximum - _synthesizeEditorHRulerProperties.Minimum) * 
                    _synthesizeEditorHRulerProperties.ValuePerScale;
            }

            FormattedText formattedText = null;
            DrawScaleProperties drawScaleProperties = null;
            // Same drawable width that was used to fit PixelPerScale above; GetDecimalDrawScale
            // receives it to work out the tick spacing.
            var length = _editWavAreaSize.Width - (7 + 5 + 1) - 1;
            switch (_synthesizeEditorHRulerProperties.Unit)
            {
                case HorizontalScaleUnit.Sample:

                    // The text width of the total sample count is passed to GetDecimalDrawScale
                    // alongside the ruler settings.
                    formattedText = GetFormattedText(_synthesizeSampleCount.ToString());
                    drawScaleProperties = GetDecimalDrawScale(length, _synthesizeEditorHRulerProperties, 1.0, formattedText.Width);
                    // When the visible start is not on a tick, the first tick is snapped down to
                    // the previous multiple of the interval, which puts it left of StartOffset.
                    // Example: StartValue 125 and IntervalValue 50 give StartValue 100 and
                    // StartPos = StartOffset - 0.5 * IntervalLength. The loop below skips that
                    // tick, and the next one lands at StartOffset + 0.5 * IntervalLength.
                    if (_synthesizeEditorHRulerProperties.StartValue % drawScaleProperties.IntervalValue != 0)
                    {
                        drawScaleProperties.StartValue = (int)(_synthesizeEditorHRulerProperties.StartValue / drawScaleProperties.IntervalValue) * drawScaleProperties.IntervalValue;
                        drawScaleProperties.StartPos = _synthesizeEditorHRulerProperties.StartOffset + (drawScaleProperties.StartValue - _synthesizeEditorHRulerProperties.StartValue) / drawScaleProperties.IntervalValue * drawScaleProperties.IntervalLength;
                    }
                    else
                    {
                        drawScaleProperties.StartValue = _synthesizeEditorHRulerProperties.StartValue;
                        drawScaleProperties.StartPos = _synthesizeEditorHRulerProperties.StartOffset;
                    }

                    break;

                case HorizontalScaleUnit.Time:
                    // Total length in milliseconds, rounded to nearest by adding 0.5 before
                    // truncating. For example, 44100 samples at 44100 Hz give 1000.
                    var ms = (int)((double)_synthesizeSampleCount / _wavFile.SampleRate * 1000.0 + 0.5);
                    formattedText = GetFormattedText(ms.ToString());
                    // A temporary ruler in milliseconds, so that the tick interval is chosen in ms
                    // rather than in samples. Its range becomes 0..ms, its start and per-step
                    // value are converted from samples, and the pixel spacing and zoom fields are
                    // copied from the editor ruler.
                    var hRulerProperties = new HRulerProperties
                    {
                        EndOffset = _synthesizeEditorHRulerProperties.EndOffset ,
                        MajorScaleLength = _synthesizeEditorHRulerProperties.MajorScaleLength ,
                        Maximum = ms,
                        Minimum = 0,
                        MinorScaleLength = _synthesizeEditorHRulerProperties.MinorScaleLength,
                        PixelPerScale = _synthesizeEditorHRulerProperties.PixelPerScale,
                        Ratio = _synthesizeEditorHRulerProperties.Ratio,
                        StartOffset = 6,
                        StartValue = (double) _synthesizeEditorHRulerProperties.StartValue / _wavFile.SampleRate * 1000.0,
                        ValuePerScale = _synthesizeEditorHRulerProperties.ValuePerScale / _wavFile.SampleRate * 1000.0 ,
                        ZoomRatio = _synthesizeEditorHRulerProperties.ZoomRatio
                    };
                    // The temporary ruler uses fixed insets of 6 and 7 pixels, not the editor
                    // ruler's offsets.
                    hRulerProperties.EndOffset = 7;

                    drawScaleProperties = GetDecimalDrawScale(length, hRulerProperties , 1.0,
                        formattedText.Width);

                    // Snapping works as in the sample case. The tick position, however, comes from
                    // converting the snapped ms value back to a sample index and measuring its
                    // distance from the visible start sample. That distance is scaled at
                    // PixelPerScale * Ratio pixels per ValuePerScale samples.
                    if (hRulerProperties.StartValue % drawScaleProperties.IntervalValue != 0)
                    {
                        drawScaleProperties.StartValue = (int) (hRulerProperties.StartValue / drawScaleProperties.IntervalValue) * drawScaleProperties.IntervalValue;
                        var offset = (SynthesizeEditorMsToSampleIndex(drawScaleProperties.StartValue) - _synthesizeEditorHRulerProperties.StartValue) / _synthesizeEditorHRulerProperties.ValuePerScale * (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio);
                        drawScaleProperties.StartPos = _synthesizeEditorHRulerProperties.StartOffset + offset ;
                    }
                    else
                    {
                        drawScaleProperties.StartValue = _synthesizeEditorHRulerProperties.StartValue;
                        drawScaleProperties.StartPos = _synthesizeEditorHRulerProperties.StartOffset ;
                    }

                    break;

                // Beat units leave drawScaleProperties null, so no vertical lines are drawn.
                case HorizontalScaleUnit.Beat:

                    break;
            }

            // A non-positive IntervalLength would never advance pos, so such a scale is skipped
            // along with a null one.
            if (drawScaleProperties != null && drawScaleProperties.IntervalLength > 0)
            {
                var pos = drawScaleProperties.StartPos;
                var value = drawScaleProperties.StartValue;
                const double top = 0;
                var bottom = _editWavAreaSize.Height;
                // Ticks continue until pos passes 7 pixels before the right edge.
                while (pos <= _editWavAreaSize.Width - 7)
                {
                    // 只在允许范围内绘制
                    if (pos >= _synthesizeEditorHRulerProperties.StartOffset)
                    {
                        var line = new Line();
                        line.Stroke = Brushes.LightGray;
                        line.StrokeThickness = 1;
                        line.X1 = pos;
                        line.Y1 = top;
                        line.X2 = pos;
                        line.Y2 = bottom;
                        _editWavAreaVerticalGridLines.Add(line);
                    }

                    pos += drawScaleProperties.IntervalLength;
                    value += drawScaleProperties.IntervalValue;
                }
            }

            // Reached only on the path that passed every guard above.
            RaisePropertyChanged("EditWavAreaVerticalGridLines");
        }

        /// <summary>
        /// Rebuilds horizontal lines first, then vertical ones; the vertical pass may also refresh
        /// the ruler's PixelPerScale.
        /// </summary>
        private void GenerateEditWavAreaGridLines()
        {
            GenerateEditWavAreaHorizontalGridLines();

            GenerateEditWavAreaVerticalGridLines();
        }

        /// <summary>
        /// Builds the waveform as a list of point pairs. Per-sample mode also adds 5-pixel blue
        /// squares on samples that are spread far enough apart. Per-pixel mode draws one vertical
        /// min/max segment per pixel column. Both modes stop 7 pixels before the right edge, or
        /// when the samples run out.
        /// </summary>
        private void GenerateEditWavAreaWavPolylines()
        {
            _editWavAreaWavPoints.Clear();
            _editWavAreaWavSampleRectangles.Clear();



            // 如果尚未加载 wav 或采样点序列为空，则直接返回
            if (_wavFile == null || _synthesizeEditorSynthesizeSamples.Count <= 0)
            {
                RaisePropertyChanged("EditWavAreaWavPoints");
                RaisePropertyChanged("EditWavAreaWavSampleRectangles");
                return;
            }

            // 起始采样点索引
            double sampleIndex = (int) _synthesizeEditorHRulerProperties.StartValue;
            // 起始屏幕横坐标
            var posX1 = SynthesizeEditorSampleIndexToPosX(sampleIndex);
            // 屏幕一个像素点对应的采样点数量
            var interval = _synthesizeEditorHRulerProperties.ValuePerScale / (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio);

            // 如果一个采样点等于或超过一个像素，则逐采样点绘制
            if (interval <= 1)
            {
                // Pixels per sample. Example: ValuePerScale 10, PixelPerScale 40 and Ratio 1 give
                // interval 0.25, so each sample advances posX1 by 4 pixels.
                var step = 1 / interval;

                while (posX1 <= _editWavAreaSize.Width - 7)
                {
                    var index = (int) sampleIndex;

                    // 超出采样点范围，退出由 WavPolyline 绘制的波形
                    if (index + 1 >= _synthesizeEditorSynthesizeSamples.Count)
                    {
                        break;
                    }

                    var phy1 = posX1;
                    // Each pass adds a segment from the current sample to the next. The next
                    // sample's X comes from the index conversion, not from adding step to posX1.
                    var phy2 = SynthesizeEditorSampleValueToPosY(_synthesizeEditorSynthesizeSamples[index]);

                    var phy3 = SynthesizeEditorSampleIndexToPosX(index + 1);
                    var phy4 = SynthesizeEditorSampleValueToPosY(_synthesizeEditorSynthesizeSamples[index + 1]);
                    var point1 = new Point(phy1 , phy2);
                    var point2 = new Point(phy3 , phy4);

                    _editWavAreaWavPoints.Add(point1);
                    _editWavAreaWavPoints.Add(point2);

                    // A square marks the sample only when neighbouring samples are more than
                    // minimumSampleInterval pixels apart and the sample's X lies in the band from
                    // StartOffset to Width minus StartOffset.
                    if (phy3 - phy1 > minimumSampleInterval && _synthesizeEditorHRulerProperties.StartOffset <= phy1 && phy1 <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                    {
                        var sampleRectangle1            = new Rectangle();
                        sampleRectangle1.Fill           = Brushes.Blue;
                        sampleRectangle1.Width = sampleRectangle1.Height = 5;
                        _editWavAreaWavSampleRectangles.Add(sampleRectangle1);
                        Canvas.SetLeft(sampleRectangle1, phy1 - sampleRectangle1.Width / 2);
                        Canvas.SetTop(sampleRectangle1, phy2 - sampleRectangle1.Height / 2);
                    }

                    posX1 += step;
                    sampleIndex += 1;

                    // The last sample is never the left end of a segment, so it gets its own
                    // square here under the same spacing and band test. For example, with 100
                    // samples the loop adds the square for sample 99 at phy3 once sampleIndex
                    // reaches 99, and then ends.
                    if ((int) sampleIndex >= _synthesizeEditorSynthesizeSamples.Count - 1)
                    {
                        if (phy3 - phy1 > minimumSampleInterval && _synthesizeEditorHRulerProperties.StartOffset <= phy3 && phy3 <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                        {
                            var sampleRectangle             = new Rectangle();
                            sampleRectangle.Fill     = Brushes.Blue;
                            sampleRectangle.Width    = sampleRectangle.Height = 5;
                            _editWavAreaWavSampleRectangles.Add(sampleRectangle);
                            Canvas.SetLeft(sampleRectangle, phy3 - sampleRectangle.Width / 2);
                            Canvas.SetTop(sampleRectangle, phy4 - sampleRectangle.Height / 2);
                        }

                        break;
                    }
                }
            }

            // 否则截取采样点范围的最小值和最大值绘制
            else
            {
                // Each pass advances one pixel and this many samples. Example: step 3.5 from
                // sampleIndex 0 collects samples 0 to 3. The next column starts at 3.5 and
                // collects j = 3.5, 4.5, 5.5, 6.5, cast to indices 3, 4, 5, 6.
                var step = _synthesizeEditorHRulerProperties.ValuePerScale / (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio);

                while (posX1 <= _editWavAreaSize.Width - 7)
                {
                    var samplePoints = new List<int>();

                    // Collection stops at the first index outside the sample list, so a column
                    // near the end holds fewer values.
                    for (var j = sampleIndex; j <= sampleIndex + step; j++)
                    {
                        if (0 <= j && j < _synthesizeEditorSynthesizeSamples.Count)
                        {
                            samplePoints.Add(_synthesizeEditorSynthesizeSamples[(int)j]);
                        }
                        else
                        {
                            break;
                        }
                    }

                    // Fewer than two values means the samples are used up, which ends the
                    // waveform.
                    if (samplePoints.Count < 2)
                    {
                        break;
                    }

                    // After sorting, the last value is the column maximum and the first the
                    // minimum. Both are placed at the same X, giving a vertical segment from max
                    // to min.
                    samplePoints.Sort();

                    var phy1 = posX1;
                    var phy2 = SynthesizeEditorSampleValueToPosY(samplePoints[samplePoints.Count - 1]);

                    var phy3 = posX1 ;
                    var phy4 = SynthesizeEditorSampleValueToPosY(samplePoints[0]) ;

                    var point1 = new Point(phy1, phy2);
                    var point2 = new Point(phy3, phy4);

                    _editWavAreaWavPoints.Add(point1);
                    _editWavAreaWavPoints.Add(point2);
                    posX1 += 1;
                    sampleIndex += step;
                }
            }

            RaisePropertyChanged("EditWavAreaWavPoints");
            RaisePropertyChanged("EditWavAreaWavSampleRectangles");
        }

        /// <summary>
        /// Draws either a single cursor line or the current selection. A selection whose start
        /// equals its end counts as none and is set to null, so the cursor at the current sample
        /// index is drawn instead. A real selection gets a rectangle clipped to the band, plus a
        /// red line at each end that lies inside the band.
        /// </summary>
        private void GenerateEditWavAreaSelectModeCanvas()
        {
            _editWavAreaCursorLines.Clear();

            _editWavAreaSelectedRectangles.Clear();

            if (_wavFile == null)
            {
                return;
            }

            if (_synthesizeEditorSelectedSampleRange != null && _synthesizeEditorSelectedSampleRange.Start == _synthesizeEditorSelectedSampleRange.End)
            {
                _synthesizeEditorSelectedSampleRange = null;
            }

            if (_synthesizeEditorSelectedSampleRange == null)
            {
                // 绘制游标
                var posX = SynthesizeEditorSampleIndexToPosX(_synthesizeEditorCurrentSampleIndex);
                // The same cursor line object is reused on every call; it is added back only when
                // its X lies in the band.
                if (_synthesizeEditorHRulerProperties.StartOffset <= posX && posX <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                {
                    _editWavAreaCursorLine.X1 = posX;
                    _editWavAreaCursorLine.Y1 = 0;
                    _editWavAreaCursorLine.X2 = posX;
                    _editWavAreaCursorLine.Y2 = _editWavAreaSize.Height;
                    _editWavAreaCursorLines.Add(_editWavAreaCursorLine);
                }
            }
            else
            {
                // 生成选择范围
                var minSampleIndex = (long) Math.Min(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                var maxSampleIndex = (long) Math.Max(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                // Start and End may come in either order; Min and Max sort them before they are
                // turned into pixel positions.
                var minPosX = SynthesizeEditorSampleIndexToPosX(minSampleIndex);
                var maxPosX = SynthesizeEditorSampleIndexToPosX(maxSampleIndex);
                var draw = true;
                // The rectangle is skipped when the selection starts at or past the right band
                // edge, or ends at or before StartOffset, meaning it does not overlap the band.
                if (minPosX >= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                {
                    draw = false;
                }

                if (maxPosX <= _synthesizeEditorHRulerProperties.StartOffset)
                {
                    draw = false;
                }

                if (draw)
                {
                    // rectRect holds the left edge and rectLeft the right edge, and both are
                    // clamped into the band. Example: StartOffset 6, Width 500 and a selection
                    // from X -20 to 300 give a rectangle at 6 with width 294.
                    var rectRect = minPosX;
                    var rectLeft = maxPosX;

                    if (rectRect < _synthesizeEditorHRulerProperties.StartOffset)
                    {
                        rectRect = _synthesizeEditorHRulerProperties.StartOffset;
                    }

                    if (rectLeft > _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                    {
                        rectLeft = _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset;
                    }

                    // The shared selection rectangle spans the full height and is added only when
                    // the clamped width is positive.
                    if (rectLeft - rectRect > 0)
                    {
                        _editWavAreaSelectedRectangle.Height =  _editWavAreaSize.Height;
                        _editWavAreaSelectedRectangle.Width  = rectLeft - rectRect;
                        _editWavAreaSelectedRectangles.Add(_editWavAreaSelectedRectangle);
                        Canvas.SetLeft(_editWavAreaSelectedRectangle, rectRect);
                    }
                }

                // Each end line is tested on its own, so a selection running off one side still
                // shows the line on the other side. In the example above, only the line at 300 is
                // drawn.
                if (_synthesizeEditorHRulerProperties.StartOffset <= minPosX && minPosX <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                {
                    var minCursorLine = new Line();
                    minCursorLine.Stroke = Brushes.Red;
                    minCursorLine.StrokeThickness = 1;
                    minCursorLine.X1 = minPosX;
                    minCursorLine.Y1 = 0;
                    minCursorLine.X2 = minPosX;
                    minCursorLine.Y2 = _editWavAreaSize.Height;
                    _editWavAreaCursorLines.Add(minCursorLine);
                }

                if (_synthesizeEditorHRulerProperties.StartOffset <= maxPosX && maxPosX <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                {
                    var maxCursorLine = new Line();
                    maxCursorLine.Stroke = Brushes.Red;
                    maxCursorLine.StrokeThickness = 1;
                    maxCursorLine.X1 = maxPosX;
                    maxCursorLine.Y1 = 0; 
                    maxCursorLine.X2 = maxPosX;
                    maxCursorLine.Y2 = _editWavAreaSize.Height;
                    _editWavAreaCursorLines.Add(maxCursorLine);
                }
            }

            RaisePropertyChanged("EditWavAreaCursorLines");
            RaisePropertyChanged("EditWavAreaSelectedRectangles");
        }

        /// <summary>
        /// Builds the amplitude envelope: a line through the amplitude nodes in index order, plus
        /// an 8-pixel ellipse for each node that lies on the canvas. Nodes off either side are
        /// either skipped or pulled to the edge along the segment to their neighbour, so the line
        /// still reaches the border.
        /// </summary>
        private void GenerateEditWavAreaPencilModeCanvas()
        {
            _editWavAreaAmplitudePoints.Clear();
            _editWavAreaAmplitudeEllipses.Clear();

            if (_wavFile == null)
            {
                RaisePropertyChanged("EditWavAreaAmplitudePoints");
                RaisePropertyChanged("EditWavAreaAmplitudeEllipses");
                return;
            }

            // By default every node is drawn. With no nodes drawIndex2 is -1, and with one node
            // both indices are 0; both cases draw nothing below.
            var drawIndex1 = 0;
            var drawIndex2 = _synthesizeEditorAmplitudeNodes.Count - 1;

            // The range is narrowed to visible nodes only when there are more than two.
            if (_synthesizeEditorAmplitudeNodes.Count > 2)
            {
                // The scan keeps one node before the first node whose X is at least 0. Example:
                // nodes at X -50, -10, 30, 80 give drawIndex1 = 1, the node at -10.
                foreach (var node in _synthesizeEditorAmplitudeNodes)
                {
                    // 找到一个位于 Canvas 左侧之外的节点，截取绘制它（需要截取）和它之后的节点（不需要截取）
                    if (SynthesizeEditorSampleIndexToPosX(node.Abscissa) >= 0)
                    {
                        var tempIndex1 = _synthesizeEditorAmplitudeNodes.IndexOf(node);

                        if (tempIndex1 - 1 >= 0)
                        {
                            drawIndex1 = tempIndex1 - 1;
                            break;
                        }

                        drawIndex1 = 0;
                        break;
                    }
                }

                // 找到一个位于 Canvas 右侧之外的节点，截取绘制它（需要截取）和它之前的节点（不需要截取）
                for (var j = _synthesizeEditorAmplitudeNodes.Count - 1; j >= 0; j--)
                {
                    // The scan keeps one node after the last node whose X is at most Width.
                    // Example: Width 500 and nodes at 300, 520, 700 give drawIndex2 = 1, the node
                    // at 520.
                    var node = _synthesizeEditorAmplitudeNodes[j];

                    if (SynthesizeEditorSampleIndexToPosX(node.Abscissa) <= _editWavAreaSize.Width)
                    {
                        if (j + 1 < _synthesizeEditorAmplitudeNodes.Count)
                        {
                            drawIndex2 = j + 1;
                            break;
                        }

                        drawIndex2 = _synthesizeEditorAmplitudeNodes.Count - 1;
                        break;
                    }
                }
            }

            // The nodes are walked in index order, whichever way the two scans came out.
            if (drawIndex1 != drawIndex2 && drawIndex2 != -1)
            {
                var drawStart = Math.Min(drawIndex1, drawIndex2);
                var drawEnd = Math.Max(drawIndex1, drawIndex2);
                for (var i = drawStart; i <= drawEnd; i++)
                {
                    var node = _synthesizeEditorAmplitudeNodes[i];
                    var x = SynthesizeEditorSampleIndexToPosX(node.Abscissa);
                    var y = SynthesizeEditorSampleValueToPosY(node.Ordinate);

                    var beyond = false;

                    // A node left of 0 is moved to StartOffset along the line to the next node.
                    // Example: node (-10, 100), next (40, 200) and StartOffset 6 give y = 100 +
                    // 100 * 16 / 50 = 132. If the next node is also left of StartOffset, this node
                    // adds no point. With no next node, it keeps its own position.
                    if (x < 0)
                    {
                        beyond = true;
                        if (i + 1 < _synthesizeEditorAmplitudeNodes.Count)
                        {
                            var node2 = _synthesizeEditorAmplitudeNodes[i + 1];
                            var x2 = SynthesizeEditorSampleIndexToPosX(node2.Abscissa);

                            if (x2 < _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                continue;
                            }

                            var y2 = SynthesizeEditorSampleValueToPosY(node2.Ordinate);

                            var interceptY = y + (y2 - y) * (_synthesizeEditorHRulerProperties.StartOffset - x) / (x2 - x);

                            x = _synthesizeEditorHRulerProperties.StartOffset;
                            y = interceptY;
                        }
                    }
                    else if (x >= _editWavAreaSize.Width)
                    {
                        // A node at or past Width is moved to Width minus 7 along the line from
                        // the previous node. Example: previous (480, 50), node (520, 150) and
                        // Width 500 give y = 50 + 100 * 13 / 40 = 82.5. If the previous node is
                        // beyond Width, this node adds no point.
                        beyond = true;
                        if (i - 1 >= 0)
                        {
                            var node2 = _synthesizeEditorAmplitudeNodes[i - 1];
                            var x2 = SynthesizeEditorSampleIndexToPosX(node2.Abscissa);

                            if (x2 > _editWavAreaSize.Width )
                            {
                                continue;
                            }

                            var y2 = SynthesizeEditorSampleValueToPosY(node2.Ordinate);

                            var interceptY = y2 + (y - y2) * (_editWavAreaSize.Width - 7 - x2) / (x - x2);

                            x = _editWavAreaSize.Width - 7;
                            y = interceptY;
                        }
                    }

                    var phyPoint = new Point(x, y);

                    _editWavAreaAmplitudePoints.Add(phyPoint);

                    // 如果节点在 Canvas 范围内，还需要绘制节点本身
                    if (!beyond)
                    {
                        // Only nodes that were not clamped get an ellipse. It is centred by
                        // subtracting half of its 8-pixel size, and its Tag holds the node object.
                        var ellipse = new Ellipse();
                        ellipse.Width = 8;
                        ellipse.Height = 8;
                        ellipse.Fill = Brushes.SpringGreen;
                        ellipse.StrokeThickness = 1;
                        ellipse.Stroke = Brushes.Orange;
                        ellipse.Tag = node;
                        _editWavAreaAmplitudeEllipses.Add(ellipse);

                        Canvas.SetLeft(ellipse, x - ellipse.Width / 2);
                        Canvas.SetTop(ellipse, y - ellipse.Height / 2);
                    }
                }
            }

            RaisePropertyChanged("EditWavAreaAmplitudePoints");
            RaisePropertyChanged("EditWavAreaAmplitudeEllipses");
        }

        /// <summary>
        /// Builds dashed marker lines. Red loop markers at sample 0 and at the tail loop start
        /// appear only in HeadAndTail mode. Green sustain markers appear in HeadAndTail and
        /// TailOnly modes, and blue release markers appear whenever a release range exists. Each
        /// line is drawn at X 0, moved by Canvas.SetLeft, and added only if its position lies in
        /// the band.
        /// </summary>
        private void GenerateEditWavAreaAdsrLineCanvas()
        {
            _editWavAreaAdsrLines.Clear();

            // With no synthesized samples the list stays empty, and no change notification is
            // raised.
            if (_synthesizeEditorSynthesizeSamples.Count <= 0)
            {
                return;
            }

            // 只有头尾模式有头尾循环标志线
            if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail )
            {
                // 如果不是已经截取过，则有标志线
                if (_tailEditorLoopRange != null && _tailEditorLoopRange.Start > 0)
                {
                    // p1 is where sample 0 falls, which drops out of the band once the view
                    // scrolls right.
                    var p1 = SynthesizeEditorSampleIndexToPosX(0);
                    var p2 = SynthesizeEditorSampleIndexToPosX(_tailEditorLoopRange.Start);

                    if (_synthesizeEditorHRulerProperties.StartOffset <= p1 && p1 <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                    {
                        var loopStartFlag               = new Line();
                        loopStartFlag.Stroke            = Brushes.Red;
                        // Dash and gap are 3 each, measured in units of the 1-pixel stroke
                        // thickness.
                        loopStartFlag.StrokeDashArray.Add(3);
                        loopStartFlag.StrokeDashArray.Add(3);
                        loopStartFlag.StrokeThickness   = 1;
                        loopStartFlag.X1                = 0;
                        loopStartFlag.Y1                = 0;
                        loopStartFlag.X2                = 0;
                        loopStartFlag.Y2                = _editWavAreaSize.Height;
                        _editWavAreaAdsrLines.Add(loopStartFlag);
                        Canvas.SetLeft(loopStartFlag, p1);
                    }

                    if (_synthesizeEditorHRulerProperties.StartOffset <= p2 && p2 <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                    {
                        var loopStopFlag                = new Line();
                        loopStopFlag.Stroke             = Brushes.Red;
                        loopStopFlag.StrokeDashArray.Add(3);
                        loopStopFlag.StrokeDashArray.Add(3);
                        loopStopFlag.StrokeThickness    = 1;
                        loopStopFlag.X1 = 0;
                        loopStopFlag.Y1 = 0;
                        loopStopFlag.X2 = 0;
                        loopStopFlag.Y2 = _editWavAreaSize.Height;
                        _editWavAreaAdsrLines.Add(loopStopFlag);
                        Canvas.SetLeft(loopStopFlag, p2);
                    }
                }
            }

            // 头尾和仅尾模式时，才有 sustain 标志线
            if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail ||
                _synthesizeEditorSynthesizeMode == SynthesizeMode.TailOnly)
            {
                // 绘制 basic 标志线
                var basicStart = (double) -1;
                // The value -1 remains when there is no sustain range; with a non-negative
                // StartOffset it fails the band test, so no green line is drawn.
                var basicStop = (double) -1;

                if (_synthesizeEditorSustainRange != null)
                {
                    basicStart = SynthesizeEditorSampleIndexToPosX(_synthesizeEditorSustainRange.Start);
                    basicStop  = SynthesizeEditorSampleIndexToPosX(_synthesizeEditorSustainRange.End);
                }

                if (_synthesizeEditorHRulerProperties.StartOffset <= basicStart && basicStart <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                {
                    var basicStartFlag = new Line();
                    basicStartFlag.Stroke = Brushes.Green;
                    basicStartFlag.StrokeDashArray.Add(3);
                    basicStartFlag.StrokeDashArray.Add(3);
                    basicStartFlag.StrokeThickness = 1;
                    basicStartFlag.X1 = 0;
                    basicStartFlag.Y1 = 0;
                    basicStartFlag.X2 = 0;
                    basicStartFlag.Y2 = _editWavAreaSize.Height;
                    _editWavAreaAdsrLines.Add(basicStartFlag);
                    Canvas.SetLeft(basicStartFlag, basicStart);
                }

                if (_synthesizeEditorHRulerProperties.StartOffset <= basicStop && basicStop <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                {
                    var basicStopFlag = new Line();
                    basicStopFlag.Stroke = Brushes.Green;
                    basicStopFlag.StrokeDashArray.Add(3);
                    basicStopFlag.StrokeDashArray.Add(3);
                    basicStopFlag.StrokeThickness = 1;
                    basicStopFlag.X1 = 0;
                    basicStopFlag.Y1 = 0;
                    basicStopFlag.X2 = 0;
                    basicStopFlag.Y2 = _editWavAreaSize.Height;
                    _editWavAreaAdsrLines.Add(basicStopFlag);
                    Canvas.SetLeft(basicStopFlag, basicStop);
                }
            }

            // The start marker is left out when the release range is empty (Start equals End), but
            // the end marker is still drawn if it lies in the band.
            if (_synthesizeEditorReleaseRange != null)
            {
                var beginValid = true;
                if (_synthesizeEditorReleaseRange != null && _synthesizeEditorReleaseRange.Start == _synthesizeEditorReleaseRange.End)
                {
                    beginValid = false;
                }

                if (beginValid)
                {
                    var posX = SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start);
                    if (_synthesizeEditorHRulerProperties.StartOffset <= posX && posX <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                    {
                        var releaseBeginFlag               = new Line();
                        releaseBeginFlag.Stroke            = Brushes.Blue;
                        releaseBeginFlag.StrokeDashArray.Add(3);
                        releaseBeginFlag.StrokeDashArray.Add(3);
                        releaseBeginFlag.StrokeThickness   = 1;
                        releaseBeginFlag.X1                = 0;
                        releaseBeginFlag.Y1                = 0;
                        releaseBeginFlag.X2                = 0;
                        releaseBeginFlag.Y2                = _editWavAreaSize.Height;
                        _editWavAreaAdsrLines.Add(releaseBeginFlag);
                        Canvas.SetLeft(releaseBeginFlag, posX);
                    }
                }

                var posX2 = SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.End);
                if (_synthesizeEditorHRulerProperties.StartOffset <= posX2 && posX2 <= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                {
                    var releaseEndFlag                  = new Line();
                    releaseEndFlag.Stroke               = Brushes.Blue;
                    releaseEndFlag.StrokeDashArray.Add(3);
                    releaseEndFlag.StrokeDashArray.Add(3);
                    releaseEndFlag.StrokeThickness      = 1;
                    releaseEndFlag.X1                   = 0;
                    releaseEndFlag.Y1                   = 0;
                    releaseEndFlag.X2                   = 0;
                    releaseEndFlag.Y2                   = _editWavAreaSize.Height;
                    _editWavAreaAdsrLines.Add(releaseEndFlag);
                    Canvas.SetLeft(releaseEndFlag, posX2);
                }
            }

            RaisePropertyChanged("EditWavAreaAdsrLines");
        }

        /// <summary>
        ///     刷新当前合成模式的各元素
        /// </summary>
        private void GenerateEditWavAreaContent()
        {
            // Each call rebuilds only its own collection. Grid lines must come before the
            // waveform, because the vertical grid pass may rewrite PixelPerScale, and the waveform
            // pass reads it to get samples per pixel.
            GenerateEditWavAreaHeadTailReleaseRectangles();
            GenerateEditWavAreaGridLines();
            GenerateEditWavAreaWavPolylines();
            GenerateEditWavAreaSelectModeCanvas();
            GenerateEditWavAreaPencilModeCanvas();
            GenerateEditWavAreaAdsrLineCanvas();
        }

        #endregion
    }
}
