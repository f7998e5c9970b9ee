/*
 * Holds the state and behaviour shared by the instrument editor's two wave views. One is a tail
 * editor showing the source wave with its head and loop sections; the other is a synthesize editor
 * showing the synthesized wave with its ADSR envelope nodes. Initialize methods build the ruler
 * settings and auto-scroll timers, and project-service events stop playback and call ClearAll to
 * empty both views when the edited pitch section, timbre or IDB goes away. Commands are created
 * lazily and forward WPF input to Execute methods. Those methods update sample ranges, write them
 * back through the Set*Range helpers, regenerate the bound shape collections and raise property
 * changes. Timer ticks arrive on a pool thread and are posted through the stored synchronization
 * context before they touch any view state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using NAudio.Wave;
using Q_Midi.Service;
using Q_Midi.Utility;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// 乐器编辑器视图模型：各部分共用的字段、初始化、清空、事件处理、命令和属性。
    /// </summary>
    public partial class InstrumentEditorViewModel : ViewModelBase
    {
        #region Fields

        // names of the edit marks (polygons) of the synthesize editor
        private const string _attackDecayStartMarkName = "AttackDecayStartMark";
        private const string _attackDecayEndMarkName = "AttackDecayEndMark";
        private const string _sustainStartMarkName = "SustainStartMark";
        private const string _sustainEndMarkName = "SustainEndMark";
        private const string _releaseStartMarkName = "ReleaseStartMark";
        private const string _releaseEndMarkName = "ReleaseEndMark";

        /// <summary>
        /// Receives ReportContentChanged after each section edit that changes stored content, and
        /// ReportSynthesizeEditorGetFocus when the synthesize wave area is pressed.
        /// </summary>
        private CommunicatingService _communicatingService = null;
        /// <summary>
        /// Context the timer handlers post to, so auto-scroll runs where the canvases and bound
        /// collections live; while it is null, timer ticks do nothing at all.
        /// </summary>
        private SynchronizationContext _synchronizationContext = null;

        /// <summary>
        /// Backing value of HasSource; ClearAll sets HasSource back to false.
        /// </summary>
        private bool _hasSource = false;

        // tail editor
        private VRulerProperties _tailEditorVRulerProperties = null;
        /// <summary>
        /// Edit mode of the tail editor; it starts in Select, and raises a change only when a
        /// different mode is assigned.
        /// </summary>
        private EditMode _tailEditorMode = EditMode.Select;
        private bool _tailEditorIsLoop = false;
        /// <summary>
        /// Set by ExecuteTailEditorKeyDown on either Shift key and cleared by
        /// ExecuteTailEditorKeyUp, so it is true from a Shift press until its release.
        /// </summary>
        private bool _tailEditorShiftKeyIsPressed = false;
        private double _tailEditorHScrollbarValue = 0;
        private double _tailEditorVRulerPrevMouseLeftDownPosY = 0;
        private double _tailEditorVRulerPrevMouseLeftDownSampleValue = 0;
        /// <summary>
        /// Created in InitializeTailEditor with a 100 ms interval; each tick posts
        /// TailEditorAutoScroll, which moves the view only while the status below is Left or Right.
        /// </summary>
        private System.Timers.Timer _tailEditorAutoScrollTimer = null;
        /// <summary>
        /// Direction of the current auto scroll; Stop makes TailEditorAutoScroll return at once
        /// even if a tick still arrives.
        /// </summary>
        private AutoScrollStatus _tailEditorAutoScrollStatus = AutoScrollStatus.Stop;
        /// <summary>
        /// Two playback paths exist per editor, an NAudio WaveOut device and a WPF MediaPlayer;
        /// SynthesizeEditorStopPlayer shows how the synthesize pair is stopped and released.
        /// </summary>
        private WaveOut _tailEditorVoiceOutputDevice = null;
        private MediaPlayer _tailPlayer = null;
        private UserControl _tailArea = null;
        private Canvas _tailEditorHRulerContent = null;
        /// <summary>
        /// Each collection below is bound by the view and keeps the same instance for the life of
        /// the view model; the Generate methods clear and refill it, then raise PropertyChanged
        /// with its property name.
        /// </summary>
        private ObservableCollection<Rectangle> _editTailAreaHeadTailRectangles = new ObservableCollection<Rectangle>();
        private ObservableCollection<Line> _editTailAreaHorizontalGridLines = new ObservableCollection<Line>();
        private ObservableCollection<Line> _editTailAreaVerticalGridLines = new ObservableCollection<Line>();
        /// <summary>
        /// Polyline vertices of the wave, added in pairs by GenerateEditTailAreaWavPolylines (one
        /// segment per sample or one min/max stroke per pixel column).
        /// </summary>
        private ObservableCollection<Point> _editTailAreaWavPoints = new ObservableCollection<Point>();
        /// <summary>
        /// Five-pixel squares marking single samples; they are added only when neighbouring samples
        /// lie far enough apart on screen.
        /// </summary>
        private ObservableCollection<Rectangle> _editTailAreaWavSampleRectangles = new ObservableCollection<Rectangle>();
        private ObservableCollection<Line> _editTailAreaCursorLines = new ObservableCollection<Line>();
        private ObservableCollection<Rectangle> _editTailAreaSelectedRectangles = new ObservableCollection<Rectangle>();
        /// <summary>
        /// One point per amplitude node, visible or not, so the envelope line runs on past both
        /// edges of the view.
        /// </summary>
        private ObservableCollection<Point> _editTailAreaAmplitudePoints = new ObservableCollection<Point>();
        /// <summary>
        /// Ellipses only for nodes inside the horizontal margins; each one carries its INode in Tag
        /// so hit tests can find the node again.
        /// </summary>
        private ObservableCollection<Ellipse> _editTailAreaAmplitudeEllipses = new ObservableCollection<Ellipse>();
        /// <summary>
        /// Node ellipse grabbed in the tail area, the counterpart of
        /// _editWavAreaSelectAmplitudeEllipse in the synthesize area.
        /// </summary>
        private Ellipse _editTailAreaSelectAmplitudeEllipse = null;
        /// <summary>
        /// Line animated during tail playback; the synthesize counterpart is _editWavAreaPlayLine.
        /// </summary>
        private Line _editTailAreaPlayLine = null;
        /// <summary>
        /// State of the floating node-coordinate label: whether it shows, and where its top-left
        /// corner sits on the canvas.
        /// </summary>
        private bool _editTailAreaIsShowCoordinate = false;
        private double _editTailAreaCoordinateCanvasLeft = 0;
        private double _editTailAreaCoordinateCanvasTop = 0;

        // synthesize editor
        private VRulerProperties _synthesizeEditorVRulerProperties = null;
        /// <summary>
        /// Loop range of the synthesize editor; ClearAll resets it to null with the other ranges.
        /// </summary>
        private Range _synthesizeEditorLoopRange = null;
        /// <summary>
        /// Node list that ClearAll replaces with a new empty list rather than clearing, so a list
        /// held elsewhere keeps its nodes.
        /// </summary>
        private List<INode> _synthesizeEditorOriginalAmplitudeNodes = new List<INode>();
        /// <summary>
        /// Timbre type of the synthesized wave; it starts as Long.
        /// </summary>
        private TimbreType _synthesizeEditorTimbreType = TimbreType.Long;
        private bool _synthesizeEditorIsLoop = false;
        private bool _synthesizeEditorShiftKeyIsPressed = false;
        /// <summary>
        /// Mouse x and sample index recorded for a left press on the horizontal ruler of the
        /// synthesize editor, alongside the vertical-ruler pair below.
        /// </summary>
        private double _synthesizeEditorHRulerPrevMouseLeftDownPosX = 0;
        private double _synthesizeEditorHRulerPrevMouseLeftDownSampleIndex = 0;
        private double _synthesizeEditorVRulerPrevMouseLeftDownPosY = 0;
        private double _synthesizeEditorVRulerPrevMouseLeftDownSampleValue = 0;
        /// <summary>
        /// Same 100 ms timer as the tail editor's; ExecuteEditWavAreaMouseMove enables it when a
        /// selection drag leaves a zoomed view and disables it when the mouse comes back.
        /// </summary>
        private System.Timers.Timer _synthesizeEditorAutoScrollTimer = null;
        private AutoScrollStatus _synthesizeEditorAutoScrollStatus = AutoScrollStatus.Stop;
        /// <summary>
        /// Released by SynthesizeEditorStopPlayer: the WaveOut is stopped and disposed, the
        /// MediaPlayer stopped, closed and unsubscribed.
        /// </summary>
        private WaveOut _synthesizeEditorVoiceOutputDevice = null;
        private MediaPlayer _synthesizePlayer = null;
        /// <summary>
        /// Line animated while the synthesize editor plays; null when nothing plays.
        /// SynthesizeEditorShowPlayLine sets it, and both the stop routine and the animation's
        /// Completed handler hide and clear it.
        /// </summary>
        private Line _editWavAreaPlayLine = null;
        /// <summary>
        /// Wave area control taken from the source of the last left press; it receives focus and
        /// captures the mouse for drags.
        /// </summary>
        private UserControl _synthesizeArea = null;
        /// <summary>
        /// Control and state of the edit-mark area, where the named polygon marks of the synthesize
        /// editor are dragged.
        /// </summary>
        private UserControl _editMarkArea = null;
        private Polygon _synthesizeEditorSelectedPolygon = null;
        private Canvas _synthesizeEditorHRulerContent = null;
        /// <summary>
        /// Canvas of the edit marks, created once in InitializeSynthesizeEditor and kept for the
        /// life of the view model.
        /// </summary>
        private Canvas _synthesizeEditorEditMarkCanvas = null;
        /// <summary>
        /// Synthesize-area collections, bound and refilled the same way as the tail-area ones
        /// above; this one additionally has the ADSR line collection below.
        /// </summary>
        private ObservableCollection<Rectangle> _editWavAreaHeadTailReleaseRectangles = new ObservableCollection<Rectangle>();
        private ObservableCollection<Line> _editWavAreaHorizontalGridLines = new ObservableCollection<Line>();
        private ObservableCollection<Line> _editWavAreaVerticalGridLines = new ObservableCollection<Line>();
        private ObservableCollection<Point> _editWavAreaWavPoints = new ObservableCollection<Point>();
        private ObservableCollection<Rectangle> _editWavAreaWavSampleRectangles = new ObservableCollection<Rectangle>();
        private ObservableCollection<Line> _editWavAreaCursorLines = new ObservableCollection<Line>();
        private ObservableCollection<Rectangle> _editWavAreaSelectedRectangles = new ObservableCollection<Rectangle>();
        private ObservableCollection<Point> _editWavAreaAmplitudePoints = new ObservableCollection<Point>();
        private ObservableCollection<Ellipse> _editWavAreaAmplitudeEllipses = new ObservableCollection<Ellipse>();
        /// <summary>
        /// Lines marking the ADSR section borders of the synthesized wave.
        /// </summary>
        private ObservableCollection<Line> _editWavAreaAdsrLines = new ObservableCollection<Line>();
        /// <summary>
        /// Made once in InitializeSynthesizeEditor (a red one-pixel line and a rectangle filled
        /// with selectedRangeBrush) and kept for reuse.
        /// </summary>
        private Line _editWavAreaCursorLine = null;
        private Rectangle _editWavAreaSelectedRectangle = null;
        /// <summary>
        /// Ellipse grabbed at a Pencil-mode press; its Tag holds the INode that the following mouse
        /// moves drag through MoveEditWavAreaAmplitudeNode.
        /// </summary>
        private Ellipse _editWavAreaSelectAmplitudeEllipse = null;
        /// <summary>
        /// Whether the node-coordinate label of the synthesize area shows;
        /// ShowEditWavAreaCoordinate sets it and the hover path clears it when no node is under the
        /// mouse.
        /// </summary>
        private bool _editWavAreaIsShowCoordinate = false;
        private double _editWavAreaCoordinateCanvasLeft = 0;
        private double _editWavAreaCoordinateCanvasTop = 0;

        // commands
        private RelayCommand _empty;
        /// <summary>
        /// Backing fields of the commands; every command property shown below creates its command
        /// on first read and reuses that instance afterwards.
        /// </summary>
        private RelayCommand<ContextMenuEventArgs> _contextMenuOpening;
        private RelayCommand _setTailSection;
        private RelayCommand _clearTailSection;
        private RelayCommand _setReleaseSection;
        private RelayCommand _clearReleaseSection;
        private RelayCommand _synchroize;
        private RelayCommand<Line> _synthesizeEditorPlay;
        private RelayCommand _synthesizeEditorStop;
        private RelayCommand _synthesizeEditorImport;
        private RelayCommand _synthesizeEditorExport;
        private RelayCommand _vibratoSettings;
        private RelayCommand _synthesizeEditorSelectAll;
        private RelayCommand _synthesizeEditorZoomInHorizontally;
        private RelayCommand _synthesizeEditorZoomOutHorizontally;
        private RelayCommand _synthesizeEditorZoomInVertically;
        private RelayCommand _synthesizeEditorZoomOutVertically;
        private RelayCommand _synthesizeEditorCursorLineMoveLeft;
        private RelayCommand _synthesizeEditorCursorLineMoveRight;
        private RelayCommand<KeyEventArgs> _synthesizeEditorKeyDown;
        private RelayCommand<KeyEventArgs> _synthesizeEditorKeyUp;
        private RelayCommand<TextBox> _synthesizeEditorTextBoxEndEdit;
        private RelayCommand<TextCompositionEventArgs> _synthesizeEditorSelectionTextParsing;
        private RelayCommand<SizeChangedEventArgs> _editTailAreaSizeChanged;
        private RelayCommand<MouseButtonEventArgs> _editTailAreaMouseDown;
        private RelayCommand<MouseEventArgs> _editTailAreaMouseMove;
        private RelayCommand<MouseButtonEventArgs> _editTailAreaMouseUp;
        private RelayCommand<MouseWheelEventArgs> _editTailAreaMouseWheel;
        private RelayCommand<MouseButtonEventArgs> _editTailAreaMouseDoubleClick;
        private RelayCommand<MouseEventArgs> _editTailAreaMouseEnter;
        private RelayCommand<DragEventArgs> _editTailAreaDragEnter;
        private RelayCommand<DragEventArgs> _editTailAreaDragOver;
        private RelayCommand<DragEventArgs> _editTailAreaDrop;
        private RelayCommand<MouseButtonEventArgs> _tailEditorVRulerUnitChanged;
        private RelayCommand<MouseWheelEventArgs> _tailEditorVRulerMouseWheel;
        private RelayCommand<MouseButtonEventArgs> _tailEditorVRulerMouseDown;
        private RelayCommand<MouseEventArgs> _tailEditorVRulerMouseMove;
        private RelayCommand<MouseButtonEventArgs> _tailEditorVRulerMouseUp;
        private RelayCommand<Line> _tailEditorPlay;
        private RelayCommand _tailEditorStop;
        private RelayCommand _tailEditorImport;
        private RelayCommand _tailEditorExport;
        private RelayCommand _tailEditorSelectAll;
        private RelayCommand _tailEditorNodeList;
        private RelayCommand _tailEditorClearAllAmplitudeNodes;
        private RelayCommand<KeyEventArgs> _tailEditorKeyDown;
        private RelayCommand<KeyEventArgs> _tailEditorKeyUp;
        private RelayCommand<MouseButtonEventArgs> _editWavAreaMouseDown;
        private RelayCommand<MouseEventArgs> _editWavAreaMouseMove;
        private RelayCommand<MouseButtonEventArgs> _editWavAreaMouseUp;
        private RelayCommand<MouseWheelEventArgs> _editWavAreaMouseWheel;
        private RelayCommand<MouseButtonEventArgs> _editWavAreaMouseDoubleClick;
        private RelayCommand<MouseEventArgs> _editWavAreaMouseEnter;
        private RelayCommand<DragEventArgs> _editWavAreaDragEnter;
        private RelayCommand<DragEventArgs> _editWavAreaDragOver;
        private RelayCommand<DragEventArgs> _editWavAreaDrop;
        private RelayCommand<MouseButtonEventArgs> _synthesizeEditorEditMarkAreaMouseDown;
        private RelayCommand<MouseEventArgs> _synthesizeEditorEditMarkAreaMouseMove;
        private RelayCommand<MouseButtonEventArgs> _synthesizeEditorEditMarkAreaMouseUp;
        private RelayCommand<SizeChangedEventArgs> _synthesizeEditorHRulerSizeChanged;
        private RelayCommand<MouseButtonEventArgs> _synthesizeEditorHRulerUnitChanged;
        private RelayCommand<MouseWheelEventArgs> _synthesizeEditorHRulerMouseWheel;
        private RelayCommand<MouseButtonEventArgs> _synthesizeEditorHRulerMouseDown;
        private RelayCommand<MouseEventArgs> _synthesizeEditorHRulerMouseMove;
        private RelayCommand<MouseButtonEventArgs> _synthesizeEditorHRulerMouseUp;
        private RelayCommand<SizeChangedEventArgs> _synthesizeEditorVRulerSizeChanged;
        private RelayCommand<MouseButtonEventArgs> _synthesizeEditorVRulerUnitChanged;
        private RelayCommand<MouseWheelEventArgs> _synthesizeEditorVRulerMouseWheel;
        private RelayCommand<MouseButtonEventArgs> _synthesizeEditorVRulerMouseDown;
        private RelayCommand<MouseEventArgs> _synthesizeEditorVRulerMouseMove;
        private RelayCommand<MouseButtonEventArgs> _synthesizeEditorVRulerMouseUp;
        private RelayCommand _synthesizeEditorClearAllAmplitudeNodes;

        #endregion // Fields

        #region Initialize / Clear

        /// <summary>
        /// Rulers, timer and content of the tail editor (the wav editor).
        /// </summary>
        private void InitializeTailEditor()
        {
            // Horizontal ruler in samples that starts empty (Maximum 0). StartOffset 6 and
            // EndOffset 7 are pixel margins, ValuePerScale 100 is the value between two scales,
            // and Ratio 1 means unzoomed. ZoomRatio 2 is the zoom factor per step.
            _tailEditorHRulerProperties = new HRulerProperties
            {
                Unit = HorizontalScaleUnit.Sample,
                Minimum = 0,
                Maximum = 0,
                StartValue = 0,
                StartOffset = 6,
                EndOffset = 7,
                ValuePerScale = 100,
                Ratio = 1,
                ZoomRatio = 2,
                MajorScaleLength = 8,
                MinorScaleLength = 4
            };

            // Vertical range -65536..65536 with StartValue 65536 at the top edge; at Ratio 1 the
            // span of 131072 divided by ValuePerScale 16384 gives 8 scales over the ruler height.
            _tailEditorVRulerProperties = new VRulerProperties
            {
                Unit = VerticalScaleUnit.Percentage,
                Minimum = -65536,
                Maximum = 65536,
                StartValue = 65536,
                StartOffset = 6,
                EndOffset = 7,
                ValuePerScale = 16384,
                Ratio = 1,
                ZoomRatio = 2,
                MajorScaleLength = 8,
                MinorScaleLength = 4
            };

            // Ruler canvas that GenerateTailEditorHRulerContent clears and refills; the property
            // exposes this same instance.
            _tailEditorHRulerContent = new Canvas();

            // A System.Timers.Timer is created disabled, and its Elapsed runs on a pool thread,
            // which is why the handler only posts work to the synchronization context.
            _tailEditorAutoScrollTimer = new System.Timers.Timer(100);
            _tailEditorAutoScrollTimer.Elapsed += TailEditorAutoScrollTimer_Elapsed;
        }

        /// <summary>
        /// Rulers, timer and content of the synthesize editor.
        /// </summary>
        private void InitializeSynthesizeEditor()
        {
            // Same horizontal settings as the tail editor: an empty sample ruler with 6 and 7
            // pixel margins, 100 per scale and zoom factor 2.
            _synthesizeEditorHRulerProperties = new HRulerProperties
            {
                Unit = HorizontalScaleUnit.Sample,
                Minimum = 0,
                Maximum = 0,
                StartValue = 0,
                StartOffset = 6,
                EndOffset = 7,
                ValuePerScale = 100,
                Ratio = 1,
                ZoomRatio = 2,
                MajorScaleLength = 8,
                MinorScaleLength = 4
            };

            // Half the tail editor's vertical range: -32768..32768 with 8192 per scale again gives
            // 65536 / 8192 = 8 scales at Ratio 1, with 32768 at the top edge.
            _synthesizeEditorVRulerProperties = new VRulerProperties
            {
                Unit = VerticalScaleUnit.Percentage,
                Minimum = -32768,
                Maximum = 32768,
                StartValue = 32768,
                StartOffset = 6,
                EndOffset = 7,
                ValuePerScale = 8192,
                Ratio = 1,
                ZoomRatio = 2,
                MajorScaleLength = 8,
                MinorScaleLength = 4
            };

            _synthesizeEditorHRulerContent = new Canvas();
            // Edit-mark canvas, cursor line and selection rectangle are made once here and reused
            // across redraws.
            _synthesizeEditorEditMarkCanvas = new Canvas();
            _editWavAreaCursorLine = new Line { Stroke = Brushes.Red, StrokeThickness = 1 };
            _editWavAreaSelectedRectangle = new Rectangle { Fill = selectedRangeBrush };

            // Timer of the synthesize editor, wired to its own Elapsed handler; like the tail
            // timer it starts disabled.
            _synthesizeEditorAutoScrollTimer = new System.Timers.Timer(100);
            _synthesizeEditorAutoScrollTimer.Elapsed += SynthesizeEditorAutoScrollTimer_Elapsed;
        }

        /// <summary>
        /// Empties both editors: nothing is edited any more.
        /// </summary>
        private void ClearAll()
        {
            // Handlers are unhooked before the references go, so later changes on the old pitch
            // section or timbre no longer reach this view model; the null checks let ClearAll run
            // when nothing was loaded.
            if (_pitchSection != null)
            {
                _pitchSection.PropertyChanged -= this._pitchSection_PropertyChanged;
            }
            if (_timbre != null)
            {
                _timbre.PropertyChanged -= this._timbre_PropertyChanged;
            }
            // With _pitchSection, _timbre and _wavFile null, most handlers below return at their
            // _wavFile check and the Generate methods draw nothing.
            _pitchSection = null;
            _timbre = null;
            _wavFile = null;

            // Tail editor back to its empty state: no loop, no selection, cursor at sample 0, new
            // node lists and no synthesized samples.
            _tailEditorLoopRange = null;
            _tailEditorSelectedSampleRange = null;
            _tailEditorCurrentSampleIndex = 0;
            _tailEditorOriginalAmplitudeNodes = new List<INode>();
            _tailEditorAmplitudeNodes = new List<INode>();
            _tailEditorSynthesizeSamples.Clear();

            // Synthesize editor back to its empty state: all four section ranges and the selection
            // null, cursor at 0, node and sample lists emptied.
            _synthesizeEditorLoopRange = null;
            _synthesizeEditorAttackDecayRange = null;
            _synthesizeEditorSustainRange = null;
            _synthesizeEditorReleaseRange = null;
            _synthesizeEditorSelectedSampleRange = null;
            _synthesizeEditorCurrentSampleIndex = 0;
            _synthesizeEditorOriginalAmplitudeNodes = new List<INode>();
            _synthesizeEditorAmplitudeNodes = new List<INode>();
            _synthesizeEditorOriginalSamples.Clear();
            _synthesizeEditorSynthesizeSamples.Clear();
            // A count of 0 makes select-all do nothing and keeps cursor-right from moving (the
            // test index < -1 fails) until a new source sets the count.
            _synthesizeSampleCount = 0;
            _vibratoNodes.Clear();

            // Rulers return to an empty, unzoomed view: Maximum 0 makes the ruler generators take
            // their early return, and Ratio 1 lets PixelPerScale be recomputed from the view size
            // on the next load.
            _tailEditorHRulerProperties.Maximum = 0;
            _tailEditorHRulerProperties.StartValue = 0;
            _tailEditorHRulerProperties.Ratio = 1;
            _synthesizeEditorHRulerProperties.Maximum = 0;
            _synthesizeEditorHRulerProperties.StartValue = 0;
            _synthesizeEditorHRulerProperties.Ratio = 1;

            // Both editors are redrawn from the cleared state so the views show empty areas; the
            // vibrato point and ellipse collections are emptied after
            // GenerateSynthesizeEditorContent and before the bound values are refreshed.
            GenerateTailEditorContent();
            RefreshTailEditorInformation();
            GenerateSynthesizeEditorContent();
            _editWavAreaVibratoPoints.Clear();
            _editWavAreaVibratoEllipses.Clear();
            RefreshSynthesizeEditorInformation();

            // IsSync ends true, the same state ExecuteSynchroize leaves, so no pending
            // synchronization is shown for an empty editor.
            this.InstrumentName = string.Empty;
            this.HasSource = false;
            this.IsSync = true;
        }

        #endregion // Initialize / Clear

        #region Event Handler

        /// <summary>
        /// Both players are stopped and their playing flags cleared before ClearAll empties the
        /// state the players and play lines work on.
        /// </summary>
        private void ProjectService_CurrentIdbChanged(object sender, IdbFileEventArgs e)
        {
            // the edited subpatch belongs to the IDB that is no longer current
            TailEditorStopPlayer();
            _tailEditorIsPlaying = false;
            SynthesizeEditorStopPlayer();
            _synthesizeEditorIsPlaying = false;

            this.ClearAll();
        }

        private void ProjectService_PitchSectionRemoved(object sender, IdbFileEventArgs e)
        {
            // Reacts only when the removed sections include the one being edited; removing other
            // sections, or a null list, leaves both editors untouched.
            if (_pitchSection != null && e.PitchSections != null && e.PitchSections.Contains(_pitchSection))
            {
                TailEditorStopPlayer();
                _tailEditorIsPlaying = false;
                SynthesizeEditorStopPlayer();
                _synthesizeEditorIsPlaying = false;

                this.ClearAll();
            }
        }

        private void ProjectService_TimbreRemoved(object sender, IdbFileEventArgs e)
        {
            // Same rule as for removed pitch sections: only the removal of the edited timbre
            // clears the editors.
            if (_timbre != null && e.Timbres != null && e.Timbres.Contains(_timbre))
            {
                TailEditorStopPlayer();
                _tailEditorIsPlaying = false;
                SynthesizeEditorStopPlayer();
                _synthesizeEditorIsPlaying = false;

                this.ClearAll();
            }
        }

        /// <summary>
        /// The edited timbre changed (property grid): reload both editors from it.
        /// </summary>
        private void _timbre_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events from any other timbre are ignored, and so is any event after ClearAll,
            // because _timbre is then null and cannot equal the sender.
            Timbre temp = sender as Timbre;
            if (temp == null || temp != _timbre)
            {
                return;
            }

            switch (e.PropertyName)
            {
                // A new source file may arrive without samples; it is then filled from a freshly
                // opened copy of the same path, and if opening returns null the sample list stays
                // empty.
                case "SourceFile":
                    _wavFile = _timbre.SourceFile;
                    if (_wavFile.Samples.Count == 0)
                    {
                        WavFile wavFile = _projectService.OpenWavFile(_wavFile.FilePath);
                        if (wavFile != null)
                        {
                            _wavFile.SampleData = wavFile.SampleData;
                            _wavFile.Samples = wavFile.Samples;
                        }
                    }
                    // Synthesized length from ms to samples, rounded half up: 500 ms at 16000 Hz
                    // gives 500 / 1000 × 16000 + 0.5 = 8000.5, truncated to 8000.
                    _synthesizeSampleCount = (int)(_timbre.SynthesizeWavTime / 1000.0 * _wavFile.SampleRate + 0.5);
                    this.ReloadWavFile2();
                    break;

                // Mode and length changes recompute the count the same way and reload through
                // ReloadWavFile2; they read _wavFile.SampleRate, so they rely on a source file
                // already being set.
                case "Mode":
                case "SynthesizeWavTime":
                    _synthesizeEditorSynthesizeMode = _timbre.Mode;
                    _synthesizeSampleCount = (int)(_timbre.SynthesizeWavTime / 1000.0 * _wavFile.SampleRate + 0.5);
                    this.ReloadWavFile2();
                    break;
            }
        }

        private void TailEditorAutoScrollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Posting hands TailEditorAutoScroll to the UI context, because it changes bound
            // collections and ruler canvases that may not be touched from the timer thread.
            if (_synchronizationContext != null)
            {
                _synchronizationContext.Post(state => TailEditorAutoScroll(), null);
            }
        }

        private void SynthesizeEditorAutoScrollTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Same hand-off as the tail timer, for SynthesizeEditorAutoScroll.
            if (_synchronizationContext != null)
            {
                _synchronizationContext.Post(state => SynthesizeEditorAutoScroll(), null);
            }
        }

        #endregion // Event Handler

        #region Commands

        /// <summary>
        /// Every command property creates its RelayCommand on first read and returns that instance
        /// afterwards, so repeated bindings share one command. None passes a CanExecute delegate;
        /// each Execute method does its own checks and returns when it cannot act.
        /// </summary>
        public RelayCommand<SizeChangedEventArgs> EditTailAreaSizeChangedCommand
        {
            get
            {
                return _editTailAreaSizeChanged ?? (_editTailAreaSizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteEditTailAreaSizeChanged));
            }
        }

        public RelayCommand<MouseButtonEventArgs> EditTailAreaMouseDownCommand
        {
            get
            {
                return _editTailAreaMouseDown ?? (_editTailAreaMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteEditTailAreaMouseDown));
            }
        }

        public RelayCommand<MouseEventArgs> EditTailAreaMouseMoveCommand
        {
            get
            {
                return _editTailAreaMouseMove ?? (_editTailAreaMouseMove = new RelayCommand<MouseEventArgs>(ExecuteEditTailAreaMouseMove));
            }
        }

        public RelayCommand<MouseButtonEventArgs> EditTailAreaMouseUpCommand
        {
            get
            {
                return _editTailAreaMouseUp ?? (_editTailAreaMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteEditTailAreaMouseUp));
            }
        }

        public RelayCommand<MouseWheelEventArgs> EditTailAreaMouseWheelCommand
        {
            get
            {
                return _editTailAreaMouseWheel ?? (_editTailAreaMouseWheel = new RelayCommand<MouseWheelEventArgs>(ExecuteEditTailAreaMouseWheel));
            }
        }

        public RelayCommand<MouseButtonEventArgs> EditTailAreaMouseDoubleClickCommand
        {
            get
            {
                return _editTailAreaMouseDoubleClick ?? (_editTailAreaMouseDoubleClick = new RelayCommand<MouseButtonEventArgs>(ExecuteEditTailAreaMouseDoubleClick));
            }
        }

        public RelayCommand<MouseEventArgs> EditTailAreaMouseEnterCommand
        {
            get
            {
                return _editTailAreaMouseEnter ?? (_editTailAreaMouseEnter = new RelayCommand<MouseEventArgs>(ExecuteEditTailAreaMouseEnter));
            }
        }

        public RelayCommand<DragEventArgs> EditTailAreaDragEnterCommand
        {
            get
            {
                return _editTailAreaDragEnter ?? (_editTailAreaDragEnter = new RelayCommand<DragEventArgs>(ExecuteEditTailAreaDragEnter));
            }
        }

        public RelayCommand<DragEventArgs> EditTailAreaDragOverCommand
        {
            get
            {
                return _editTailAreaDragOver ?? (_editTailAreaDragOver = new RelayCommand<DragEventArgs>(ExecuteEditTailAreaDragOver));
            }
        }

        public RelayCommand<DragEventArgs> EditTailAreaDropCommand
        {
            get
            {
                return _editTailAreaDrop ?? (_editTailAreaDrop = new RelayCommand<DragEventArgs>(ExecuteEditTailAreaDrop));
            }
        }

        public RelayCommand<MouseButtonEventArgs> TailEditorVRulerUnitChangedCommand
        {
            get
            {
                return _tailEditorVRulerUnitChanged ?? (_tailEditorVRulerUnitChanged = new RelayCommand<MouseButtonEventArgs>(ExecuteTailEditorVRulerUnitChanged));
            }
        }

        public RelayCommand<MouseWheelEventArgs> TailEditorVRulerMouseWheelCommand
        {
            get
            {
                return _tailEditorVRulerMouseWheel ?? (_tailEditorVRulerMouseWheel = new RelayCommand<MouseWheelEventArgs>(ExecuteTailEditorVRulerMouseWheel));
            }
        }

        public RelayCommand<MouseButtonEventArgs> TailEditorVRulerMouseDownCommand
        {
            get
            {
                return _tailEditorVRulerMouseDown ?? (_tailEditorVRulerMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteTailEditorVRulerMouseDown));
            }
        }

        public RelayCommand<MouseEventArgs> TailEditorVRulerMouseMoveCommand
        {
            get
            {
                return _tailEditorVRulerMouseMove ?? (_tailEditorVRulerMouseMove = new RelayCommand<MouseEventArgs>(ExecuteTailEditorVRulerMouseMove));
            }
        }

        public RelayCommand<MouseButtonEventArgs> TailEditorVRulerMouseUpCommand
        {
            get
            {
                return _tailEditorVRulerMouseUp ?? (_tailEditorVRulerMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteTailEditorVRulerMouseUp));
            }
        }

        /// <summary>
        /// The command parameter is the Line to animate, as SynthesizeEditorShowPlayLine does for
        /// the synthesize editor.
        /// </summary>
        public RelayCommand<Line> TailEditorPlayCommand
        {
            get
            {
                return _tailEditorPlay ?? (_tailEditorPlay = new RelayCommand<Line>(ExecuteTailEditorPlay));
            }
        }

        public RelayCommand TailEditorStopCommand
        {
            get
            {
                return _tailEditorStop ?? (_tailEditorStop = new RelayCommand(ExecuteTailEditorStop));
            }
        }

        public RelayCommand TailEditorImportCommand
        {
            get
            {
                return _tailEditorImport ?? (_tailEditorImport = new RelayCommand(ExecuteTailEditorImport));
            }
        }

        public RelayCommand TailEditorExportCommand
        {
            get
            {
                return _tailEditorExport ?? (_tailEditorExport = new RelayCommand(ExecuteTailEditorExport));
            }
        }

        public RelayCommand TailEditorSelectAllCommand
        {
            get
            {
                return _tailEditorSelectAll ?? (_tailEditorSelectAll = new RelayCommand(ExecuteTailEditorSelectAll));
            }
        }

        public RelayCommand TailEditorNodeListCommand
        {
            get
            {
                return _tailEditorNodeList ?? (_tailEditorNodeList = new RelayCommand(ExecuteTailEditorNodeList));
            }
        }

        /// <summary>
        /// Removes the tail editor's amplitude nodes; the synthesize editor has the matching
        /// command at the end of this group.
        /// </summary>
        public RelayCommand TailEditorClearAllAmplitudeNodesCommand
        {
            get
            {
                return _tailEditorClearAllAmplitudeNodes ?? (_tailEditorClearAllAmplitudeNodes = new RelayCommand(ExecuteTailEditorClearAllAmplitudeNodes));
            }
        }

        public RelayCommand<KeyEventArgs> TailEditorKeyDownCommand
        {
            get
            {
                return _tailEditorKeyDown ?? (_tailEditorKeyDown = new RelayCommand<KeyEventArgs>(ExecuteTailEditorKeyDown));
            }
        }

        public RelayCommand<KeyEventArgs> TailEditorKeyUpCommand
        {
            get
            {
                return _tailEditorKeyUp ?? (_tailEditorKeyUp = new RelayCommand<KeyEventArgs>(ExecuteTailEditorKeyUp));
            }
        }

        /// <summary>
        /// Commands of the synthesize wave area; their handlers are in the Edit Wav Area Mouse
        /// region below.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> EditWavAreaMouseDownCommand
        {
            get
            {
                return _editWavAreaMouseDown ?? (_editWavAreaMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteEditWavAreaMouseDown));
            }
        }

        public RelayCommand<MouseEventArgs> EditWavAreaMouseMoveCommand
        {
            get
            {
                return _editWavAreaMouseMove ?? (_editWavAreaMouseMove = new RelayCommand<MouseEventArgs>(ExecuteEditWavAreaMouseMove));
            }
        }

        public RelayCommand<MouseButtonEventArgs> EditWavAreaMouseUpCommand
        {
            get
            {
                return _editWavAreaMouseUp ?? (_editWavAreaMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteEditWavAreaMouseUp));
            }
        }

        public RelayCommand<MouseWheelEventArgs> EditWavAreaMouseWheelCommand
        {
            get
            {
                return _editWavAreaMouseWheel ?? (_editWavAreaMouseWheel = new RelayCommand<MouseWheelEventArgs>(ExecuteEditWavAreaMouseWheel));
            }
        }

        public RelayCommand<MouseButtonEventArgs> EditWavAreaMouseDoubleClickCommand
        {
            get
            {
                return _editWavAreaMouseDoubleClick ?? (_editWavAreaMouseDoubleClick = new RelayCommand<MouseButtonEventArgs>(ExecuteEditWavAreaMouseDoubleClick));
            }
        }

        public RelayCommand<MouseEventArgs> EditWavAreaMouseEnterCommand
        {
            get
            {
                return _editWavAreaMouseEnter ?? (_editWavAreaMouseEnter = new RelayCommand<MouseEventArgs>(ExecuteEditWavAreaMouseEnter));
            }
        }

        public RelayCommand<DragEventArgs> EditWavAreaDragEnterCommand
        {
            get
            {
                return _editWavAreaDragEnter ?? (_editWavAreaDragEnter = new RelayCommand<DragEventArgs>(ExecuteEditWavAreaDragEnter));
            }
        }

        public RelayCommand<DragEventArgs> EditWavAreaDragOverCommand
        {
            get
            {
                return _editWavAreaDragOver ?? (_editWavAreaDragOver = new RelayCommand<DragEventArgs>(ExecuteEditWavAreaDragOver));
            }
        }

        public RelayCommand<DragEventArgs> EditWavAreaDropCommand
        {
            get
            {
                return _editWavAreaDrop ?? (_editWavAreaDrop = new RelayCommand<DragEventArgs>(ExecuteEditWavAreaDrop));
            }
        }

        /// <summary>
        /// Commands of the edit-mark area, where the section marks named by the constants at the
        /// top are dragged.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> SynthesizeEditorEditMarkAreaMouseDownCommand
        {
            get
            {
                return _synthesizeEditorEditMarkAreaMouseDown ?? (_synthesizeEditorEditMarkAreaMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteSynthesizeEditorEditMarkAreaMouseDown));
            }
        }

        public RelayCommand<MouseEventArgs> SynthesizeEditorEditMarkAreaMouseMoveCommand
        {
            get
            {
                return _synthesizeEditorEditMarkAreaMouseMove ?? (_synthesizeEditorEditMarkAreaMouseMove = new RelayCommand<MouseEventArgs>(ExecuteSynthesizeEditorEditMarkAreaMouseMove));
            }
        }

        public RelayCommand<MouseButtonEventArgs> SynthesizeEditorEditMarkAreaMouseUpCommand
        {
            get
            {
                return _synthesizeEditorEditMarkAreaMouseUp ?? (_synthesizeEditorEditMarkAreaMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteSynthesizeEditorEditMarkAreaMouseUp));
            }
        }

        /// <summary>
        /// Ruler commands of the synthesize editor: size changes, unit toggles, wheel zoom and
        /// mouse drags on each ruler.
        /// </summary>
        public RelayCommand<SizeChangedEventArgs> SynthesizeEditorHRulerSizeChangedCommand
        {
            get
            {
                return _synthesizeEditorHRulerSizeChanged ?? (_synthesizeEditorHRulerSizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteSynthesizeEditorHRulerSizeChanged));
            }
        }

        public RelayCommand<MouseButtonEventArgs> SynthesizeEditorHRulerUnitChangedCommand
        {
            get
            {
                return _synthesizeEditorHRulerUnitChanged ?? (_synthesizeEditorHRulerUnitChanged = new RelayCommand<MouseButtonEventArgs>(ExecuteSynthesizeEditorHRulerUnitChanged));
            }
        }

        public RelayCommand<MouseWheelEventArgs> SynthesizeEditorHRulerMouseWheelCommand
        {
            get
            {
                return _synthesizeEditorHRulerMouseWheel ?? (_synthesizeEditorHRulerMouseWheel = new RelayCommand<MouseWheelEventArgs>(ExecuteSynthesizeEditorHRulerMouseWheel));
            }
        }

        public RelayCommand<MouseButtonEventArgs> SynthesizeEditorHRulerMouseDownCommand
        {
            get
            {
                return _synthesizeEditorHRulerMouseDown ?? (_synthesizeEditorHRulerMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteSynthesizeEditorHRulerMouseDown));
            }
        }

        public RelayCommand<MouseEventArgs> SynthesizeEditorHRulerMouseMoveCommand
        {
            get
            {
                return _synthesizeEditorHRulerMouseMove ?? (_synthesizeEditorHRulerMouseMove = new RelayCommand<MouseEventArgs>(ExecuteSynthesizeEditorHRulerMouseMove));
            }
        }

        public RelayCommand<MouseButtonEventArgs> SynthesizeEditorHRulerMouseUpCommand
        {
            get
            {
                return _synthesizeEditorHRulerMouseUp ?? (_synthesizeEditorHRulerMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteSynthesizeEditorHRulerMouseUp));
            }
        }

        public RelayCommand<SizeChangedEventArgs> SynthesizeEditorVRulerSizeChangedCommand
        {
            get
            {
                return _synthesizeEditorVRulerSizeChanged ?? (_synthesizeEditorVRulerSizeChanged = new RelayCommand<SizeChangedEventArgs>(ExecuteSynthesizeEditorVRulerSizeChanged));
            }
        }

        public RelayCommand<MouseButtonEventArgs> SynthesizeEditorVRulerUnitChangedCommand
        {
            get
            {
                return _synthesizeEditorVRulerUnitChanged ?? (_synthesizeEditorVRulerUnitChanged = new RelayCommand<MouseButtonEventArgs>(ExecuteSynthesizeEditorVRulerUnitChanged));
            }
        }

        public RelayCommand<MouseWheelEventArgs> SynthesizeEditorVRulerMouseWheelCommand
        {
            get
            {
                return _synthesizeEditorVRulerMouseWheel ?? (_synthesizeEditorVRulerMouseWheel = new RelayCommand<MouseWheelEventArgs>(ExecuteSynthesizeEditorVRulerMouseWheel));
            }
        }

        public RelayCommand<MouseButtonEventArgs> SynthesizeEditorVRulerMouseDownCommand
        {
            get
            {
                return _synthesizeEditorVRulerMouseDown ?? (_synthesizeEditorVRulerMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteSynthesizeEditorVRulerMouseDown));
            }
        }

        public RelayCommand<MouseEventArgs> SynthesizeEditorVRulerMouseMoveCommand
        {
            get
            {
                return _synthesizeEditorVRulerMouseMove ?? (_synthesizeEditorVRulerMouseMove = new RelayCommand<MouseEventArgs>(ExecuteSynthesizeEditorVRulerMouseMove));
            }
        }

        public RelayCommand<MouseButtonEventArgs> SynthesizeEditorVRulerMouseUpCommand
        {
            get
            {
                return _synthesizeEditorVRulerMouseUp ?? (_synthesizeEditorVRulerMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteSynthesizeEditorVRulerMouseUp));
            }
        }

        public RelayCommand SynthesizeEditorClearAllAmplitudeNodesCommand
        {
            get
            {
                return _synthesizeEditorClearAllAmplitudeNodes ?? (_synthesizeEditorClearAllAmplitudeNodes = new RelayCommand(ExecuteSynthesizeEditorClearAllAmplitudeNodes));
            }
        }
        #endregion // Commands

        #region Command Handler

        private void ExecuteEmpty()
        {
        }

        /// <summary>
        /// No context menu while nothing is loaded or the subpatch cannot be edited.
        /// </summary>
        private void ExecuteContextMenuOpening(ContextMenuEventArgs e)
        {
            // Marking the event handled keeps WPF from opening the menu; with a wave loaded and
            // editing allowed the menu opens normally.
            if (_wavFile == null || !_canEdit)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// The selection of the tail editor becomes the tail (loop) section.
        /// </summary>
        private void ExecuteSetTailSection()
        {
            // Needs a loaded wave and a selection; the cursor alone cannot become a loop.
            if (_wavFile == null || _tailEditorSelectedSampleRange == null)
            {
                return;
            }

            // The ends are ordered because a selection dragged right to left has End before Start:
            // a drag from 900 back to 300 still gives the loop 300..900.
            long start = Math.Min(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);
            long end = Math.Max(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);
            _tailEditorLoopRange = new Range(start, end);
            // Stored on the pitch section if one is edited, otherwise on the timbre, then the head
            // and loop rectangles and bound values are redrawn.
            SetLoopRange(_tailEditorLoopRange);

            GenerateEditTailAreaHeadTailRectangles();
            RefreshTailEditorHeadTailSectionInformation();

            // Clearing IsSync and then calling ExecuteSynchroize at once pushes the new head/loop
            // split into the synthesize editor, which sets IsSync back to true before the content
            // change is reported.
            IsSync = false;
            ExecuteSynchroize();
            _communicatingService.ReportContentChanged();
        }

        private void ExecuteClearTailSection()
        {
            if (_wavFile == null || _tailEditorLoopRange == null)
            {
                return;
            }

            // Removing the loop stores null the same way, which makes the head/tail rectangles
            // disappear on the redraw.
            _tailEditorLoopRange = null;
            SetLoopRange(_tailEditorLoopRange);

            GenerateEditTailAreaHeadTailRectangles();
            RefreshTailEditorHeadTailSectionInformation();

            IsSync = false;
            ExecuteSynchroize();
            _communicatingService.ReportContentChanged();
        }

        /// <summary>
        /// The selection of the tail editor becomes the release section of the synthesized wave.
        /// </summary>
        private void ExecuteSetReleaseSection()
        {
            // Needs a loaded wave, a tail selection and permission to edit the release section;
            // without any of these nothing changes.
            if (_wavFile == null || _tailEditorSelectedSampleRange == null || !_canEditRelese)
            {
                return;
            }

            long start = Math.Min(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);
            long end = Math.Max(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End);
            // The selection is clipped to the synthesized wave: with 8000 synthesized samples a
            // selection 7500..9000 becomes 7500..7999.
            if (end >= _synthesizeSampleCount)
            {
                end = _synthesizeSampleCount - 1;
            }
            // A range left with no length, or inverted by the clip (start at or past the last
            // sample), is rejected.
            if (end <= start)
            {
                return;
            }

            // The new range is in place before AdjustADSR runs and before SetReleaseRange stores
            // the range object on the pitch section or timbre.
            _synthesizeEditorReleaseRange = new Range(start, end);
            AdjustADSR();
            SetReleaseRange(_synthesizeEditorReleaseRange);

            // Samples are rebuilt from the new release before the content is drawn from them; the
            // bound values are refreshed last and the change reported.
            GenerateSynthesizeEditorSynthesizeSamples();
            GenerateSynthesizeEditorContent();
            RefreshSynthesizeEditorInformation();
            _communicatingService.ReportContentChanged();
        }

        private void ExecuteClearReleaseSection()
        {
            if (_wavFile == null || _synthesizeEditorReleaseRange == null || !_canEditRelese)
            {
                return;
            }

            // Clearing the release stores null and rebuilds samples, drawing and bound values in
            // the same order as setting it.
            _synthesizeEditorReleaseRange = null;
            SetReleaseRange(_synthesizeEditorReleaseRange);

            GenerateSynthesizeEditorSynthesizeSamples();
            GenerateSynthesizeEditorContent();
            RefreshSynthesizeEditorInformation();
            _communicatingService.ReportContentChanged();
        }

        /// <summary>
        /// Hands the head and tail sections and the wave of the tail editor on to the synthesize editor.
        /// </summary>
        private void ExecuteSynchroize()
        {
            if (_wavFile == null)
            {
                return;
            }

            // Only in HeadAndTail mode does the head of the tail editor become the attack/decay
            // section: a loop starting at 1200 gives attack/decay 0..1200, while no loop, or a
            // loop starting at 0, gives none.
            if (_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail)
            {
                if (_tailEditorLoopRange != null && _tailEditorLoopRange.Start > 0)
                {
                    _synthesizeEditorAttackDecayRange = new Range(0, _tailEditorLoopRange.Start);
                }
                else
                {
                    _synthesizeEditorAttackDecayRange = null;
                }
                // The new attack/decay range is stored on the pitch section or timbre before
                // AdjustADSR runs with it.
                SetAttackDecayRange(_synthesizeEditorAttackDecayRange);
                AdjustADSR();
            }

            // Original samples are generated before the synthesized ones, the drawing follows, and
            // the bound values are refreshed last.
            GenerateSynthesizeEditorOriginalSamples();
            GenerateSynthesizeEditorSynthesizeSamples();
            GenerateSynthesizeEditorContent();
            RefreshSynthesizeEditorInformation();

            IsSync = true;
        }

        private void ExecuteTailEditorKeyDown(KeyEventArgs e)
        {
            // Either Shift key counts; the flag stays set until the matching key-up event.
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                _tailEditorShiftKeyIsPressed = true;
            }
        }

        private void ExecuteTailEditorKeyUp(KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                _tailEditorShiftKeyIsPressed = false;
            }
        }

        private void ExecuteSynthesizeEditorSelectAll()
        {
            // Selects every synthesized sample: with 8000 samples the range is 0..7999; with no
            // wave or no samples nothing changes.
            if (_wavFile != null && _synthesizeSampleCount > 0)
            {
                _synthesizeEditorSelectedSampleRange = new Range(0, _synthesizeSampleCount - 1);
                GenerateEditWavAreaSelectModeCanvas();
                RefreshSynthesizeEditorSelectedRangeInformation();
            }
        }

        private void ExecuteSynthesizeEditorZoomInHorizontally()
        {
            if (_wavFile == null || !SynthesizeEditorCanZoomInHorizontally)
            {
                return;
            }
            // Zooms one level in around the reference sample, so that sample keeps its x position
            // on screen.
            SynthesizeEditorZoomInOutHorizontally(SynthesizeEditorZoomReferenceSampleIndex(), 1);
        }

        private void ExecuteSynthesizeEditorZoomOutHorizontally()
        {
            if (_wavFile == null || !SynthesizeEditorCanZoomOutHorizontally)
            {
                return;
            }
            SynthesizeEditorZoomInOutHorizontally(SynthesizeEditorZoomReferenceSampleIndex(), -1);
        }

        private void ExecuteSynthesizeEditorZoomInVertically()
        {
            if (_wavFile == null || !SynthesizeEditorCanZoomInVertically)
            {
                return;
            }
            // Vertical zoom multiplies Ratio by ZoomRatio around sample value 0 (1 → 2 → 4 with
            // ZoomRatio 2); both Can* properties are raised so the zoom buttons update.
            SynthesizeEditorZoomInOutVertically(0, _synthesizeEditorVRulerProperties.Ratio * _synthesizeEditorVRulerProperties.ZoomRatio);
            RaisePropertyChanged("SynthesizeEditorCanZoomInVertically");
            RaisePropertyChanged("SynthesizeEditorCanZoomOutVertically");
        }

        private void ExecuteSynthesizeEditorZoomOutVertically()
        {
            if (_wavFile == null || !SynthesizeEditorCanZoomOutVertically)
            {
                return;
            }
            // Zooming out divides Ratio by ZoomRatio, again around sample value 0.
            SynthesizeEditorZoomInOutVertically(0, _synthesizeEditorVRulerProperties.Ratio / _synthesizeEditorVRulerProperties.ZoomRatio);
            RaisePropertyChanged("SynthesizeEditorCanZoomInVertically");
            RaisePropertyChanged("SynthesizeEditorCanZoomOutVertically");
        }

        /// <summary>
        /// The cursor, or the start of the selection, is the reference of the buttons' zoom.
        /// </summary>
        private long SynthesizeEditorZoomReferenceSampleIndex()
        {
            if (_synthesizeEditorSelectedSampleRange != null)
            {
                // The smaller end of the selection is used, whichever way it was dragged.
                return Math.Min(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
            }
            return _synthesizeEditorCurrentSampleIndex;
        }

        private void ExecuteSynthesizeEditorCursorLineMoveLeft()
        {
            // Does nothing while the synthesize editor plays or with no wave.
            if (_wavFile == null || _synthesizeEditorIsPlaying)
            {
                return;
            }
            // Moving the cursor drops any selection; at sample 0 the cursor stays, but the
            // selection is still dropped and the canvas redrawn.
            _synthesizeEditorSelectedSampleRange = null;
            if (_synthesizeEditorCurrentSampleIndex > 0)
            {
                _synthesizeEditorCurrentSampleIndex--;
            }
            GenerateEditWavAreaSelectModeCanvas();
            RefreshSynthesizeEditorSelectedRangeInformation();
        }

        private void ExecuteSynthesizeEditorCursorLineMoveRight()
        {
            if (_wavFile == null || _synthesizeEditorIsPlaying)
            {
                return;
            }
            _synthesizeEditorSelectedSampleRange = null;
            // The upper limit is the last synthesized sample: with 8000 samples the cursor stops
            // at 7999.
            if (_synthesizeEditorCurrentSampleIndex < _synthesizeSampleCount - 1)
            {
                _synthesizeEditorCurrentSampleIndex++;
            }
            GenerateEditWavAreaSelectModeCanvas();
            RefreshSynthesizeEditorSelectedRangeInformation();
        }

        private void ExecuteSynthesizeEditorKeyDown(KeyEventArgs e)
        {
            // Shift only sets a flag; the arrow keys move the cursor one sample.
            switch (e.Key)
            {
                case Key.LeftShift:
                case Key.RightShift:
                    _synthesizeEditorShiftKeyIsPressed = true;
                    break;
                case Key.Left:
                    ExecuteSynthesizeEditorCursorLineMoveLeft();
                    // Marked handled so no later handler also acts on the arrow key after the
                    // cursor has moved.
                    e.Handled = true;
                    break;
                case Key.Right:
                    ExecuteSynthesizeEditorCursorLineMoveRight();
                    e.Handled = true;
                    break;
            }
        }

        private void ExecuteSynthesizeEditorKeyUp(KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                _synthesizeEditorShiftKeyIsPressed = false;
            }
        }

        /// <summary>
        /// Editing of a selection text box ends: its text goes to the bound property.
        /// </summary>
        private void ExecuteSynthesizeEditorTextBoxEndEdit(TextBox textBox)
        {
            if (textBox == null)
            {
                return;
            }
            // Only a TextBox with a binding on Text is affected; others are left alone.
            BindingExpression binding = textBox.GetBindingExpression(TextBox.TextProperty);
            if (binding != null)
            {
                // Pushes the text to the bound property at once; a TextBox binding updates on lost
                // focus by default, so this makes the value take effect when editing ends.
                binding.UpdateSource();
            }
        }

        /// <summary>
        /// The selection text boxes take digits only.
        /// </summary>
        private void ExecuteSynthesizeEditorSelectionTextParsing(TextCompositionEventArgs e)
        {
            // Each typed chunk must consist only of digits; marking the event handled drops the
            // input, so "12" is accepted while "-" or "." is rejected.
            e.Handled = !Regex.IsMatch(e.Text, @"^[0-9]+$");
        }

        #endregion // Command Handler

        #region Properties

        /// <summary>
        /// Whether the release section may be edited (not for a NY5+ Lite subpatch, whose envelope comes
        /// from its env file).
        /// </summary>
        public bool CanEditRelease
        {
            get { return _canEditRelese; }
            set
            {
                // A change is raised only when the value differs, which keeps bindings from
                // refreshing for repeated assignments.
                if (_canEditRelese != value)
                {
                    _canEditRelese = value;
                    RaisePropertyChanged("CanEditRelease");
                }
            }
        }

        #region Tail Editor

        /// <summary>
        /// Collections are exposed by reference; the Generate methods change their contents in
        /// place, so the same instances stay bound.
        /// </summary>
        public ObservableCollection<Rectangle> EditTailAreaHeadTailRectangles
        {
            get { return _editTailAreaHeadTailRectangles; }
        }

        public ObservableCollection<Line> EditTailAreaHorizontalGridLines
        {
            get { return _editTailAreaHorizontalGridLines; }
        }

        public ObservableCollection<Line> EditTailAreaVerticalGridLines
        {
            get { return _editTailAreaVerticalGridLines; }
        }

        public ObservableCollection<Point> EditTailAreaWavPoints
        {
            get { return _editTailAreaWavPoints; }
        }

        public ObservableCollection<Rectangle> EditTailAreaWavSampleRectangles
        {
            get { return _editTailAreaWavSampleRectangles; }
        }

        public ObservableCollection<Line> EditTailAreaCursorLines
        {
            get { return _editTailAreaCursorLines; }
        }

        public ObservableCollection<Rectangle> EditTailAreaSelectedRectangles
        {
            get { return _editTailAreaSelectedRectangles; }
        }

        public ObservableCollection<Point> EditTailAreaAmplitudePoints
        {
            get { return _editTailAreaAmplitudePoints; }
        }

        public ObservableCollection<Ellipse> EditTailAreaAmplitudeEllipses
        {
            get { return _editTailAreaAmplitudeEllipses; }
        }

        public ObservableCollection<Line> TailEditorVRulerScaleLines
        {
            get { return _tailEditorVRulerScaleLines; }
        }

        public ObservableCollection<TextBlock> TailEditorVRulerScaleTextBlocks
        {
            get { return _tailEditorVRulerScaleTextBlocks; }
        }

        public EditMode TailEditorMode
        {
            get { return _tailEditorMode; }
            set
            {
                if (_tailEditorMode != value)
                {
                    _tailEditorMode = value;
                    RaisePropertyChanged("TailEditorMode");
                }
            }
        }

        public bool TailEditorIsLoop
        {
            get { return _tailEditorIsLoop; }
            set
            {
                // Assignments are ignored while the tail editor plays, so the loop flag cannot
                // change under a running playback.
                if (_tailEditorIsPlaying)
                {
                    return;
                }
                if (_tailEditorIsLoop != value)
                {
                    _tailEditorIsLoop = value;
                    RaisePropertyChanged("TailEditorIsLoop");
                }
            }
        }

        public bool EditTailAreaIsShowCoordinate
        {
            get { return _editTailAreaIsShowCoordinate; }
            set
            {
                if (_editTailAreaIsShowCoordinate != value)
                {
                    _editTailAreaIsShowCoordinate = value;
                    RaisePropertyChanged("EditTailAreaIsShowCoordinate");
                }
            }
        }

        /// <summary>
        /// The text of the node-coordinate label in the tail area, raised on change like the other
        /// properties.
        /// </summary>
        public string EditTailAreaCoordinate
        {
            get { return _editTailAreaCoordinate; }
            set
            {
                if (_editTailAreaCoordinate != value)
                {
                    _editTailAreaCoordinate = value;
                    RaisePropertyChanged("EditTailAreaCoordinate");
                }
            }
        }

        public double EditTailAreaCoordinateCanvasLeft
        {
            get { return _editTailAreaCoordinateCanvasLeft; }
            set
            {
                if (_editTailAreaCoordinateCanvasLeft != value)
                {
                    _editTailAreaCoordinateCanvasLeft = value;
                    RaisePropertyChanged("EditTailAreaCoordinateCanvasLeft");
                }
            }
        }

        public double EditTailAreaCoordinateCanvasTop
        {
            get { return _editTailAreaCoordinateCanvasTop; }
            set
            {
                if (_editTailAreaCoordinateCanvasTop != value)
                {
                    _editTailAreaCoordinateCanvasTop = value;
                    RaisePropertyChanged("EditTailAreaCoordinateCanvasTop");
                }
            }
        }

        /// <summary>
        /// Scrollbar bounds of the tail editor in samples; each setter raises a change only on a
        /// different value.
        /// </summary>
        public double TailEditorHScrollbarMaximum
        {
            get { return _tailEditorHScrollbarMaximum; }
            set
            {
                if (_tailEditorHScrollbarMaximum != value)
                {
                    _tailEditorHScrollbarMaximum = value;
                    RaisePropertyChanged("TailEditorHScrollbarMaximum");
                }
            }
        }

        public double TailEditorHScrollbarMinimum
        {
            get { return _tailEditorHScrollbarMinimum; }
            set
            {
                if (_tailEditorHScrollbarMinimum != value)
                {
                    _tailEditorHScrollbarMinimum = value;
                    RaisePropertyChanged("TailEditorHScrollbarMinimum");
                }
            }
        }

        public double TailEditorHScrollbarValue
        {
            get { return _tailEditorHScrollbarValue; }
            set
            {
                if (_tailEditorHScrollbarValue != value)
                {
                    _tailEditorHScrollbarValue = value;
                    RaisePropertyChanged("TailEditorHScrollbarValue");
                }
            }
        }

        public double TailEditorHScrollbarViewportSize
        {
            get { return _tailEditorHScrollbarViewportSize; }
            set
            {
                if (_tailEditorHScrollbarViewportSize != value)
                {
                    _tailEditorHScrollbarViewportSize = value;
                    RaisePropertyChanged("TailEditorHScrollbarViewportSize");
                }
            }
        }
        /// <summary>
        /// The same canvas instance that GenerateTailEditorHRulerContent refills; that method
        /// raises TailEditorHRulerContent after each refill.
        /// </summary>
        public Canvas TailEditorHRulerContent
        {
            get { return _tailEditorHRulerContent; }
        }

        public bool TailEditorHScrollbarIsEnabled
        {
            // The scrollbar is usable only when zoomed, i.e. Ratio not 1; with no ruler settings
            // yet it is disabled.
            get { return _tailEditorHRulerProperties != null && _tailEditorHRulerProperties.Ratio != 1.0; }
        }

        /// <summary>
        /// Localized label of the unit of the horizontal ruler.
        /// </summary>
        public string TailEditorHRulerUnit
        {
            get
            {
                if (_tailEditorHRulerProperties == null)
                {
                    return string.Empty;
                }
                // The unit's enum name is the resource key, with Time turned into "TimeMs": Sample
                // looks up "Sample", Time looks up "TimeMs".
                string key = _tailEditorHRulerProperties.Unit.ToString();
                if (key == "Time")
                {
                    key += "Ms";
                }
                return UiService.GetValueByKey(key);
            }
        }

        /// <summary>
        /// Start of the selection, or the cursor, in the unit of the horizontal ruler.
        /// </summary>
        public long TailEditorSelectRangeStart
        {
            get
            {
                // With no selection, start and end both report the cursor, so the bound pair shows
                // a zero-length range at the cursor.
                if (_tailEditorSelectedSampleRange == null)
                {
                    return TailEditorSampleIndexToUnit(_tailEditorCurrentSampleIndex);
                }
                return TailEditorSampleIndexToUnit(Math.Min(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End));
            }
        }

        public long TailEditorSelectRangeEnd
        {
            get
            {
                if (_tailEditorSelectedSampleRange == null)
                {
                    return TailEditorSampleIndexToUnit(_tailEditorCurrentSampleIndex);
                }
                return TailEditorSampleIndexToUnit(Math.Max(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End));
            }
        }

        /// <summary>
        /// Length of the head section (before the loop).
        /// </summary>
        public long TailEditorHeadDuration
        {
            get
            {
                // The head runs from sample 0 to the loop start, so its length equals the smaller
                // loop end: a loop from 4410 at 44100 Hz shows 4410 samples, or 4410 / 44100 ×
                // 1000 + 0.5 = 100.5 → 100 ms.
                if (_tailEditorLoopRange == null)
                {
                    return 0;
                }
                return TailEditorSampleCountToUnit(Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End));
            }
        }

        public long TailEditorLoopRangeStart
        {
            get
            {
                // -1 marks that no loop is set, for both the start and the end value.
                if (_tailEditorLoopRange == null)
                {
                    return -1;
                }
                return TailEditorSampleIndexToUnit(Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End));
            }
        }

        public long TailEditorLoopRangeEnd
        {
            get
            {
                if (_tailEditorLoopRange == null)
                {
                    return -1;
                }
                return TailEditorSampleIndexToUnit(Math.Max(_tailEditorLoopRange.Start, _tailEditorLoopRange.End));
            }
        }

        public long TailEditorWavLength
        {
            get
            {
                if (_wavFile == null)
                {
                    return 0;
                }
                // The sample count is taken as half the SampleDataLength, then converted to the
                // ruler's unit.
                return TailEditorSampleCountToUnit(_wavFile.SampleDataLength / 2);
            }
        }

        #endregion // Tail Editor

        #endregion // Properties

        #region Helpers

        /// <summary>
        /// Measures label text with the class's font settings; callers use its Width and Height to
        /// place and fit labels.
        /// </summary>
        private FormattedText GetFormattedText(string text)
        {
            return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                _fontTypeface, _fontSize, Brushes.Black);
        }

        private double SampleIndexToMs(double sampleIndex)
        {
            // Returns 0 with no wave or a zero sample rate instead of dividing by zero.
            if (_wavFile == null || _wavFile.SampleRate == 0)
            {
                return 0;
            }
            // 22050 samples at 44100 Hz give 22050 / 44100 × 1000 = 500 ms.
            return sampleIndex / _wavFile.SampleRate * 1000.0;
        }

        private long TailEditorSampleIndexToUnit(long sampleIndex)
        {
            if (_wavFile == null)
            {
                return 0;
            }
            // In Time unit the millisecond value is rounded by adding 0.5 before truncating; in
            // Sample unit the index passes through unchanged.
            if (_tailEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
            {
                return (int)(WavUtility.SampleIndexToMs(sampleIndex, _wavFile.SampleRate) + 0.5);
            }
            return sampleIndex;
        }

        private long TailEditorSampleCountToUnit(long sampleCount)
        {
            if (_wavFile == null)
            {
                return 0;
            }
            if (_tailEditorHRulerProperties.Unit == HorizontalScaleUnit.Time)
            {
                // 4410 samples at 44100 Hz give 100.5, truncated to 100 ms; with no wave the
                // result is 0.
                return (int)((double)sampleCount / _wavFile.SampleRate * 1000.0 + 0.5);
            }
            return sampleCount;
        }

        /// <summary>
        /// Steps of a horizontal ruler: the value between two major scales grows 1, 2, 5, 10, 20, 50 ... times
        /// minInterval until the label of the largest value fits between them.
        /// </summary>
        private DrawScaleProperties GetDecimalDrawScale(double width, HRulerProperties properties, double minInterval, double textWidth)
        {
            // Pixels per ruler value: PixelPerScale 50, Ratio 2 and ValuePerScale 100 give 1 pixel
            // per sample.
            double pixelPerValue = properties.PixelPerScale * properties.Ratio / properties.ValuePerScale;
            // With no width or an unusable scale, IntervalLength 0 is returned, and callers check
            // IntervalLength before drawing.
            if (width <= 0 || pixelPerValue <= 0 || double.IsInfinity(pixelPerValue) || double.IsNaN(pixelPerValue))
            {
                return new DrawScaleProperties(minInterval, 0, 1);
            }

            double intervalValue = minInterval;
            int minorScaleCount = 1;
            // Steps go 1, 2, 5, 10, 20, 50, 100: at 0.5 px per value and a 30 px label the gap
            // must exceed 39 px, so 50 (25 px) is passed over and 100 (50 px) is chosen, with 2
            // minor divisions since it came from doubling.
            while (intervalValue * pixelPerValue <= textWidth * 1.3)
            {
                // A value starting with "2" (2, 20, 200) becomes five halves of itself with 5
                // minor divisions; any other value doubles with 2 minor divisions.
                if (intervalValue.ToString().StartsWith("2"))
                {
                    intervalValue = intervalValue / 2 * 5;
                    minorScaleCount = 5;
                }
                else
                {
                    intervalValue = intervalValue * 2;
                    minorScaleCount = 2;
                }
            }
            return new DrawScaleProperties(intervalValue, intervalValue * pixelPerValue, minorScaleCount);
        }

        /// <summary>
        /// Steps of a vertical ruler in percent: the value between two major scales grows in steps of 1, 2, 5,
        /// 10, 20, 50 ... percent until the labels no longer overlap.
        /// </summary>
        private DrawScaleProperties GetVerticalDrawScale(double value, double center, double pixelPerScale, double interval,
            double ratio, double zoomRatio, double textHeight)
        {
            // Pixels per percent: 30 px per scale at Ratio 1 with 25 % per scale gives 1.2 px per
            // percent.
            double pixelPerValue = pixelPerScale * ratio / interval;
            if (pixelPerValue <= 0 || double.IsInfinity(pixelPerValue) || double.IsNaN(pixelPerValue))
            {
                return null;
            }

            double intervalValue = 1;
            int minorScaleCount = 1;
            // Unlike the horizontal ruler there is no 1.3 margin: with 1.2 px per percent and 16
            // px labels, 10 gives 12 px and loops on, and 20 gives 24 px and stops.
            while (intervalValue * pixelPerValue <= textHeight)
            {
                if (intervalValue.ToString().StartsWith("2"))
                {
                    intervalValue = intervalValue / 2 * 5;
                    minorScaleCount = 5;
                }
                else
                {
                    intervalValue = intervalValue * 2;
                    minorScaleCount = 2;
                }
            }
            return new DrawScaleProperties(intervalValue, intervalValue * pixelPerValue, minorScaleCount);
        }

        /// <summary>
        /// Steps of a vertical ruler in sample values (dB labels): one scale, doubled until the labels no
        /// longer overlap.
        /// </summary>
        private DrawScaleProperties GetVerticalDrawScale2(double sample, double center, double pixelPerScale, double valuePerScale,
            double ratio, double textHeight)
        {
            // Works in pixels per scale directly, not per value.
            double intervalLength = pixelPerScale * ratio;
            if (intervalLength <= 0 || double.IsInfinity(intervalLength) || double.IsNaN(intervalLength))
            {
                return null;
            }

            double intervalValue = valuePerScale;
            // Doubles value and length together: a 12 px scale of 8192 with 16 px labels becomes
            // 24 px per 16384.
            while (intervalLength <= textHeight)
            {
                intervalValue *= 2;
                intervalLength *= 2;
            }
            return new DrawScaleProperties(intervalValue, intervalLength, 1);
        }

        /// <summary>
        /// ADSR of the envelope of the synthesize editor, as ranges of node indexes.
        /// </summary>
        private ADSR GetADSR()
        {
            ADSR adsr = new ADSR();

            // Attack spans from node 0 to the node lying exactly at the end of the attack/decay
            // range; with no node there, or an end of 0, no Attack is set.
            if (_synthesizeEditorAttackDecayRange != null && _synthesizeEditorAttackDecayRange.End > 0)
            {
                foreach (INode node in _synthesizeEditorAmplitudeNodes)
                {
                    if (node.Abscissa == _synthesizeEditorAttackDecayRange.End)
                    {
                        adsr.Attack = new Range(0L, _synthesizeEditorAmplitudeNodes.IndexOf(node));
                        break;
                    }
                }
            }

            if (_synthesizeEditorReleaseRange != null)
            {
                // Release and sustain become node index ranges found by exact abscissa matches, or
                // null when a border has no node.
                adsr.Release = GetNodeIndexRange(_synthesizeEditorReleaseRange);
            }

            if (_synthesizeEditorSustainRange != null)
            {
                adsr.Sustain = GetNodeIndexRange(_synthesizeEditorSustainRange);
                // Decay runs from the attack's last node to the sustain's first, set only when the
                // attack ends strictly before it: attack 0..2 and sustain 4..5 give decay 2..4.
                if (adsr.Attack != null && adsr.Sustain != null && adsr.Attack.End < adsr.Sustain.Start)
                {
                    adsr.Decay = new Range(adsr.Attack.End, adsr.Sustain.Start);
                }
            }
            else if (adsr.Attack != null && adsr.Release != null && adsr.Attack.End < adsr.Release.Start)
            {
                adsr.Decay = new Range(adsr.Attack.End, adsr.Release.Start);
            }

            return adsr;
        }

        private Range GetNodeIndexRange(Range sampleRange)
        {
            int start = -1;
            int end = -1;
            // Walks from the last node backwards: the last node at the range end becomes end, then
            // the first node at the range start met after it becomes start. Abscissas 0, 100, 300,
            // 300, 800 with range 300..800 give 3..4.
            for (int index = _synthesizeEditorAmplitudeNodes.Count - 1; index >= 0; index--)
            {
                INode node = _synthesizeEditorAmplitudeNodes[index];
                if (node.Abscissa == sampleRange.End && end == -1)
                {
                    end = index;
                }
                else if (node.Abscissa == sampleRange.Start)
                {
                    start = index;
                    break;
                }
            }
            // A missing border returns null, including when a start node is met before any end
            // node.
            if (start == -1 || end == -1)
            {
                return null;
            }
            return new Range(start, end);
        }

        /// <summary>
        /// The pitch section takes priority: when both are set, only the pitch section receives the
        /// range; null clears it there.
        /// </summary>
        private void SetLoopRange(Range range)
        {
            if (_pitchSection != null)
            {
                _pitchSection.LoopRange = range;
            }
            else if (_timbre != null)
            {
                _timbre.LoopRange = range;
            }
        }

        /// <summary>
        /// Same pitch-section-first rule as SetLoopRange, for the attack/decay range.
        /// </summary>
        private void SetAttackDecayRange(Range range)
        {
            if (_pitchSection != null)
            {
                _pitchSection.AttackDecayRange = range;
            }
            else if (_timbre != null)
            {
                _timbre.AttackDecayRange = range;
            }
        }

        /// <summary>
        /// Same rule again for the sustain range; the release setter below follows it as well.
        /// </summary>
        private void SetSustainRange(Range range)
        {
            if (_pitchSection != null)
            {
                _pitchSection.SustainRange = range;
            }
            else if (_timbre != null)
            {
                _timbre.SustainRange = range;
            }
        }

        private void SetReleaseRange(Range range)
        {
            if (_pitchSection != null)
            {
                _pitchSection.ReleaseRange = range;
            }
            else if (_timbre != null)
            {
                _timbre.ReleaseRange = range;
            }
        }

        #endregion // Helpers

        #region Synthesize Editor

        /// <summary>
        /// Sample index to x: StartOffset plus (index − StartValue) scales of PixelPerScale × Ratio
        /// pixels. StartValue 1000, ValuePerScale 100, PixelPerScale 40, Ratio 2: index 1250 lands
        /// at 6 + 2.5 × 80 = 206.
        /// </summary>
        private double SynthesizeEditorSampleIndexToPosX(double index)
        {
            return _synthesizeEditorHRulerProperties.StartOffset + (index - _synthesizeEditorHRulerProperties.StartValue)
                / _synthesizeEditorHRulerProperties.ValuePerScale * (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio);
        }

        // 6: offset of the Canvas
        private double SynthesizeEditorSampleValueToPosY(double sampleValue)
        {
            // The top of the view (StartValue) sits at y 6: with StartValue 32768, ValuePerScale
            // 8192, PixelPerScale 30 and Ratio 1, sample 0 lies at 4 × 30 + 6 = 126.
            return (_synthesizeEditorVRulerProperties.StartValue - sampleValue) / _synthesizeEditorVRulerProperties.ValuePerScale
                * (_synthesizeEditorVRulerProperties.PixelPerScale * _synthesizeEditorVRulerProperties.Ratio) + 6;
        }

        private double SynthesizeEditorVRulerSampleValueToPosY(double sampleValue)
        {
            // Same mapping for the ruler itself, with the ruler's StartOffset in place of the
            // fixed 6.
            return _synthesizeEditorVRulerProperties.StartOffset + (_synthesizeEditorVRulerProperties.StartValue - sampleValue)
                / _synthesizeEditorVRulerProperties.ValuePerScale * (_synthesizeEditorVRulerProperties.PixelPerScale * _synthesizeEditorVRulerProperties.Ratio);
        }

        private int SynthesizeEditorVRulerPosYToSampleValue(double posY)
        {
            // Inverse of the ruler mapping: y back to scales below the top, then to a sample
            // value.
            double offset = (posY - _synthesizeEditorVRulerProperties.StartOffset)
                / (_synthesizeEditorVRulerProperties.PixelPerScale * _synthesizeEditorVRulerProperties.Ratio) * _synthesizeEditorVRulerProperties.ValuePerScale;
            double d = _synthesizeEditorVRulerProperties.StartValue - offset;
            int result = (int)d;
            // A fractional positive value is raised to the next integer: 100.3 becomes 101.
            if (d % 1 != 0)
            {
                result++;
            }
            return result;
        }

        private double SynthesizeEditorVRulerSampleValueToPercentage(double sampleValue)
        {
            // Percent of 32768 regardless of zoom: 16384 gives 50, −32768 gives −100.
            return sampleValue / 32768d * 100;
        }

        private long SynthesizeEditorPosXToSampleIndex(double posX)
        {
            double offset = (posX - _synthesizeEditorHRulerProperties.StartOffset)
                / (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio) * _synthesizeEditorHRulerProperties.ValuePerScale;
            // Inverse of SynthesizeEditorSampleIndexToPosX, rounded to the nearest sample: x 206
            // with the numbers above gives 1250.
            long result = (long)(_synthesizeEditorHRulerProperties.StartValue + offset + 0.5);
            // Clamped to 0..count − 1; with a count of 0 the first clamp yields −1 and the second
            // raises it to 0.
            if (result >= _synthesizeSampleCount)
            {
                result = _synthesizeSampleCount - 1;
            }
            if (result < 0)
            {
                result = 0;
            }
            return result;
        }

        // 6: offset of the Canvas
        private int SynthesizeEditorPosYToSampleValue(double posY)
        {
            // Inverse of SynthesizeEditorSampleValueToPosY: y 126 with the numbers above gives 0.
            double offset = (posY - 6) / (_synthesizeEditorVRulerProperties.PixelPerScale * _synthesizeEditorVRulerProperties.Ratio)
                * _synthesizeEditorVRulerProperties.ValuePerScale;
            double d = _synthesizeEditorVRulerProperties.StartValue - offset;
            int result = (int)d;
            if (d % 1 != 0)
            {
                result++;
            }
            // Results outside −32768..32768, from points above or below the drawn range, are held
            // at the limits.
            if (result < -32768)
            {
                result = -32768;
            }
            else if (result > 32768)
            {
                result = 32768;
            }
            return result;
        }

        private int SynthesizeEditorMsToSampleIndex(double ms)
        {
            int result = 0;
            if (_wavFile != null)
            {
                // ms to an index, minus one: 10 ms at 8000 Hz gives 80 − 1 = 79. Results below 0
                // become 0, and once a synthesized count exists they are held at its last index.
                // Without a wave the result is 0.
                result = (int)(ms / 1000.0 * _wavFile.SampleRate + 0.5) - 1;
                if (result < 0)
                {
                    result = 0;
                }
                else if (result >= _synthesizeSampleCount && _synthesizeSampleCount > 0)
                {
                    result = (int)(_synthesizeSampleCount - 1);
                }
            }
            return result;
        }

        private void RefreshSynthesizeEditorSelectedRangeInformation()
        {
            // Raises the three selection values together; the getters compute them from the cursor
            // or the selection.
            RaisePropertyChanged("SynthesizeEditorSelectRangeStart");
            RaisePropertyChanged("SynthesizeEditorSelectRangeEnd");
            RaisePropertyChanged("SynthesizeEditorSelectRangeDuration");
        }

        private void RefreshSynthesizeEditorInformation()
        {
            // Raises every bound value that depends on units, sections or vibrato, selection
            // included, so one call refreshes the whole information panel.
            RaisePropertyChanged("SynthesizeEditorHRulerUnit");
            RaisePropertyChanged("SynthesizeEditorHorizontalRulerUnit");
            RefreshSynthesizeEditorSelectedRangeInformation();
            RaisePropertyChanged("SynthesizeEditorAttackSectionStart");
            RaisePropertyChanged("SynthesizeEditorAttackSectionEnd");
            RaisePropertyChanged("SynthesizeEditorAttackSectionDuration");
            RaisePropertyChanged("SynthesizeEditorLoopRangeStart");
            RaisePropertyChanged("SynthesizeEditorLoopRangeEnd");
            RaisePropertyChanged("SynthesizeEditorLoopRangeDuration");
            RaisePropertyChanged("SynthesizeEditorReleaseRangeStart");
            RaisePropertyChanged("SynthesizeEditorReleaseRangeEnd");
            RaisePropertyChanged("SynthesizeEditorReleaseRangeDuration");
            RaisePropertyChanged("EnableVibrato");
        }

        /// <summary>
        /// Amplitude nodes of a head-and-tail wave can only be edited once its tail section is set.
        /// </summary>
        private void RefreshSynthesizeEditorCanEditAmplitudeNode()
        {
            // Editable unless the mode is HeadAndTail while the tail editor has no loop.
            SynthesizeEditorCanEditAmplitudeNode = !(_synthesizeEditorSynthesizeMode == SynthesizeMode.HeadAndTail && _tailEditorLoopRange == null);
        }

        private void GenerateSynthesizeEditorHScrollbarContent()
        {
            // Only raises notifications; the scrollbar fields are written by the zoom and
            // auto-scroll code before this runs.
            RaisePropertyChanged("SynthesizeEditorHScrollbarMaximum");
            RaisePropertyChanged("SynthesizeEditorHScrollbarMinimum");
            RaisePropertyChanged("SynthesizeEditorHScrollbarValue");
            RaisePropertyChanged("SynthesizeEditorHScrollbarViewportSize");
            RaisePropertyChanged("SynthesizeEditorHScrollbarIsEnabled");
        }

        /// <summary>
        /// Redraws the whole synthesize editor: rulers, wave area and vibrato.
        /// </summary>
        private void GenerateSynthesizeEditorContent()
        {
            GenerateSynthesizeEditorHRulerContent();
            GenerateSynthesizeEditorVRulerContent();
            GenerateEditWavAreaContent();

            // Vibrato nodes are rebuilt from the pitch section's vibrato only when EnableVibrato
            // is on and a pitch section is edited; otherwise GenerateVibratoCanvas runs with an
            // empty list.
            _vibratoNodes.Clear();
            if (EnableVibrato && _pitchSection != null)
            {
                GenerateVibratoNodes(_pitchSection.Vibrato);
            }
            GenerateVibratoCanvas();

            GenerateSynthesizeEditorHScrollbarContent();
            RaisePropertyChanged("SynthesizeEditorCanZoomInHorizontally");
            RaisePropertyChanged("SynthesizeEditorCanZoomOutHorizontally");
        }

        private void SynthesizeEditorZoomInOutHorizontally(long sampleIndex, int zoomLevels)
        {
            if (_wavFile == null)
            {
                return;
            }

            // The reference sample's x is taken before Ratio changes, so the new StartValue can
            // put the sample back at that x.
            double curSampleIndexPosX = SynthesizeEditorSampleIndexToPosX(sampleIndex);
            // A Ratio below 1 is treated as 1 before zooming.
            if (_synthesizeEditorHRulerProperties.Ratio <= 1.0)
            {
                _synthesizeEditorHRulerProperties.Ratio = 1.0;
            }

            double newHRulerRatio = 1.0;
            if (zoomLevels > 0)
            {
                // Zooming in stops once two neighbouring samples are already more than
                // maximumSampleInterval pixels apart.
                int checkSampleIndex = (int)_synthesizeEditorHRulerProperties.StartValue;
                if (SynthesizeEditorSampleIndexToPosX(checkSampleIndex + 1) - SynthesizeEditorSampleIndexToPosX(checkSampleIndex) > maximumSampleInterval)
                {
                    return;
                }
                // The new Ratio is Ratio × ZoomRatio^levels: one level from 2 with ZoomRatio 2
                // gives 4.
                newHRulerRatio = _synthesizeEditorHRulerProperties.Ratio * Math.Pow(_synthesizeEditorHRulerProperties.ZoomRatio, zoomLevels);
            }
            else
            {
                if (_synthesizeEditorHRulerProperties.Ratio <= 1.0)
                {
                    return;
                }
                // Zooming out is refused at Ratio 1; otherwise it divides: one level from 4 gives
                // 2.
                newHRulerRatio = _synthesizeEditorHRulerProperties.Ratio / Math.Pow(_synthesizeEditorHRulerProperties.ZoomRatio, -zoomLevels);
            }

            double newStartValue = 0;
            // Back at Ratio 1 the whole wave fits the view, so it starts at sample 0.
            if (newHRulerRatio <= 1.0)
            {
                newHRulerRatio = 1.0;
            }
            else
            {
                // Finds the StartValue that keeps the reference x: x 206, StartOffset 6,
                // PixelPerScale 40, new Ratio 4 puts the sample (206 − 6) / 160 = 1.25 scales in,
                // so StartValue = 1250 − 125 = 1125.
                double offsetScaleNum = (curSampleIndexPosX - _synthesizeEditorHRulerProperties.StartOffset)
                    / (_synthesizeEditorHRulerProperties.PixelPerScale * newHRulerRatio);
                newStartValue = sampleIndex - offsetScaleNum * _synthesizeEditorHRulerProperties.ValuePerScale;
            }

            // Visible span in samples: the area width less 13 pixels, divided by pixels per scale,
            // times ValuePerScale.
            double visibleAbscissaRange = (_editWavAreaSize.Width - 13) / (_synthesizeEditorHRulerProperties.PixelPerScale * newHRulerRatio)
                * _synthesizeEditorHRulerProperties.ValuePerScale;

            _synthesizeEditorHRulerProperties.Ratio = newHRulerRatio;
            // The upper clamp runs first, so the view cannot end past the last sample; if the wave
            // is shorter than the view the result goes negative and the lower clamp sets it to 0.
            if (newStartValue > _synthesizeSampleCount - visibleAbscissaRange)
            {
                newStartValue = _synthesizeSampleCount - visibleAbscissaRange;
            }
            if (newStartValue < 0)
            {
                newStartValue = 0;
            }
            _synthesizeEditorHRulerProperties.StartValue = newStartValue;

            // The scrollbar fields are written directly and announced together by
            // GenerateSynthesizeEditorHScrollbarContent after the redraw.
            _synthesizeEditorHScrollbarValue = newStartValue;
            _synthesizeEditorHScrollbarViewportSize = visibleAbscissaRange;
            _synthesizeEditorHScrollbarMinimum = _synthesizeEditorHRulerProperties.Ratio == 1 ? _synthesizeEditorHRulerProperties.Maximum : 0;
            _synthesizeEditorHScrollbarMaximum = _synthesizeEditorHRulerProperties.Maximum - visibleAbscissaRange;

            // The horizontal ruler, wave area and vibrato are redrawn; the vertical ruler keeps
            // its content since only horizontal settings changed.
            GenerateSynthesizeEditorHRulerContent();
            GenerateEditWavAreaContent();
            GenerateVibratoCanvas();
            GenerateSynthesizeEditorHScrollbarContent();

            RaisePropertyChanged("SynthesizeEditorCanZoomInHorizontally");
            RaisePropertyChanged("SynthesizeEditorCanZoomOutHorizontally");
        }

        private void SynthesizeEditorStopPlayer()
        {
            if (_editWavAreaPlayLine != null)
            {
                // BeginAnimation with null removes the running animation from Canvas.Left; the
                // line is then hidden and released.
                _editWavAreaPlayLine.BeginAnimation(Canvas.LeftProperty, null);
                _editWavAreaPlayLine.Visibility = Visibility.Hidden;
                _editWavAreaPlayLine = null;
            }
            // The WaveOut device is stopped and disposed; the field is cleared whether or not a
            // device existed.
            if (_synthesizeEditorVoiceOutputDevice != null)
            {
                _synthesizeEditorVoiceOutputDevice.Stop();
                _synthesizeEditorVoiceOutputDevice.Dispose();
            }
            _synthesizeEditorVoiceOutputDevice = null;

            // The MediaPlayer plays from a temporary file, so after closing the player the file
            // and then its directory are deleted.
            if (_synthesizePlayer != null)
            {
                _synthesizePlayer.Stop();
                _synthesizePlayer.Close();
                // Unhooking MediaEnded keeps a late event from the closed player from reaching
                // this view model.
                _synthesizePlayer.MediaEnded -= _synthesizePlayer_MediaEnded;
                _synthesizePlayer = null;
                // Directory.Delete without recursion throws when the directory still holds files;
                // such exceptions are caught and dropped, and the path field is reset either way.
                try
                {
                    if (System.IO.File.Exists(_synthesizePlayerTmpFile))
                    {
                        System.IO.File.Delete(_synthesizePlayerTmpFile);
                    }
                    string tmpDir = System.IO.Path.GetDirectoryName(_synthesizePlayerTmpFile);
                    if (System.IO.Directory.Exists(tmpDir))
                    {
                        System.IO.Directory.Delete(tmpDir);
                    }
                }
                catch (Exception ex)
                {
                    string msg = ex.Message;
                }
                _synthesizePlayerTmpFile = string.Empty;
            }
        }

        /// <summary>
        /// Shows the play line of the synthesize editor and moves it over the played part.
        /// </summary>
        private void SynthesizeEditorShowPlayLine(Line playLine)
        {
            // The playing flag is raised here and cleared by the animation's Completed handler or
            // by callers after SynthesizeEditorStopPlayer.
            _synthesizeEditorIsPlaying = true;
            _editWavAreaPlayLine = playLine;
            _editWavAreaPlayLine.Visibility = Visibility.Visible;

            long startIndex = 0;
            long endIndex = _synthesizeEditorSynthesizeSamples.Count - 1;
            // Pencil mode plays the whole synthesized wave; other modes play from the cursor to
            // the end, or only the selection.
            if (_synthesizeEditorMode != EditMode.Pencil)
            {
                if (_synthesizeEditorSelectedSampleRange == null)
                {
                    startIndex = _synthesizeEditorCurrentSampleIndex;
                }
                else
                {
                    startIndex = Math.Min(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                    endIndex = Math.Max(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                }
            }

            // The line is drawn at startX over the full area height; the animation then shifts it
            // by Canvas.Left.
            double startX = SynthesizeEditorSampleIndexToPosX(startIndex);
            double endX = SynthesizeEditorSampleIndexToPosX(endIndex);
            playLine.X1 = startX;
            playLine.Y1 = 0;
            playLine.X2 = startX;
            playLine.Y2 = _editWavAreaSize.Height;

            // The duration is the span in ms, rounded: samples 0..44099 at 44100 Hz last 999.98
            // ms, rounded to 1000; Canvas.Left goes from 0 to endX − startX over that time.
            int tick = (int)(SampleIndexToMs(endIndex) - SampleIndexToMs(startIndex) + 0.5);
            DoubleAnimation animation = new DoubleAnimation(0, endX - startX, new Duration(new TimeSpan(0, 0, 0, 0, tick)));
            // With looping on, the animation repeats forever, so Completed is not raised and
            // ending it is left to SynthesizeEditorStopPlayer.
            if (_synthesizeEditorIsLoop)
            {
                animation.RepeatBehavior = RepeatBehavior.Forever;
            }
            // Completed hides the line and clears the playing flag when a single pass ends.
            animation.Completed += new EventHandler(synthesizeEditorPlayLineAnimation_Completed);
            playLine.BeginAnimation(Canvas.LeftProperty, animation);
        }

        private void synthesizeEditorPlayLineAnimation_Completed(object sender, EventArgs e)
        {
            // The line may already have been released by SynthesizeEditorStopPlayer, hence the
            // null check.
            if (_editWavAreaPlayLine != null)
            {
                _editWavAreaPlayLine.Visibility = Visibility.Hidden;
                _editWavAreaPlayLine = null;
            }

            _synthesizeEditorIsPlaying = false;
        }

        /// <summary>
        /// While a selection is dragged out of the wave area, the area scrolls towards the mouse.
        /// </summary>
        private void SynthesizeEditorAutoScroll()
        {
            // Runs on each timer tick that reaches the UI context, and acts only while a selection
            // exists and a direction is set.
            if (_wavFile == null || _synthesizeEditorSelectedSampleRange == null || _synthesizeEditorAutoScrollStatus == AutoScrollStatus.Stop)
            {
                return;
            }

            // Each tick moves a tenth of the visible sample span: with 2000 samples visible the
            // view moves 200.
            double visible = (_editWavAreaSize.Width - 13) / (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio)
                * _synthesizeEditorHRulerProperties.ValuePerScale;
            double step = visible / 10;
            double start = _synthesizeEditorHRulerProperties.StartValue;
            start += (_synthesizeEditorAutoScrollStatus == AutoScrollStatus.Left) ? -step : step;
            // Clamped so the view neither passes the ruler Maximum nor starts before 0.
            if (start > _synthesizeEditorHRulerProperties.Maximum - visible)
            {
                start = _synthesizeEditorHRulerProperties.Maximum - visible;
            }
            if (start < 0)
            {
                start = 0;
            }

            _synthesizeEditorHRulerProperties.StartValue = start;
            // The dragged end of the selection follows the view's edge: the first visible sample
            // when scrolling left, the last when scrolling right.
            _synthesizeEditorSelectedSampleRange.End = (long)((_synthesizeEditorAutoScrollStatus == AutoScrollStatus.Left) ? start : start + visible);
            _synthesizeEditorHScrollbarValue = start;

            GenerateSynthesizeEditorHRulerContent();
            GenerateEditWavAreaContent();
            GenerateSynthesizeEditorHScrollbarContent();
            RefreshSynthesizeEditorSelectedRangeInformation();
        }

        #endregion // Synthesize Editor

        #region Tail Editor

        /// <summary>
        /// Redraws the whole tail editor: rulers and wave area.
        /// </summary>
        private void GenerateTailEditorContent()
        {
            // Rulers are built before the wave area, and the scrollbar and zoom-button states are
            // raised last.
            GenerateTailEditorHRulerContent();
            GenerateTailEditorVRulerContent();
            GenerateEditTailAreaContent();
            GenerateTailEditorHScrollbarContent();
            RaisePropertyChanged("TailEditorCanZoomInHorizontally");
            RaisePropertyChanged("TailEditorCanZoomOutHorizontally");
        }

        private void GenerateEditTailAreaContent()
        {
            // Order of the tail-area layers: section rectangles, grid, wave, selection or cursor,
            // then the amplitude envelope.
            GenerateEditTailAreaHeadTailRectangles();
            GenerateEditTailAreaHorizontalGridLines();
            GenerateEditTailAreaVerticalGridLines();
            GenerateEditTailAreaWavPolylines();
            GenerateEditTailAreaSelectModeCanvas();
            GenerateEditTailAreaPencilModeCanvas();
        }

        /// <summary>
        /// Horizontal ruler of the tail editor, in samples or in milliseconds.
        /// </summary>
        private void GenerateTailEditorHRulerContent()
        {
            // The canvas is cleared first, so an early return leaves an empty ruler; the change is
            // raised on both paths.
            _tailEditorHRulerContent.Children.Clear();
            if (_wavFile == null || _tailEditorHRulerSize.Width <= _tailEditorHRulerProperties.TotalOffset
                || _tailEditorHRulerProperties.Maximum - _tailEditorHRulerProperties.Minimum <= 0)
            {
                RaisePropertyChanged("TailEditorHRulerContent");
                return;
            }

            // the ruler spans the wave area below it
            if (_tailEditorHRulerProperties.Ratio == 1)
            {
                // At Ratio 1 the whole wave fits the wave area: PixelPerScale = (area width −
                // TotalOffset) / sample span × ValuePerScale, e.g. (1013 − 13) / 100000 × 100 = 1
                // pixel per scale.
                _tailEditorHRulerProperties.PixelPerScale = (_editTailAreaSize.Width - _tailEditorHRulerProperties.TotalOffset)
                    / (_tailEditorHRulerProperties.Maximum - _tailEditorHRulerProperties.Minimum) * _tailEditorHRulerProperties.ValuePerScale;
            }

            // Major-scale steps, and where the first one lies, come from
            // GetTailEditorHorizontalDrawScale for the ruler's width.
            DrawScaleProperties drawScaleProperties = GetTailEditorHorizontalDrawScale(_tailEditorHRulerSize.Width);
            if (drawScaleProperties != null && drawScaleProperties.IntervalLength > 0)
            {
                double pos = drawScaleProperties.StartPos;
                double value = drawScaleProperties.StartValue;
                double right = _tailEditorHRulerSize.Width - _tailEditorHRulerProperties.EndOffset;
                // Major scales run from StartPos to the right margin; those left of StartOffset
                // are not drawn but still advance pos and value, keeping labels in step.
                while (pos <= right)
                {
                    if (pos >= _tailEditorHRulerProperties.StartOffset)
                    {
                        _tailEditorHRulerContent.Children.Add(new Line
                        {
                            Stroke = Brushes.Black,
                            StrokeThickness = 1.0,
                            X1 = pos,
                            Y1 = 0,
                            X2 = pos,
                            Y2 = _tailEditorHRulerProperties.MajorScaleLength
                        });

                        TextBlock text = new TextBlock { Text = value.ToString(), Foreground = Brushes.Black };
                        FormattedText formattedText = GetFormattedText(text.Text);
                        // A label is added only if, centred on its scale, it fits within the ruler
                        // width at both sides.
                        if (pos - formattedText.Width / 2 >= 0 && pos + formattedText.Width / 2 <= _tailEditorHRulerSize.Width)
                        {
                            _tailEditorHRulerContent.Children.Add(text);
                            Canvas.SetLeft(text, pos - formattedText.Width / 2);
                            Canvas.SetTop(text, _tailEditorHRulerProperties.MajorScaleLength - 2);
                        }
                    }

                    // Minor scales are drawn after every major position, including undrawn ones
                    // left of the margin, so a partial first interval is still subdivided.
                    double minorLength = drawScaleProperties.IntervalLength / drawScaleProperties.MinorScaleCount;
                    for (int i = 1; i < drawScaleProperties.MinorScaleCount; i++)
                    {
                        double x = pos + i * minorLength;
                        if (_tailEditorHRulerProperties.StartOffset <= x && x < right)
                        {
                            _tailEditorHRulerContent.Children.Add(new Line
                            {
                                Stroke = Brushes.Black,
                                StrokeThickness = 1.0,
                                X1 = x,
                                Y1 = 0,
                                X2 = x,
                                Y2 = _tailEditorHRulerProperties.MinorScaleLength
                            });
                        }
                    }

                    pos += drawScaleProperties.IntervalLength;
                    value += drawScaleProperties.IntervalValue;
                }
            }

            // The unit text sits in the top-right corner of the ruler.
            TextBlock scaleInfo = new TextBlock { Foreground = Brushes.Black };
            scaleInfo.Text = _tailEditorHRulerProperties.Unit == HorizontalScaleUnit.Time ? "(ms)" : "(Smpl)";
            _tailEditorHRulerContent.Children.Add(scaleInfo);
            Canvas.SetRight(scaleInfo, 0);
            Canvas.SetTop(scaleInfo, 0);

            RaisePropertyChanged("TailEditorHRulerContent");
        }

        /// <summary>
        /// Major scales of the horizontal axis of the tail editor: their value and pixel steps, and where the
        /// first one lies.
        /// </summary>
        private DrawScaleProperties GetTailEditorHorizontalDrawScale(double width)
        {
            DrawScaleProperties drawScaleProperties = null;
            // The sample count is taken as half the SampleDataLength, the same count
            // TailEditorWavLength uses.
            long sampleCount = _wavFile.SampleDataLength / 2;
            switch (_tailEditorHRulerProperties.Unit)
            {
                case HorizontalScaleUnit.Sample:
                    // Labels are sized for the total sample count, the widest value the ruler can
                    // show.
                    drawScaleProperties = GetDecimalDrawScale(width, _tailEditorHRulerProperties, 1, GetFormattedText(sampleCount.ToString()).Width);
                    // The first major scale is the smallest multiple of the interval at or after
                    // StartValue: StartValue 1234 with interval 500 gives 1500.
                    drawScaleProperties.StartValue = Math.Ceiling(_tailEditorHRulerProperties.StartValue / drawScaleProperties.IntervalValue)
                        * drawScaleProperties.IntervalValue;
                    drawScaleProperties.StartPos = TailEditorSampleIndexToPosX(drawScaleProperties.StartValue);
                    break;

                case HorizontalScaleUnit.Time:
                    // For milliseconds, a temporary ruler with ValuePerScale converted from
                    // samples to ms picks the step; labels are sized for the total length in ms.
                    int totalMs = (int)((double)sampleCount / _wavFile.SampleRate * 1000 + 0.5);
                    HRulerProperties msProperties = new HRulerProperties
                    {
                        PixelPerScale = _tailEditorHRulerProperties.PixelPerScale,
                        Ratio = _tailEditorHRulerProperties.Ratio,
                        ValuePerScale = _tailEditorHRulerProperties.ValuePerScale / _wavFile.SampleRate * 1000
                    };
                    drawScaleProperties = GetDecimalDrawScale(width, msProperties, 1, GetFormattedText(totalMs.ToString()).Width);
                    drawScaleProperties.StartValue = Math.Ceiling(SampleIndexToMs(_tailEditorHRulerProperties.StartValue) / drawScaleProperties.IntervalValue)
                        * drawScaleProperties.IntervalValue;
                    // The first label value in ms is turned back into a sample index to find its
                    // x.
                    drawScaleProperties.StartPos = TailEditorSampleIndexToPosX(drawScaleProperties.StartValue / 1000 * _wavFile.SampleRate);
                    break;
            }
            return drawScaleProperties;
        }

        /// <summary>
        /// Vertical ruler of the tail editor, in dB or in percent (up to 200%).
        /// </summary>
        private void GenerateTailEditorVRulerContent()
        {
            _tailEditorVRulerScaleLines.Clear();
            _tailEditorVRulerScaleTextBlocks.Clear();
            // No drawing with no wave or a ruler too short for its margins; the cleared
            // collections are still announced.
            if (_wavFile == null || _tailEditorVRulerSize.Height <= _tailEditorVRulerProperties.TotalOffset)
            {
                RaisePropertyChanged("TailEditorVRulerScaleLines");
                RaisePropertyChanged("TailEditorVRulerScaleTextBlocks");
                return;
            }

            if (_tailEditorVRulerProperties.Ratio == 1)
            {
                // At Ratio 1 the full range fits the ruler height: 131072 / 16384 = 8 scales, so a
                // 253 px ruler with TotalOffset 13 gets 30 px per scale.
                _tailEditorVRulerProperties.PixelPerScale = (_tailEditorVRulerSize.Height - _tailEditorVRulerProperties.TotalOffset)
                    / ((_tailEditorVRulerProperties.Maximum - _tailEditorVRulerProperties.Minimum) / _tailEditorVRulerProperties.ValuePerScale);
            }

            double bottom = _tailEditorVRulerSize.Height - _tailEditorVRulerProperties.EndOffset + 1;
            // The first scale is StartValue rounded up to a multiple of ValuePerScale, at or above
            // the top edge; 65536 stays 65536.
            double sample = Math.Ceiling(_tailEditorVRulerProperties.StartValue / _tailEditorVRulerProperties.ValuePerScale)
                * _tailEditorVRulerProperties.ValuePerScale;
            double posY = TailEditorVRulerSampleValueToPosY(sample);
            // Label height is measured from a fixed sample text, so all labels share one height
            // for spacing.
            FormattedText formattedText = GetFormattedText("200");
            DrawScaleProperties drawScale = null;
            // dB labels step in raw sample values through GetVerticalDrawScale2; percent labels
            // step in whole percents through GetVerticalDrawScale.
            if (_tailEditorVRulerProperties.Unit == VerticalScaleUnit.dB)
            {
                drawScale = GetVerticalDrawScale2(sample, 0, _tailEditorVRulerProperties.PixelPerScale, _tailEditorVRulerProperties.ValuePerScale,
                    _tailEditorVRulerProperties.Ratio, formattedText.Height);
            }
            else
            {
                drawScale = GetVerticalDrawScale(TailEditorVRulerSampleValueToPercentage(sample), 0, _tailEditorVRulerProperties.PixelPerScale,
                    TailEditorVRulerSampleValueToPercentage(_tailEditorVRulerProperties.ValuePerScale), _tailEditorVRulerProperties.Ratio,
                    _tailEditorVRulerProperties.ZoomRatio, formattedText.Height);
            }
            if (drawScale == null || drawScale.IntervalLength <= 0)
            {
                return;
            }

            // Values run downwards: in dB mode they stay sample values and are converted per
            // label; in percent mode they are percentages from the start.
            double value = _tailEditorVRulerProperties.Unit == VerticalScaleUnit.dB ? sample : TailEditorVRulerSampleValueToPercentage(sample);
            while (posY <= bottom)
            {
                // Scales closer than 3 px to the top are skipped, but still advance position and
                // value.
                if (3 <= posY)
                {
                    _tailEditorVRulerScaleLines.Add(new Line
                    {
                        Stroke = Brushes.Black,
                        StrokeThickness = 1,
                        X1 = 0,
                        Y1 = posY,
                        X2 = _tailEditorVRulerProperties.MajorScaleLength,
                        Y2 = posY
                    });

                    string text;
                    if (_tailEditorVRulerProperties.Unit == VerticalScaleUnit.dB)
                    {
                        // A value of 0 shows "-∞"; others show the dB of their magnitude,
                        // truncated toward zero to one decimal.
                        text = value == 0 ? "-∞" : ((int)(WavUtility.SampleValueToDb(Math.Abs(value)) * 10) / 10d).ToString();
                    }
                    else
                    {
                        text = value.ToString();
                    }
                    TextBlock textBlock = new TextBlock { Text = text, Foreground = Brushes.Black };
                    _tailEditorVRulerScaleTextBlocks.Add(textBlock);
                    Canvas.SetLeft(textBlock, _tailEditorVRulerProperties.MajorScaleLength + 1);
                    Canvas.SetTop(textBlock, posY - formattedText.Height / 2 - 1);
                }
                posY += drawScale.IntervalLength;
                value -= drawScale.IntervalValue;
            }

            // The unit label is placed at the top of the ruler, 6 px from its left.
            TextBlock unitText = new TextBlock { Foreground = Brushes.Black };
            unitText.Text = _tailEditorVRulerProperties.Unit == VerticalScaleUnit.dB ? "(dB)" : "(%)";
            _tailEditorVRulerScaleTextBlocks.Add(unitText);
            Canvas.SetLeft(unitText, 6);
            Canvas.SetTop(unitText, 0);

            RaisePropertyChanged("TailEditorVRulerScaleLines");
            RaisePropertyChanged("TailEditorVRulerScaleTextBlocks");
        }

        /// <summary>
        /// Head section (before the loop) and tail section (the loop) of the wave.
        /// </summary>
        private void GenerateEditTailAreaHeadTailRectangles()
        {
            // Nothing is drawn without a loop; the cleared collection is still announced.
            _editTailAreaHeadTailRectangles.Clear();
            if (_wavFile != null && _tailEditorLoopRange != null)
            {
                long loopStart = Math.Min(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                long loopEnd = Math.Max(_tailEditorLoopRange.Start, _tailEditorLoopRange.End);
                // The head from sample 0 to the loop start is drawn light pink, the loop itself
                // light green, both half transparent.
                AddEditTailAreaRectangle(0, loopStart, Brushes.LightPink);
                AddEditTailAreaRectangle(loopStart, loopEnd, Brushes.LightGreen);
            }
            RaisePropertyChanged("EditTailAreaHeadTailRectangles");
        }

        private void AddEditTailAreaRectangle(long startIndex, long endIndex, Brush fill)
        {
            // Each rectangle is clipped to the margins and skipped when nothing of it is visible.
            double left = Math.Max(TailEditorSampleIndexToPosX(startIndex), _tailEditorHRulerProperties.StartOffset);
            double right = Math.Min(TailEditorSampleIndexToPosX(endIndex), _editTailAreaSize.Width - _tailEditorHRulerProperties.EndOffset);
            if (right - left > 0)
            {
                Rectangle rectangle = new Rectangle { Fill = fill, Opacity = 0.5, Width = right - left, Height = _editTailAreaSize.Height };
                _editTailAreaHeadTailRectangles.Add(rectangle);
                Canvas.SetLeft(rectangle, left);
            }
        }

        private void GenerateEditTailAreaHorizontalGridLines()
        {
            _editTailAreaHorizontalGridLines.Clear();
            // Grid lines need a wave and a computed PixelPerScale; before the first ruler layout
            // it is not positive.
            if (_wavFile != null && _tailEditorVRulerProperties.PixelPerScale > 0)
            {
                double bottom = _editTailAreaSize.Height;
                double sample = Math.Ceiling(_tailEditorVRulerProperties.StartValue / _tailEditorVRulerProperties.ValuePerScale)
                    * _tailEditorVRulerProperties.ValuePerScale;
                double posY = TailEditorSampleValueToPosY(sample);
                while (posY <= bottom)
                {
                    if (posY >= 0)
                    {
                        // Lines at multiples of 32768 (0, ±32768, ±65536) are drawn gray, the
                        // others light gray; rows above y 0 are skipped.
                        _editTailAreaHorizontalGridLines.Add(new Line
                        {
                            Stroke = sample % 32768 == 0 ? Brushes.Gray : Brushes.LightGray,
                            StrokeThickness = 1,
                            X1 = 0,
                            Y1 = posY,
                            X2 = _editTailAreaSize.Width,
                            Y2 = posY
                        });
                    }
                    // Each row is one scale lower: PixelPerScale × Ratio pixels down and
                    // ValuePerScale lower in value.
                    posY += _tailEditorVRulerProperties.PixelPerScale * _tailEditorVRulerProperties.Ratio;
                    sample -= _tailEditorVRulerProperties.ValuePerScale;
                }
            }
            RaisePropertyChanged("EditTailAreaHorizontalGridLines");
        }

        private void GenerateEditTailAreaVerticalGridLines()
        {
            _editTailAreaVerticalGridLines.Clear();
            if (_wavFile != null && _editTailAreaSize.Width > _tailEditorHRulerProperties.TotalOffset)
            {
                // Vertical grid lines use the same step computation as the ruler, so they line up
                // with its major scales.
                DrawScaleProperties drawScaleProperties = GetTailEditorHorizontalDrawScale(_editTailAreaSize.Width);
                if (drawScaleProperties != null && drawScaleProperties.IntervalLength > 0)
                {
                    double pos = drawScaleProperties.StartPos;
                    while (pos <= _editTailAreaSize.Width - _tailEditorHRulerProperties.EndOffset)
                    {
                        if (pos >= _tailEditorHRulerProperties.StartOffset)
                        {
                            _editTailAreaVerticalGridLines.Add(new Line
                            {
                                Stroke = Brushes.LightGray,
                                StrokeThickness = 1,
                                X1 = pos,
                                Y1 = 0,
                                X2 = pos,
                                Y2 = _editTailAreaSize.Height
                            });
                        }
                        pos += drawScaleProperties.IntervalLength;
                    }
                }
            }
            RaisePropertyChanged("EditTailAreaVerticalGridLines");
        }

        /// <summary>
        /// Wave of the tail editor: one line per sample when zoomed in, the minimum and maximum of each pixel
        /// otherwise.
        /// </summary>
        private void GenerateEditTailAreaWavPolylines()
        {
            _editTailAreaWavPoints.Clear();
            _editTailAreaWavSampleRectangles.Clear();
            // A wave needs at least two samples, since each segment joins a sample to the next.
            if (_wavFile != null && _tailEditorSynthesizeSamples.Count > 1)
            {
                double sampleIndex = (int)_tailEditorHRulerProperties.StartValue;
                double posX = TailEditorSampleIndexToPosX(sampleIndex);
                // Samples per pixel: 100 per scale over 40 px at Ratio 1 gives 2.5.
                double interval = _tailEditorHRulerProperties.ValuePerScale / (_tailEditorHRulerProperties.PixelPerScale * _tailEditorHRulerProperties.Ratio);
                double right = _editTailAreaSize.Width - _tailEditorHRulerProperties.EndOffset;
                // At one sample per pixel or fewer, each sample gets a segment to the next one;
                // above that, each pixel column gets a vertical stroke from the largest to the
                // smallest sample it covers.
                if (interval <= 1)
                {
                    // Stops at the right margin or at the second-last sample, because each step
                    // also reads index + 1.
                    while (posX <= right && (int)sampleIndex + 1 < _tailEditorSynthesizeSamples.Count)
                    {
                        int index = (int)sampleIndex;
                        double posY = TailEditorSampleValueToPosY(_tailEditorSynthesizeSamples[index]);
                        _editTailAreaWavPoints.Add(new Point(posX, posY));
                        _editTailAreaWavPoints.Add(new Point(TailEditorSampleIndexToPosX(index + 1), TailEditorSampleValueToPosY(_tailEditorSynthesizeSamples[index + 1])));
                        // 1 / interval is pixels per sample; squares appear only when that exceeds
                        // minimumSampleInterval and the sample lies right of the start margin.
                        if (1 / interval > minimumSampleInterval && posX >= _tailEditorHRulerProperties.StartOffset)
                        {
                            Rectangle sampleRectangle = new Rectangle { Fill = Brushes.Blue, Width = 5, Height = 5 };
                            _editTailAreaWavSampleRectangles.Add(sampleRectangle);
                            Canvas.SetLeft(sampleRectangle, posX - sampleRectangle.Width / 2);
                            Canvas.SetTop(sampleRectangle, posY - sampleRectangle.Height / 2);
                        }
                        posX += 1 / interval;
                        sampleIndex += 1;
                    }
                }
                else
                {
                    while (posX <= right)
                    {
                        int min = int.MaxValue;
                        int max = int.MinValue;
                        // Each column reads the samples from sampleIndex to sampleIndex +
                        // interval: at 2.5 per pixel column 0 reads 0, 1, 2 and column 1 reads
                        // 2.5, 3.5, 4.5, truncated to 2, 3, 4.
                        for (double j = sampleIndex; j <= sampleIndex + interval && j < _tailEditorSynthesizeSamples.Count; j++)
                        {
                            int value = _tailEditorSynthesizeSamples[(int)j];
                            min = Math.Min(min, value);
                            max = Math.Max(max, value);
                        }
                        // No sample left to read leaves min above max, which ends the drawing.
                        if (min > max)
                        {
                            break;
                        }
                        // Max is added before min, so consecutive columns join into one zigzag
                        // polyline.
                        _editTailAreaWavPoints.Add(new Point(posX, TailEditorSampleValueToPosY(max)));
                        _editTailAreaWavPoints.Add(new Point(posX, TailEditorSampleValueToPosY(min)));
                        posX += 1;
                        sampleIndex += interval;
                    }
                }
            }
            RaisePropertyChanged("EditTailAreaWavPoints");
            RaisePropertyChanged("EditTailAreaWavSampleRectangles");
        }

        /// <summary>
        /// Cursor, or selection, of the tail editor.
        /// </summary>
        private void GenerateEditTailAreaSelectModeCanvas()
        {
            _editTailAreaCursorLines.Clear();
            _editTailAreaSelectedRectangles.Clear();
            if (_wavFile != null)
            {
                double left = _tailEditorHRulerProperties.StartOffset;
                double right = _editTailAreaSize.Width - _tailEditorHRulerProperties.EndOffset;
                // With no selection, or one of zero length, a single cursor line is drawn at the
                // current sample index.
                if (_tailEditorSelectedSampleRange == null || _tailEditorSelectedSampleRange.Start == _tailEditorSelectedSampleRange.End)
                {
                    AddEditTailAreaCursorLine(TailEditorSampleIndexToPosX(_tailEditorCurrentSampleIndex), left, right);
                }
                else
                {
                    double minPosX = TailEditorSampleIndexToPosX(Math.Min(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End));
                    double maxPosX = TailEditorSampleIndexToPosX(Math.Max(_tailEditorSelectedSampleRange.Start, _tailEditorSelectedSampleRange.End));
                    // The selection rectangle is clipped to the margins and skipped when fully
                    // outside.
                    double rectLeft = Math.Max(minPosX, left);
                    double rectRight = Math.Min(maxPosX, right);
                    if (rectRight - rectLeft > 0)
                    {
                        Rectangle rectangle = new Rectangle { Fill = selectedRangeBrush, Width = rectRight - rectLeft, Height = _editTailAreaSize.Height };
                        _editTailAreaSelectedRectangles.Add(rectangle);
                        Canvas.SetLeft(rectangle, rectLeft);
                    }
                    // Both selection borders get a cursor line, each only if inside the margins.
                    AddEditTailAreaCursorLine(minPosX, left, right);
                    AddEditTailAreaCursorLine(maxPosX, left, right);
                }
            }
            RaisePropertyChanged("EditTailAreaCursorLines");
            RaisePropertyChanged("EditTailAreaSelectedRectangles");
        }

        private void AddEditTailAreaCursorLine(double posX, double left, double right)
        {
            // Lines outside the margins are left out rather than clipped.
            if (left <= posX && posX <= right)
            {
                _editTailAreaCursorLines.Add(new Line
                {
                    Stroke = Brushes.Red,
                    StrokeThickness = 1,
                    X1 = posX,
                    Y1 = 0,
                    X2 = posX,
                    Y2 = _editTailAreaSize.Height
                });
            }
        }

        /// <summary>
        /// Amplitude envelope (nodes and the line through them) of the tail editor.
        /// </summary>
        private void GenerateEditTailAreaPencilModeCanvas()
        {
            _editTailAreaAmplitudePoints.Clear();
            _editTailAreaAmplitudeEllipses.Clear();
            if (_wavFile != null)
            {
                // Every node adds a point to the envelope line, even outside the view, so the line
                // reaches the edges; only visible nodes get an 8 px ellipse centred on them with
                // the node in Tag.
                foreach (INode node in _tailEditorAmplitudeNodes)
                {
                    double x = TailEditorSampleIndexToPosX(node.Abscissa);
                    double y = TailEditorSampleValueToPosY(node.Ordinate);
                    _editTailAreaAmplitudePoints.Add(new Point(x, y));
                    if (_tailEditorHRulerProperties.StartOffset <= x && x <= _editTailAreaSize.Width - _tailEditorHRulerProperties.EndOffset)
                    {
                        Ellipse ellipse = new Ellipse
                        {
                            Width = 8,
                            Height = 8,
                            Fill = amplitudeEllipseBrush,
                            Stroke = amplitudeLineBrush,
                            StrokeThickness = 1,
                            Tag = node
                        };
                        _editTailAreaAmplitudeEllipses.Add(ellipse);
                        Canvas.SetLeft(ellipse, x - ellipse.Width / 2);
                        Canvas.SetTop(ellipse, y - ellipse.Height / 2);
                    }
                }
            }
            RaisePropertyChanged("EditTailAreaAmplitudePoints");
            RaisePropertyChanged("EditTailAreaAmplitudeEllipses");
        }

        /// <summary>
        /// While a selection is dragged out of the wave area, the area scrolls towards the mouse.
        /// </summary>
        private void TailEditorAutoScroll()
        {
            if (_wavFile == null || _tailEditorSelectedSampleRange == null || _tailEditorAutoScrollStatus == AutoScrollStatus.Stop)
            {
                return;
            }

            // Mirrors SynthesizeEditorAutoScroll: a tenth of the visible span per tick, clamped to
            // 0..Maximum − visible.
            double visible = (_editTailAreaSize.Width - 13) / (_tailEditorHRulerProperties.PixelPerScale * _tailEditorHRulerProperties.Ratio)
                * _tailEditorHRulerProperties.ValuePerScale;
            double step = visible / 10;
            double start = _tailEditorHRulerProperties.StartValue;
            start += (_tailEditorAutoScrollStatus == AutoScrollStatus.Left) ? -step : step;
            if (start > _tailEditorHRulerProperties.Maximum - visible)
            {
                start = _tailEditorHRulerProperties.Maximum - visible;
            }
            if (start < 0)
            {
                start = 0;
            }

            _tailEditorHRulerProperties.StartValue = start;
            // The dragged end of the selection follows the first or last visible sample, then the
            // whole tail area is redrawn.
            _tailEditorSelectedSampleRange.End = (long)((_tailEditorAutoScrollStatus == AutoScrollStatus.Left) ? start : start + visible);
            _tailEditorHScrollbarValue = start;

            GenerateTailEditorHRulerContent();
            GenerateEditTailAreaContent();
            GenerateTailEditorHScrollbarContent();
            RefreshTailEditorSelectedRangeInformation();
        }

        #endregion // Tail Editor

        #region Edit Wav Area Mouse

        /// <summary>
        /// 音形编辑区，鼠标左键按下
        /// </summary>
        private void ExecuteEditWavAreaMouseDown(MouseButtonEventArgs e)
        {
            // Ignored while playing or with no wave loaded.
            if (_synthesizeEditorIsPlaying || _wavFile == null)
            {
                return;
            }

            // Only a plain left press continues; a middle or right button held at the same time
            // cancels it.
            if (e.LeftButton != MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
            {
                return;
            }

            _communicatingService.ReportSynthesizeEditorGetFocus();

            // The press must come from the wave area UserControl; it is kept for the move and up
            // handlers.
            _synthesizeArea = e.Source as UserControl;
            if (_synthesizeArea == null)
            {
                return;
            }
            // The press position is kept so a move event at exactly the same point is not taken as
            // a drag.
            _editWavAreaPrevMsLeftBtnDownPt = e.GetPosition(_synthesizeArea);
            if (!_synthesizeArea.IsFocused)
            {
                _synthesizeArea.Focus();
            }

            Point position = e.GetPosition(_synthesizeArea);
            switch (_synthesizeEditorMode)
            {
                case EditMode.Select:
                    long sampleIndex = SynthesizeEditorPosXToSampleIndex(position.X);
                    // Over a selection border (the hover path sets SizeWE), Start takes the far
                    // border and End follows the mouse. Selection 100..500: a press at 480 keeps
                    // 100..480, a press at 120 gives 500..120.
                    if (_synthesizeArea.Cursor == Cursors.SizeWE && _synthesizeEditorSelectedSampleRange != null)
                    {
                        // grab the nearer border of the selection
                        if (Math.Abs(sampleIndex - _synthesizeEditorSelectedSampleRange.Start) <= Math.Abs(sampleIndex - _synthesizeEditorSelectedSampleRange.End))
                        {
                            _synthesizeEditorSelectedSampleRange.Start = _synthesizeEditorSelectedSampleRange.End;
                        }
                        _synthesizeEditorSelectedSampleRange.End = sampleIndex;
                    }
                    else if (_synthesizeEditorShiftKeyIsPressed)
                    {
                        // Shift extends: without a selection it spans from the cursor to the press
                        // unless both are one sample; with one, the nearer end moves. Selection
                        // 100..500: 250 gives 250..500, 700 gives 100..700, and a tie moves the
                        // start.
                        if (_synthesizeEditorSelectedSampleRange == null)
                        {
                            if (_synthesizeEditorCurrentSampleIndex != sampleIndex)
                            {
                                _synthesizeEditorSelectedSampleRange = new Range(_synthesizeEditorCurrentSampleIndex, sampleIndex);
                            }
                        }
                        else
                        {
                            long start = Math.Min(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                            long end = Math.Max(_synthesizeEditorSelectedSampleRange.Start, _synthesizeEditorSelectedSampleRange.End);
                            if (sampleIndex < start || (sampleIndex <= end && sampleIndex - start <= end - sampleIndex))
                            {
                                _synthesizeEditorSelectedSampleRange = new Range(sampleIndex, end);
                            }
                            else
                            {
                                _synthesizeEditorSelectedSampleRange = new Range(start, sampleIndex);
                            }
                        }
                    }
                    else
                    {
                        // A plain press drops the selection and puts the cursor at the pressed
                        // sample.
                        _synthesizeEditorSelectedSampleRange = null;
                        _synthesizeEditorCurrentSampleIndex = sampleIndex;
                    }

                    GenerateEditWavAreaSelectModeCanvas();
                    RefreshSynthesizeEditorSelectedRangeInformation();
                    // Capturing the mouse lets the drag continue outside the area;
                    // ExecuteEditWavAreaMouseMove only extends a selection while captured.
                    if (!_synthesizeArea.IsMouseCaptured)
                    {
                        _synthesizeArea.CaptureMouse();
                    }
                    break;

                case EditMode.Pencil:
                    // Pencil editing is refused for a timbre in a Lite project on the NY5Plus
                    // series; the demo setting is cast to Ny5PlusDemoSetting whenever the series
                    // is NY5Plus.
                    if (_icSeries == IcSeries.NY5Plus && (_projectService.GetCurrentDemoSetting() as Ny5PlusDemoSetting).Type == ProjectType.Lite && _timbre != null)
                    {
                        return;
                    }
                    // Also refused while RefreshSynthesizeEditorCanEditAmplitudeNode has found a
                    // HeadAndTail wave without a loop.
                    if (!_synthesizeEditorCanEditAmplitudeNode)
                    {
                        return;
                    }

                    // Searched from the last ellipse down, so of overlapping ellipses the most
                    // recently added one is taken; the search ends at the first ellipse under the
                    // mouse even if its Tag is not a node.
                    for (int idx = _editWavAreaAmplitudeEllipses.Count - 1; idx >= 0; idx--)
                    {
                        Ellipse ellipse = _editWavAreaAmplitudeEllipses[idx];
                        if (ellipse.IsMouseOver)
                        {
                            if (ellipse.Tag is INode)
                            {
                                _editWavAreaSelectAmplitudeEllipse = ellipse;
                                if (!_synthesizeArea.IsMouseCaptured)
                                {
                                    _synthesizeArea.CaptureMouse();
                                }
                            }
                            break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// 音形编辑区，鼠标移动
        /// </summary>
        private void ExecuteEditWavAreaMouseMove(MouseEventArgs e)
        {
            if (_synthesizeEditorIsPlaying || _wavFile == null)
            {
                return;
            }

            // Only events from a UserControl are handled; positions are taken relative to it.
            UserControl userControl = e.Source as UserControl;
            if (userControl == null)
            {
                return;
            }
            Point position = e.GetPosition(userControl);

            // With no button down this is a hover: only the cursor shape and the coordinate label
            // change.
            if (e.LeftButton != MouseButtonState.Pressed && e.RightButton != MouseButtonState.Pressed && e.MiddleButton != MouseButtonState.Pressed)
            {
                // hover: cursor shape and the coordinate of the node under the mouse
                Cursor cursor = Cursors.Arrow;
                if (_synthesizeEditorMode == EditMode.Select)
                {
                    // In Select mode the SizeWE cursor appears only over a selection border line,
                    // and the press handler checks for that cursor to drag a border.
                    if (_synthesizeEditorSelectedSampleRange != null)
                    {
                        foreach (Line line in _editWavAreaCursorLines)
                        {
                            if (line.IsMouseOver)
                            {
                                cursor = Cursors.SizeWE;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // In the other modes, hovering a node shows the hand cursor and its
                    // coordinate; leaving every node hides the label.
                    bool isOverNode = false;
                    foreach (Ellipse ellipse in _editWavAreaAmplitudeEllipses)
                    {
                        if (ellipse.IsMouseOver && ellipse.Tag is INode node)
                        {
                            isOverNode = true;
                            cursor = Cursors.Hand;
                            ShowEditWavAreaCoordinate(node, Canvas.GetLeft(ellipse) + ellipse.ActualWidth / 2, Canvas.GetTop(ellipse) + ellipse.ActualHeight / 2, ellipse.Width);
                            break;
                        }
                    }
                    if (!isOverNode && _editWavAreaIsShowCoordinate)
                    {
                        EditWavAreaIsShowCoordinate = false;
                    }
                }
                // The cursor is assigned only on a change, so repeated moves do not reset it.
                if (userControl.Cursor != cursor)
                {
                    userControl.Cursor = cursor;
                }
                return;
            }

            // A drag needs the left button alone, as at the press.
            if (e.LeftButton != MouseButtonState.Pressed || e.MiddleButton == MouseButtonState.Pressed || e.RightButton == MouseButtonState.Pressed)
            {
                return;
            }
            // A move event at the exact press point is ignored.
            if (position.X == _editWavAreaPrevMsLeftBtnDownPt.X && position.Y == _editWavAreaPrevMsLeftBtnDownPt.Y)
            {
                return;
            }

            switch (_synthesizeEditorMode)
            {
                case EditMode.Select:
                    // A select drag needs the capture taken at the press; without it nothing
                    // happens.
                    if (!userControl.IsMouseCaptured)
                    {
                        return;
                    }

                    long sampleIndex = SynthesizeEditorPosXToSampleIndex(position.X);
                    // The first move after a plain press starts a selection at the cursor; later
                    // moves update only its End.
                    if (_synthesizeEditorSelectedSampleRange == null)
                    {
                        _synthesizeEditorSelectedSampleRange = new Range(_synthesizeEditorCurrentSampleIndex, sampleIndex);
                    }
                    else
                    {
                        _synthesizeEditorSelectedSampleRange.End = sampleIndex;
                    }

                    // dragged out of a zoomed area: scroll automatically
                    AutoScrollStatus status = AutoScrollStatus.Stop;
                    // Auto scroll applies only when zoomed: left of StartValue scrolls left, past
                    // the last visible sample scrolls right, and inside the view it stops and the
                    // timer is disabled.
                    if (_synthesizeEditorHRulerProperties.Ratio > 1)
                    {
                        double visible = (_editWavAreaSize.Width - 13) / (_synthesizeEditorHRulerProperties.PixelPerScale * _synthesizeEditorHRulerProperties.Ratio)
                            * _synthesizeEditorHRulerProperties.ValuePerScale;
                        if (sampleIndex < _synthesizeEditorHRulerProperties.StartValue)
                        {
                            status = AutoScrollStatus.Left;
                        }
                        else if (sampleIndex > _synthesizeEditorHRulerProperties.StartValue + visible)
                        {
                            status = AutoScrollStatus.Right;
                        }
                    }
                    _synthesizeEditorAutoScrollStatus = status;
                    _synthesizeEditorAutoScrollTimer.Enabled = status != AutoScrollStatus.Stop;

                    // While auto-scrolling, redrawing is left to the timer ticks.
                    if (status == AutoScrollStatus.Stop)
                    {
                        GenerateEditWavAreaSelectModeCanvas();
                        RefreshSynthesizeEditorSelectedRangeInformation();
                    }
                    break;

                case EditMode.Pencil:
                    // Pencil drags act only on an ellipse grabbed at the press whose Tag is a
                    // node.
                    if (_editWavAreaSelectAmplitudeEllipse == null || !(_editWavAreaSelectAmplitudeEllipse.Tag is INode))
                    {
                        return;
                    }
                    MoveEditWavAreaAmplitudeNode(_editWavAreaSelectAmplitudeEllipse.Tag as INode, position);
                    break;
            }
        }

        /// <summary>
        /// Drags an amplitude node of the synthesize editor. The first and the last node and the borders of the
        /// attack/decay, sustain and release sections keep their place in time; a node of the attack/decay
        /// section does not move; both ends of the sustain section keep one level.
        /// </summary>
        private void MoveEditWavAreaAmplitudeNode(INode node, Point position)
        {
            // A node no longer in the list, e.g. after the list was replaced, is ignored.
            int idx = _synthesizeEditorAmplitudeNodes.IndexOf(node);
            if (idx < 0)
            {
                return;
            }
            // Nodes at or before the end of the attack/decay section are not moved at all.
            if (_synthesizeEditorAttackDecayRange != null && node.Abscissa <= _synthesizeEditorAttackDecayRange.End)
            {
                return;
            }

            // First and last nodes keep their abscissa; so do nodes at either border of the
            // sustain or release range, while their level can still change.
            bool fixAbscissa = idx == 0 || idx == _synthesizeEditorAmplitudeNodes.Count - 1;
            bool isSustainBorder = false;
            if (_synthesizeEditorSustainRange != null
                && (node.Abscissa == _synthesizeEditorSustainRange.Start || node.Abscissa == _synthesizeEditorSustainRange.End))
            {
                fixAbscissa = true;
                isSustainBorder = true;
            }
            if (_synthesizeEditorReleaseRange != null
                && (node.Abscissa == _synthesizeEditorReleaseRange.Start || node.Abscissa == _synthesizeEditorReleaseRange.End))
            {
                fixAbscissa = true;
            }

            long abscissa = (long)node.Abscissa;
            if (!fixAbscissa)
            {
                // A free node moves only between its neighbours, leaving at least one sample on
                // each side: neighbours at 100 and 200 keep it within 101..199. Neighbours less
                // than 2 apart leave no room, and the abscissa stays.
                abscissa = SynthesizeEditorPosXToSampleIndex(position.X);
                INode beforeNode = _synthesizeEditorAmplitudeNodes[idx - 1];
                INode afterNode = _synthesizeEditorAmplitudeNodes[idx + 1];
                if (afterNode.Abscissa - beforeNode.Abscissa < 2)
                {
                    abscissa = (long)node.Abscissa;
                }
                else if (abscissa <= beforeNode.Abscissa)
                {
                    abscissa = (long)beforeNode.Abscissa + 1;
                }
                else if (abscissa >= afterNode.Abscissa)
                {
                    abscissa = (long)afterNode.Abscissa - 1;
                }
            }

            // y becomes a sample value, then a percentage rounded half away from zero and held in
            // 0..100, then a sample value again through WavUtility.PercentageToSampleValue, so
            // levels fall on whole percents.
            double percentage = Math.Round(SynthesizeEditorVRulerSampleValueToPercentage(SynthesizeEditorPosYToSampleValue(position.Y)), MidpointRounding.AwayFromZero);
            if (percentage < 0)
            {
                percentage = 0;
            }
            else if (percentage > 100)
            {
                percentage = 100;
            }
            int ordinate = WavUtility.PercentageToSampleValue(percentage);

            node.Abscissa = abscissa;
            node.Ordinate = ordinate;
            // The two nodes at a sustain border share one level: moving the start node also sets
            // the next node, moving the end node also sets the previous one.
            if (isSustainBorder)
            {
                INode otherNode = node.Abscissa == _synthesizeEditorSustainRange.Start
                    ? _synthesizeEditorAmplitudeNodes[Math.Min(idx + 1, _synthesizeEditorAmplitudeNodes.Count - 1)]
                    : _synthesizeEditorAmplitudeNodes[Math.Max(idx - 1, 0)];
                otherNode.Ordinate = ordinate;
            }

            // After the redraw the label follows the node to its new position, using the grabbed
            // ellipse's width as spacing.
            GenerateEditWavAreaPencilModeCanvas();
            ShowEditWavAreaCoordinate(node, SynthesizeEditorSampleIndexToPosX(node.Abscissa), SynthesizeEditorSampleValueToPosY(node.Ordinate),
                _editWavAreaSelectAmplitudeEllipse.Width);
        }

        /// <summary>
        /// Shows the coordinate of a node of the synthesize editor beside it, in the units of the rulers.
        /// </summary>
        private void ShowEditWavAreaCoordinate(INode node, double centerX, double centerY, double nodeWidth)
        {
            // x is shown in rounded ms or in samples, following the horizontal ruler's unit.
            string x = _synthesizeEditorHRulerProperties.Unit == HorizontalScaleUnit.Time
                ? ((int)(WavUtility.SampleIndexToMs((long)node.Abscissa, _wavFile.SampleRate) + 0.5)).ToString()
                : node.Abscissa.ToString();
            string y;
            if (_synthesizeEditorVRulerProperties.Unit == VerticalScaleUnit.dB)
            {
                // In dB, an ordinate of 1 or less shows "-96"; above that the dB value is shown
                // with two decimals. Otherwise the level is shown as a rounded percentage.
                y = node.Ordinate <= 1 ? "-96" : WavUtility.SampleValueToDb(node.Ordinate).ToString("F2");
            }
            else
            {
                y = ((int)(WavUtility.SampleValueToPercentage(node.Ordinate) + 0.5)).ToString();
            }

            EditWavAreaIsShowCoordinate = true;
            EditWavAreaCoordinate = "Node : (" + x + "," + y + ")";
            FormattedText formattedText = GetFormattedText(EditWavAreaCoordinate);
            // The label goes right of the node, or to its left when it would run past the area
            // width less StartOffset.
            if (centerX + formattedText.Width > _editWavAreaSize.Width - _synthesizeEditorHRulerProperties.StartOffset)
            {
                EditWavAreaCoordinateCanvasLeft = centerX - formattedText.Width - nodeWidth;
            }
            else
            {
                EditWavAreaCoordinateCanvasLeft = centerX + nodeWidth;
            }
            // The label's top is one text height above the node's centre, so it sits just above
            // the node.
            EditWavAreaCoordinateCanvasTop = centerY - formattedText.Height;
        }

        #endregion // Edit Wav Area Mouse
    }
}
