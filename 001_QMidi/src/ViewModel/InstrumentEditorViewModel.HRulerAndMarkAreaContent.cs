/*
 * Builds the WPF shapes for three parts of the synthesize editor: the horizontal ruler, the strip
 * of loop and release marks above the edited waveform, and the horizontal grid lines behind that
 * waveform. Each generator clears its target container and refills it with Line, Rectangle and
 * TextBlock elements placed on a Canvas. Positions come from view-model fields: the ruler property
 * objects, the area sizes and the sample ranges, converted to pixels by helper methods. Tick
 * spacing comes from draw-scale helpers that are given the label width or height. Each generator
 * that gets past its checks ends by raising a property change so the bound view picks up the new
 * content. The H, T and R labels on the mark strip carry mouse handlers that copy a range into the
 * selected sample range and redraw the selection overlay.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// ルーラー内容を生成する。
        /// </summary>
        private void GenerateSynthesizeEditorHRulerContent()
        {
            // Clearing comes first, so every early return below leaves an empty ruler rather than
            // ticks left over from an earlier file or size.
            _synthesizeEditorHRulerContent.Children.Clear();
            if (_wavFile == null)
            {
                return;
            }

            { // 描画可能範囲チェック
                // Drawing needs a width greater than TotalOffset and a positive height; otherwise
                // the ruler stays empty.
                System.Windows.Size size = this._synthesizeEditorHRulerSize;
                if (size.Width <= _synthesizeEditorHRulerProperties.TotalOffset)
                {
                    return;
                }
                if (size.Height <= 0)
                {
                    return;
                }
            }

            { // 表示範囲チェック
                // The ruler always starts at 0, so Minimum is forced to 0 and only Maximum decides
                // whether there is a range to show; an empty or negative range returns with no
                // ticks.
                _synthesizeEditorHRulerProperties.Minimum = 0;
                if (_synthesizeEditorHRulerProperties.Maximum - _synthesizeEditorHRulerProperties.Minimum <= 0)
                {
                    return;
                }
            }

            { // スケール幅
                // At Ratio 1 the scale is fitted so the whole range spans the usable width. For
                // example, a 1000 px ruler with TotalOffset 40, Maximum 9600 and ValuePerScale 100
                // gives 960 / 9600 * 100 = 10 px per scale. At any other Ratio the existing
                // PixelPerScale is kept.
                if (_synthesizeEditorHRulerProperties.Ratio == 1)
                {
                    _synthesizeEditorHRulerProperties.PixelPerScale = (_synthesizeEditorHRulerSize.Width - _synthesizeEditorHRulerProperties.TotalOffset)
                        / (_synthesizeEditorHRulerProperties.Maximum - _synthesizeEditorHRulerProperties.Minimum)
                        * _synthesizeEditorHRulerProperties.ValuePerScale;
                }
            }

            FormattedText formattedText = null;
            DrawScaleProperties drawScaleProperties = null;
            // W is the width passed to the interval search, narrowed by an assumed 8 px character
            // width plus 5 px.
            const double fontWidth = 8;
            var W = _synthesizeEditorHRulerSize.Width - fontWidth - 5;
            // Each unit fills drawScaleProperties with the interval in values (IntervalValue), its
            // width in pixels (IntervalLength), the minor tick count, and the value and pixel
            // position of the first tick.
            switch (_synthesizeEditorHRulerProperties.Unit)
            {
                case HorizontalScaleUnit.Sample:
                    // The label for the largest possible value, the total sample count, is
                    // measured, so the chosen interval leaves room for the widest label.
                    formattedText = GetFormattedText(_synthesizeEditorSynthesizeSamples.Count.ToString());
                    drawScaleProperties = GetDecimalDrawScale(W, _synthesizeEditorHRulerProperties, 1, formattedText.Width);
                    // When the first visible sample is not on an interval boundary, the first tick
                    // moves back to the previous multiple: StartValue 250 with IntervalValue 100
                    // becomes 200. Its pixel position moves left of StartOffset in proportion. The
                    // loop below then skips that major line but keeps the following ticks on the
                    // interval grid.
                    if (_synthesizeEditorHRulerProperties.StartValue % drawScaleProperties.IntervalValue != 0)
                    {
                        drawScaleProperties.StartValue = (int)(_synthesizeEditorHRulerProperties.StartValue / drawScaleProperties.IntervalValue) *
                            drawScaleProperties.IntervalValue;
                        drawScaleProperties.StartPos = _synthesizeEditorHRulerProperties.StartOffset + (drawScaleProperties.StartValue - _synthesizeEditorHRulerProperties.StartValue)
                            / drawScaleProperties.IntervalValue * drawScaleProperties.IntervalLength;
                    }
                    else
                    {
                        drawScaleProperties.StartValue = _synthesizeEditorHRulerProperties.StartValue;
                        drawScaleProperties.StartPos = _synthesizeEditorHRulerProperties.StartOffset;
                    }

                    break;
                case HorizontalScaleUnit.Time:
                    // Total length in milliseconds, rounded to the nearest whole number: 22050
                    // samples at 44100 Hz give 0.5 * 1000 + 0.5 = 500.5, truncated to 500.
                    var totalMs = (int)((double)_synthesizeEditorSynthesizeSamples.Count / (double)_wavFile.SampleRate * 1000 + 0.5);
                    formattedText = GetFormattedText(totalMs.ToString());
                    // A copy of the ruler properties in milliseconds lets the same interval search
                    // pick millisecond steps. PixelPerScale and Ratio are copied unchanged, and
                    // ValuePerScale is converted to milliseconds, so one scale keeps its pixel
                    // width.
                    var hRulerProperties = new HRulerProperties
                    {
                        EndOffset = _synthesizeEditorHRulerProperties.EndOffset,
                        MajorScaleLength = _synthesizeEditorHRulerProperties.MajorScaleLength,
                        Maximum = totalMs,
                        Minimum = 0,
                        MinorScaleLength = _synthesizeEditorHRulerProperties.MinorScaleLength,
                        PixelPerScale = _synthesizeEditorHRulerProperties.PixelPerScale,
                        Ratio = _synthesizeEditorHRulerProperties.Ratio,
                        StartOffset = _synthesizeEditorHRulerProperties.StartOffset,
                        StartValue = SampleIndexToMs(_synthesizeEditorHRulerProperties.StartValue),
                        ValuePerScale = _synthesizeEditorHRulerProperties.ValuePerScale / _wavFile.SampleRate * 1000,
                        ZoomRatio = _synthesizeEditorHRulerProperties.ZoomRatio
                    };
                    drawScaleProperties = GetDecimalDrawScale(W, hRulerProperties, 1, formattedText.Width);
                    // As in the sample case, the first tick snaps back to a multiple of the
                    // interval. Its pixel position, however, is measured on the sample axis. The
                    // snapped millisecond value becomes a rounded sample index less one, and its
                    // distance from the first visible sample is scaled by PixelPerScale * Ratio
                    // per ValuePerScale samples.
                    if (hRulerProperties.StartValue % drawScaleProperties.IntervalValue != 0)
                    {
                        drawScaleProperties.StartValue = (int)(hRulerProperties.StartValue / drawScaleProperties.IntervalValue) *
                            drawScaleProperties.IntervalValue;
                        int spos = (int)(drawScaleProperties.StartValue / 1000 * _wavFile.SampleRate + 0.5) - 1;
                        double x = (spos - _synthesizeEditorHRulerProperties.StartValue) / _synthesizeEditorHRulerProperties.ValuePerScale *
                                   (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio);
                        drawScaleProperties.StartPos = _synthesizeEditorHRulerProperties.StartOffset + x;
                    }
                    else
                    {
                        // On a boundary the first tick sits at StartOffset, which the millisecond
                        // copy shares with the original properties.
                        drawScaleProperties.StartValue = hRulerProperties.StartValue;
                        drawScaleProperties.StartPos = hRulerProperties.StartOffset;
                    }

                    break;
                // No beat scale is built. drawScaleProperties stays null, so no ticks are drawn,
                // and the unit caption below gets no text.
                case HorizontalScaleUnit.Beat:
                    break;
            }

            // The positive-interval check keeps the loop from running without advancing.
            if (drawScaleProperties != null && drawScaleProperties.IntervalLength > 0)
            {
                var pos = drawScaleProperties.StartPos;
                var value = drawScaleProperties.StartValue;
                var top = 0.0;
                var bottom = _synthesizeEditorHRulerProperties.MajorScaleLength;
                // Ticks are emitted left to right up to the end offset. A first tick placed before
                // StartOffset is still stepped through, so its minor ticks and label can appear
                // inside the ruler.
                while (pos <= _synthesizeEditorHRulerSize.Width - (double)_synthesizeEditorHRulerProperties.EndOffset)
                {
                    if (pos >= (double)_synthesizeEditorHRulerProperties.StartOffset)
                    {
                        // 開始オフセット位置は補助線は引かない
                        var majorScale = new Line
                        {
                            Stroke = Brushes.Black,
                            StrokeThickness = 1.0,
                            X1 = pos,
                            Y1 = top,
                            X2 = pos,
                            Y2 = bottom
                        };
                        _synthesizeEditorHRulerContent.Children.Add(majorScale);
                    }

                    {
                        // Each interval is split into MinorScaleCount parts, and the inner
                        // MinorScaleCount - 1 boundaries get short ticks of MinorScaleLength. For
                        // example, IntervalLength 50 with MinorScaleCount 5 puts ticks at pos +
                        // 10, 20, 30 and 40, each drawn only between the start and end offsets.
                        var x = (double)drawScaleProperties.IntervalLength / (double)drawScaleProperties.MinorScaleCount;

                        for (var i = 1; i < drawScaleProperties.MinorScaleCount; i++)
                        {
                            var x1 = (double)pos + (double)i * x;
                            if ((double)_synthesizeEditorHRulerProperties.StartOffset <= x1 &&
                                x1 < (double)_synthesizeEditorHRulerSize.Width - (double)_synthesizeEditorHRulerProperties.EndOffset)
                            {
                                var minorScale = new Line
                                {
                                    Stroke = Brushes.Black,
                                    StrokeThickness = 1.0,
                                    X1 = x1,
                                    Y1 = 0,
                                    X2 = x1,
                                    Y2 = (double)_synthesizeEditorHRulerProperties.MinorScaleLength
                                };
                                _synthesizeEditorHRulerContent.Children.Add(minorScale);
                            }
                        }
                    }
                    // The label is centred on the major tick. It is dropped when half its width
                    // would cross the left or right edge of the whole ruler (the edges, not the
                    // offsets), so a tick before StartOffset can still be labelled.
                    var text = new TextBlock { Text = value.ToString(), Foreground = new SolidColorBrush(Colors.Black) };
                    formattedText = GetFormattedText(text.Text);
                    if (pos - formattedText.Width / 2 < 0)
                    {
                        text = null;
                    }
                    else if (pos + formattedText.Width / 2 > _synthesizeEditorHRulerSize.Width)
                    {
                        text = null;
                    }
                    else
                    {
                        _synthesizeEditorHRulerContent.Children.Add(text);
                        Canvas.SetLeft(text, pos - formattedText.Width / 2);
                        // Labels start 2 px above the lower end of the major tick.
                        Canvas.SetTop(text, bottom - 2);
                    }
                    // Position and value advance together, so each label shows the first tick's
                    // value plus a whole number of IntervalValue steps.
                    pos += drawScaleProperties.IntervalLength;
                    value += drawScaleProperties.IntervalValue;
                }
            }
            {
                // The unit caption is added after the ticks and placed at the top, measured from
                // the right edge of the ruler canvas.
                var scaleInfo = new TextBlock();
                switch (_synthesizeEditorHRulerProperties.Unit)
                {
                    case HorizontalScaleUnit.Sample:
                        scaleInfo.Text = "(Smpl)";
                        break;
                    case HorizontalScaleUnit.Time:
                        scaleInfo.Text = "(ms)";
                        break;
                }

                scaleInfo.Foreground = new SolidColorBrush(Colors.Black);
                _synthesizeEditorHRulerContent.Children.Add(scaleInfo);
                Canvas.SetRight(scaleInfo, scaleInfo.ActualWidth);
                Canvas.SetTop(scaleInfo, 0);
            }

            // Notifies the binding that SynthesizeEditorHRulerContent was rebuilt.
            RaisePropertyChanged("SynthesizeEditorHRulerContent");
        }
        /// <summary>
        /// 編集波形表示エリアの編集マークのキャンバスを生成する。
        /// </summary>
        private void GenerateSynthesizeEditorEditMarkAreaContent()
        {
            // Unlike the ruler, a zero or negative area size returns before clearing, so the
            // previous marks stay in place.
            if (_editWavAreaSize.Width <= 0.0 || _editWavAreaSize.Height <= 0.0)
            {
                return;
            }
            _synthesizeEditorEditMarkCanvas.Children.Clear();

            if (_synthesizeEditorSynthesizeMode != SynthesizeMode.HeadOnly) // 合成時のみループ範囲編集可
            {
                // The head, tail and pre-loop marks need both a mode other than HeadOnly and a
                // loop range. The release marks further down are drawn in every mode.
                if (_synthesizeEditorLoopRange != null)
                {
                    // Start and End may be stored in either order, so they are sorted before both
                    // sample indexes are converted to x positions.
                    var pos0 = Math.Min(_synthesizeEditorLoopRange.Start, _synthesizeEditorLoopRange.End);
                    var pos1 = Math.Max(_synthesizeEditorLoopRange.Start, _synthesizeEditorLoopRange.End);
                    double x0 = SynthesizeEditorSampleIndexToPosX(pos0);
                    double x1 = SynthesizeEditorSampleIndexToPosX(pos1);

                    // ループ開始点マーク書き込み
                    if (x0 >= _synthesizeEditorHRulerProperties.StartOffset)
                    {
                        // The head bar spans from StartOffset to the loop start, clipped 7 px
                        // short of the right edge; every mark in this method keeps that right
                        // margin. A loop start at or left of StartOffset draws no head bar.
                        var minX = (double)_synthesizeEditorHRulerProperties.StartOffset;
                        var width = x0 - minX;
                        if (x0 > _editWavAreaSize.Width - 7)
                        {
                            width = _editWavAreaSize.Width - 7 - minX;
                        }

                        // A bar of zero or negative width is skipped together with its label, for
                        // example when clipping pulls its end back to StartOffset or before.
                        if (width > 0)
                        {
                            // ループ開始点～合成ループ開始点までの線を引く
                            var rectangle = new Rectangle
                            {
                                Fill = Brushes.LightPink,
                                Width = width,
                                Height = 2
                            };
                            _synthesizeEditorEditMarkCanvas.Children.Add(rectangle);
                            Canvas.SetLeft(rectangle, _synthesizeEditorHRulerProperties.StartOffset);
                            // Every range bar is 2 px high at y 8, so the head, tail and release
                            // bars share one row.
                            Canvas.SetTop(rectangle, 8);

                            // ループ開始点を表すボタンを作る
                            var textBlock = new TextBlock();
                            // Clicking H selects from sample 0 to the loop start.
                            textBlock.MouseLeftButtonDown += synthesizeEditorHeadTextBlock_MouseLeftButtonDown;
                            textBlock.Text = " H ";
                            textBlock.FontWeight = FontWeights.Bold;
                            textBlock.Foreground = Brushes.Red;
                            textBlock.Background = Brushes.White;

                            FormattedText formattedText = GetFormattedText(textBlock.Text);
                            // The label is centred over the bar only when the bar is wider than
                            // the text, so a short bar shows its colour alone.
                            if (width > formattedText.Width)
                            {
                                _synthesizeEditorEditMarkCanvas.Children.Add(textBlock);
                                double centerX = _synthesizeEditorHRulerProperties.StartOffset + width / 2;
                                Canvas.SetLeft(textBlock, centerX - formattedText.Width / 2);
                            }
                            else
                            {
                                textBlock = null;
                            }
                        }
                    }

                    {
                        // The red pre-loop mark sits at the x of sample 0. Like every vertical
                        // mark here, it is a 12 px line anchored to the bottom of the canvas and
                        // drawn only from x 6 up to 7 px short of the right edge.
                        var x = SynthesizeEditorSampleIndexToPosX(0d);
                        if (x >= 6 && x < this._editWavAreaSize.Width - 7)
                        {
                            // ループ前マークを書き込む
                            var minMark = new Line
                            {
                                Stroke = Brushes.Red,
                                StrokeThickness = 1,
                                X1 = 0,
                                Y1 = 0,
                                X2 = 0,
                                Y2 = 12
                            };
                            _synthesizeEditorEditMarkCanvas.Children.Add(minMark);
                            Canvas.SetLeft(minMark, x);
                            Canvas.SetBottom(minMark, 0);
                        }
                    }

                    // テールまでの線を描く
                    if (x0 < _editWavAreaSize.Width - 7)
                    {
                        // The tail bar covers the loop: its start is raised to StartOffset and its
                        // end clipped at the right margin, so a loop starting off-screen to the
                        // left still shows its visible part. With StartOffset 30, area width 500,
                        // x0 10 and x1 600, the bar runs from 30 to 493, 463 px wide.
                        var startX = x0;
                        if (x0 < _synthesizeEditorHRulerProperties.StartOffset)
                        {
                            startX = _synthesizeEditorHRulerProperties.StartOffset;
                        }

                        var endX = x1;
                        if (x1 > _editWavAreaSize.Width - 7)
                        {
                            endX = _editWavAreaSize.Width - 7;
                        }

                        var width = endX - startX;
                        if (width > 0)
                        {
                            var rectangle = new Rectangle
                            {
                                Fill = Brushes.LightGreen,
                                Width = width,
                                Height = 2
                            };
                            _synthesizeEditorEditMarkCanvas.Children.Add(rectangle);
                            Canvas.SetLeft(rectangle, startX);
                            Canvas.SetTop(rectangle, 8);

                            // ループ終了点を表すボタンを作る
                            var textBlock = new TextBlock();
                            // Clicking T selects the whole loop range.
                            textBlock.MouseLeftButtonDown += synthesizeEditorTailTextBlock_MouseLeftButtonDown;
                            textBlock.Text = " T ";
                            textBlock.FontWeight = FontWeights.Bold;
                            textBlock.Foreground = Brushes.Green;
                            textBlock.Background = Brushes.White;

                            FormattedText formattedText = GetFormattedText(textBlock.Text);
                            if (width > formattedText.Width)
                            {
                                _synthesizeEditorEditMarkCanvas.Children.Add(textBlock);
                                double centerX = startX + width / 2;
                                Canvas.SetLeft(textBlock, centerX - formattedText.Width / 2);
                            }
                            else
                            {
                                textBlock = null;
                            }
                        }

                        // ループ開始位置マーク書き込み
                        if (x0 >= 6 && x0 < this._editWavAreaSize.Width - 7)
                        {
                            var startMark = new Line
                            {
                                Stroke = Brushes.Green,
                                StrokeThickness = 1,
                                X1 = 0,
                                Y1 = 0,
                                X2 = 0,
                                Y2 = 12
                            };
                            _synthesizeEditorEditMarkCanvas.Children.Add(startMark);
                            Canvas.SetLeft(startMark, x0);
                            Canvas.SetBottom(startMark, 0);
                        }

                        // ループ終了位置マーク書き込み
                        if (x1 >= 6 && x1 < this._editWavAreaSize.Width - 7)
                        {
                            var endMark = new Line
                            {
                                Stroke = Brushes.Green,
                                StrokeThickness = 1,
                                X1 = 0,
                                Y1 = 0,
                                X2 = 0,
                                Y2 = 12
                            };
                            _synthesizeEditorEditMarkCanvas.Children.Add(endMark);
                            // The end line is set one pixel left of x1, while the start line sits
                            // exactly at x0.
                            Canvas.SetLeft(endMark, x1 - 1);
                            Canvas.SetBottom(endMark, 0);
                        }
                    }
                }
            }

            // リリースマークの座標を調べる
            if (_synthesizeEditorReleaseRange != null)
            {
                // The release marks reuse the tail layout in blue: sorted ends, a bar clipped to
                // StartOffset and the right margin, an R label when it fits, and start and end
                // lines within the 6 px and 7 px margins.
                var pos0 = Math.Min(_synthesizeEditorReleaseRange.Start, _synthesizeEditorReleaseRange.End);
                var pos1 = Math.Max(_synthesizeEditorReleaseRange.Start, _synthesizeEditorReleaseRange.End);
                double x0 = SynthesizeEditorSampleIndexToPosX(pos0);
                double x1 = SynthesizeEditorSampleIndexToPosX(pos1);

                if (x0 < _editWavAreaSize.Width - 7)
                {
                    var startX = x0;
                    if (x0 < _synthesizeEditorHRulerProperties.StartOffset)
                    {
                        startX = _synthesizeEditorHRulerProperties.StartOffset;
                    }

                    var endX = x1;
                    if (x1 > _editWavAreaSize.Width - 7)
                    {
                        endX = _editWavAreaSize.Width - 7;
                    }

                    var width = endX - startX;
                    if (width > 0)
                    {
                        // マークを書き込む
                        var rectangle = new Rectangle
                        {
                            Fill = Brushes.LightBlue,
                            Width = width,
                            Height = 2
                        };
                        _synthesizeEditorEditMarkCanvas.Children.Add(rectangle);
                        Canvas.SetLeft(rectangle, startX);
                        Canvas.SetTop(rectangle, 8);

                        // リリース開始点を表すボタンを作る
                        var textBlock = new TextBlock();
                        // Clicking R selects the release range.
                        textBlock.MouseLeftButtonDown += synthesizeEditorReleaseTextBlock_MouseLeftButtonDown;
                        textBlock.Text = " R ";
                        textBlock.FontWeight = FontWeights.Bold;
                        textBlock.Foreground = Brushes.Blue;
                        textBlock.Background = Brushes.White;

                        FormattedText formattedText = GetFormattedText(textBlock.Text);
                        if (width > formattedText.Width)
                        {
                            _synthesizeEditorEditMarkCanvas.Children.Add(textBlock);
                            double centerX = startX + width / 2;
                            Canvas.SetLeft(textBlock, centerX - formattedText.Width / 2);
                        }
                        else
                        {
                            textBlock = null;
                        }
                    }

                    // リリース開始位置マーク書き込み
                    if (x0 >= 6 && x0 < this._editWavAreaSize.Width - 7)
                    {
                        var startMark = new Line
                        {
                            Stroke = Brushes.Blue,
                            StrokeThickness = 1,
                            X1 = 0,
                            Y1 = 0,
                            X2 = 0,
                            Y2 = 12
                        };
                        _synthesizeEditorEditMarkCanvas.Children.Add(startMark);
                        Canvas.SetLeft(startMark, x0);
                        Canvas.SetBottom(startMark, 0);
                    }

                    // リリース終了位置マーク書き込み
                    if (x1 >= 6 && x1 < this._editWavAreaSize.Width - 7)
                    {
                        var endMark = new Line
                        {
                            Stroke = Brushes.Blue,
                            StrokeThickness = 1,
                            X1 = 0,
                            Y1 = 0,
                            X2 = 0,
                            Y2 = 12
                        };
                        _synthesizeEditorEditMarkCanvas.Children.Add(endMark);
                        Canvas.SetLeft(endMark, x1 - 1);
                        Canvas.SetBottom(endMark, 0);
                    }
                }
            }
            // Notifies the binding that SynthesizeEditorEditMarkCanvas changed; the size check at
            // the top skips this as well.
            RaisePropertyChanged("SynthesizeEditorEditMarkCanvas");
        }
        private void synthesizeEditorReleaseTextBlock_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Copies the release range, in its stored order, into a new Range as the current
            // selection and redraws the selection overlay; without a release range nothing
            // happens.
            if (_synthesizeEditorReleaseRange != null)
            {
                this._synthesizeEditorSelectedSampleRange = new Range(_synthesizeEditorReleaseRange.Start, _synthesizeEditorReleaseRange.End);
                GenerateEditWavAreaSelectModeCanvas();
            }
        }
        private void synthesizeEditorTailTextBlock_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Selects the loop range with the same copy-and-redraw step as the release handler.
            if (_synthesizeEditorLoopRange != null)
            {
                this._synthesizeEditorSelectedSampleRange = new Range(_synthesizeEditorLoopRange.Start, _synthesizeEditorLoopRange.End);
                GenerateEditWavAreaSelectModeCanvas();
            }
        }
        private void synthesizeEditorHeadTextBlock_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Selects from sample 0 up to the loop's Start as stored, without the sorting the mark
            // drawing applies.
            if (_synthesizeEditorLoopRange != null)
            {
                this._synthesizeEditorSelectedSampleRange = new Range(0, _synthesizeEditorLoopRange.Start);
                GenerateEditWavAreaSelectModeCanvas();
            }
        }
        /// <summary>
        /// 編集波形表示エリアのループ範囲・リリース範囲・ループ前の矩形を生成する。
        /// </summary>
        private void GenerateEditWavAreaHeadTailReleaseRectangles()
        {
            // Both containers are cleared before the checks, so with no file or no usable size the
            // area is left empty.
            _editWavAreaHeadTailReleaseRectangles.Clear();
            _synthesizeEditorEditMarkCanvas.Children.Clear();
            
            if (_wavFile == null)
            {
                return;
            }

            if (_editWavAreaSize.Width <= 0.0 || _editWavAreaSize.Height <= 0.0)
            {
                return;
            }

            // Once a file and a usable size are present, the mark canvas and then the ADSR line
            // canvas are generated.
            GenerateSynthesizeEditorEditMarkAreaCanvas();
            GenerateEditWavAreaAdsrLineCanvas();
        }

        /// <summary>
        /// 編集波形表示エリアの水平方向グリッド線を生成する。
        /// </summary>
        private void GenerateEditWavAreaHorizontalGridLines()
        { 
            // Any early return below leaves the grid line collection empty and raises no
            // notification.
            _editWavAreaHorizontalGridLines.Clear();
            double W = _editWavAreaSize.Width;
            double H = _editWavAreaSize.Height;
            // 13 px at the bottom are excluded from the waveform height, and both dimensions must
            // exceed that margin.
            const double BottomMargin = 13;

            if (W <= BottomMargin || H <= BottomMargin)
            {
                return;
            }
            if (_wavFile == null)
            {
                return;
            }

            // At Ratio 1 the value range is fitted to the usable height. For example, H 269 leaves
            // 256 px, and a range of 65536 with ValuePerScale 8192 is 8 scales, giving 32 px per
            // scale.
            if (_synthesizeEditorVRulerProperties.Ratio == 1)
            {
                var H1 = H - BottomMargin;
                _synthesizeEditorVRulerProperties.PixelPerScale = H1 / ((_synthesizeEditorVRulerProperties.Maximum - _synthesizeEditorVRulerProperties.Minimum)
                                                                        / _synthesizeEditorVRulerProperties.ValuePerScale);
            }
            const double StartOffset = 0.0;
            var EndOffset = W;
            // center is the middle of the usable height and is passed to the scale helpers.
            double center = (H - BottomMargin) / 2;
            FormattedText formattedText = null;
            switch (_synthesizeEditorVRulerProperties.Unit)
            {
                case VerticalScaleUnit.dB:
                    // The dB label for Maximum is measured only so its height can be passed to the
                    // interval helper.
                    double db = Q_Midi.Utility.WavUtility.SampleValueToDb(_synthesizeEditorVRulerProperties.Maximum);
                    formattedText = GetFormattedText(db.ToString());
                    const double Threshold = 65536;
                    double s = Threshold;
                    // The top line starts at the next multiple of ValuePerScale for a positive
                    // StartValue that is not already one: StartValue 30000 with ValuePerScale 8192
                    // truncates to 3 and gives 4 * 8192 = 32768. An exact multiple is kept. The
                    // initial Threshold value is replaced on both branches.
                    if (_synthesizeEditorVRulerProperties.StartValue % _synthesizeEditorVRulerProperties.ValuePerScale != 0)
                    {
                        s = ((int)(_synthesizeEditorVRulerProperties.StartValue / _synthesizeEditorVRulerProperties.ValuePerScale) + 1) * _synthesizeEditorVRulerProperties.ValuePerScale;
                    }
                    else
                    {
                        s = (int)(_synthesizeEditorVRulerProperties.StartValue / _synthesizeEditorVRulerProperties.ValuePerScale) * _synthesizeEditorVRulerProperties.ValuePerScale;
                    }

                    // a is the y position of that value. The loop below moves a downward by
                    // IntervalLength while s is reduced by IntervalValue.
                    var a = (double)SynthesizeEditorSampleValueToPosY(s);
                    var sInfo = GetVerticalDrawScale2(s, center, _synthesizeEditorVRulerProperties.PixelPerScale, _synthesizeEditorVRulerProperties.ValuePerScale
                        , _synthesizeEditorVRulerProperties.Ratio, formattedText.Height);
                    // A missing scale or a non-positive interval returns with no lines, which also
                    // keeps the loop from stalling.
                    if (sInfo == null || sInfo.IntervalLength <= 0d)
                    {
                        return;
                    }

                    // Lines are added down to the vertical ruler's height less its end offset,
                    // plus 1 px, and only from y 3. The ruler's size, not this area's, bounds the
                    // loop.
                    while (a <= (double)_synthesizeEditorVRulerSize.Height - (double)_synthesizeEditorVRulerProperties.EndOffset + 1.0)
                    {
                        if (3d <= a && a <= (double)_synthesizeEditorVRulerSize.Height - (double)_synthesizeEditorVRulerProperties.EndOffset + 1.0)
                        {
                            var line = new Line
                            {
                                X1 = StartOffset,
                                Y1 = a,
                                X2 = EndOffset,
                                Y2 = a
                            };

                            // Lines whose value is a multiple of 32768 (0, ±32768, ±65536) are
                            // grey; the rest are light grey.
                            if (Math.Abs(s) % 32768 == 0)
                            {
                                line.Stroke = Brushes.Gray;
                            }
                            else
                            {
                                line.Stroke = Brushes.LightGray;
                            }
                            line.StrokeThickness = 1.0;
                            _editWavAreaHorizontalGridLines.Add(line);
                        }

                        a += sInfo.IntervalLength;
                        s -= sInfo.IntervalValue;
                    }

                    break;
                case VerticalScaleUnit.Percentage:
                    // This case follows the dB case but tracks a percentage value alongside y and
                    // adds minor lines.
                    double p0 = Q_Midi.Utility.WavUtility.SampleValueToPercentage(_synthesizeEditorVRulerProperties.Maximum);
                    formattedText = GetFormattedText(p0.ToString());

                    const double Threshold2 = 32768;
                    double v = Threshold2;
                    // Same rounding as in the dB case; the initial Threshold2 value is always
                    // replaced.
                    if (_synthesizeEditorVRulerProperties.StartValue % _synthesizeEditorVRulerProperties.ValuePerScale != 0)
                    {
                        v = ((int)(_synthesizeEditorVRulerProperties.StartValue / _synthesizeEditorVRulerProperties.ValuePerScale) + 1) * _synthesizeEditorVRulerProperties.ValuePerScale;
                    }
                    else
                    {
                        v = (int)(_synthesizeEditorVRulerProperties.StartValue / _synthesizeEditorVRulerProperties.ValuePerScale) * _synthesizeEditorVRulerProperties.ValuePerScale;
                    }

                    var a2 = (double)SynthesizeEditorSampleValueToPosY(v);
                    // The starting value and ValuePerScale are converted to percentages for the
                    // helper, which also receives ZoomRatio.
                    var value = SynthesizeEditorVRulerSampleValueToPercentage(v);
                    var interval = SynthesizeEditorVRulerSampleValueToPercentage(_synthesizeEditorVRulerProperties.ValuePerScale);
                    var sInfo2 = GetVerticalDrawScale(value, center, _synthesizeEditorVRulerProperties.PixelPerScale, interval,
                        _synthesizeEditorVRulerProperties.Ratio, _synthesizeEditorVRulerProperties.ZoomRatio, formattedText.Height);
                    if (sInfo2 == null || sInfo2.IntervalLength <= 0d)
                    {
                        return;
                    }

                    while (a2 <= (double)_synthesizeEditorVRulerSize.Height - (double)_synthesizeEditorVRulerProperties.EndOffset + 1.0)
                    {
                        if (3d <= a2 && a2 <= (double)_synthesizeEditorVRulerSize.Height - (double)_synthesizeEditorVRulerProperties.EndOffset + 1.0)
                        {
                            var line = new Line
                            {
                                X1 = StartOffset,
                                Y1 = a2,
                                X2 = EndOffset,
                                Y2 = a2
                            };

                            // Lines at multiples of 100 percent, such as 0 and ±100, are grey; the
                            // rest are light grey.
                            if (Math.Abs(value) % 100 == 0)
                            {
                                line.Stroke = Brushes.Gray;
                            }
                            else
                            {
                                line.Stroke = Brushes.LightGray;
                            }

                            line.StrokeThickness = 1.0;
                            _editWavAreaHorizontalGridLines.Add(line);
                        }

                        {
                            // Below each major line, MinorScaleCount - 1 light grey lines split
                            // the interval evenly. Each is drawn only from y 3 down to just above
                            // the lower bound, so no minor lines appear above the first major
                            // line.
                            var f = sInfo2.IntervalLength / sInfo2.MinorScaleCount;
                            for (var i = 1; i < sInfo2.MinorScaleCount; ++i)
                            {
                                var f1 = a2 + (double)i * f;
                                if (3d <= f1 && f1 < (double)_synthesizeEditorVRulerSize.Height - (double)_synthesizeEditorVRulerProperties.EndOffset)
                                {
                                    var minorScale = new Line
                                    {
                                        Stroke = Brushes.LightGray,
                                        StrokeThickness = 1.0,
                                        X1 = StartOffset,
                                        Y1 = f1,
                                        X2 = EndOffset,
                                        Y2 = f1
                                    };
                                    _editWavAreaHorizontalGridLines.Add(minorScale);
                                }
                            }
                        }

                        a2 += sInfo2.IntervalLength;
                        // value steps by the helper's IntervalValue while y moves by
                        // IntervalLength, so the shading test follows the lines.
                        value -= sInfo2.IntervalValue;
                    }

                    break;
            }

            // Notifies the binding that EditWavAreaHorizontalGridLines was rebuilt.
            RaisePropertyChanged("EditWavAreaHorizontalGridLines");
        }
    }
}
