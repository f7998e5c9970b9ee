/*
 * Rebuilds the row of edit marks above the synthesize editor's waveform: coloured bars, one-letter
 * labels and triangular start and end markers for the attack-decay, decay, sustain and release
 * sample ranges. Each call clears the canvas and redraws everything from the current range fields,
 * the synthesis mode, the edit area width and the ruler's StartOffset, so it has to run again
 * whenever any of these change. Every sample index is turned into an X position by
 * SynthesizeEditorSampleIndexToPosX. Bars are clamped into the band from StartOffset to the area
 * width minus StartOffset, and labels are centered only on bars wide enough for them. Triangles
 * appear only when their own anchor position lies inside that band.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Nyquest.Audio;
using Nyquest.Tools;

namespace Q_Midi.ViewModel
{
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        #region メソッド

        #region 編集用マーク

        /// <summary>
        /// 合成エディターの編集用マークを描画
        /// </summary>
        private void GenerateSynthesizeEditorEditMarkAreaCanvas()
        {
            //クリア
            _synthesizeEditorEditMarkCanvas.Children.Clear();

            // With no synthesize samples there is nothing to position against, so the method stops
            // right after the clear and leaves the canvas empty. Because the clear comes first,
            // marks from an earlier call never survive into this state.
            if (_synthesizeEditorSynthesizeSamples.Count <= 0)
                return; //サンプルがない


            //エディットマークの上げ幅
            const double y = 3;

            // The mode decides which sections are drawn. HeadAndTail draws attack-decay, a derived
            // decay section, sustain and release. HeadOnly draws release only. TailOnly draws
            // sustain and release. A mode value not listed here leaves the canvas empty after the
            // clear. Within each section the bar is added first, then the label, then the
            // triangles. On a Canvas, children with the same ZIndex render in the order they were
            // added, so the triangles end up on top of the bar and the label.
            switch (this._synthesizeEditorSynthesizeMode)
            {
                //ヘッドとテール
                case SynthesizeMode.HeadAndTail:
                    //アタック、ディケイ
                    if (_synthesizeEditorAttackDecayRange != null)
                    {
                        //エディットマーク
                        if (_synthesizeEditorAttackDecayRange.Start != _synthesizeEditorAttackDecayRange.End)
                        {
                            // Both ends are converted before any clamping. The bar below uses
                            // copies of them, while the triangles use these unclamped positions,
                            // so a triangle always sits on the true sample position even when the
                            // bar has been cut to fit the visible band.
                            var attackDecayStartPosX =
                                this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorAttackDecayRange.Start);
                            var attackDecayEndPosX =
                                this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorAttackDecayRange.End);

                            // These copies are the values that get clamped. The original start and
                            // end positions stay untouched for the triangle checks further down.
                            double rectStartX = attackDecayStartPosX;
                            double rectEndX = attackDecayEndPosX;

                            // The flag turns false when the whole range lies outside the visible
                            // band. In that case no bar is drawn, although the label and triangle
                            // checks below still run against the unclamped copies.
                            bool rectDrawFlag = true;

                            // The visible band runs from StartOffset to Width minus StartOffset.
                            // For example, with StartOffset 20 and Width 500 the band is 20 to
                            // 480. A range starting at 490 lies entirely to the right of it, and a
                            // range ending at 15 lies entirely to the left of it. Either case
                            // skips the bar.
                            if (rectStartX >= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else if (rectEndX <= _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else
                            {
                                // Partly visible ranges are cut to the band. With band 20 to 480,
                                // a range from 10 to 300 becomes 20 to 300, and a range from 400
                                // to 600 becomes 400 to 480. This keeps bars from spilling under
                                // the ruler margins.
                                if (rectStartX < _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectStartX = _synthesizeEditorHRulerProperties.StartOffset;
                                }

                                if (rectEndX > _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectEndX = _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset;
                                }
                            }

                            if (rectDrawFlag)
                            {
                                //描画
                                //矩形
                                double width = rectEndX - rectStartX;
                                // A zero width, which happens when the clamped ends meet, or a
                                // negative width, which happens if End maps left of Start, adds no
                                // rectangle. This avoids handing an empty or invalid size to the
                                // Rectangle.
                                if (width > 0)
                                {
                                    // The bar is 6 units high and placed at Top 6. It fills the
                                    // lower part of the mark row, under the labels at Top 0. The
                                    // attack-decay bar is light pink, matching the fill of its
                                    // triangles.
                                    var rect = new Rectangle();
                                    rect.Fill = Brushes.LightPink;
                                    rect.Width = width;
                                    rect.Height = 6;

                                    _synthesizeEditorEditMarkCanvas.Children.Add(rect);
                                    System.Windows.Controls.Canvas.SetLeft(rect, rectStartX);
                                    System.Windows.Controls.Canvas.SetTop(rect, 6);
                                }
                            }

                            //文字
                            TextBlock attackDecayText = new TextBlock();
                            // The label is a bold red " A " on a white background. The padding
                            // spaces and the white background keep it readable where it overlaps
                            // the bar.
                            attackDecayText.Background = Brushes.White;
                            attackDecayText.FontWeight = FontWeights.Bold;
                            attackDecayText.Foreground = Brushes.Red;
                            attackDecayText.Text = " A ";
                            // GetFormattedText is used only to get the label's rendered width, so
                            // the label can be centered and checked against the bar width before
                            // it is added.
                            var attackDecayFormattedText = GetFormattedText(attackDecayText.Text);

                            //アタックディケイ区間の中央にテキストを描く
                            if (_synthesizeEditorHRulerProperties.StartOffset <= (rectEndX - rectStartX) &&
                                (rectEndX - rectStartX) > attackDecayFormattedText.Width)
                            {
                                // The label is centered on the clamped bar. For a bar from 20 to
                                // 300 and a label width of 18, the center is 20 + 280 / 2 = 160,
                                // and the left edge becomes 160 - 9 = 151. The condition above
                                // requires the clamped width to be at least StartOffset and also
                                // greater than the label width. Otherwise the label is not shown.
                                var x = rectStartX + (rectEndX - rectStartX) / 2;
                                x = x - attackDecayFormattedText.Width / 2;
                                // The label's left edge must also fall between 0 and the full area
                                // width. This check uses the whole canvas width, not the
                                // StartOffset band used for bars and triangles.
                                if (0 <= x && x <= _editWavAreaSize.Width)
                                {
                                    _synthesizeEditorEditMarkCanvas.Children.Add(attackDecayText);
                                    System.Windows.Controls.Canvas.SetLeft(attackDecayText, x);
                                    System.Windows.Controls.Canvas.SetTop(attackDecayText, 0);
                                }
                                else
                                {
                                    // Dropping the reference only means the label was never added
                                    // to the canvas. Nothing else reads it afterwards.
                                    attackDecayText = null;
                                }
                            }
                            else
                            {
                                attackDecayText = null;
                            }

                            //開始イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= attackDecayStartPosX &&
                                attackDecayStartPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // The start marker is placed only if the unclamped start position
                                // lies inside the band, edges included. A range that begins off
                                // screen therefore shows a bar but no start triangle.
                                Polygon attackDecayStartPolygon = new Polygon();
                                // The Name comes from a field, so the start marker of each section
                                // gets its own identifier on the canvas.
                                attackDecayStartPolygon.Name = _attackDecayStartMarkName;
                                attackDecayStartPolygon.Fill = Brushes.LightPink;
                                attackDecayStartPolygon.Stroke = Brushes.Red;
                                attackDecayStartPolygon.StrokeThickness = 1;
                                // The points (0,0), (0,11) and (11,11) form a right triangle whose
                                // vertical edge sits exactly on the start position and which
                                // extends 11 units to the right, into the range.
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(11, 11);

                                attackDecayStartPolygon.Points.Add(p1);
                                attackDecayStartPolygon.Points.Add(p2);
                                attackDecayStartPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(attackDecayStartPolygon);
                                System.Windows.Controls.Canvas.SetLeft(attackDecayStartPolygon, attackDecayStartPosX);
                                // Triangles use Top y = 3 and are 11 tall, so they cover 3 to 14
                                // and overlap both the label row at Top 0 and the bar at 6 to 12.
                                System.Windows.Controls.Canvas.SetTop(attackDecayStartPolygon, y);
                            }

                            //終端イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= attackDecayEndPosX &&
                                attackDecayEndPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // The end marker follows the same band test, using the unclamped
                                // end position.
                                Polygon attackDecayEndPolygon = new Polygon();
                                attackDecayEndPolygon.Name = _attackDecayEndMarkName;
                                attackDecayEndPolygon.Fill = Brushes.LightPink;
                                attackDecayEndPolygon.Stroke = Brushes.Red;
                                attackDecayEndPolygon.StrokeThickness = 1;

                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                // The third point (-11,11) mirrors the start marker. The vertical
                                // edge sits on the end position and the triangle extends 11 units
                                // to the left, back into the range. Start and end markers of one
                                // section therefore point toward each other.
                                Point p3 = new Point(-11, 11);
                                attackDecayEndPolygon.Points.Add(p1);
                                attackDecayEndPolygon.Points.Add(p2);
                                attackDecayEndPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(attackDecayEndPolygon);
                                System.Windows.Controls.Canvas.SetLeft(attackDecayEndPolygon, attackDecayEndPosX);
                                System.Windows.Controls.Canvas.SetTop(attackDecayEndPolygon, y);
                            }
                        }
                    }

                    //ディケイ
                    //ディケイ区間
                    Range decayRange = null;

                    // The decay section has no stored range of its own. It is derived as the gap
                    // between the end of attack-decay, or sample 0 when there is no attack-decay
                    // range, and the start of the next section. The next section is sustain when
                    // it exists, otherwise release. With neither sustain nor release, decayRange
                    // stays null and no decay marks are drawn.
                    if (_synthesizeEditorSustainRange == null)
                    {
                        if (_synthesizeEditorReleaseRange != null)
                        {
                            //リリース
                            if (_synthesizeEditorAttackDecayRange != null)
                            {
                                // With no sustain, decay runs up to release. For example,
                                // attack-decay 0 to 1000 and release starting at 6000 give a decay
                                // from 1000 to 6000.
                                decayRange = new Range(_synthesizeEditorAttackDecayRange.End,
                                    _synthesizeEditorReleaseRange.Start);
                            }
                            else
                            {
                                // Without an attack-decay range, decay is taken to start at sample
                                // 0.
                                decayRange = new Range(0, _synthesizeEditorReleaseRange.Start);
                            }
                        }
                    }
                    else
                    {
                        if (_synthesizeEditorAttackDecayRange != null)
                        {
                            // When sustain exists it always bounds decay, whether or not there is
                            // a release range. For example, attack-decay ending at 1000 and
                            // sustain starting at 3000 give a decay from 1000 to 3000.
                            decayRange = new Range(_synthesizeEditorAttackDecayRange.End,
                                _synthesizeEditorSustainRange.Start);
                        }
                        else
                        {
                            // Again sample 0 stands in as the start when attack-decay is missing.
                            decayRange = new Range(0, _synthesizeEditorSustainRange.Start);
                        }
                    }

                    // Unlike attack-decay, the derived decay range is drawn even when Start equals
                    // End. In that case the width check leaves out the bar, but the triangles can
                    // still appear.
                    if (decayRange != null)
                    {
                        //エディットマーク
                        {
                            // The derived bounds go through the same index-to-X conversion, so
                            // decay lines up exactly with the neighbouring sections' markers at
                            // the shared sample indices.
                            var decayStartPosX = this.SynthesizeEditorSampleIndexToPosX(decayRange.Start);
                            var decayEndPosX = this.SynthesizeEditorSampleIndexToPosX(decayRange.End);

                            double rectStartX = decayStartPosX;
                            double rectEndX = decayEndPosX;

                            bool rectDrawFlag = true;

                            // This is the same band test and clamping as for attack-decay, with
                            // band edges at StartOffset and Width minus StartOffset.
                            if (rectStartX >= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else if (rectEndX <= _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else
                            {
                                if (rectStartX < _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectStartX = _synthesizeEditorHRulerProperties.StartOffset;
                                }

                                if (rectEndX > _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectEndX = _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset;
                                }
                            }

                            if (rectDrawFlag)
                            {
                                //描画
                                //矩形
                                double width = rectEndX - rectStartX;
                                if (width > 0)
                                {
                                    var rect = new Rectangle();
                                    // Decay is shown in gray: a light gray bar, gray label text
                                    // and gray triangle outlines.
                                    rect.Fill = Brushes.LightGray;
                                    rect.Width = width;
                                    rect.Height = 6;

                                    _synthesizeEditorEditMarkCanvas.Children.Add(rect);
                                    System.Windows.Controls.Canvas.SetLeft(rect, rectStartX);
                                    System.Windows.Controls.Canvas.SetTop(rect, 6);
                                }
                            }


                            //文字
                            TextBlock decayText = new TextBlock();
                            decayText.Background = Brushes.White;
                            decayText.FontWeight = FontWeights.Bold;
                            decayText.Foreground = Brushes.Gray;
                            decayText.Text = " D ";
                            // The " D " label is measured the same way as the others, and the same
                            // two width conditions decide whether it is shown.
                            var decayFormattedText = GetFormattedText(decayText.Text);

                            //ディケイ区間の中央にテキストを描く
                            if (_synthesizeEditorHRulerProperties.StartOffset <= (rectEndX - rectStartX) &&
                                (rectEndX - rectStartX) > decayFormattedText.Width)
                            {
                                // The centering arithmetic matches the other sections. The label's
                                // left edge is the bar's midpoint minus half the label width.
                                var x = rectStartX + (rectEndX - rectStartX) / 2;
                                x = x - decayFormattedText.Width / 2;
                                if (0 <= x && x <= _editWavAreaSize.Width)
                                {
                                    _synthesizeEditorEditMarkCanvas.Children.Add(decayText);
                                    System.Windows.Controls.Canvas.SetLeft(decayText, x);
                                    System.Windows.Controls.Canvas.SetTop(decayText, 0);
                                }
                                else
                                {
                                    decayText = null;
                                }
                            }
                            else
                            {
                                decayText = null;
                            }

                            //開始イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= decayStartPosX &&
                                decayStartPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                Polygon decayStartPolygon = new Polygon();
                                // The decay markers use the literal names "D_Start" and "D_End"
                                // instead of the name fields used by the other sections.
                                decayStartPolygon.Name = "D_Start";
                                decayStartPolygon.Fill = Brushes.LightGray;
                                decayStartPolygon.Stroke = Brushes.Gray;
                                decayStartPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(11, 11);

                                decayStartPolygon.Points.Add(p1);
                                decayStartPolygon.Points.Add(p2);
                                decayStartPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(decayStartPolygon);
                                System.Windows.Controls.Canvas.SetLeft(decayStartPolygon, decayStartPosX);
                                System.Windows.Controls.Canvas.SetTop(decayStartPolygon, y);
                            }

                            //終端イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= decayEndPosX &&
                                decayEndPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                Polygon decayEndPolygon = new Polygon();
                                // Where decay meets the next section, this end marker and that
                                // section's start marker share an X position. They point in
                                // opposite directions, so they form a pair of facing triangles at
                                // the boundary.
                                decayEndPolygon.Name = "D_End";
                                decayEndPolygon.Fill = Brushes.LightGray;
                                decayEndPolygon.Stroke = Brushes.Gray;
                                decayEndPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(-11, 11);
                                decayEndPolygon.Points.Add(p1);
                                decayEndPolygon.Points.Add(p2);
                                decayEndPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(decayEndPolygon);
                                System.Windows.Controls.Canvas.SetLeft(decayEndPolygon, decayEndPosX);
                                System.Windows.Controls.Canvas.SetTop(decayEndPolygon, y);
                            }
                        }
                    }


                    //サステイン
                    if (_synthesizeEditorSustainRange != null)
                    {
                        //エディットマーク
                        {
                            // The sustain range is drawn directly from its stored Start and End,
                            // using the same clamping, label and marker steps as the other
                            // sections.
                            var sustainStartPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorSustainRange.Start);
                            var sustainEndPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorSustainRange.End);

                            double rectStartX = sustainStartPosX;
                            double rectEndX = sustainEndPosX;

                            bool rectDrawFlag = true;

                            // Band test for the sustain bar. A sustain range wholly outside
                            // StartOffset to Width minus StartOffset gets no bar.
                            if (rectStartX >= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else if (rectEndX <= _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else
                            {
                                if (rectStartX < _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectStartX = _synthesizeEditorHRulerProperties.StartOffset;
                                }

                                if (rectEndX > _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectEndX = _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset;
                                }
                            }

                            if (rectDrawFlag)
                            {
                                //描画
                                //矩形
                                double width = rectEndX - rectStartX;
                                if (width > 0)
                                {
                                    var rect = new Rectangle();
                                    // Sustain is shown in green: a light green bar and triangles
                                    // with a green outline and green label text.
                                    rect.Fill = Brushes.LightGreen;
                                    rect.Width = width;
                                    rect.Height = 6;

                                    _synthesizeEditorEditMarkCanvas.Children.Add(rect);
                                    System.Windows.Controls.Canvas.SetLeft(rect, rectStartX);
                                    System.Windows.Controls.Canvas.SetTop(rect, 6);
                                }
                            }

                            //文字
                            TextBlock sustainText = new TextBlock();
                            sustainText.Background = Brushes.White;
                            sustainText.FontWeight = FontWeights.Bold;
                            sustainText.Foreground = Brushes.Green;
                            sustainText.Text = " S ";
                            var sustainFormattedText = GetFormattedText(sustainText.Text);

                            //センターにテキストを描く
                            if ((rectEndX - rectStartX) > sustainFormattedText.Width)
                            {
                                // In HeadAndTail mode the sustain label only needs the clamped bar
                                // to be wider than the label itself. There is no StartOffset
                                // minimum here. For a bar from 100 to 130 and a label width of 18,
                                // the width 30 is enough and x = 115 - 9 = 106.
                                var x = rectStartX + (rectEndX - rectStartX) / 2;
                                x = x - sustainFormattedText.Width / 2;
                                if (0 <= x && x <= _editWavAreaSize.Width)
                                {
                                    _synthesizeEditorEditMarkCanvas.Children.Add(sustainText);
                                    System.Windows.Controls.Canvas.SetLeft(sustainText, x);
                                    System.Windows.Controls.Canvas.SetTop(sustainText, 0);
                                }
                                else
                                {
                                    sustainText = null;
                                }
                            }
                            else
                            {
                                sustainText = null;
                            }

                            //開始イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= sustainStartPosX &&
                                sustainStartPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // The sustain start marker uses the sustain start name field and
                                // the same right-pointing shape as the other start markers.
                                Polygon sustainStartPolygon = new Polygon();
                                sustainStartPolygon.Name = _sustainStartMarkName;
                                sustainStartPolygon.Fill = Brushes.LightGreen;
                                sustainStartPolygon.Stroke = Brushes.Green;
                                sustainStartPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(11, 11);

                                sustainStartPolygon.Points.Add(p1);
                                sustainStartPolygon.Points.Add(p2);
                                sustainStartPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(sustainStartPolygon);
                                System.Windows.Controls.Canvas.SetLeft(sustainStartPolygon, sustainStartPosX);
                                System.Windows.Controls.Canvas.SetTop(sustainStartPolygon, y);
                            }

                            //終端イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= sustainEndPosX &&
                                sustainEndPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                Polygon sustainEndPolygon = new Polygon();
                                // The sustain end marker's name field is also used by the
                                // release-only end marker below, so either branch produces a
                                // marker with the same name.
                                sustainEndPolygon.Name = _sustainEndMarkName;
                                sustainEndPolygon.Fill = Brushes.LightGreen;
                                sustainEndPolygon.Stroke = Brushes.Green;
                                sustainEndPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(-11, 11);
                                sustainEndPolygon.Points.Add(p1);
                                sustainEndPolygon.Points.Add(p2);
                                sustainEndPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(sustainEndPolygon);
                                System.Windows.Controls.Canvas.SetLeft(sustainEndPolygon, sustainEndPosX);
                                System.Windows.Controls.Canvas.SetTop(sustainEndPolygon, y);
                            }
                        }
                    }
                    else
                    {
                        // With no sustain range but a release range, a sustain end marker is still
                        // drawn at the release start. This marks the point where release begins.
                        if (_synthesizeEditorReleaseRange != null)
                        {
                            //リリース区間のみの場合の終端
                            if (_synthesizeEditorHRulerProperties.StartOffset <=
                                SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start) &&
                                SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start) <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // The X position is the release start converted through the same
                                // mapping, and the band condition above has just checked it.
                                var SustainEndPosX =
                                    SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start);
                                bool sustainEndDrawFlag = true;
                                // The marker is left out when attack-decay reaches the release
                                // start or lies right next to it. For example, attack-decay ending
                                // at 999 and release starting at 1000 give 999 + 1 >= 1000, so no
                                // marker is drawn. Ending at 900 gives 901 < 1000, so the marker
                                // is drawn.
                                if (_synthesizeEditorAttackDecayRange != null &&
                                    _synthesizeEditorAttackDecayRange.End + 1 >=
                                    _synthesizeEditorReleaseRange.Start)
                                {
                                    sustainEndDrawFlag = false;
                                }

                                if (sustainEndDrawFlag)
                                {
                                    // The shape is identical to the regular sustain end triangle,
                                    // pointing left from its anchor, in green.
                                    Polygon sustainEndPolygon = new Polygon();
                                    sustainEndPolygon.Name = _sustainEndMarkName;
                                    sustainEndPolygon.Fill = Brushes.LightGreen;
                                    sustainEndPolygon.Stroke = Brushes.Green;
                                    sustainEndPolygon.StrokeThickness = 1;
                                    Point p1 = new Point(0, 0);
                                    Point p2 = new Point(0, 11);
                                    Point p3 = new Point(-11, 11);
                                    sustainEndPolygon.Points.Add(p1);
                                    sustainEndPolygon.Points.Add(p2);
                                    sustainEndPolygon.Points.Add(p3);

                                    _synthesizeEditorEditMarkCanvas.Children.Add(sustainEndPolygon);
                                    System.Windows.Controls.Canvas.SetLeft(sustainEndPolygon, SustainEndPosX);
                                    System.Windows.Controls.Canvas.SetTop(sustainEndPolygon, y);
                                }
                            }
                        }
                    }

                    //リリース
                    if (_synthesizeEditorReleaseRange != null)
                    {
                        //エディットマーク
                        {
                            // The release section is drawn from its stored range in all three
                            // modes that handle it, with the same steps each time.
                            var releaseStartPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start);
                            var releaseEndPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.End);

                            double rectStartX = releaseStartPosX;
                            double rectEndX = releaseEndPosX;

                            bool rectDrawFlag = true;

                            // Band test and clamping for the release bar, matching the other
                            // sections.
                            if (rectStartX >= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else if (rectEndX <= _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else
                            {
                                if (rectStartX < _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectStartX = _synthesizeEditorHRulerProperties.StartOffset;
                                }

                                if (rectEndX > _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectEndX = _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset;
                                }
                            }

                            if (rectDrawFlag)
                            {
                                //描画
                                //矩形
                                double width = rectEndX - rectStartX;
                                if (width > 0)
                                {
                                    var rect = new Rectangle();
                                    // Release is shown in light blue, with blue outlines and blue
                                    // label text.
                                    rect.Fill = Brushes.LightBlue;
                                    rect.Width = width;
                                    rect.Height = 6;

                                    _synthesizeEditorEditMarkCanvas.Children.Add(rect);
                                    System.Windows.Controls.Canvas.SetLeft(rect, rectStartX);
                                    System.Windows.Controls.Canvas.SetTop(rect, 6);
                                }
                            }

                            //文字
                            TextBlock releaseText = new TextBlock();
                            releaseText.Background = Brushes.White;
                            releaseText.FontWeight = FontWeights.Bold;
                            releaseText.Foreground = Brushes.Blue;
                            // The " R " label is placed only when the clamped release bar is at
                            // least StartOffset wide and wider than the label.
                            releaseText.Text = " R ";
                            var releasetFormattedText = GetFormattedText(releaseText.Text);

                            //リリース区間の中央にテキストを描く
                            if (_synthesizeEditorHRulerProperties.StartOffset <= (rectEndX - rectStartX) &&
                                (rectEndX - rectStartX) > releasetFormattedText.Width)
                            {
                                // The label is centered on the clamped bar. For a release bar
                                // clamped to 400 to 480 and a label width of 16, x = 440 - 8 =
                                // 432.
                                var x = rectStartX + (rectEndX - rectStartX) / 2;
                                x = x - releasetFormattedText.Width / 2;
                                if (0 <= x && x <= _editWavAreaSize.Width)
                                {
                                    _synthesizeEditorEditMarkCanvas.Children.Add(releaseText);
                                    System.Windows.Controls.Canvas.SetLeft(releaseText, x);
                                    System.Windows.Controls.Canvas.SetTop(releaseText, 0);
                                }
                                else
                                {
                                    releaseText = null;
                                }
                            }
                            else
                            {
                                releaseText = null;
                            }

                            //開始イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= releaseStartPosX &&
                                releaseStartPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                Polygon releaseStartPolygon = new Polygon();
                                // The release start marker is drawn at the unclamped release
                                // start, provided that position lies inside the band.
                                releaseStartPolygon.Name = _releaseStartMarkName;
                                releaseStartPolygon.Fill = Brushes.LightBlue;
                                releaseStartPolygon.Stroke = Brushes.Blue;
                                releaseStartPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(11, 11);

                                releaseStartPolygon.Points.Add(p1);
                                releaseStartPolygon.Points.Add(p2);
                                releaseStartPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(releaseStartPolygon);
                                System.Windows.Controls.Canvas.SetLeft(releaseStartPolygon, releaseStartPosX);
                                System.Windows.Controls.Canvas.SetTop(releaseStartPolygon, y);
                            }

                            //終端イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= releaseEndPosX &&
                                releaseEndPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                Polygon releaseEndPolygon = new Polygon();
                                // The release end marker is the left-pointing triangle at the
                                // release end position.
                                releaseEndPolygon.Name = _releaseEndMarkName;
                                releaseEndPolygon.Fill = Brushes.LightBlue;
                                releaseEndPolygon.Stroke = Brushes.Blue;
                                releaseEndPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(-11, 11);
                                releaseEndPolygon.Points.Add(p1);
                                releaseEndPolygon.Points.Add(p2);
                                releaseEndPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(releaseEndPolygon);
                                System.Windows.Controls.Canvas.SetLeft(releaseEndPolygon, releaseEndPosX);
                                System.Windows.Controls.Canvas.SetTop(releaseEndPolygon, y);
                            }
                        }
                    }


                    // HeadAndTail ends here, after drawing all four possible sections in order:
                    // attack-decay, decay, sustain (or the release-only end marker), then release.
                    break;
                //ヘッドのみ
                case SynthesizeMode.HeadOnly:
                    //リリース
                    if (_synthesizeEditorReleaseRange != null)
                    {
                        //エディットマーク
                        {
                            // HeadOnly draws only the release section. Attack-decay, decay and
                            // sustain fields are ignored in this mode even when they are set.
                            var releaseStartPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start);
                            var releaseEndPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.End);

                            double rectStartX = releaseStartPosX;
                            double rectEndX = releaseEndPosX;

                            bool rectDrawFlag = true;

                            // The same band test, clamping and width check as the HeadAndTail
                            // release section, so release looks the same in both modes.
                            if (rectStartX >= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else if (rectEndX <= _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else
                            {
                                if (rectStartX < _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectStartX = _synthesizeEditorHRulerProperties.StartOffset;
                                }

                                if (rectEndX > _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectEndX = _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset;
                                }
                            }

                            if (rectDrawFlag)
                            {
                                //描画
                                //矩形
                                double width = rectEndX - rectStartX;
                                if (width > 0)
                                {
                                    var rect = new Rectangle();
                                    rect.Fill = Brushes.LightBlue;
                                    rect.Width = width;
                                    rect.Height = 6;

                                    _synthesizeEditorEditMarkCanvas.Children.Add(rect);
                                    System.Windows.Controls.Canvas.SetLeft(rect, rectStartX);
                                    System.Windows.Controls.Canvas.SetTop(rect, 6);
                                }
                            }

                            //文字
                            TextBlock releaseText = new TextBlock();
                            releaseText.Background = Brushes.White;
                            releaseText.FontWeight = FontWeights.Bold;
                            releaseText.Foreground = Brushes.Blue;
                            releaseText.Text = " R ";
                            // The label measurement and the centering rules match the HeadAndTail
                            // release label.
                            var releasetFormattedText = GetFormattedText(releaseText.Text);

                            //リリース区間の中央にテキストを描く
                            if (_synthesizeEditorHRulerProperties.StartOffset <= (rectEndX - rectStartX) &&
                                (rectEndX - rectStartX) > releasetFormattedText.Width)
                            {
                                var x = rectStartX + (rectEndX - rectStartX) / 2;
                                x = x - releasetFormattedText.Width / 2;
                                // The label's left edge is checked against the full area width, as
                                // in every other section.
                                if (0 <= x && x <= _editWavAreaSize.Width)
                                {
                                    _synthesizeEditorEditMarkCanvas.Children.Add(releaseText);
                                    System.Windows.Controls.Canvas.SetLeft(releaseText, x);
                                    System.Windows.Controls.Canvas.SetTop(releaseText, 0);
                                }
                                else
                                {
                                    releaseText = null;
                                }
                            }
                            else
                            {
                                releaseText = null;
                            }

                            //開始イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= releaseStartPosX &&
                                releaseStartPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // The start marker uses the release start name field, the same one
                                // used in the other modes.
                                Polygon releaseStartPolygon = new Polygon();
                                releaseStartPolygon.Name = _releaseStartMarkName;
                                releaseStartPolygon.Fill = Brushes.LightBlue;
                                releaseStartPolygon.Stroke = Brushes.Blue;
                                releaseStartPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(11, 11);

                                releaseStartPolygon.Points.Add(p1);
                                releaseStartPolygon.Points.Add(p2);
                                releaseStartPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(releaseStartPolygon);
                                System.Windows.Controls.Canvas.SetLeft(releaseStartPolygon, releaseStartPosX);
                                System.Windows.Controls.Canvas.SetTop(releaseStartPolygon, y);
                            }

                            //終端イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= releaseEndPosX &&
                                releaseEndPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // The end marker is left-pointing and anchored on the unclamped
                                // release end position.
                                Polygon releaseEndPolygon = new Polygon();
                                releaseEndPolygon.Name = _releaseEndMarkName;
                                releaseEndPolygon.Fill = Brushes.LightBlue;
                                releaseEndPolygon.Stroke = Brushes.Blue;
                                releaseEndPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(-11, 11);

                                releaseEndPolygon.Points.Add(p1);
                                releaseEndPolygon.Points.Add(p2);
                                releaseEndPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(releaseEndPolygon);
                                System.Windows.Controls.Canvas.SetLeft(releaseEndPolygon, releaseEndPosX);
                                System.Windows.Controls.Canvas.SetTop(releaseEndPolygon, y);
                            }
                        }
                    }
                    // HeadOnly is finished. Nothing else is added to the canvas in this mode.
                    break;
                //テールのみ
                case SynthesizeMode.TailOnly:
                    // TailOnly draws sustain and release, or a sustain end marker at the release
                    // start when there is no sustain. It never draws attack-decay or decay marks.
                    if (_synthesizeEditorSustainRange != null)
                    {
                        //エディットマーク
                        {
                            var sustainStartPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorSustainRange.Start);
                            var sustainEndPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorSustainRange.End);

                            double rectStartX = sustainStartPosX;
                            double rectEndX = sustainEndPosX;

                            bool rectDrawFlag = true;

                            // Band test and clamping for the sustain bar, the same as in
                            // HeadAndTail.
                            if (rectStartX >= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else if (rectEndX <= _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else
                            {
                                if (rectStartX < _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectStartX = _synthesizeEditorHRulerProperties.StartOffset;
                                }

                                if (rectEndX > _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectEndX = _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset;
                                }
                            }

                            if (rectDrawFlag)
                            {
                                //描画
                                //矩形
                                double width = rectEndX - rectStartX;
                                if (width > 0)
                                {
                                    var rect = new Rectangle();
                                    // The light green bar matches the HeadAndTail sustain bar.
                                    rect.Fill = Brushes.LightGreen;
                                    rect.Width = width;
                                    rect.Height = 6;

                                    _synthesizeEditorEditMarkCanvas.Children.Add(rect);
                                    System.Windows.Controls.Canvas.SetLeft(rect, rectStartX);
                                    System.Windows.Controls.Canvas.SetTop(rect, 6);
                                }
                            }

                            //文字
                            TextBlock sustainText = new TextBlock();
                            sustainText.Background = Brushes.White;
                            sustainText.FontWeight = FontWeights.Bold;
                            sustainText.Foreground = Brushes.Green;
                            sustainText.Text = " S ";
                            var sustainFormattedText = GetFormattedText(sustainText.Text);

                            //センターにテキストを描く
                            if (_synthesizeEditorHRulerProperties.StartOffset <= (rectEndX - rectStartX) &&
                                (rectEndX - rectStartX) > sustainFormattedText.Width)
                            {
                                // Unlike HeadAndTail, the TailOnly sustain label also requires the
                                // clamped bar to be at least StartOffset wide, besides being wider
                                // than the label. The centering arithmetic is the same.
                                var x = rectStartX + (rectEndX - rectStartX) / 2;
                                x = x - sustainFormattedText.Width / 2;
                                if (0 <= x && x <= _editWavAreaSize.Width)
                                {
                                    _synthesizeEditorEditMarkCanvas.Children.Add(sustainText);
                                    System.Windows.Controls.Canvas.SetLeft(sustainText, x);
                                    System.Windows.Controls.Canvas.SetTop(sustainText, 0);
                                }
                                else
                                {
                                    sustainText = null;
                                }
                            }
                            else
                            {
                                sustainText = null;
                            }

                            //終端イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= sustainEndPosX &&
                                sustainEndPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // In TailOnly the end marker is added before the start marker, the
                                // reverse of the other sections. When both triangles overlap at
                                // the same X, as with a very short range, the later start marker
                                // renders on top.
                                Polygon sustainEndPolygon = new Polygon();
                                sustainEndPolygon.Name = _sustainEndMarkName;
                                sustainEndPolygon.Fill = Brushes.LightGreen;
                                sustainEndPolygon.Stroke = Brushes.Green;
                                sustainEndPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(-11, 11);
                                sustainEndPolygon.Points.Add(p1);
                                sustainEndPolygon.Points.Add(p2);
                                sustainEndPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(sustainEndPolygon);
                                System.Windows.Controls.Canvas.SetLeft(sustainEndPolygon, sustainEndPosX);
                                System.Windows.Controls.Canvas.SetTop(sustainEndPolygon, y);
                            }

                            //開始イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= sustainStartPosX &&
                                sustainStartPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // The sustain start marker has the same right-pointing shape and
                                // the same name field as in HeadAndTail.
                                Polygon sustainStartPolygon = new Polygon();
                                sustainStartPolygon.Name = _sustainStartMarkName;
                                sustainStartPolygon.Fill = Brushes.LightGreen;
                                sustainStartPolygon.Stroke = Brushes.Green;
                                sustainStartPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(11, 11);

                                sustainStartPolygon.Points.Add(p1);
                                sustainStartPolygon.Points.Add(p2);
                                sustainStartPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(sustainStartPolygon);
                                System.Windows.Controls.Canvas.SetLeft(sustainStartPolygon, sustainStartPosX);
                                System.Windows.Controls.Canvas.SetTop(sustainStartPolygon, y);
                            }
                        }
                    }
                    else
                    {
                        // With no sustain range, a sustain end marker is drawn at the release
                        // start, as in HeadAndTail.
                        if (_synthesizeEditorReleaseRange != null)
                        {
                            //リリース区間のみの場合の終端
                            if (_synthesizeEditorHRulerProperties.StartOffset <=
                                SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start) &&
                                SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start) <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // There is no attack-decay adjacency test here. The marker is
                                // drawn whenever the release start lies in the band.
                                var SustainEndPosX =
                                    SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start);
                                Polygon sustainEndPolygon = new Polygon();
                                sustainEndPolygon.Name = _sustainEndMarkName;
                                sustainEndPolygon.Fill = Brushes.LightGreen;
                                sustainEndPolygon.Stroke = Brushes.Green;
                                sustainEndPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(-11, 11);
                                sustainEndPolygon.Points.Add(p1);
                                sustainEndPolygon.Points.Add(p2);
                                sustainEndPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(sustainEndPolygon);
                                System.Windows.Controls.Canvas.SetLeft(sustainEndPolygon, SustainEndPosX);
                                System.Windows.Controls.Canvas.SetTop(sustainEndPolygon, y);
                            }
                        }
                    }

                    //リリース
                    if (_synthesizeEditorReleaseRange != null)
                    {
                        //エディットマーク
                        {
                            // The release section in TailOnly follows the same steps as in the
                            // other two modes.
                            var releaseStartPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.Start);
                            var releaseEndPosX = this.SynthesizeEditorSampleIndexToPosX(_synthesizeEditorReleaseRange.End);

                            double rectStartX = releaseStartPosX;
                            double rectEndX = releaseEndPosX;

                            bool rectDrawFlag = true;

                            // Band test and clamping for the release bar.
                            if (rectStartX >= _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else if (rectEndX <= _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                rectDrawFlag = false;
                            }
                            else
                            {
                                if (rectStartX < _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectStartX = _synthesizeEditorHRulerProperties.StartOffset;
                                }

                                if (rectEndX > _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                                {
                                    rectEndX = _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset;
                                }
                            }

                            if (rectDrawFlag)
                            {
                                //描画
                                //矩形
                                double width = rectEndX - rectStartX;
                                if (width > 0)
                                {
                                    var rect = new Rectangle();
                                    // The light blue release bar is the same in every mode.
                                    rect.Fill = Brushes.LightBlue;
                                    rect.Width = width;
                                    rect.Height = 6;

                                    _synthesizeEditorEditMarkCanvas.Children.Add(rect);
                                    System.Windows.Controls.Canvas.SetLeft(rect, rectStartX);
                                    System.Windows.Controls.Canvas.SetTop(rect, 6);
                                }
                            }

                            //文字
                            TextBlock releaseText = new TextBlock();
                            releaseText.Background = Brushes.White;
                            releaseText.FontWeight = FontWeights.Bold;
                            releaseText.Foreground = Brushes.Blue;
                            releaseText.Text = " R ";
                            var releasetFormattedText = GetFormattedText(releaseText.Text);

                            //リリース区間の中央にテキストを描く
                            if (_synthesizeEditorHRulerProperties.StartOffset <= (rectEndX - rectStartX) &&
                                (rectEndX - rectStartX) > releasetFormattedText.Width)
                            {
                                // The release label is centered on the clamped bar when it passes
                                // the StartOffset and label-width checks.
                                var x = rectStartX + (rectEndX - rectStartX) / 2;
                                x = x - releasetFormattedText.Width / 2;
                                if (0 <= x && x <= _editWavAreaSize.Width)
                                {
                                    _synthesizeEditorEditMarkCanvas.Children.Add(releaseText);
                                    System.Windows.Controls.Canvas.SetLeft(releaseText, x);
                                    System.Windows.Controls.Canvas.SetTop(releaseText, 0);
                                }
                                else
                                {
                                    releaseText = null;
                                }
                            }
                            else
                            {
                                releaseText = null;
                            }

                            //開始イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= releaseStartPosX &&
                                releaseStartPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // The release start marker is anchored on the unclamped start
                                // position and drawn only when that position is inside the band.
                                Polygon releaseStartPolygon = new Polygon();
                                releaseStartPolygon.Name = _releaseStartMarkName;
                                releaseStartPolygon.Fill = Brushes.LightBlue;
                                releaseStartPolygon.Stroke = Brushes.Blue;
                                releaseStartPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(11, 11);

                                releaseStartPolygon.Points.Add(p1);
                                releaseStartPolygon.Points.Add(p2);
                                releaseStartPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(releaseStartPolygon);
                                System.Windows.Controls.Canvas.SetLeft(releaseStartPolygon, releaseStartPosX);
                                System.Windows.Controls.Canvas.SetTop(releaseStartPolygon, y);
                            }

                            //終端イベント
                            if (_synthesizeEditorHRulerProperties.StartOffset <= releaseEndPosX &&
                                releaseEndPosX <=
                                _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
                            {
                                // The release end marker is the left-pointing triangle on the
                                // unclamped end position.
                                Polygon releaseEndPolygon = new Polygon();
                                releaseEndPolygon.Name = _releaseEndMarkName;
                                releaseEndPolygon.Fill = Brushes.LightBlue;
                                releaseEndPolygon.Stroke = Brushes.Blue;
                                releaseEndPolygon.StrokeThickness = 1;
                                Point p1 = new Point(0, 0);
                                Point p2 = new Point(0, 11);
                                Point p3 = new Point(-11, 11);

                                releaseEndPolygon.Points.Add(p1);
                                releaseEndPolygon.Points.Add(p2);
                                releaseEndPolygon.Points.Add(p3);

                                _synthesizeEditorEditMarkCanvas.Children.Add(releaseEndPolygon);
                                System.Windows.Controls.Canvas.SetLeft(releaseEndPolygon, releaseEndPosX);
                                System.Windows.Controls.Canvas.SetTop(releaseEndPolygon, y);
                            }
                        }
                    }
                    // TailOnly ends after the release section. No shared state is changed apart
                    // from the canvas children.
                    break;
            }
        }
        #endregion
        #endregion
    }
}
