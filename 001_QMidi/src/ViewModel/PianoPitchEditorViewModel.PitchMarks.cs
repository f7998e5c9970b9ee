/*
 * Builds the piano pitch editor's overlay graphics and handles the mouse press that starts a
 * pitch-range drag. GeneratePianoPitchEditorContent rebuilds the Min/Max/Base marker triangles and
 * labels above the keys, then one coloured range polygon per pitch section of the current
 * instrument, then the key status. Each range is coloured by a check against the current demo
 * setting's chip family: green when it passes, orange for a warning, gray when it fails.
 * ExecuteMouseDown hit-tests those polygons and picks the selected section and drag mode (Min, Max
 * or Full). GeneratePitchRangePolygons2 later reads that state to draw guide lines from the
 * dragged keys down to the selected row.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Messaging;
using Q_Midi.Converters;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.SharedComponent;
using Q_Midi.Utility;
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Q_Midi.ViewModel
{
    public partial class PianoPitchEditorViewModel : ViewModelBase
    {
        /// <summary>
        /// Rebuilds the range rows and drag guides from scratch, so it can be called again after
        /// any edit. All four output collections are emptied first. An early return therefore
        /// leaves nothing drawn rather than stale shapes.
        /// </summary>
        void GeneratePitchRangePolygons2()
        {
            _pitchRangeBackgroundLines.Clear();
            _pitchRangePolygons2.Clear();
            _pitchRangeIndexLines.Clear();
            _pitchRangeIndexEllipses.Clear();

            // With no demo setting there is no chip to check ranges against, so the method stops
            // with the collections already empty.
            IDemoSetting SelectedDemoSetting = _projectService.GetCurrentDemoSetting();
            if (SelectedDemoSetting == null)
            {
                return;
            }

            // The clock value is taken from the chip-specific setting type. Nx1 supplies
            // HighClockFrequency in place of SystemClock. Any other setting type returns here,
            // leaving no range rows and leaving _totalHeight unchanged.
            double systemClock = 0;
            if (SelectedDemoSetting is Ny5PlusDemoSetting)
                systemClock = (SelectedDemoSetting as Ny5PlusDemoSetting).SystemClock;
            else if (SelectedDemoSetting is Ny6DemoSetting)
                systemClock = (SelectedDemoSetting as Ny6DemoSetting).SystemClock;
            else if (SelectedDemoSetting is Ny7aDemoSetting)
                systemClock = (SelectedDemoSetting as Ny7aDemoSetting).SystemClock;
            else if (SelectedDemoSetting is Ny7bcDemoSetting)
                systemClock = (SelectedDemoSetting as Ny7bcDemoSetting).SystemClock;
            else if (SelectedDemoSetting is Nx1DemoSetting)
                systemClock = (SelectedDemoSetting as Nx1DemoSetting).HighClockFrequency;
            else
                return;

            // Every section starts with the good (green) pair. The checks below can only downgrade
            // it to warning (orange) or bad (gray).
            SolidColorBrush GoodPlayBrush = Brushes.LightGreen;
            SolidColorBrush GoodStrokeBrush = Brushes.Green;
            Brush Max_PlayableBrush = GoodPlayBrush;
            Brush Max_StrokeBrush = GoodStrokeBrush;
            SolidColorBrush WarningPlayBrush = Brushes.Orange;
            SolidColorBrush WarningStrokeBrush = Brushes.OrangeRed;
            SolidColorBrush BadPlayBrush = Brushes.LightGray;
            SolidColorBrush BadStrokeBrush = Brushes.Gray;

            // Without an instrument, only the info area and the piano are counted in the height
            // (the else branch at the end).
            if (_instrument != null)
            {
                // Each section gets a 20-pixel row below a 2-pixel top margin. Example: 3 sections
                // add 2 + 3 * 20 = 62 pixels to the info area and piano heights.
                double topOffset = 2;
                double rowHeight = 20;
                _totalHeight = _pitchInfoAreaHeight + _pianoHeight + topOffset + (_instrument.PitchSections.Count * rowHeight);
                // Both height properties are raised because the view sizes the range area from
                // _totalHeight.
                RaisePropertyChanged("TotalHeight");
                RaisePropertyChanged("PitchRangeAreaHeight");
                if (_instrument.PitchSections.Count > 0)
                {
                    foreach (PitchSection pitchSection in _instrument.PitchSections)
                    {
                        Brush playBrush = Max_PlayableBrush;
                        Brush strokeBrush = Max_StrokeBrush;

                        // The NY5 family is checked by Ny5PlusValidPitchRange on both ends of the
                        // range, not by a ph value.
                        Ny5PlusDemoSetting ny5 = SelectedDemoSetting as Ny5PlusDemoSetting;
                        if (ny5 != null)
                        {
                            bool pass = false;
                            // A Lite project with ToneSubpatchMaximum of 4 skips the check
                            // entirely, so its sections stay green. ExecuteMouseDown also refuses
                            // to start a drag for this same configuration.
                            if (ny5.Type == ProjectType.Lite && ny5.ToneSubpatchMaximum == 4)
                            {
                                pass = true;
                            }
                            if (!pass)
                            {
                                Range playableMaxRange;
                                // The max pitch is tested first. The min pitch is only tested when
                                // the max pitch passes, and a failure at either end gives the gray
                                // pair.
                                if (!PitchUtility.Ny5PlusValidPitchRange(pitchSection.MaxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange, out playableMaxRange))
                                {
                                    playBrush = BadPlayBrush;
                                    strokeBrush = BadStrokeBrush;
                                }
                                else if (!PitchUtility.Ny5PlusValidPitchRange(pitchSection.MinPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, pitchSection.Mode, pitchSection.LoopRange))
                                {
                                    playBrush = BadPlayBrush;
                                    strokeBrush = BadStrokeBrush;
                                }
                            }
                        }
                        else if (SelectedDemoSetting is Ny6DemoSetting)
                        {
                            // NY6 has a single threshold: a ph value for the max pitch above
                            // Ny6SupportedMaxPhValue is gray, and anything else stays green.
                            int phValue = PitchUtility.GetPhValue(pitchSection.MaxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY6);
                            if (phValue > PitchUtility.Ny6SupportedMaxPhValue)
                            {
                                playBrush = BadPlayBrush;
                                strokeBrush = BadStrokeBrush;
                            }
                        }
                        else if (SelectedDemoSetting is Ny7aDemoSetting || SelectedDemoSetting is Ny7bcDemoSetting)
                        {
                            // NY7a and NY7bc have two thresholds. A value in (Ny7SafeMaxPhValue,
                            // Ny7SupportedMaxPhValue] is orange, above the supported maximum is
                            // gray, and at or below the safe maximum stays green. Only the max
                            // pitch is evaluated.
                            int phValue = PitchUtility.GetPhValue(pitchSection.MaxPitch, pitchSection.BasePitch, pitchSection.SourceFile.SampleRate, (int)systemClock, IcSeries.NY7);
                            if (PitchUtility.Ny7SafeMaxPhValue < phValue && phValue <= PitchUtility.Ny7SupportedMaxPhValue)
                            {
                                playBrush = WarningPlayBrush;
                                strokeBrush = WarningStrokeBrush;
                            }
                            else if (phValue > PitchUtility.Ny7SupportedMaxPhValue)
                            {
                                playBrush = BadPlayBrush;
                                strokeBrush = BadStrokeBrush;
                            }
                        }
                        else if (SelectedDemoSetting is Nx1DemoSetting)
                        {
                            // Nx1 limits how far a pitch may rise above the base pitch. checked1
                            // records that the max pitch already set a colour, so the min pitch is
                            // not evaluated and cannot override it.
                            bool checked1 = false;
                            // Pitches at or below the base pitch are never flagged for Nx1.
                            if (pitchSection.MaxPitch > pitchSection.BasePitch)
                            {
                                int MaxOffset = pitchSection.MaxPitch - pitchSection.BasePitch;
                                if (MaxOffset > PitchUtility.Nx1PitchOffsetMaximum)
                                {
                                    playBrush = BadPlayBrush;
                                    strokeBrush = BadStrokeBrush;
                                    checked1 = true;
                                }
                                else if (MaxOffset > PitchUtility.Nx1PitchSuggestOffsetMaximum)
                                {
                                    playBrush = WarningPlayBrush;
                                    strokeBrush = WarningStrokeBrush;
                                    checked1 = true;
                                }
                            }
                            // The min pitch is only reached when the max pitch raised no flag.
                            // Since it is rarely above the base, this branch mostly matters when
                            // the whole range sits above the base pitch.
                            if (!checked1 && pitchSection.MinPitch > pitchSection.BasePitch)
                            {
                                int MinOffset = pitchSection.MinPitch - pitchSection.BasePitch;
                                if (MinOffset > PitchUtility.Nx1PitchOffsetMaximum)
                                {
                                    playBrush = BadPlayBrush;
                                    strokeBrush = BadStrokeBrush;
                                }
                                else if (MinOffset > PitchUtility.Nx1PitchSuggestOffsetMaximum)
                                {
                                    playBrush = WarningPlayBrush;
                                    strokeBrush = WarningStrokeBrush;
                                }
                            }
                        }
                        else
                        {
                            continue;
                        }

                        // The polygon's left edge is the Canvas.Left of the key rectangle whose
                        // Tag equals the section's min pitch. If no key matches, Min_PosX stays
                        // -1.
                        double Min_PosX = -1;
                        for (int i = 0; i < _pianoKeyRectangles.Count; i++)
                        {
                            Rectangle rect = _pianoKeyRectangles[i];
                            if (rect.Tag != null && Convert.ToInt32(rect.Tag) == pitchSection.MinPitch)
                            {
                                Min_PosX = Canvas.GetLeft(rect);
                                break;
                            }
                        }
                        string sourceFileName = System.IO.Path.GetFileName(pitchSection.SourceFile.FilePath);
                        // The polygon is tagged with its section. It is added to
                        // _pitchRangePolygons2 in the same order as _instrument.PitchSections,
                        // which ExecuteMouseDown and the selection code below rely on to map a
                        // polygon index back to a section.
                        Polygon rangePolygon = GeneratePitchRangePolygon(pitchSection.MinPitch, pitchSection.MaxPitch, sourceFileName, playBrush, strokeBrush);
                        rangePolygon.Tag = pitchSection;
                        // The gray background line spans the row, stopping 18 pixels short of
                        // _totalWidth. It sits 8 pixels below the row's top.
                        Line pitchRangeBackgroundLine = new Line() { X1 = 0, Y1 = 0, X2 = _totalWidth - 18, Y2 = 0, Stroke = Brushes.LightGray };
                        _pitchRangeBackgroundLines.Add(pitchRangeBackgroundLine);
                        Canvas.SetTop(pitchRangeBackgroundLine, topOffset + 8);
                        _pitchRangePolygons2.Add(rangePolygon);
                        Canvas.SetLeft(rangePolygon, Min_PosX);
                        Canvas.SetTop(rangePolygon, topOffset);
                        // Rows stack downward. The first polygon is at top 2 with its line at 10,
                        // the second at 22 with its line at 30, and so on.
                        topOffset += rowHeight;
                    }

                    // When a section is selected, guide lines and dots are drawn for the end or
                    // ends being dragged, as set by ExecuteMouseDown.
                    if (_selectedPitchSection != null)
                    {
                        // The section's index in PitchSections picks its polygon in
                        // _pitchRangePolygons2 because both lists were filled in the same order. A
                        // section no longer in the instrument gets no guides.
                        int index = _instrument.PitchSections.IndexOf(_selectedPitchSection);
                        if (index == -1)
                            return;
                        double posY = Canvas.GetTop(_pitchRangePolygons2[index]);
                        // _verticalOffset is subtracted so the line's lower end follows the row in
                        // the scrolled view.
                        posY -= _verticalOffset;
                        if (_dragPitchRangeStatus == DragPitchRange.Max)
                        {
                            double Max_PosX = PitchNumberToPosX(_selectedPitchSection.MaxPitch, PianoKeyPosition.Center);
                            // Guide x positions are the key centre shifted right by one pixel.
                            Max_PosX++;
                            bool IsBlackKey = PitchTable.IsBlackPianoKey(_selectedPitchSection.MaxPitch);
                            // The guide starts inside the key: for a black key at white - black +
                            // black / 2 above the origin, for a white key at (white - black) / 2.
                            // Example: white height 100 and black 60 give 70 for a black key and
                            // 20 for a white key.
                            double Margin_Top = _whiteKeySize.Height - _blackKeySize.Height + _blackKeySize.Height / 2;
                            if (!IsBlackKey)
                                Margin_Top = (_whiteKeySize.Height - _blackKeySize.Height) / 2;
                            double offsetY1 = -1 * Margin_Top;

                            Line pitchLine = GeneratePitchLine(Max_PosX, offsetY1, Max_PosX, posY);
                            _pitchRangeIndexLines.Add(pitchLine);

                            Ellipse pitchEllipse = GeneratePitchEllipse();
                            _pitchRangeIndexEllipses.Add(pitchEllipse);
                            // The dot is centred horizontally on the line and sits 6 pixels above
                            // the line's upper end.
                            Canvas.SetLeft(pitchEllipse, Max_PosX - pitchEllipse.Width / 2);
                            Canvas.SetTop(pitchEllipse, offsetY1 - 6);
                        }
                        else if (_dragPitchRangeStatus == DragPitchRange.Min)
                        {
                            double Min_PosX = PitchNumberToPosX(_selectedPitchSection.MinPitch, PianoKeyPosition.Center);
                            Min_PosX++;
                            bool IsBlackKey = PitchTable.IsBlackPianoKey(_selectedPitchSection.MinPitch);
                            double Margin_Top = _whiteKeySize.Height - _blackKeySize.Height + _blackKeySize.Height / 2;
                            if (!IsBlackKey)
                                Margin_Top = (_whiteKeySize.Height - _blackKeySize.Height) / 2;
                            double offsetY1 = -1 * Margin_Top;

                            Line pitchLine = GeneratePitchLine(Min_PosX, offsetY1, Min_PosX, posY);
                            _pitchRangeIndexLines.Add(pitchLine);

                            Ellipse pitchEllipse = GeneratePitchEllipse();
                            _pitchRangeIndexEllipses.Add(pitchEllipse);
                            Canvas.SetLeft(pitchEllipse, Min_PosX - pitchEllipse.Width / 2);
                            Canvas.SetTop(pitchEllipse, offsetY1 - 6);
                        }
                        else if (_dragPitchRangeStatus == DragPitchRange.Full)
                        {
                            // Full drag shows both ends, each with its own black/white margin
                            // because min and max can fall on different key colours.
                            double Min_PosX = PitchNumberToPosX(_selectedPitchSection.MinPitch, PianoKeyPosition.Center);
                            Min_PosX++;
                            double Max_PosX = PitchNumberToPosX(_selectedPitchSection.MaxPitch, PianoKeyPosition.Center);
                            Max_PosX++;

                            double Margin_Top1 = _whiteKeySize.Height - _blackKeySize.Height + _blackKeySize.Height / 2;
                            bool IsBlackKey1 = PitchTable.IsBlackPianoKey(_selectedPitchSection.MinPitch);
                            if (!IsBlackKey1)
                                Margin_Top1 = (_whiteKeySize.Height - _blackKeySize.Height) / 2;

                            double Margin_Top2 = _whiteKeySize.Height - _blackKeySize.Height + _blackKeySize.Height / 2;
                            bool IsBlackKey2 = PitchTable.IsBlackPianoKey(_selectedPitchSection.MaxPitch);
                            if (!IsBlackKey2)
                                Margin_Top2 = (_whiteKeySize.Height - _blackKeySize.Height) / 2;

                            double offsetY1 = -1 * Margin_Top1;
                            double offsetY2 = -1 * Margin_Top2;

                            Line pitchLine1 = GeneratePitchLine(Min_PosX, offsetY1, Min_PosX, posY);
                            _pitchRangeIndexLines.Add(pitchLine1);
                            Line pitchLine2 = GeneratePitchLine(Max_PosX, offsetY2, Max_PosX, posY);
                            _pitchRangeIndexLines.Add(pitchLine2);

                            Ellipse pitchEllipse1 = GeneratePitchEllipse();
                            _pitchRangeIndexEllipses.Add(pitchEllipse1);
                            Canvas.SetLeft(pitchEllipse1, Min_PosX - pitchEllipse1.Width / 2);
                            Canvas.SetTop(pitchEllipse1, offsetY1 - 6);
                            Ellipse pitchEllipse2 = GeneratePitchEllipse();
                            _pitchRangeIndexEllipses.Add(pitchEllipse2);
                            Canvas.SetLeft(pitchEllipse2, Max_PosX - pitchEllipse2.Width / 2);
                            Canvas.SetTop(pitchEllipse2, offsetY2 - 6);
                        }
                    }
                }
            }
            else
            {
                _totalHeight = _pitchInfoAreaHeight + _pianoHeight;
                RaisePropertyChanged("TotalHeight");
                RaisePropertyChanged("PitchRangeAreaHeight");
            }
        }

        /// <summary>
        /// Returns a downward-pointing triangle length wide and length tall, or null when length is
        /// not positive. Its points are centred on x = 0, so Canvas.Left places the tip and not the
        /// left edge. The "Min" Tag tells it apart from the Max and Base markers.
        /// </summary>
        private Polygon GenerateMinPitchPolygon(double length)
        {
            Polygon polygon = null;
            if (length > 0)
            {
                polygon = new Polygon();
                polygon.Fill = Brushes.LightBlue;
                polygon.Stroke = Brushes.Blue;
                polygon.StrokeThickness = 1;
                polygon.Tag = "Min";
                Point posA = new Point(0 - length / 2, 0);
                Point posB = new Point(length / 2, 0);
                Point posC = new Point(0, length);
                polygon.Points.Add(posA);
                polygon.Points.Add(posB);
                polygon.Points.Add(posC);
            }
            return polygon;
        }

        /// <summary>
        /// Same triangle as the Min marker, tagged "Max"; the shape and blue brushes are identical,
        /// so only the Tag and its position tell the two apart.
        /// </summary>
        private Polygon GenerateMaxPitchPolygon(double length)
        {
            Polygon polygon = null;
            if (length > 0)
            {
                polygon = new Polygon();
                polygon.Fill = Brushes.LightBlue;
                polygon.Stroke = Brushes.Blue;
                polygon.StrokeThickness = 1;
                polygon.Tag = "Max";
                Point posA = new Point(0 - length / 2, 0);
                Point posB = new Point(length / 2, 0);
                Point posC = new Point(0, length);
                polygon.Points.Add(posA);
                polygon.Points.Add(posB);
                polygon.Points.Add(posC);
            }
            return polygon;
        }

        /// <summary>
        /// Same triangle again, in pink and red, tagged "Base" to mark the section's base pitch.
        /// </summary>
        private Polygon GenerateBasePitchPolygon(double length)
        {
            Polygon polygon = null;
            if (length > 0)
            {
                polygon = new Polygon();
                polygon.Fill = Brushes.LightPink;
                polygon.Stroke = Brushes.Red;
                polygon.StrokeThickness = 1;
                polygon.Tag = "Base";
                Point posA = new Point(0 - length / 2, 0);
                Point posB = new Point(length / 2, 0);
                Point posC = new Point(0, length);
                polygon.Points.Add(posA);
                polygon.Points.Add(posB);
                polygon.Points.Add(posC);
            }
            return polygon;
        }

        /// <summary>
        /// The label is given the measured size of its text. This fixes its Width and Height before
        /// layout so callers can position it right away.
        /// </summary>
        private TextBlock GenerateMinPitchTextBlock()
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = "Min";
            textBlock.Foreground = Brushes.Blue;
            Size textSize = MeasureTextBlock(textBlock);
            textBlock.Height = textSize.Height;
            textBlock.Width = textSize.Width;
            return textBlock;
        }

        /// <summary>
        /// Blue "Max" label, sized to its measured text like the Min label.
        /// </summary>
        private TextBlock GenerateMaxPitchTextBlock()
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = "Max";
            textBlock.Foreground = Brushes.Blue;
            Size textSize = MeasureTextBlock(textBlock);
            textBlock.Height = textSize.Height;
            textBlock.Width = textSize.Width;
            return textBlock;
        }

        /// <summary>
        /// Red "Base" label, matching the Base triangle's colour.
        /// </summary>
        private TextBlock GenerateBasePitchTextBlock()
        {
            TextBlock textBlock = new TextBlock();
            textBlock.Text = "Base";
            textBlock.Foreground = Brushes.Red;
            Size textSize = MeasureTextBlock(textBlock);
            textBlock.Height = textSize.Height;
            textBlock.Width = textSize.Width;
            return textBlock;
        }

        /// <summary>
        /// Measures label text using the shared fontTypeface and the current UI culture. The result
        /// is null when fontSize is zero or negative. Callers read its Width and Height to centre
        /// labels.
        /// </summary>
        private FormattedText GetFormattedText(string text, double fontSize)
        {
            FormattedText formattedText = null;
            if (fontSize > 0)
            {
                formattedText = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, fontTypeface, fontSize, Brushes.Black);
            }
            return formattedText;
        }

        /// <summary>
        /// Removes every info label whose text contains both "(" and ")". The marker labels created
        /// here ("Min", "Max", "Base") never match.
        /// </summary>
        private void ClearDragPitchRangeString()
        {
            ArrayList indexes = new ArrayList();
            foreach (TextBlock textBlock in _pitchInfoTextBlocks)
            {
                if (textBlock.Text.Contains("(") && textBlock.Text.Contains(")"))
                {
                    indexes.Add(_pitchInfoTextBlocks.IndexOf(textBlock));
                }
            }
            // Indices are removed from highest to lowest. Removing a lower index first would shift
            // the later items, so the stored indices would then point at the wrong labels.
            indexes.Sort();
            indexes.Reverse();
            foreach (int index in indexes)
            {
                _pitchInfoTextBlocks.RemoveAt(index);
            }
            indexes.Clear();
            indexes = null;
        }

        /// <summary>
        /// Rebuilds the Min, Max and Base markers for whichever source is active. The priority is
        /// instrument, then percussion, then a standalone pitch section, then timbre. Only the
        /// instrument (with a selected section) and standalone pitch-section cases add shapes. The
        /// others leave the collections empty, but the change notifications are still raised.
        /// </summary>
        private void GeneratePitchMarkCanvas()
        {
            _pitchInfoPolygons.Clear();
            _pitchInfoTextBlocks.Clear();

            // Marker triangles are 8 pixels wide and tall.
            double length = 8;
            if (_instrument != null)
            {
                // For an instrument, markers appear only once ExecuteMouseDown has selected a
                // section.
                if (_selectedPitchSection != null)
                {
                    double min_Pos = PitchNumberToPosX(_selectedPitchSection.MinPitch, PianoKeyPosition.Center);
                    Polygon minPolygon = GenerateMinPitchPolygon(length);
                    TextBlock minTextBlock = GenerateMinPitchTextBlock();
                    // Each label's tooltip shows the pitch name looked up from its pitch number.
                    minTextBlock.ToolTip = PitchTable.GetPitchStringByIntFromExtendPitchTable(_selectedPitchSection.MinPitch);
                    FormattedText minText = GetFormattedText(minTextBlock.Text, minTextBlock.FontSize);

                    double max_Pos = PitchNumberToPosX(_selectedPitchSection.MaxPitch, PianoKeyPosition.Center);
                    Polygon maxPolygon = GenerateMaxPitchPolygon(length);
                    TextBlock maxTextBlock = GenerateMaxPitchTextBlock();
                    maxTextBlock.ToolTip = PitchTable.GetPitchStringByIntFromExtendPitchTable(_selectedPitchSection.MaxPitch);
                    FormattedText maxText = GetFormattedText(maxTextBlock.Text, maxTextBlock.FontSize);

                    double base_Pos = PitchNumberToPosX(_selectedPitchSection.BasePitch, PianoKeyPosition.Center);
                    Polygon basePolygon = GenerateBasePitchPolygon(length);
                    TextBlock baseTextBlock = GenerateBasePitchTextBlock();
                    baseTextBlock.ToolTip = PitchTable.GetPitchStringByIntFromExtendPitchTable(_selectedPitchSection.BasePitch);
                    FormattedText baseText = GetFormattedText(baseTextBlock.Text, baseTextBlock.FontSize);

                    _pitchInfoPolygons.Add(minPolygon);
                    _pitchInfoPolygons.Add(maxPolygon);
                    _pitchInfoPolygons.Add(basePolygon);
                    _pitchInfoTextBlocks.Add(minTextBlock);
                    _pitchInfoTextBlocks.Add(maxTextBlock);
                    _pitchInfoTextBlocks.Add(baseTextBlock);

                    // Triangles are centred on x = 0, so placing Canvas.Left at the key centre
                    // puts the tip over that key.
                    Canvas.SetLeft(minPolygon, min_Pos);
                    Canvas.SetLeft(maxPolygon, max_Pos);
                    Canvas.SetLeft(basePolygon, base_Pos);

                    // Each triangle's top is one pixel above the bottom of its label's text
                    // height, so the triangle hangs just under the word.
                    Canvas.SetTop(minPolygon, minText.Height - 1);
                    Canvas.SetTop(maxPolygon, maxText.Height - 1);
                    Canvas.SetTop(basePolygon, baseText.Height - 1);

                    // Each label is centred over its key by subtracting half its formatted text
                    // width. All labels sit 2 pixels above the canvas origin.
                    Canvas.SetLeft(minTextBlock, min_Pos - (minText.Width / 2));
                    Canvas.SetLeft(maxTextBlock, max_Pos - (maxText.Width / 2));
                    Canvas.SetLeft(baseTextBlock, base_Pos - (baseText.Width / 2));

                    Canvas.SetTop(minTextBlock, -2);
                    Canvas.SetTop(maxTextBlock, -2);
                    Canvas.SetTop(baseTextBlock, -2);
                }
            }
            else if (_percussion != null)
            {
                if (_percussion.ApplyTimbre != null)
                {

                }
            }
            else if (_pitchSection != null)
            {
                // Standalone pitch-section mode uses the same layout, but reads _pitchSection
                // directly and needs no selection.
                double min_Pos = PitchNumberToPosX(_pitchSection.MinPitch, PianoKeyPosition.Center);
                Polygon minPolygon = GenerateMinPitchPolygon(length);
                TextBlock minTextBlock = GenerateMinPitchTextBlock();
                minTextBlock.ToolTip = PitchTable.GetPitchStringByIntFromExtendPitchTable(_pitchSection.MinPitch);
                FormattedText minText = GetFormattedText(minTextBlock.Text, minTextBlock.FontSize);

                double max_Pos = PitchNumberToPosX(_pitchSection.MaxPitch, PianoKeyPosition.Center);
                Polygon maxPolygon = GenerateMaxPitchPolygon(length);
                TextBlock maxTextBlock = GenerateMaxPitchTextBlock();
                maxTextBlock.ToolTip = PitchTable.GetPitchStringByIntFromExtendPitchTable(_pitchSection.MaxPitch);
                FormattedText maxText = GetFormattedText(maxTextBlock.Text, maxTextBlock.FontSize);

                double base_Pos = PitchNumberToPosX(_pitchSection.BasePitch, PianoKeyPosition.Center);
                Polygon basePolygon = GenerateBasePitchPolygon(length);
                TextBlock baseTextBlock = GenerateBasePitchTextBlock();
                baseTextBlock.ToolTip = PitchTable.GetPitchStringByIntFromExtendPitchTable(_pitchSection.BasePitch);
                FormattedText baseText = GetFormattedText(baseTextBlock.Text, baseTextBlock.FontSize);

                _pitchInfoPolygons.Add(minPolygon);
                _pitchInfoPolygons.Add(maxPolygon);
                _pitchInfoPolygons.Add(basePolygon);
                _pitchInfoTextBlocks.Add(minTextBlock);
                _pitchInfoTextBlocks.Add(maxTextBlock);
                _pitchInfoTextBlocks.Add(baseTextBlock);

                // Here the left edge is also shifted by half of ActualWidth, which comes from
                // layout and not from the points set above.
                Canvas.SetLeft(minPolygon, min_Pos - minPolygon.ActualWidth / 2);
                Canvas.SetLeft(maxPolygon, max_Pos - maxPolygon.ActualWidth / 2);
                Canvas.SetLeft(basePolygon, base_Pos - basePolygon.ActualWidth / 2);

                Canvas.SetTop(minPolygon, minText.Height - 1);
                Canvas.SetTop(maxPolygon, maxText.Height - 1);
                Canvas.SetTop(basePolygon, baseText.Height - 1);

                Canvas.SetLeft(minTextBlock, min_Pos - (minText.Width / 2));
                Canvas.SetLeft(maxTextBlock, max_Pos - (maxText.Width / 2));
                Canvas.SetLeft(baseTextBlock, base_Pos - (baseText.Width / 2));

                Canvas.SetTop(minTextBlock, -2);
                Canvas.SetTop(maxTextBlock, -2);
                Canvas.SetTop(baseTextBlock, -2);
            }
            else if (_timbre != null)
            {
            }
            // Notifications are raised in every branch so the view refreshes even when the
            // collections were only cleared.
            RaisePropertyChanged("PitchInfoPolygons");
            RaisePropertyChanged("PitchInfoTextBlocks");
        }

        /// <summary>
        /// Marks come first, then range rows. The range rows read _selectedPitchSection and the key
        /// rectangles, and key status is refreshed last.
        /// </summary>
        void GeneratePianoPitchEditorContent()
        {
            GeneratePitchMarkCanvas();
            GeneratePitchRangePolygons2();
            RefreshPianoKeyStatus();
        }

        #region Pitch Editor
        /// <summary>
        /// Returns the pitch stored in the last key rectangle's Tag, or 0 when there are no keys or
        /// that Tag is null. The cast unboxes, so Tag must hold an int.
        /// </summary>
        private int GetMaxPitch()
        {
            int num = 0;
            if (_pianoKeyRectangles != null && _pianoKeyRectangles.Count > 0)
            {
                Rectangle rect = _pianoKeyRectangles[_pianoKeyRectangles.Count - 1];
                if (rect.Tag != null)
                {
                    num = (int)rect.Tag;
                }
            }
            return num;
        }

        /// <summary>
        /// Returns the pitch in the first key rectangle's Tag, with the same zero fallback and
        /// int-Tag requirement as GetMaxPitch.
        /// </summary>
        private int GetMinPitch()
        {
            int num = 0;
            if (_pianoKeyRectangles != null && _pianoKeyRectangles.Count > 0)
            {
                Rectangle rect = _pianoKeyRectangles[0];
                if (rect.Tag != null)
                {
                    num = (int)rect.Tag;
                }
            }
            return num;
        }

        /// <summary>
        /// On a left press, selects the range row under the pointer and decides which end to drag.
        /// Other buttons are ignored, and nothing happens without an instrument.
        /// </summary>
        private void ExecuteMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (_instrument == null)
                    return;
                // The NY5 Lite configuration with ToneSubpatchMaximum 4 allows no range editing,
                // matching the green-only rows drawn for it.
                Ny5PlusDemoSetting ny5 = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                if (ny5 != null)
                {
                    bool pass = false;
                    if (ny5.Type == ProjectType.Lite && ny5.ToneSubpatchMaximum == 4)
                    {
                        pass = true;
                    }
                    if (pass)
                        return;
                }

                UserControl uc = e.Source as UserControl;
                Point pos = e.GetPosition(uc);
                Polygon selectedRangePolygon = null;
                // Rows are scanned from last to first, so where areas overlap, the later row wins.
                // Each hit box reaches 7 pixels left of the polygon so a click just before the min
                // end still counts.
                for (int i = _pitchRangePolygons2.Count - 1; i >= 0; i--)
                {
                    Polygon rangePolygon = _pitchRangePolygons2[i];
                    double lx = Canvas.GetLeft(rangePolygon);
                    double ly = Canvas.GetTop(rangePolygon);
                    if (lx - 7 <= pos.X && pos.X <= lx + (rangePolygon.ActualWidth) && ly <= pos.Y && pos.Y <= ly + (rangePolygon.ActualHeight))
                    {
                        selectedRangePolygon = rangePolygon;
                        break;
                    }
                }
                // A click outside every row clears the selection, the drag mode and the selected
                // pitch.
                if (selectedRangePolygon == null)
                {
                    _selectedPitchSection = null;
                    _selectedPitchRangePolygon = null;
                    _dragPitchRangeStatus = DragPitchRange.None;
                    _selectedPitch = 0;
                    return;
                }

                // The mouse is captured only after a hit, so move and release events keep reaching
                // this control while dragging.
                uc.CaptureMouse();
                int selectedPitchSectionIndex = _pitchRangePolygons2.IndexOf(selectedRangePolygon);
                if (selectedPitchSectionIndex != -1)
                {
                    // The polygon's index maps to the section at the same index because
                    // GeneratePitchRangePolygons2 fills both in order.
                    _selectedPitchSection = _instrument.PitchSections[selectedPitchSectionIndex];
                    _selectedPitchRangePolygon = selectedRangePolygon;
                }
                else
                {
                    _selectedPitchSection = null;
                    _selectedPitchRangePolygon = null;
                    _dragPitchRangeStatus = DragPitchRange.None;
                    _selectedPitch = 0;
                    return;
                }

                double lx2 = Canvas.GetLeft(_selectedPitchRangePolygon);
                double x = pos.X;
                if (lx2 - 7 <= x && x <= lx2 + (selectedRangePolygon.ActualWidth))
                {
                    // The widened span (7 + width) is split into thirds. Example: left 100 and
                    // width 113 give a span of 120 starting at 93, mid 153 and band 20. x < 133
                    // drags Min, x > 173 drags Max, and anything between moves the Full range.
                    double mid = lx2 - 7 + (7 + selectedRangePolygon.ActualWidth) / 2;
                    double band = (7 + selectedRangePolygon.ActualWidth) / 6;
                    if (pos.X < mid - band)
                    {
                        _dragPitchRangeStatus = DragPitchRange.Min;
                    }
                    else if (pos.X > mid + band)
                    {
                        _dragPitchRangeStatus = DragPitchRange.Max;
                    }
                    else
                    {
                        _dragPitchRangeStatus = DragPitchRange.Full;
                    }
                    _selectedPitchRangePolygon = selectedRangePolygon;
                }
                else
                {
                    _dragPitchRangeStatus = DragPitchRange.None;
                }

                // The pitch under the pointer is remembered, and the markers are rebuilt for the
                // newly selected section.
                _selectedPitch = PosXToPitchNumber(pos.X);
                GeneratePitchMarkCanvas();

                // The selected section's source audio file is reported so other views can update
                // their wave info.
                if (_selectedPitchSection != null && _selectedPitchSection.SourceFile != null)
                {
                    _communicatingService.ReportWavInfoChanged(_selectedPitchSection.SourceFile);
                }
            }
        }
        #endregion
    }
}
