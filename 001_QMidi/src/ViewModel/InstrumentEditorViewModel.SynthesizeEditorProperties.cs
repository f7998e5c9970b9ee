/*
 * Backs the instrument sample editor view: relay commands route editor actions to their Execute
 * handlers, and observable collections of WPF shapes and points hold what the waveform, rulers and
 * marks canvases draw. The zoom and scrollbar flags are worked out on each read from the
 * horizontal and vertical ruler properties. The selection, attack and loop properties keep
 * positions internally as sample indices but read and write them in the unit the horizontal ruler
 * shows, either samples or whole milliseconds. Every one of them needs both
 * `_synthesizeEditorHRulerProperties` and `_wavFile`: without them the getters return 0 and the
 * setters do nothing. Setters clamp the value into the sample range, update the shared range
 * fields, and then rebuild the affected canvases and information text.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Ioc;
using Microsoft.Win32;
using Q_Midi.Service;
using Q_Midi.Utility;
using QMelody.Ui;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace Q_Midi.ViewModel
{
    #region UI

    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        #region Fields - 与界面相关

        /// <summary>
        /// Each command is created on first read and cached in its backing field, so every later
        /// binding gets the same instance. The `Line` parameter is passed straight through to
        /// `ExecuteSynthesizeEditorPlay`.
        /// </summary>
        public RelayCommand<Line> SynthesizeEditorPlayCommand
        {
            get
            {
                return _synthesizeEditorPlay ?? (_synthesizeEditorPlay = new RelayCommand<Line>(ExecuteSynthesizeEditorPlay));
            }
        }

        /// <summary>
        /// Same lazy create-and-cache pattern as the play command, with no command parameter.
        /// </summary>
        public RelayCommand SynthesizeEditorStopCommand
        {
            get
            {
                return _synthesizeEditorStop ?? (_synthesizeEditorStop = new RelayCommand(ExecuteSynthesizeEditorStop));
            }
        }

        public RelayCommand SynthesizeEditorImportCommand
        {
            get
            {
                return _synthesizeEditorImport ?? (_synthesizeEditorImport = new RelayCommand(ExecuteSynthesizeEditorImport));
            }
        }

        public RelayCommand SynthesizeEditorExportCommand
        {
            get
            {
                return _synthesizeEditorExport ?? (_synthesizeEditorExport = new RelayCommand(ExecuteSynthesizeEditorExport));
            }
        }

        public RelayCommand VibratoSettingsCommand
        {
            get
            {
                return _vibratoSettings ?? (_vibratoSettings = new RelayCommand(ExecuteVibratoSettings));
            }
        }

        public RelayCommand SynthesizeEditorSelectAllCommand
        {
            get
            {
                return _synthesizeEditorSelectAll ?? (_synthesizeEditorSelectAll = new RelayCommand(ExecuteSynthesizeEditorSelectAll));
            }
        }

        public RelayCommand SynthesizeEditorZoomInHorizontallyCommand
        {
            get
            {
                return _synthesizeEditorZoomInHorizontally ?? (_synthesizeEditorZoomInHorizontally = new RelayCommand(ExecuteSynthesizeEditorZoomInHorizontally));
            }
        }

        public RelayCommand SynthesizeEditorZoomOutHorizontallyCommand
        {
            get
            {
                return _synthesizeEditorZoomOutHorizontally ?? (_synthesizeEditorZoomOutHorizontally = new RelayCommand(ExecuteSynthesizeEditorZoomOutHorizontally));
            }
        }

        public RelayCommand SynthesizeEditorZoomInVerticallyCommand
        {
            get
            {
                return _synthesizeEditorZoomInVertically ?? (_synthesizeEditorZoomInVertically = new RelayCommand(ExecuteSynthesizeEditorZoomInVertically));
            }
        }

        public RelayCommand SynthesizeEditorZoomOutVerticallyCommand
        {
            get
            {
                return _synthesizeEditorZoomOutVertically ?? (_synthesizeEditorZoomOutVertically = new RelayCommand(ExecuteSynthesizeEditorZoomOutVertically));
            }
        }

        public RelayCommand SynthesizeEditorCursorLineMoveLeftCommand
        {
            get
            {
                return _synthesizeEditorCursorLineMoveLeft ?? (_synthesizeEditorCursorLineMoveLeft = new RelayCommand(ExecuteSynthesizeEditorCursorLineMoveLeft));
            }
        }

        public RelayCommand SynthesizeEditorCursorLineMoveRightCommand
        {
            get
            {
                return _synthesizeEditorCursorLineMoveRight ?? (_synthesizeEditorCursorLineMoveRight = new RelayCommand(ExecuteSynthesizeEditorCursorLineMoveRight));
            }
        }

        /// <summary>
        /// Key down and key up receive the raw WPF `KeyEventArgs`, so the handlers can read the key
        /// and mark the event handled.
        /// </summary>
        public RelayCommand<KeyEventArgs> SynthesizeEditorKeyDownCommand
        {
            get
            {
                return _synthesizeEditorKeyDown ?? (_synthesizeEditorKeyDown = new RelayCommand<KeyEventArgs>(ExecuteSynthesizeEditorKeyDown));
            }
        }

        public RelayCommand<KeyEventArgs> SynthesizeEditorKeyUpCommand
        {
            get
            {
                return _synthesizeEditorKeyUp ?? (_synthesizeEditorKeyUp = new RelayCommand<KeyEventArgs>(ExecuteSynthesizeEditorKeyUp));
            }
        }

        /// <summary>
        /// Takes the `TextBox` itself as the parameter, so the handler can read its text once
        /// editing ends.
        /// </summary>
        public RelayCommand<TextBox> SynthesizeEditorTextBoxEndEditCommand
        {
            get
            {
                return _synthesizeEditorTextBoxEndEdit ?? (_synthesizeEditorTextBoxEndEdit = new RelayCommand<TextBox>(ExecuteSynthesizeEditorTextBoxEndEdit));
            }
        }

        /// <summary>
        /// Receives `TextCompositionEventArgs` from text input on the selection fields, so the
        /// handler sees each character before it is inserted.
        /// </summary>
        public RelayCommand<TextCompositionEventArgs> SynthesizeEditorSelectionTextParsingCommand
        {
            get
            {
                return _synthesizeEditorSelectionTextParsing ?? (_synthesizeEditorSelectionTextParsing = new RelayCommand<TextCompositionEventArgs>(ExecuteSynthesizeEditorSelectionTextParsing));
            }
        }

        /// <summary>
        /// Each collection property raises PropertyChanged only when a different collection
        /// instance is assigned. Adding to or removing from the current collection is reported by
        /// ObservableCollection itself.
        /// </summary>
        public ObservableCollection<Rectangle> EditWavAreaHeadTailReleaseRectangles
        {
            get
            {
                return _editWavAreaHeadTailReleaseRectangles;
            }
            set
            {
                // This is a reference comparison, so assigning the same instance again is a no-op
                // and does not make the view rebind.
                if (_editWavAreaHeadTailReleaseRectangles == value)
                {
                    return;
                }
                _editWavAreaHeadTailReleaseRectangles = value;
                RaisePropertyChanged("EditWavAreaHeadTailReleaseRectangles");
            }
        }

        public ObservableCollection<Rectangle> EditWavAreaSelectedRectangles
        {
            get
            {
                return _editWavAreaSelectedRectangles;
            }
            set
            {
                if (_editWavAreaSelectedRectangles == value)
                {
                    return;
                }
                _editWavAreaSelectedRectangles = value;
                RaisePropertyChanged("EditWavAreaSelectedRectangles");
            }
        }

        public ObservableCollection<Line> EditWavAreaHorizontalGridLines
        {
            get
            {
                return _editWavAreaHorizontalGridLines;
            }
            set
            {
                if (_editWavAreaHorizontalGridLines == value)
                {
                    return;
                }
                _editWavAreaHorizontalGridLines = value;
                RaisePropertyChanged("EditWavAreaHorizontalGridLines");
            }
        }

        public ObservableCollection<Line> EditWavAreaVerticalGridLines
        {
            get
            {
                return _editWavAreaVerticalGridLines;
            }
            set
            {
                if (_editWavAreaVerticalGridLines == value)
                {
                    return;
                }
                _editWavAreaVerticalGridLines = value;
                RaisePropertyChanged("EditWavAreaVerticalGridLines");
            }
        }

        /// <summary>
        /// These points make up the drawn waveform polyline. Replacing the whole collection
        /// notifies the binding once, instead of once per point.
        /// </summary>
        public ObservableCollection<Point> EditWavAreaWavPoints
        {
            get
            {
                return _editWavAreaWavPoints;
            }
            set
            {
                if (_editWavAreaWavPoints == value)
                {
                    return;
                }
                _editWavAreaWavPoints = value;
                RaisePropertyChanged("EditWavAreaWavPoints");
            }
        }

        /// <summary>
        /// Rectangles drawn at individual sample positions, kept apart from the waveform polyline
        /// points.
        /// </summary>
        public ObservableCollection<Rectangle> EditWavAreaWavSampleRectangles
        {
            get
            {
                return _editWavAreaWavSampleRectangles;
            }
            set
            {
                if (_editWavAreaWavSampleRectangles == value)
                {
                    return;
                }
                _editWavAreaWavSampleRectangles = value;
                RaisePropertyChanged("EditWavAreaWavSampleRectangles");
            }
        }

        /// <summary>
        /// Lines that mark the cursor, kept in their own collection so the cursor can be redrawn
        /// without touching the waveform.
        /// </summary>
        public ObservableCollection<Line> EditWavAreaCursorLines
        {
            get
            {
                return _editWavAreaCursorLines;
            }
            set
            {
                if (_editWavAreaCursorLines == value)
                {
                    return;
                }
                _editWavAreaCursorLines = value;
                RaisePropertyChanged("EditWavAreaCursorLines");
            }
        }

        //editarea->振幅调节参考点setting
        public ObservableCollection<Point> EditWavAreaAmplitudePoints
        {
            // The ellipses in `EditWavAreaAmplitudeEllipses` carry their amplitude node in `Tag`,
            // and the `SynthesizeEditorLoopRangeStart` setter finds the sustain node through them.
            get
            {
                return _editWavAreaAmplitudePoints;
            }
            set
            {
                if (_editWavAreaAmplitudePoints == value)
                {
                    return;
                }
                _editWavAreaAmplitudePoints = value;
                RaisePropertyChanged("EditWavAreaAmplitudePoints");
            }
        }

        //editarea->振幅调节参考点setting
        public ObservableCollection<Ellipse> EditWavAreaAmplitudeEllipses
        {
            get
            {
                return _editWavAreaAmplitudeEllipses;
            }
            set
            {
                if (_editWavAreaAmplitudeEllipses == value)
                {
                    return;
                }
                _editWavAreaAmplitudeEllipses = value;
                RaisePropertyChanged("EditWavAreaAmplitudeEllipses");
            }
        }

        /// <summary>
        /// Controls whether the coordinate read-out is visible, and `EditWavAreaCoordinate`,
        /// `EditWavAreaCoordinateCanvasLeft` and `EditWavAreaCoordinateCanvasTop` give its text and
        /// canvas position.
        /// </summary>
        public bool EditWavAreaIsShowCoordinate
        {
            get
            {
                return _editWavAreaIsShowCoordinate;
            }
            set
            {
                if (_editWavAreaIsShowCoordinate == value)
                {
                    return;
                }
                _editWavAreaIsShowCoordinate = value;
                RaisePropertyChanged("EditWavAreaIsShowCoordinate");
            }
        }

        public string EditWavAreaCoordinate
        {
            get
            {
                return _editWavAreaCoordinate;
            }
            set
            {
                if (_editWavAreaCoordinate == value)
                {
                    return;
                }
                _editWavAreaCoordinate = value;
                RaisePropertyChanged("EditWavAreaCoordinate");
            }
        }

        public double EditWavAreaCoordinateCanvasLeft
        {
            get
            {
                return _editWavAreaCoordinateCanvasLeft;
            }
            set
            {
                // An exact double comparison, so any change in position, however small, raises a
                // notification.
                if (_editWavAreaCoordinateCanvasLeft == value)
                {
                    return;
                }
                _editWavAreaCoordinateCanvasLeft = value;
                RaisePropertyChanged("EditWavAreaCoordinateCanvasLeft");
            }
        }

        public double EditWavAreaCoordinateCanvasTop
        {
            get
            {
                return _editWavAreaCoordinateCanvasTop;
            }
            set
            {
                if (_editWavAreaCoordinateCanvasTop == value)
                {
                    return;
                }
                _editWavAreaCoordinateCanvasTop = value;
                RaisePropertyChanged("EditWavAreaCoordinateCanvasTop");
            }
        }

        /// <summary>
        /// Tick lines and labels for the vertical ruler, held as two parallel collections of WPF
        /// elements.
        /// </summary>
        public ObservableCollection<Line> SynthesizeEditorVRulerScaleLines
        {
            get
            {
                return _synthesizeEditorVRulerScaleLines;
            }
            set
            {
                if (_synthesizeEditorVRulerScaleLines == value)
                {
                    return;
                }
                _synthesizeEditorVRulerScaleLines = value;
                RaisePropertyChanged("SynthesizeEditorVRulerScaleLines");
            }
        }

        public ObservableCollection<TextBlock> SynthesizeEditorVRulerScaleTextBlocks
        {
            get
            {
                return _synthesizeEditorVRulerScaleTextBlocks;
            }
            set
            {
                if (_synthesizeEditorVRulerScaleTextBlocks == value)
                {
                    return;
                }
                _synthesizeEditorVRulerScaleTextBlocks = value;
                RaisePropertyChanged("SynthesizeEditorVRulerScaleTextBlocks");
            }
        }

        public bool SynthesizeEditorCanZoomInVertically
        {
            get
            {
                // The vertical zoom ceiling is ZoomRatio to the sixth power. With a ZoomRatio of 2
                // the ceiling is 64, so a Ratio of 32 may still zoom in (32 × 2 = 64 is not
                // greater than 64), while a Ratio of 64 may not (128 > 64).
                double maxRatio = Math.Pow(_synthesizeEditorVRulerProperties.ZoomRatio, 6.0);
                // This tests the ratio one step ahead, so a zoom-in is refused before it would
                // pass the ceiling, not after.
                if (_synthesizeEditorVRulerProperties.Ratio * _synthesizeEditorVRulerProperties.ZoomRatio > maxRatio)
                {
                    return false;
                }
                return true;
            }
        }

        public bool SynthesizeEditorCanZoomOutVertically
        {
            get
            {
                // Zooming out is refused when one more step would drop Ratio below 1. With a
                // ZoomRatio of 2, a Ratio of 1 gives 0.5 and is refused, while a Ratio of 2 gives
                // exactly 1 and is allowed.
                if (_synthesizeEditorVRulerProperties.Ratio / _synthesizeEditorVRulerProperties.ZoomRatio < 1.0)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The horizontal ruler is exposed as a whole `Canvas` element, not as a collection of
        /// shapes.
        /// </summary>
        public Canvas SynthesizeEditorHRulerContent
        {
            get
            {
                return _synthesizeEditorHRulerContent;
            }
            set
            {
                if (_synthesizeEditorHRulerContent == value)
                {
                    return;
                }
                _synthesizeEditorHRulerContent = value;
                RaisePropertyChanged("SynthesizeEditorHRulerContent");
            }
        }

        public bool SynthesizeEditorCanZoomInHorizontally
        {
            get
            {
                // Measures zoom from the on-screen gap between the sample at the ruler's start
                // value (truncated to an int) and the sample after it.
                int index = (int)(_synthesizeEditorHRulerProperties.StartValue);
                double posX = SynthesizeEditorSampleIndexToPosX(index);
                double posX1 = SynthesizeEditorSampleIndexToPosX(index + 1);
                double dPosX = posX1 - posX;
                // Once two neighbouring samples are more than `maximumSampleInterval` apart on
                // screen, further horizontal zoom-in is refused.
                if (dPosX > maximumSampleInterval)
                {
                    return false;
                }
                return true;
            }
        }

        public bool SynthesizeEditorCanZoomOutHorizontally
        {
            get
            {
                // A Ratio of 1 or less is the fully zoomed-out state, so nothing is left to zoom
                // out.
                if (_synthesizeEditorHRulerProperties.Ratio <= 1.0)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>获取当前铺底音效编辑水平时间尺的时间单位。</summary>
        public string SynthesizeEditorHRulerUnit
        {
            // Returns a localized unit label by looking up the unit enum name as a key in
            // `UiService`. Before the lookup, the Time unit has "Ms" appended and becomes
            // "TimeMs", while other units use their bare name.
            get
            {
                // With no ruler properties there is no unit, so an empty label is returned instead
                // of a lookup.
                if (_synthesizeEditorHRulerProperties == null)
                {
                    return string.Empty;
                }
                string key = _synthesizeEditorHRulerProperties.Unit.ToString();
                if (key == "Time")
                {
                    key += "Ms";
                }
                key = UiService.GetValueByKey(key);
                return key;
            }
        }

        public HorizontalScaleUnit SynthesizeEditorHorizontalRulerUnit
        {
            get
            {
                // Reports Sample when no ruler properties exist, so callers always get a usable
                // unit.
                if (_synthesizeEditorHRulerProperties == null)
                {
                    return HorizontalScaleUnit.Sample;
                }
                return _synthesizeEditorHRulerProperties.Unit;
            }
        }

        /// <summary>
        /// The canvas carrying the edit marks is exposed as an element in its own right and raises
        /// change only when a different canvas is assigned.
        /// </summary>
        public Canvas SynthesizeEditorEditMarkCanvas
        {
            get
            {
                return _synthesizeEditorEditMarkCanvas;
            }
            set
            {
                if (_synthesizeEditorEditMarkCanvas == value)
                {
                    return;
                }
                _synthesizeEditorEditMarkCanvas = value;
                RaisePropertyChanged("SynthesizeEditorEditMarkCanvas");
            }
        }

        /// <summary>
        /// The scrollbar minimum, maximum, value and viewport size are plain notifying fields,
        /// written by whatever recalculates the horizontal scroll state.
        /// </summary>
        public double SynthesizeEditorHScrollbarMaximum
        {
            get
            {
                return _synthesizeEditorHScrollbarMaximum;
            }
            set
            {
                if (_synthesizeEditorHScrollbarMaximum == value)
                {
                    return;
                }
                _synthesizeEditorHScrollbarMaximum = value;
                RaisePropertyChanged("SynthesizeEditorHScrollbarMaximum");
            }
        }

        public double SynthesizeEditorHScrollbarMinimum
        {
            get
            {
                return _synthesizeEditorHScrollbarMinimum;
            }
            set
            {
                if (_synthesizeEditorHScrollbarMinimum == value)
                {
                    return;
                }
                _synthesizeEditorHScrollbarMinimum = value;
                RaisePropertyChanged("SynthesizeEditorHScrollbarMinimum");
            }
        }

        public double SynthesizeEditorHScrollbarValue
        {
            get
            {
                return _synthesizeEditorHScrollbarValue;
            }
            set
            {
                if (_synthesizeEditorHScrollbarValue == value)
                {
                    return;
                }
                _synthesizeEditorHScrollbarValue = value;
                RaisePropertyChanged("SynthesizeEditorHScrollbarValue");
            }
        }

        public double SynthesizeEditorHScrollbarViewportSize
        {
            get
            {
                return _synthesizeEditorHScrollbarViewportSize;
            }
            set
            {
                if (_synthesizeEditorHScrollbarViewportSize == value)
                {
                    return;
                }
                _synthesizeEditorHScrollbarViewportSize = value;
                RaisePropertyChanged("SynthesizeEditorHScrollbarViewportSize");
            }
        }

        public bool SynthesizeEditorHScrollbarIsEnabled
        {
            get
            {
                // No ruler properties means nothing is loaded to scroll, so the scrollbar is
                // disabled.
                if (_synthesizeEditorHRulerProperties == null)
                {
                    return false;
                }
                // An exact comparison with 1.0: only the fully zoomed-out ratio disables
                // scrolling, and any other ratio enables it.
                if (_synthesizeEditorHRulerProperties.Ratio == 1.0)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// The current edit mode of the wave area. It is a notifying property, and other code reads
        /// it to decide how input is handled.
        /// </summary>
        public EditMode SynthesizeEditorMode
        {
            get
            {
                return _synthesizeEditorMode;
            }
            set
            {
                if (_synthesizeEditorMode == value)
                {
                    return;
                }
                _synthesizeEditorMode = value;
                RaisePropertyChanged("SynthesizeEditorMode");
            }
        }

        /// <summary>
        /// Whether amplitude nodes may be edited right now, exposed so the view can enable or
        /// disable node editing.
        /// </summary>
        public bool SynthesizeEditorCanEditAmplitudeNode
        {
            get
            {
                return _synthesizeEditorCanEditAmplitudeNode;
            }
            set
            {
                if (_synthesizeEditorCanEditAmplitudeNode == value)
                {
                    return;
                }
                _synthesizeEditorCanEditAmplitudeNode = value;
                RaisePropertyChanged("SynthesizeEditorCanEditAmplitudeNode");
            }
        }



        /// <summary>
        /// Returns the lower edge of the selection, or the caret index when nothing is selected. In
        /// Time unit the sample index is turned into milliseconds and rounded half-up.
        /// </summary>
        public long SynthesizeEditorSelectRangeStart
        {
            get
            {
                // Both the ruler unit and the sample rate are needed for the conversion, so until
                // both exist the property reads as 0.
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return 0;
                }

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    if (_synthesizeEditorSelectedSampleRange == null)
                    {
                        return _synthesizeEditorCurrentSampleIndex;
                    }
                    else
                    {
                        // Start and End of a Range may be stored in either order, so the smaller
                        // of the two is taken as the visible start.
                        return Math.Min(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                    }
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    if (_synthesizeEditorSelectedSampleRange == null)
                    {
                        double tmAsMs = Q_Midi.Utility.WavUtility.SampleIndexToMs(_synthesizeEditorCurrentSampleIndex, _wavFile.SampleRate);
                        // Adding 0.5 before the int cast rounds half-up for non-negative values:
                        // 12.4 ms becomes 12 and 12.6 ms becomes 13.
                        return (int)(tmAsMs + 0.5);
                    }
                    else
                    {
                        double tmAsMs = Q_Midi.Utility.WavUtility.SampleIndexToMs(Math.Min(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End), _wavFile.SampleRate);
                        return (int)(tmAsMs + 0.5);
                    }
                }
                // Reached only for a unit that is neither Sample nor Time.
                return 0;
            }
            set
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return;
                }

                long tm = 0;
                // The incoming value is in the ruler's unit, so it is turned into a sample index
                // first. Any other unit ignores the write.
                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    tm = Convert.ToInt64(value);
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    tm = WavUtility.MsToSampleIndex(value, _wavFile.SampleRate);
                }
                else
                {
                    return;
                }

                // Clamps into [0, sample count − 1]. With 1000 samples, a value of 1500 becomes
                // 999 and a value of −5 becomes 0.
                if (tm < 0)
                {
                    tm = 0;
                }
                else if (tm >= _synthesizeSampleCount)
                {
                    tm = _synthesizeSampleCount - 1;
                }

                // With no selection, the caret is the anchor. Setting a different position creates
                // an ordered range between caret and value, and setting the caret's own index
                // creates nothing.
                if (_synthesizeEditorSelectedSampleRange == null)
                {
                    if (tm != _synthesizeEditorCurrentSampleIndex)
                    {
                        long start = Math.Min(tm, _synthesizeEditorCurrentSampleIndex);
                        long end = Math.Max(tm, _synthesizeEditorCurrentSampleIndex);
                        _synthesizeEditorSelectedSampleRange = new Range(start, end);
                    }
                }
                else
                {
                    // The current edges are put in order first, so the comparisons below work
                    // however the range was stored.
                    long start = Math.Min(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                    long end = Math.Max(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                    // A value already equal to either edge leaves the range as it is.
                    if (tm != start && tm != end)
                    {
                        // Setting the start past the end extends the end instead. For a range of
                        // 100..200, writing 250 gives 100..250, writing 50 gives 50..200, and
                        // writing 150 gives 150..200.
                        if (tm > end)
                        {
                            _synthesizeEditorSelectedSampleRange = new Range(start, tm);
                        }
                        else
                        {
                            _synthesizeEditorSelectedSampleRange = new Range(tm, end);
                        }
                    }
                }
                // The selection canvas and the range information are rebuilt even when the range
                // did not change, so the text fields are refreshed after every write.
                GenerateEditWavAreaSelectModeCanvas();
                RefreshSynthesizeEditorSelectedRangeInformation();
            }
        }

        /// <summary>
        /// Mirror of the start property. It returns the upper edge of the selection, or the caret
        /// index when nothing is selected, so start and end read the same when there is no
        /// selection.
        /// </summary>
        public long SynthesizeEditorSelectRangeEnd
        {
            get
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return 0;
                }

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    if (_synthesizeEditorSelectedSampleRange == null)
                    {
                        return _synthesizeEditorCurrentSampleIndex;
                    }
                    else
                    {
                        // Max of the two edges, because a Range may hold Start and End in either
                        // order.
                        return Math.Max(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                    }
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    if (_synthesizeEditorSelectedSampleRange == null)
                    {
                        double tmAsMs = WavUtility.SampleIndexToMs(_synthesizeEditorCurrentSampleIndex, _wavFile.SampleRate);
                        return (int)(tmAsMs + 0.5);
                    }
                    else
                    {
                        double tmAsMs = WavUtility.SampleIndexToMs(Math.Max(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End), _wavFile.SampleRate);
                        return (int)(tmAsMs + 0.5);
                    }
                }
                return 0;
            }
            set
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return;
                }

                // Converted and clamped exactly as in the start setter, so the value ends up a
                // valid sample index.
                long tm = 0;
                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    tm = Convert.ToInt64(value);
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    tm = WavUtility.MsToSampleIndex(value, _wavFile.SampleRate);
                }
                else
                {
                    return;
                }

                if (tm < 0)
                {
                    tm = 0;
                }
                else if (tm >= _synthesizeSampleCount)
                {
                    tm = _synthesizeSampleCount - 1;
                }

                // With no selection, the caret and the new value become the two edges, in order. A
                // value equal to the caret leaves no selection.
                if (_synthesizeEditorSelectedSampleRange == null)
                {
                    if (tm != _synthesizeEditorCurrentSampleIndex)
                    {
                        long start = Math.Min(tm, _synthesizeEditorCurrentSampleIndex);
                        long end = Math.Max(tm, _synthesizeEditorCurrentSampleIndex);
                        _synthesizeEditorSelectedSampleRange = new Range(start, end);
                    }
                }
                else
                {
                    long start = Math.Min(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                    long end = Math.Max(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                    if (tm != start && tm != end)
                    {
                        // Setting the end before the start flips the range so the old start
                        // becomes the end. For a range of 100..200, writing 50 gives 50..100,
                        // writing 150 gives 100..150, and writing 300 gives 100..300.
                        if (tm < start)
                        {
                            _synthesizeEditorSelectedSampleRange = new Range(tm, start);
                        }
                        else
                        {
                            _synthesizeEditorSelectedSampleRange = new Range(start, tm);
                        }
                    }
                }
                // Redrawn on every accepted write, the same as in the start setter.
                GenerateEditWavAreaSelectModeCanvas();
                RefreshSynthesizeEditorSelectedRangeInformation();
            }
        }

        /// <summary>
        /// Length of the selection, counting both edges as inclusive: a range of 100..199 holds 100
        /// samples.
        /// </summary>
        public long SynthesizeEditorSelectRangeDuration
        {
            get
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return 0;
                }

                // With no selection the duration is 0 in both units.
                if (_synthesizeEditorSelectedSampleRange == null)
                {
                    return 0;
                }

                // Abs keeps the length positive whichever way Start and End are stored.
                long duration = Math.Abs(_synthesizeEditorSelectedSampleRange.Start - _synthesizeEditorSelectedSampleRange.End);

                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    // A range whose edges are equal reports 0 here, not 1, in Sample unit.
                    if (duration <= 0)
                    {
                        return 0;
                    }
                    // Adding 1 counts both edge samples, so 100..199 gives 100 rather than 99.
                    return (duration + 1);
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    // In Time unit the inclusive sample count is converted and rounded half-up, so
                    // even a single-sample range gives a non-zero value whenever the conversion
                    // produces at least 0.5 ms.
                    double tmAsMs = WavUtility.SampleIndexToMs(duration + 1, _wavFile.SampleRate);
                    return (int)(tmAsMs + 0.5);
                }
                return 0;
            }
            set
            {
                // Zero and negative durations are ignored, so this setter can never shrink a
                // selection to nothing or reverse it.
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null || value <= 0)
                {
                    return;
                }

                long tm = 0;
                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    tm = Convert.ToInt64(value);
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    tm = WavUtility.MsToSampleIndex(value, _wavFile.SampleRate);
                }
                else
                {
                    return;
                }

                // Turns an inclusive count into an offset from the anchor: a duration of 50
                // samples places the end 49 samples after the anchor.
                tm--;

                // The anchor is the caret when nothing is selected, and otherwise the range's
                // stored Start, which may be its larger edge if it was stored in reverse order.
                long end = 0;
                if (_synthesizeEditorSelectedSampleRange == null)
                {
                    // For example, a caret at 100 and a duration of 50 samples give tm = 49 and
                    // end = 149, and the getter then reads 50 back.
                    end = _synthesizeEditorCurrentSampleIndex + tm;
                }
                else
                {
                    end = _synthesizeEditorSelectedSampleRange.Start + tm;
                }

                // Clamped to the last sample, so a duration running past the end of the sound is
                // shortened to fit.
                if (end < 0)
                {
                    end = 0;
                }
                else if (end >= _synthesizeSampleCount)
                {
                    end = _synthesizeSampleCount - 1;
                }

                if (_synthesizeEditorSelectedSampleRange == null)
                {
                    // A new range is anchored at the caret, with the caret as Start.
                    _synthesizeEditorSelectedSampleRange = new Range(_synthesizeEditorCurrentSampleIndex, end);
                }
                else
                {
                    // End is written on the existing Range instance instead of creating a new one,
                    // so anything else holding that object sees the change.
                    _synthesizeEditorSelectedSampleRange.End = end;
                }
                GenerateEditWavAreaSelectModeCanvas();
                RefreshSynthesizeEditorSelectedRangeInformation();
            }
        }

        /// <summary>
        /// In HeadAndTail mode the attack section always starts at sample 0, which is also 0 ms, so
        /// no unit conversion is needed.
        /// </summary>
        public long SynthesizeEditorAttackSectionStart
        {
            get
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return 0;
                }

                // −1 means there is no attack section in the current synthesize mode. It is kept
                // apart from 0, which is the legitimate start.
                if (_synthesizeEditorSynthesizeMode != SynthesizeMode.HeadAndTail)
                {
                    return -1;
                }

                return 0;
            }
        }

        /// <summary>
        /// The attack section ends at the lower edge of `_tailEditorLoopRange`, and −1 means that
        /// range is missing or the mode is not HeadAndTail.
        /// </summary>
        public long SynthesizeEditorAttackSectionEnd
        {
            get
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return 0;
                }
                if (_tailEditorLoopRange == null || _synthesizeEditorSynthesizeMode != SynthesizeMode.HeadAndTail)
                {
                    return -1;
                }
                // The range may be stored in either order, so Min gives the earlier edge.
                long end = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    return end;
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    double tmAsMs = WavUtility.SampleIndexToMs(end, _wavFile.SampleRate);
                    // Rounded half-up to whole milliseconds, like the other Time-unit getters.
                    return (int)(tmAsMs + 0.5);
                }
                return 0;
            }
        }

        /// <summary>
        /// Inclusive length of the attack section, taken from `_synthesizeEditorLoopRange.Start`
        /// counted from sample 0.
        /// </summary>
        public long SynthesizeEditorAttackSectionDuration
        {
            get
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return 0;
                }

                // Returns −1 as the "not applicable" marker when `_synthesizeEditorLoopRange` is
                // missing or the mode is not HeadAndTail.
                if (_synthesizeEditorLoopRange == null || _synthesizeEditorSynthesizeMode != SynthesizeMode.HeadAndTail)
                {
                    return -1;
                }

                long duration = _synthesizeEditorLoopRange.Start;
                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    // A start of 0 gives a zero-length section in Sample unit. A start of 99 gives
                    // 100 samples, since samples 0 through 99 are counted.
                    if (duration <= 0)
                    {
                        return 0;
                    }
                    return (duration + 1);
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    // The Time branch always adds 1 before converting, even when the start is 0.
                    double tmAsMs = WavUtility.SampleIndexToMs(duration + 1, _wavFile.SampleRate);
                    return (int)(tmAsMs + 0.5);
                }
                return 0;
            }
        }

        //瞬态波形b->循环区间状态的开始位置
        public long SynthesizeEditorLoopRangeStart
        {
            // Reads the lower edge of `_synthesizeEditorSustainRange`, in ruler units.
            get
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return 0;
                }
                if (_synthesizeEditorSustainRange == null)
                {
                    // −1 marks that no sustain range exists, kept apart from a real position at
                    // sample 0.
                    return -1;
                }
                long start = Math.Min(_synthesizeEditorSustainRange.Start, _synthesizeEditorSustainRange.End);
                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    return start;
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    double tmAsMs = WavUtility.SampleIndexToMs(start, _wavFile.SampleRate);
                    return (int)(tmAsMs + 0.5);
                }
                return 0;
            }
            // Moves the start of the sustain range. It only takes effect in HeadAndTail mode, and
            // only when the sustain range, the release range and the tail loop range are all
            // present.
            set
            {
                if (_synthesizeEditorHRulerProperties == null || _wavFile == null)
                {
                    return;
                }

                if (_synthesizeEditorSynthesizeMode != SynthesizeMode.HeadAndTail || _tailEditorLoopRange == null)
                {
                    return;
                }

                if (_synthesizeEditorSustainRange == null || _synthesizeEditorReleaseRange == null || _tailEditorLoopRange == null)
                {
                    return;
                }

                // The value is turned from ruler units into a sample index before it is checked
                // against the section boundaries.
                long tm = 0;
                if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Sample)
                {
                    tm = Convert.ToInt64(value);
                }
                else if (_synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
                {
                    tm = WavUtility.MsToSampleIndex(value, _wavFile.SampleRate);
                }
                else
                {
                    return;
                }

                // The earlier edge of `_tailEditorLoopRange` is the boundary below which the
                // sustain start may not go.
                long attackSectionStart = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                // A value at or before that boundary is pushed to one sample after it, or kept at
                // 0 when the boundary itself is 0. With a loop range of 100..300, writing 80 gives
                // 101.
                if (tm <= attackSectionStart)
                {
                    if (attackSectionStart == 0)
                    {
                        tm = attackSectionStart;
                    }
                    else
                    {
                        tm = attackSectionStart + 1;
                    }
                }
                else if (tm >= _synthesizeEditorReleaseRange.Start)
                {
                    // A value at or past the release start is clamped to the release start. For
                    // example, with a release start of 5000, writing 6000 gives 5000.
                    tm = _synthesizeEditorReleaseRange.Start;
                }

                // The node to move is found through the ellipses drawn for amplitude nodes: each
                // ellipse's `Tag` holds its node, matched by an abscissa equal to the current
                // sustain start. If no ellipse matches, nothing changes and nothing is redrawn.
                foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                {
                    // The `is` test rejects both null tags and tags that are not `INode`.
                    if (ellipse.Tag != null && ellipse.Tag is INode)
                    {
                        INode node = ellipse.Tag as INode;
                        if (node.Abscissa == _synthesizeEditorSustainRange.Start)
                        {
                            // Pushing the start onto the release start would leave an empty
                            // sustain section, so the sustain node is removed and the sustain
                            // range is cleared.
                            if (tm == _synthesizeEditorReleaseRange.Start)
                            {
                                _synthesizeEditorAmplitudeNodes.Remove(node);
                                _synthesizeEditorSustainRange = null;
                            }
                            else
                            {
                                // The new sustain section runs from the moved start up to the
                                // release start, and the node is moved with it so the two stay at
                                // the same abscissa.
                                _synthesizeEditorSustainRange = new Range(tm, _synthesizeEditorReleaseRange.Start);
                                node.Abscissa = tm;
                                // Called with the bounds of the new sustain section, so amplitude
                                // nodes that fall inside it are removed.
                                RemoveSynthesizeEditorAmplitudeNodesBySampleIndex(_synthesizeEditorSustainRange.Start, _synthesizeEditorSustainRange.End);
                            }
                            // Passes on the new range, or null once the sustain section is
                            // removed, and then regenerates the synthesized samples, the edit
                            // marks, the wave area and the information text, in that order.
                            SetSustainRange(_synthesizeEditorSustainRange);
                            GenerateSynthesizeEditorSynthesizeSamples();
                            GenerateSynthesizeEditorEditMarkAreaCanvas();
                            GenerateEditWavAreaContent();
                            RefreshSynthesizeEditorInformation();
                            // The update is applied to the first matching node only, and the loop
                            // stops right after the regeneration calls.
                            break;
                        }
                    }
                }
            }
        }

        #endregion
    }

    #endregion
}
