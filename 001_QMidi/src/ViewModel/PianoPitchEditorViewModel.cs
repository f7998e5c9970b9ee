/*
 * Converts between pitch numbers and x positions on a canvas of piano-key rectangles, whose Tag
 * holds each key's pitch, and uses that mapping to colour keys and draw pitch-range markers.
 * RefreshPianoKeyStatus picks one colouring rule from whichever edited object is set. For an
 * instrument, it reads pitch ranges back out of the range polygons through PosXToPitchNumber.
 * GeneratePitchRangePolygon builds those polygons from key edges, and GetPitchRangePolygonBrush
 * colours them by chip-specific pitch limits. The coordinate methods assume the key rectangles
 * already exist with Canvas.Left set.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using NAudio.Wave;
using Q_Midi.Converters;
using Q_Midi.Model;
using Q_Midi.Service;
using Q_Midi.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Linq;

namespace Q_Midi.ViewModel
{
    public partial class PianoPitchEditorViewModel : ViewModelBase
    {
        #region preivate / public member variable
        ///////////////////////////////////////////////////////////
        // private member variable 
        SynchronizationContext _synchronizationContext;
        /// <summary>
        /// Supplies the current demo setting, which PosXToPitchNumber reads to pick the Lite pitch
        /// limits for NY5Plus projects.
        /// </summary>
        private QMidiProjectService _projectService;
        private DialogService _dialogService;
        private CommunicatingService _communicatingService;

        /// <summary>
        /// Edited context objects. RefreshPianoKeyStatus tests them in the order percussion list,
        /// instrument, percussion, pitch section, timbre, and only the first non-null one decides
        /// how keys are coloured.
        /// </summary>
        List<Percussion> _percussions = null;
        Instrument _instrument = null;
        Percussion _percussion = null;
        PitchSection _pitchSection = null;
        Timbre _timbre = null;

        /// <summary>
        /// Output device that PlaySound initialises with a new provider on each call, so it has to
        /// be assigned before PlaySound runs.
        /// </summary>
        WaveOut _voiceOutputDevice = null;
        AdsrWaveProvider _adsrWaveProvider = null;

        /// <summary>
        /// Exact key sizes. Key colouring treats a rectangle as white only when both its width and
        /// height equal _whiteKeySize, and treats any other size as black.
        /// </summary>
        Size _whiteKeySize;
        Size _blackKeySize;

        /// <summary>
        /// Key rectangles on the piano canvas. Each Tag carries the key's pitch as an int, and
        /// Canvas.Left plus Width give its horizontal extent; every pitch/position conversion here
        /// scans this list linearly.
        /// </summary>
        private ObservableCollection<Rectangle> _pianoKeyRectangles;
        ObservableCollection<TextBlock> _pianoKeyPitchTexts;

        Rectangle _pressedPianoKeyRectangle = null;

        Canvas _pitchMarkCanvas = null;
        ObservableCollection<Line> _pitchRangeLines;
        ObservableCollection<Polygon> _pitchRangePolygons;

        Polygon _selectedPitchRangePolygon = null;
        PitchSection _selectedPitchSection = null;

        int _selectedPitch = -1;

        DragPitchRange _dragPitchRangeStatus = DragPitchRange.None;
        DragPitchInfo _dragPitchInfo = DragPitchInfo.None;


        bool _showPitchRange = true;
        object _selectedItem;

        bool _displayPitchSectionName = false;
        double _pitchSectionNameCoordinateLeft = -1;
        double _pitchSectionNameCoordinateTop = -1;

        double _horizontalOffset = 0;
        double _verticalOffset = 0;
        #endregion

        #region public RelayCommand
        // mouse down/move/up
        private RelayCommand<MouseButtonEventArgs> _mouseDown;
        private RelayCommand<MouseEventArgs> _mouseMove;
        private RelayCommand<MouseButtonEventArgs> _mouseUp;

        // pitch range mouse down/move/up
        private RelayCommand<MouseButtonEventArgs> _pitchRangeMouseDown;
        private RelayCommand<MouseEventArgs> _pitchRangeMouseMove;
        private RelayCommand<MouseButtonEventArgs> _pitchRangeMouseUp;

        // pitch info mouse down/move/up
        private RelayCommand<MouseButtonEventArgs> _pitchInfoMouseDown;
        private RelayCommand<MouseEventArgs> _pitchInfoMouseMove;
        private RelayCommand<MouseButtonEventArgs> _pitchInfoMouseUp;

        // pitch range area size changed
        private RelayCommand<SizeChangedEventArgs> _patchRangeAreaSizeChanged;
        public RelayCommand<ScrollChangedEventArgs> _patchRangeAreaScrollChanged;


        // pitch range tab page scroll changed
        // It has no special meaning, it is just a command to synchronizes pitchRangeAreaScrollViewer's ScorllChanged event to the use of DataBinding, it is very useful.
        // Scenario: 我在PianoKeyTabPage中滚动时，通过PitchRangePitchRangeAreaTabPage的ScrollView去监听是很困难的，但如果我通过PianoKeyTabPage的ScrollView去监听就很容易了，
        //           而且当PianoKeyTabPage中ScrollView动了之后同步动PitchRangePitchRangeAreaTabPage中的ScrollView也是很容易完成的。
        private RelayCommand<ScrollChangedEventArgs> _pianoTabPageScrollChanged;

        private RelayCommand<RequestBringIntoViewEventArgs> _requestBringIntoView;
        private RelayCommand _addSubpatch;
        private RelayCommand _removeSubpatch;

        private RelayCommand _autoPitchRange;
        #endregion

        #region Play sound
        private MediaPlayer _pianoKeyPlayer;
        WaveOutEvent _waveOutEvent = null;
        #endregion

        #region Play Sound
        /// <summary>
        /// Plays wavData once as mono audio at sampleRate through _voiceOutputDevice at half
        /// volume. StopPlaySound is called first, and again if setup or playback throws; the
        /// exception is caught here and is not passed to the caller.
        /// </summary>
        private void PlaySound(List<int> wavData, int sampleRate)
        {
            StopPlaySound();
            try
            {
                SinglePlayWaveProvider waveProvider = new SinglePlayWaveProvider(wavData);
                // One channel, so wavData is read as a single mono stream at sampleRate samples
                // per second.
                waveProvider.SetWaveFormat(sampleRate, 1);
                _voiceOutputDevice.Init(waveProvider);
                _voiceOutputDevice.Volume = 0.5f;
                _voiceOutputDevice.Play();
            }
            catch (Exception ex)
            {
                string errMessage = ex.Message;
                StopPlaySound();
            }
        }

        private void StopPlaySound()
        {
        }
        #endregion

        #region Pitch Number <-> Render Coordinate
        /// <summary>
        /// Returns the left or right edge x of the first key whose Tag equals pitchNumber, found by
        /// a linear scan; if no key has that pitch, the result is 0.
        /// </summary>
        private double PitchNumberToPosX(int pitchNumber, bool isLeft)
        {
            double coordinate = 0;
            foreach (Rectangle react in _pianoKeyRectangles)
            {
                if (react.Tag != null)
                {
                    if (Convert.ToInt32(react.Tag) == pitchNumber)
                    {
                        if (isLeft)
                        {
                            coordinate = Canvas.GetLeft(react);
                            break;
                        }
                        else
                        {
                            coordinate = Canvas.GetLeft(react) + react.Width;
                            break;
                        }
                    }
                }
            }
            return coordinate;
        }

        /// <summary>
        /// Same lookup with a three-way choice: Left gives Canvas.Left, Right adds Width, and
        /// Center adds half the Width. A key at 100 with width 20 gives 100, 120 or 110. An unknown
        /// pitch, or a PianoKeyPosition outside these three, yields 0.
        /// </summary>
        private double PitchNumberToPosX(int pitchNumber, PianoKeyPosition type)
        {
            double coordinate = 0;
            foreach (Rectangle react in _pianoKeyRectangles)
            {
                if (react.Tag != null)
                {
                    if (Convert.ToInt32(react.Tag) == pitchNumber)
                    {
                        double left = Canvas.GetLeft(react);
                        if (type == PianoKeyPosition.Left)
                        {
                            coordinate = left;
                            break;
                        }
                        else if (type == PianoKeyPosition.Right)
                        {
                            coordinate = left + react.Width;
                            break;
                        }
                        else if (type == PianoKeyPosition.Center)
                        {
                            coordinate = left + react.Width / 2;
                            break;
                        }
                    }
                }
            }
            return coordinate;
        }

        /// <summary>
        /// Converts a canvas x to the pitch under it. Limits start from the chip family's supported
        /// range, but whenever keys exist they are replaced by the Tags of the first and the
        /// second-to-last key, so the drawn keyboard decides the clamping. Points between the two
        /// ends are hit-tested against the key rectangles.
        /// </summary>
        private int PosXToPitchNumber(double posX)
        {
            int minPitch = PitchUtility.SupportedMinPitchNumber;
            int minToningPitch = PitchUtility.SupportedMinPitchNumber;
            int maxToningPitch = PitchUtility.SupportedMaxPitchNumber;
            // NX1 and NY5Plus Lite have their own supported pitch ranges; other series, and
            // NY5Plus projects that are not Lite, keep the general range.
            if (_icSeries == IcSeries.NX1)
            {
                minPitch = PitchUtility.Nx1SupportedMinPitchNumber;
                minToningPitch = PitchUtility.Nx1SupportedMinPitchNumber;
                maxToningPitch = PitchUtility.Nx1SupportedMaxPitchNumber;
            }
            else if (_icSeries == IcSeries.NY5Plus)
            {
                var projectSetting = _projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting;
                if (projectSetting.Type == ProjectType.Lite)
                {
                    minPitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    minToningPitch = PitchUtility.Ny5PlusToneSupportedMinPitchNumber;
                    maxToningPitch = PitchUtility.Ny5PlusToneSupportedMaxPitchNumber;
                }
            }

            // 获选取最小/最大琴键的 PosX
            // 最小发音音高放置于 _pianoKeyRectangles[0]，最大发声音高放置于 _pianoKeyRectangles[_pianoKeyRectangles.Count -2] 而非 _pianoKeyRectangles[_pianoKeyRectangles.Count -1]
            double minPosX = 0;
            double maxPosX = 0;
            // With no keys, both bounds stay 0, so every posX clamps to one of the chip-table
            // limits: 0 or below gives the minimum, anything above gives the maximum.
            if (_pianoKeyRectangles.Count > 0)
            {
                var minRect = _pianoKeyRectangles[0];
                minPosX = Canvas.GetLeft(minRect);
                if (minRect.Tag != null && minRect.Tag is int)
                {
                    minToningPitch = (int)minRect.Tag;
                    minPitch = (int)minRect.Tag;
                }

                var maxRect = _pianoKeyRectangles[_pianoKeyRectangles.Count - 2];
                int tag = (int)maxRect.Tag;
                maxPosX = Canvas.GetLeft(maxRect) + maxRect.Width;
                if (maxRect.Tag != null && maxRect.Tag is int)
                {
                    maxToningPitch = (int)maxRect.Tag;
                }
            }

            // Stays at the lowest pitch if posX falls between the bounds but hits no key
            // rectangle.
            int pitchNumber = minPitch;
            // With the first key at x 0 and the last sounding key ending at 700, posX -5 gives the
            // lowest pitch and posX 700 the highest. The right bound is inclusive here, while key
            // hit-tests below use half-open [left, right).
            if (posX <= minPosX)  // 小于最小音高，pitchNumber -> 最小值  
            {
                pitchNumber = minToningPitch;
            }
            else if (posX >= maxPosX) // 大于最大音高，pitchNumber -> 最大值
            {
                pitchNumber = maxToningPitch;
            }
            else
            {
                // Black keys are tested first, so where a black key rectangle overlaps a white
                // one, the point resolves to the black key.
                bool findBlackKey = false;
                // 检测 黑色键上[x,x+width]
                foreach (Rectangle rect in _pianoKeyRectangles)
                {
                    if (rect.Tag != null && rect.Tag is int)
                    {
                        int tag = (int)rect.Tag;
                        if (PitchTable.IsBlackPianoKey(tag))
                        {
                            var left = Canvas.GetLeft(rect);
                            var right = left + rect.Width;
                            if (left <= posX && posX < right)
                            {
                                pitchNumber = tag;
                                findBlackKey = true;
                                break;
                            }
                        }
                    }
                }

                // White keys are tested only when no black key contains posX, using the same
                // half-open test, so an edge shared by two keys belongs to the key on its right.
                if (!findBlackKey)
                {
                    // 检测 白色键上的[x,x+width]
                    foreach (Rectangle rect in _pianoKeyRectangles)
                    {
                        if (rect.Tag != null && rect.Tag is int)
                        {
                            int tag = (int)rect.Tag;
                            if (!PitchTable.IsBlackPianoKey(tag))
                            {
                                var left = Canvas.GetLeft(rect);
                                var right = left + rect.Width;
                                if (left <= posX && posX < right)
                                {
                                    pitchNumber = tag;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return pitchNumber;
        }

        #endregion

        #region IsWhiteKey & IsBlackKey  
        /// <summary>
        /// Looks up the key's note name and treats any name longer than two characters as a black
        /// key, so it depends on the table writing natural notes in at most two characters.
        /// </summary>
        private bool IsWhiteKey(int pitchNumber)
        {
            bool result = true;
            string noteString = PitchTable.GetPitchStringByIntFromExtendPitchTable(pitchNumber);
            if (noteString.Length > 2)
            {
                result = false;
            }
            return result;
        }

        #endregion

        #region RefreshPianoKeyStatus
        /// <summary>
        /// Recolours every key for the current context, then raises PropertyChanged for
        /// PianoKeyRectangles so bound views redraw. Enabled keys get the released white or black
        /// brush and out-of-range keys get the disabled brush; with an instrument, keys covered by
        /// more than one range get the overlap brush.
        /// </summary>
        private void RefreshPianoKeyStatus()
        {
            if (_percussions != null)
            {
                // Percussion list: the pitch is used directly as an index into _percussions, so
                // only pitches 0 to Count-1 can be enabled; with 40 entries, pitch 40 and above
                // are greyed. Each Tag is unboxed straight to int, so every key must carry one.
                for (int i = 0; i < _pianoKeyRectangles.Count; i++)
                {
                    var pianoKey = _pianoKeyRectangles[i];
                    int pitch = (int)pianoKey.Tag;
                    if (pitch >= _percussions.Count)
                    {
                        pianoKey.Fill = _disablePianoKeyBrush;
                    }
                    else
                    {
                        Percussion p = _percussions[pitch];
                        // 鼓组/件不包含音色，或其ApplyTimbre为空的时候，所有键盘需要设置为灰色
                        if (p.Timbres.Count == 0 || p.ApplyTimbre == null)
                        {
                            pianoKey.Fill = _disablePianoKeyBrush;
                        }
                        else
                        {
                            if (pianoKey.Width == _whiteKeySize.Width && pianoKey.Height == _whiteKeySize.Height)
                            {
                                pianoKey.Fill = _releasedWhitePianoKeyBrush;
                            }
                            else
                            {
                                pianoKey.Fill = _releaseBlackPianoKeyBrush;
                            }
                        }
                    }
                }
                RaisePropertyChanged("PianoKeyRectangles");
            }
            else if (_instrument != null)
            {
                // Instrument: one pitch range is read back from each range polygon on the canvas
                // rather than from the instrument's sections, so the colouring follows what is
                // currently drawn.
                List<Range> ranges = new List<Range>();

                // 收集所用 pitchRangePolygon 的区间
                foreach (var polygon in _pitchRangePolygons2)
                {
                    // The polygon's inner bar runs from Points[2].X to Points[4].X, 7 px in from
                    // each end. For a polygon at Canvas.Left 100 with width 60 over three 20 px
                    // keys, start is 107 and end is 153, tested at 152, so the range runs from the
                    // first key's pitch to the third's. With fewer than five points, start and end
                    // coincide.
                    double renderPosX = Canvas.GetLeft(polygon);
                    double posXStart = renderPosX + polygon.Points[2].X;
                    double posXEnd = renderPosX + polygon.Points[2].X;
                    if (polygon.Points.Count >= 5)
                    {
                        posXEnd = renderPosX + polygon.Points[4].X;
                    }

                    int rangeStart = PosXToPitchNumber(posXStart);
                    int rangeEnd = PosXToPitchNumber(posXEnd - 1);
                    Range r = new Range(rangeStart, rangeEnd);
                    ranges.Add(r);
                }

                foreach (var pianoKey in _pianoKeyRectangles)
                {
                    if (pianoKey.Tag != null)
                    {
                        int pitch = Convert.ToInt32(pianoKey.Tag);
                        // 首先匹配boundary pitch range 区间
                        bool isMatch = false;
                        // A key is enabled if it lies in any range, inclusive at both ends, or
                        // equals the base pitch of any of the instrument's pitch sections. Keys
                        // matched only by base pitch lie in no range, so they get the normal
                        // released colour.
                        foreach (Range r in ranges)
                        {
                            if (r.Start <= pitch && pitch <= r.End)
                            {
                                isMatch = true;
                                break;
                            }
                        }

                        // 区间未匹配，匹配 base pitch
                        if (!isMatch)
                        {
                            foreach (var ps in _instrument.PitchSections)
                            {
                                if (pitch == ps.BasePitch)
                                {
                                    isMatch = true;
                                    break;
                                }
                            }
                        }

                        //未匹配到 pitch range， 设置为灰色
                        if (!isMatch)
                        {
                            pianoKey.Fill = _disablePianoKeyBrush;
                        }
                        else
                        {
                            //设置键位基础颜色
                            int c = 0;
                            foreach (var r in ranges)
                            {
                                if (r.Start <= pitch && pitch <= r.End)
                                {
                                    c++;
                                }
                            }

                            // Counting every range that contains the key flags overlaps. With
                            // ranges [60,64] and [62,67], pitches 62 to 64 count 2 and get the
                            // overlap brush, while 60, 61 and 65 to 67 keep their normal colour.
                            if (c > 1) // 有重叠
                            {
                                pianoKey.Fill = _overlapPianoBrush;
                            }
                            else
                            {
                                if (pianoKey.Width == _whiteKeySize.Width && pianoKey.Height == _whiteKeySize.Height)
                                {
                                    pianoKey.Fill = _releasedWhitePianoKeyBrush;
                                }
                                else
                                {
                                    pianoKey.Fill = _releaseBlackPianoKeyBrush;
                                }
                            }
                        }
                    }
                }
                RaisePropertyChanged("PianoKeyRectangles");
            }
            else if (_percussion != null)
            {
                // A single percussion disables every key, as does a timbre or no context at all in
                // the branches below.
                foreach (var pianoKey in _pianoKeyRectangles)
                {
                    pianoKey.Fill = _disablePianoKeyBrush;
                }
                RaisePropertyChanged("PianoKeyRectangles");
            }
            else if (_pitchSection != null)
            {
                // Pitch section: keys from MinPitch to MaxPitch inclusive keep their normal
                // colour, plus the BasePitch even when it lies outside that span. With 48..60 and
                // base 72, only 48 to 60 and 72 are enabled.
                foreach (var pianoKey in _pianoKeyRectangles)
                {
                    if (pianoKey.Tag != null)
                    {
                        int pitch = Convert.ToInt32(pianoKey.Tag);

                        bool pitchRangeMatch = false;
                        //设置颜色
                        if (_pitchSection.MinPitch <= pitch && pitch <= _pitchSection.MaxPitch)
                        {
                            pitchRangeMatch = true;
                        }

                        if (!pitchRangeMatch && pitch == _pitchSection.BasePitch)
                        {
                            pitchRangeMatch = true;
                        }

                        if (!pitchRangeMatch)
                        {
                            pianoKey.Fill = _disablePianoKeyBrush;
                        }
                        else
                        {
                            if (pianoKey.Width == _whiteKeySize.Width && pianoKey.Height == _whiteKeySize.Height)
                            {
                                pianoKey.Fill = _releasedWhitePianoKeyBrush;
                            }
                            else
                            {
                                pianoKey.Fill = _releaseBlackPianoKeyBrush;
                            }
                        }
                    }
                }
                RaisePropertyChanged("PianoKeyRectangles");
            }
            else if (_timbre != null)
            {
                foreach (var pianoKey in _pianoKeyRectangles)
                {
                    pianoKey.Fill = _disablePianoKeyBrush;
                }
                RaisePropertyChanged("PianoKeyRectangles");
            }
            else
            {
                foreach (var pianoKey in _pianoKeyRectangles)
                {
                    pianoKey.Fill = _disablePianoKeyBrush;
                }
                RaisePropertyChanged("PianoKeyRectangles");
            }
        }
        #endregion

        #region Generate PitchLine / PitchEllipse / PitchRangePolygon
        /// <summary>
        /// Builds an orange dashed marker line, 6 units drawn and 2 gap at thickness 1, between the
        /// given canvas coordinates.
        /// </summary>
        private Line GeneratePitchLine(double x1, double y1, double x2, double y2)
        {
            Line pitchLine = new Line()
            {
                Stroke = Brushes.Orange,
                StrokeDashArray = new DoubleCollection() { 6, 2 },
                StrokeThickness = 1,
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2
            };
            return pitchLine;
        }

        /// <summary>
        /// Builds a 9 by 9 orange dot; placing it on a canvas is left to the caller.
        /// </summary>
        private Ellipse GeneratePitchEllipse()
        {
            var ellipse = new Ellipse()
            {
                Fill = Brushes.Orange,
                Stroke = Brushes.Orange,
                StrokeThickness = 1,
                Width = 9,
                Height = 9
            };
            return ellipse;
        }

        /// <summary>
        /// Chooses fill and border brushes for a pitch range from the chip family in settings:
        /// light green with a green border within limits, orange with orange-red as a warning, and
        /// light grey with grey when the range exceeds what the chip supports. Each branch returns
        /// at its first failing check, and any setting type not matched here keeps the green
        /// defaults.
        /// </summary>
        private void GetPitchRangePolygonBrush(int maxPitch, int minPitch, int basePitch, int sampleRate, SynthesizeMode mode, Range loopRange,
                                               IDemoSetting settings, out System.Windows.Media.Brush polygonBrush, out System.Windows.Media.Brush polygonBorderBrush)
        {
            polygonBrush = Brushes.LightGreen;
            polygonBorderBrush = Brushes.Green;

            var errorBrush = Brushes.OrangeRed;
            var waringBrush = Brushes.Orange;
            var errorBrushForMeasureUnit = Brushes.Gray;
            var waringBrushForMeasureUnit = Brushes.LightGray;

            // NY5Plus: the max pitch and then the min pitch are each checked against the base
            // pitch, sample rate, synthesize mode and loop range; either failing greys the range,
            // with no warning level.
            if (settings is Ny5PlusDemoSetting)
            {
                Range validateRangeMax = null;
                if (!PitchUtility.Ny5PlusValidPitchRange(maxPitch, basePitch, sampleRate, mode, loopRange, out validateRangeMax))
                {
                    polygonBrush = waringBrushForMeasureUnit;
                    polygonBorderBrush = errorBrushForMeasureUnit;
                    return;
                }
                if (!PitchUtility.Ny5PlusValidPitchRange(minPitch, basePitch, sampleRate, mode, loopRange))
                {
                    polygonBrush = waringBrushForMeasureUnit;
                    polygonBorderBrush = errorBrushForMeasureUnit;
                    return;
                }
            }
            else if (settings is Ny6DemoSetting ny6Setting)
            {
                var phValue = PitchUtility.GetPhValue(maxPitch, basePitch, sampleRate, (int)ny6Setting.SystemClock, IcSeries.NY6);
                if (phValue > PitchUtility.Ny6SupportedMaxPhValue)
                {
                    polygonBrush = waringBrushForMeasureUnit;
                    polygonBorderBrush = errorBrushForMeasureUnit;
                    return;
                }
            }
            else if (settings is Ny7aDemoSetting || settings is Ny7bcDemoSetting)
            {
                double sysClk = 0;
                if (settings is Ny7aDemoSetting)
                {
                    sysClk = ((Ny7aDemoSetting)settings).SystemClock;
                }
                else if (settings is Ny7bcDemoSetting)
                {
                    sysClk = ((Ny7bcDemoSetting)settings).SystemClock;
                }

                var phValue = PitchUtility.GetPhValue(maxPitch, basePitch, sampleRate, (int)sysClk, IcSeries.NY7);
                // NY7 安全 PITCH 区间 , 以内
                if (PitchUtility.Ny7SafeMaxPhValue < phValue && phValue <= PitchUtility.Ny7SupportedMaxPhValue)
                {
                    polygonBrush = waringBrush;
                    polygonBorderBrush = errorBrush;
                    return;
                }
                // NY7 不支持区间
                else if (phValue > PitchUtility.Ny7SupportedMaxPhValue)
                {
                    polygonBrush = waringBrushForMeasureUnit;
                    polygonBorderBrush = errorBrushForMeasureUnit;
                    return;
                }
            }
            else if (settings is Nx1DemoSetting)
            {
                // NX1: limits apply to how far a pitch lies above the base pitch, and pitches at
                // or below the base never change the colour. An offset above Nx1PitchOffsetMaximum
                // greys the range; one above Nx1PitchSuggestOffsetMaximum only warns.
                bool statusConfirmed = false;
                if (maxPitch > basePitch)
                {
                    int offest = maxPitch - basePitch;
                    if (offest > PitchUtility.Nx1PitchOffsetMaximum)
                    {
                        polygonBrush = waringBrushForMeasureUnit;
                        polygonBorderBrush = errorBrushForMeasureUnit;
                        statusConfirmed = true;
                    }
                    else if (offest > PitchUtility.Nx1PitchSuggestOffsetMaximum)
                    {
                        polygonBrush = waringBrush;
                        polygonBorderBrush = errorBrush;
                        statusConfirmed = true;
                    }
                }
                // The min pitch is checked only when the max pitch set no colour, so a grey or
                // warning result from the max pitch is never replaced by the min pitch's result.
                if (!statusConfirmed)
                {
                    if (minPitch > basePitch)
                    {
                        int offest = minPitch - basePitch;
                        if (offest > PitchUtility.Nx1PitchOffsetMaximum)
                        {
                            polygonBrush = waringBrushForMeasureUnit;
                            polygonBorderBrush = errorBrushForMeasureUnit;
                        }
                        else if (offest > PitchUtility.Nx1PitchSuggestOffsetMaximum)
                        {
                            polygonBrush = waringBrush;
                            polygonBorderBrush = errorBrush;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a range marker spanning from the left edge of the key whose Tag is minPitch to
        /// the right edge of the key whose Tag is maxPitch, with fileName as its tooltip. Its
        /// points are local, starting at x 0, so the caller must position it on the canvas;
        /// RefreshPianoKeyStatus later reads Points[2] and Points[4] back to recover the range.
        /// </summary>
        private Polygon GeneratePitchRangePolygon(int minPitch, int maxPitch, string fileName, Brush fill, Brush border)
        {
            Polygon pitchRangePolygon = null;

            double posXStart = -1;
            double posXEnd = -1;

            for (int i = 0; i < _pianoKeyRectangles.Count; i++)
            {
                var rect = _pianoKeyRectangles[i];
                if (rect.Tag != null)
                {
                    if (Convert.ToInt32(rect.Tag) == minPitch)
                    {
                        posXStart = Canvas.GetLeft(rect);
                        break;
                    }
                }
            }

            // The max key is searched from the end, so if two rectangles share a tag the later
            // one's right edge is used, while the min key uses the earliest match.
            for (int i = _pianoKeyRectangles.Count - 1; i >= 0; i--)
            {
                var rect = _pianoKeyRectangles[i];
                if (rect.Tag != null)
                {
                    if (Convert.ToInt32(rect.Tag) == maxPitch)
                    {
                        posXEnd = Canvas.GetLeft(rect) + rect.Width;
                        break;
                    }
                }
            }

            // With minPitch's key starting at 100 and maxPitch's key ending at 160, width is 60.
            double width = posXEnd - posXStart;

            // All 16 points stay within x 0..width and y 0..16. Points[2] and Points[4] sit at x 7
            // and width-7, the inner ends of a bar whose top is at y 6 and bottom at y 10; for
            // width 60 the bar spans x 7 to 53.
            Point p0 = new Point(0, 0);
            Point p1 = new Point(0, 8);
            Point p2 = new Point(7, p0.Y);
            Point p3 = new Point(p2.X, 6);
            Point p4 = new Point(width - p2.X, p3.Y);
            Point p5 = new Point(p4.X, 0);
            Point p6 = new Point(width, p1.Y);
            Point p7 = new Point(width, p0.Y);
            Point p8 = new Point(p7.X, p1.Y * 2);
            Point p9 = new Point(p6.X, p6.Y);
            Point p10 = new Point(p5.X, p8.Y);
            Point p11 = new Point(p5.X, 10);
            Point p12 = new Point(p2.X, p11.Y);
            Point p13 = new Point(p2.X, p10.Y);
            Point p14 = new Point(p1.X, p1.Y);
            Point p15 = new Point(p0.X, p8.Y);

            // StrokeMiterLimit 1 keeps the sharp diagonal corners of the outline from drawing long
            // miter spikes.
            pitchRangePolygon = new Polygon()
            {
                Fill = fill,
                Stroke = border,
                StrokeThickness = 1,
                StrokeMiterLimit = 1,
                ToolTip = fileName
            };


            pitchRangePolygon.Points = new PointCollection() { p0, p1, p2, p3, p4, p5, p6, p7, p8, p9, p10, p11, p12, p13, p14, p15 };

            // The bounds start at 0, so they always include the origin. For width 60 the loop
            // gives Width 60 and Height 16, which sizes the element to its outline.
            double maxX = 0;
            double minX = 0;
            double maxY = 0;
            double minY = 0;

            foreach (var p in pitchRangePolygon.Points)
            {
                if (p.X > maxX)
                {
                    maxX = p.X;
                }
                if (p.X < minX)
                {
                    minX = p.X;
                }
                if (p.Y > maxY)
                {
                    maxY = p.Y;
                }
                if (p.Y < minY)
                {
                    minY = p.Y;
                }
            }

            pitchRangePolygon.Width = Math.Abs(maxX - minX);
            pitchRangePolygon.Height = Math.Abs(maxY - minY);

            return pitchRangePolygon;
        }
        #endregion
    }
}
