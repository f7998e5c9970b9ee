/*
 * Holds the state, native imports, constructor and bindable properties of the marker editor's view
 * model. The constructor subscribes to project and communicating-service events, builds the
 * toolbar, piano roll, ruler and marker colour group, then prepares a 20 ms timer and a Messenger
 * registration. Almost every property setter follows one pattern: return on an equal value, store
 * it, and raise PropertyChanged under the property's name. A few setters go on to drive further
 * updates: InsertMarkerType resizes its combo width, MarkerType refreshes the marker and track
 * lists, and MidiTimeUnit refreshes the note location. Several read-only properties are computed
 * from fields (HaveMidi, HasSelectMidiMarker, HasSelectMidiNote, CanUndo, CanRedo,
 * EnableTrackSettings).
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight.Messaging;
using Nyquest.Undo;
using Q_Midi.Model;
using Q_Midi.Player;
using Q_Midi.Service;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Speech.Synthesis;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using NAudio.Wave;
using Microsoft.Win32;
using System.Media;

namespace Q_Midi.ViewModel
{
    public partial class MidiMarkEditorViewModel : ViewModelBase
    {
        #region 字段
        private QMidiProjectService _projectService;
        private DialogService _dialogService;
        private CommunicatingService _communicatingService;
        private SynchronizationContext _synchronizationContext;
        /// <summary>
        /// Starts at NY7. SupportMultiMarkerType reads this field and is true only when it holds
        /// NY8L.
        /// </summary>
        private IcSeries _icSeries = IcSeries.NY7;
        private MidFile _midFile;
        private string _midFileName = "MIDI";
        private int _midiTempo = 120;
        /// <summary>
        /// Static, so a single value is shared by every instance of this view model rather than
        /// kept per editor.
        /// </summary>
        private static long _noteEndTick;
        /// <summary>
        /// Created in the constructor with a 20 ms interval and DispatcherTimer_Tick attached. The
        /// constructor does not start it.
        /// </summary>
        private DispatcherTimer _dispatcherTimer;
        private ObservableCollection<string> _insertMarkerTypeItems;
        private InsertMarkerType _insertMarkerType;
        private ObservableCollection<string> _noteTypeItems;
        private string _noteTypeItem = string.Empty;
        private ObservableCollection<string> _pitchItems;
        private string _insertMarkerPitch = string.Empty;
        /// <summary>
        /// Upper limits for marker numbers. The general, MIDI and NY5-plus limits start at 255, the
        /// two NY8L limits at 15.
        /// </summary>
        private int _markerNumberMax = 255;
        private int _midiMarkerNumberMax = 255;
        private int _ny5PlusMarkerNumberMax = 255;
        private int _ny8LEnvelopeMarkerNumberMax = 15;
        private int _ny8LInstrumentMarkerNumberMax = 15;
        private ObservableCollection<string> _markerItems;
        private string _marker = string.Empty;
        private MarkerType _markerType = MarkerType.MusicMarker;
        /// <summary>
        /// Initialised here, unlike several other collections, so TrackItems is never null before
        /// it is first assigned.
        /// </summary>
        private ObservableCollection<int> _trackItems = new ObservableCollection<int>();
        private int _track;
        private ObservableCollection<MarkerColorItem> _markerColorItems = new ObservableCollection<MarkerColorItem>();
        private MarkerColorItem _applyMarkerColorItem;
        private RelayCommand<Popup> _setMarkerColor;
        private Color _markerColor = Colors.Red;
        /// <summary>
        /// Built with int.MaxValue as its argument. CanUndo and CanRedo read straight from this
        /// object.
        /// </summary>
        private UndoManager _undoManager = new UndoManager(int.MaxValue);
        private RelayCommand _insertMarkByMethod;
        private ObservableCollection<Rectangle> _whiteKeyRectangles = new ObservableCollection<Rectangle>();
        private ObservableCollection<Rectangle> _blackKeyRectangles = new ObservableCollection<Rectangle>();
        private ObservableCollection<TextBlock> _pitchTextBlocks = new ObservableCollection<TextBlock>();
        private RelayCommand<MouseButtonEventArgs> _markerColorItemMouseDown;
        private double _pianoKeyStartPosition;
        private double _pianoKeyZoomRatio = 1;
        private double _pianoKeyZoomMaxCount = 4;
        private double _pianoKeyRatio = 0.8412;
        private double _whiteKeyWidth = 90;
        private double _whiteKeyHeight1 = 18;
        private double _whiteKeyHeight2 = 24;
        private double _blackKeyWidth = 52;
        private double _blackKeyHeight = 12;
        /// <summary>
        /// Together with _pianoMaxPitch = 131 this gives 132 pitches (0 to 131), which matches
        /// _pianoOctaveCount = 11 at 12 pitches per octave.
        /// </summary>
        private int _pianoMinPitch;
        private int _pressKeyPitchNumber = 24;
        /// <summary>
        /// The key rectangle currently pressed, held so it can be found again later. It stays null
        /// until a key is pressed.
        /// </summary>
        private Rectangle _pressKeyRectangle;
        private int _pianoMaxPitch = 131;
        private int _pianoOctaveCount = 11;
        /// <summary>
        /// Receives the device handle written by midiOutOpen through its ref argument. It is
        /// pointer-sized, as the winmm imports take it.
        /// </summary>
        private IntPtr _handle;
        private RelayCommand<MouseWheelEventArgs> _midiPianoRollMouseWheel;
        private double _vScrollBarMinimum;
        private double _vScrollBarMaximum;
        private double _vScrollBarValue;
        /// <summary>
        /// Viewport size of the vertical scroll bar, starting at 30. The horizontal one at
        /// _hScrollBarViewportSize also starts at 30.
        /// </summary>
        private double _vScrollBarViewportSize = 30;
        private Size _vScrollBarSize;
        private RelayCommand<SizeChangedEventArgs> _vScrollBarSizeChanged;
        private RelayCommand<ScrollEventArgs> _vScrollBarScroll;
        private double _hScrollBarMinimum;
        private double _hScrollBarMaximum;
        private double _hScrollBarValue;
        private double _hScrollBarViewportSize = 30;
        private Size _hScrollBarSize;
        private RelayCommand<SizeChangedEventArgs> _hScrollBarSizeChanged;
        private RelayCommand<ScrollEventArgs> _hScrollBarScroll;
        /// <summary>
        /// Starts at 659 by 36. HRulerWidth exposes only the width and raises no change
        /// notification when this field is replaced.
        /// </summary>
        private Size _hRulerSize = new Size(659, 36);
        private double _hRulerZoomRatio = 2;
        private MidScaleUnit _hRulerScaleUnit;
        private double _hRulerPixelsPerTick = 1;
        private long _startTicks = 0;
        private double _hRulerMarginLeft = 4;
        private ObservableCollection<Line> _hRulerScaleLines = new ObservableCollection<Line>();
        private ObservableCollection<TextBlock> _hRulerScaleTextBlocks = new ObservableCollection<TextBlock>();
        private RelayCommand<SizeChangedEventArgs> _hRulerSizeChanged;
        private RelayCommand<MouseEventArgs> _hRulerMouseEnter;
        private bool _showMidiMarkerText = true;
        private ObservableCollection<TextBlock> _midiMarkerTextBlocks = new ObservableCollection<TextBlock>();
        private ObservableCollection<Polygon> _midiMarkerPolygons = new ObservableCollection<Polygon>();
        private Polygon _selectMarkerPolygon;
        private bool _cursorLineIsVisible = true;
        private double _cursorLinePosX;
        private double _cursorLineHeight = 332;
        /// <summary>
        /// Tick position of the cursor line, kept next to its pixel position in _cursorLinePosX.
        /// </summary>
        private long _cursorLineTicks;
        private UserControl _editMarkerArea;
        private double _markerMinimumInterval = 7.8125;
        private RelayCommand<MouseButtonEventArgs> _editMarkerAreaMouseDown;
        private RelayCommand<MouseEventArgs> _editMarkerAreaMouseMove;
        private RelayCommand<MouseButtonEventArgs> _editMarkerAreaMouseUp;
        private RelayCommand<MouseButtonEventArgs> _editMarkerAreaMouseDoubleClick;
        private RelayCommand _insertMarker;
        private RelayCommand _deleteMarker;
        private RelayCommand _clearAllMarker;
        private RelayCommand _editMarker;
        private RelayCommand _customInsertMark;
        private RelayCommand _markerList;
        private AdvancedInsertMarkerSettings _advancedInsertMarkerSettings;
        private double _playLinePosX;
        private double _playLineHeight;
        private bool _playLineIsVisible = true;
        private double _insertMarkerTypeWidth = 60;
        /// <summary>
        /// Initial size of the note viewer, 637 by 324. The cursor line height below starts at 332.
        /// </summary>
        private Size _midiNoteViewerSize = new Size(637, 324);
        private Random _hGridLineNumberRandom = new Random();
        private ObservableCollection<Line> _midiNoteViwerHGridLines = new ObservableCollection<Line>();
        private ObservableCollection<Line> _midiNoteViwerVGridLines = new ObservableCollection<Line>();
        private ObservableCollection<Line> _markerLines = new ObservableCollection<Line>();
        /// <summary>
        /// Black with alpha 160 out of 255, so note outlines are drawn partly transparent.
        /// </summary>
        private Brush _midNoteStroke = new SolidColorBrush(Color.FromArgb(160, Colors.Black.R, Colors.Black.G, Colors.Black.B));
        /// <summary>
        /// Maps track numbers to fixed brushes. Only keys 1 to 16 exist, so a lookup with 0, 17 or
        /// any other number finds no entry.
        /// </summary>
        private readonly Dictionary<int, SolidColorBrush> _trackColorBrushes = new Dictionary<int, SolidColorBrush>
        {
            {1,Brushes.Red},
            {2,Brushes.Green},
            {3,Brushes.DarkBlue},
            {4,Brushes.Yellow},
            {5,Brushes.DeepSkyBlue},
            {6,Brushes.DeepPink},
            {7,Brushes.Brown},
            {8,Brushes.LimeGreen},
            {9,Brushes.Purple},
            {10,Brushes.Tomato},
            {11,Brushes.Orange},
            {12,Brushes.MediumPurple},
            {13,Brushes.Aquamarine},
            {14,Brushes.Violet},
            {15,Brushes.LightBlue},
            {16,Brushes.MistyRose}
        };
        private ObservableCollection<Rectangle> _midiNoteRectangles = new ObservableCollection<Rectangle>();
        private Rectangle _selectMidiNoteRectangle;
        /// <summary>
        /// Keyed by track number, holding whether that track is shown in the note viewer.
        /// </summary>
        private Dictionary<int, bool> _trackVisibleDictionary = new Dictionary<int, bool>();
        private ObservableCollection<TrackSettingItem> _trackSettingItems = new ObservableCollection<TrackSettingItem>();
        private MidiTimeUnit _midiTimeUnit;
        private double _simulationStartTime;
        /// <summary>
        /// NAudio WaveOut device, kept in a field so the same output object can be reached again
        /// after playback starts.
        /// </summary>
        private WaveOut _voiceOutputDevice;
        private string _midiNoteLocation = string.Empty;
        private string _midiNotePitch = string.Empty;
        private string _playMidTempDirectory = string.Empty;
        private RelayCommand<SizeChangedEventArgs> _midiNoteViewerSizeChanged;
        private RelayCommand<MouseEventArgs> _midiNoteViewerMouseEnter;
        private RelayCommand<MouseButtonEventArgs> _midiNoteViewerMouseDown;
        private RelayCommand<MouseEventArgs> _midiNoteViewerMouseMove;
        private RelayCommand<MouseWheelEventArgs> _midiNoteViewerMouseWheel;
        private RelayCommand<ContextMenuEventArgs> _midiNoteViewerContextMenuOpening;
        private RelayCommand _midiNoteViewerEditMidiNoteProperties;
        private RelayCommand _midiNoteViewerZoomInHorizontally;
        private RelayCommand _midiNoteViewerZoomOutHorizontally;
        private RelayCommand _midiNoteViewerZoomInVertically;
        private RelayCommand _midiNoteViewerZoomOutVertically;
        private RelayCommand _undo;
        private RelayCommand _redo;
        private RelayCommand _simulation;
        private RelayCommand<MouseButtonEventArgs> _previewMouseDown;
        private bool _isLoop = false;
        /// <summary>
        /// While this is null, EnableTrackSettings is true. Assigning a player disables track
        /// settings in any binding, but only once PropertyChanged is raised for that name.
        /// </summary>
        private MciPlayer _myPlayer;
        private MediaPlayer player;
        private MciDevice dv;
        private long _prevDvTick;
        private long _intervalTick;
        private long _countTick;
        private double _makeup;
        private RelayCommand _goToStart;
        private RelayCommand _goToEnd;
        private RelayCommand<Line> _playMidi;
        private RelayCommand _stopMidi;
        private RelayCommand<Line> _hotkeyPlayMidi;
        private RelayCommand<ComboBox> _dropDownClosed;
        #endregion

        #region winmm
        /// <summary>
        /// MCI string interface of winmm. Any reply text is written into returnValue, up to
        /// returnLength characters.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "mciSendString")]
        private static extern long mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr winHandle);

        /// <summary>
        /// Opens a MIDI output device given by deviceID and writes its handle through the ref
        /// argument. Events can be routed to the MidiCallBack delegate depending on flags.
        /// </summary>
        private static int midiOutOpen(ref IntPtr handle, int deviceID, MidiCallBack proc, int instance, int flags)
        {
            int result = midiOutOpenNative(out IntPtr nativeHandle, deviceID, proc, (IntPtr)instance, flags);
            handle = nativeHandle;
            return result;
        }
        [DllImport("winmm.dll", EntryPoint = "midiOutOpen")]
        private static extern int midiOutOpenNative(out IntPtr handle, int deviceID, MidiCallBack proc, IntPtr instance, int flags);

        /// <summary>
        /// Sends one short MIDI message packed into an int: status byte lowest, then first and
        /// second data bytes. For example, note-on on channel 0, pitch 60, velocity 100 packs as
        /// 0x90 | 60&lt;&lt;8 | 100&lt;&lt;16 = 0x00643C90.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "midiOutShortMsg")]
        protected static extern int midiOutShortMsg(IntPtr handle, int message);

        /// <summary>
        /// Releases a handle obtained from midiOutOpen. Messages must not be sent to that handle
        /// afterwards.
        /// </summary>
        [DllImport("winmm.dll", EntryPoint = "midiOutClose")]
        private static extern int midiOutClose(IntPtr handle);
        #endregion

        #region ctor
        /// <summary>
        /// Wires the editor to its services and builds the initial view. The event handlers are
        /// instance methods, so each service keeps a reference to this view model for as long as
        /// the subscriptions remain.
        /// </summary>
        public MidiMarkEditorViewModel(QMidiProjectService projectService, DialogService dialogService, CommunicatingService communicatingService)
        {
            _projectService = projectService;
            // Project events cover the IC series, project load and close, and changes, removal or
            // replacement of MIDI and MidPack files.
            _projectService.IcSeriesChanged += ProjectService_IcSeriesChanged;
            _projectService.ProjectLoaded += ProjectService_ProjectLoaded;
            _projectService.ProjectClosed += ProjectService_ProjectClosed;
            _projectService.MidiFileChanged += ProjectService_MidiFileChanged;
            _projectService.MidiFileRemoved += ProjectService_MidiFileRemoved;
            _projectService.MidiFileReplaced += ProjectService_MidiFileReplaced;
            _projectService.MidPackFileRemoved += ProjectService_MidPackFileRemoved;
            _projectService.MidPackFileChanged += ProjectService_MidPackFileChanged;
            _dialogService = dialogService;

            _communicatingService = communicatingService;
            // Events from the shared communicating service: the main window's column resize, a
            // request to open a MIDI file, and a request to stop playback.
            _communicatingService.MainFormColumn2SizeChanged += CommunicatingService_MainFormColumn2SizeChanged;
            _communicatingService.OpenMidFile += CommunicatingService_OpenMidFile;
            _communicatingService.StopPlay += CommunicatingService_StopPlay;

            // The toolbar, piano roll and ruler are generated before any MIDI file is loaded, so
            // they are built from the field defaults above.
            InitializeToolBar();
            GeneratePianoRoll();
            GenerateHRulerContent();
            // Captures the context of the thread running the constructor. If that thread has no
            // SynchronizationContext set, this stores null.
            _synchronizationContext = System.Threading.SynchronizationContext.Current;
            InitialMarkerColorGroup();

            // A DispatcherTimer raises Tick on the dispatcher of the thread that created it. 20 ms
            // gives about 50 ticks per second once the timer is started.
            _dispatcherTimer = new DispatcherTimer();
            _dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 20);
            _dispatcherTimer.Tick += DispatcherTimer_Tick;

            // Any NotificationMessageAction<string> sent through Messenger.Default is passed to
            // MidiAction, with this instance registered as the recipient.
            Messenger.Default.Register<NotificationMessageAction<string>>(this, new Action<NotificationMessageAction<string>>(MidiAction), false);
        }
        #endregion

        #region 属性
        /// <summary>
        /// Typical property pattern: equal values are ignored, so bindings get no redundant
        /// PropertyChanged. The string passed to RaisePropertyChanged must match the property name,
        /// or bindings will not update.
        /// </summary>
        public string MidFileName
        {
            get => _midFileName;
            set
            {
                if (_midFileName == value) return;
                _midFileName = value;
                RaisePropertyChanged("MidFileName");
            }
        }
        /// <summary>
        /// Computed on every read and raises no notification of its own. A binding sees a new value
        /// only when PropertyChanged is raised for "HaveMidi" after _midFile changes.
        /// </summary>
        public bool HaveMidi => _midFile != null;
        /// <summary>
        /// True while a marker polygon is selected. Like HaveMidi, it depends on a separate
        /// notification when _selectMarkerPolygon changes.
        /// </summary>
        public bool HasSelectMidiMarker => _selectMarkerPolygon != null;
        public int MidiTempo
        {
            get => _midiTempo;
            set
            {
                if (_midiTempo == value) return;
                _midiTempo = value;
                RaisePropertyChanged("MidiTempo");
            }
        }
        public double InsertMarkerTypeWidth
        {
            get => _insertMarkerTypeWidth;
            set
            {
                if (_insertMarkerTypeWidth == value) return;
                _insertMarkerTypeWidth = value;
                RaisePropertyChanged("InsertMarkerTypeWidth");
            }
        }
        public ObservableCollection<string> InsertMarkerTypeItems
        {
            get => _insertMarkerTypeItems;
            set
            {
                if (_insertMarkerTypeItems == value) return;
                _insertMarkerTypeItems = value;
                RaisePropertyChanged("InsertMarkerTypeItems");
            }
        }
        /// <summary>
        /// Besides raising its own change, this adjusts the width of the insert-type control. The
        /// two by-note modes use 152 and every other mode uses 60.
        /// </summary>
        public InsertMarkerType InsertMarkerType
        {
            get => _insertMarkerType;
            set
            {
                if (_insertMarkerType == value) return;
                _insertMarkerType = value;
                RaisePropertyChanged("InsertMarkerType");
                // Switching between ByNoteWithMute and ByNoteWithoutMute sets 152 twice. The width
                // setter then sees an equal value and raises nothing.
                if(_insertMarkerType == InsertMarkerType.ByNoteWithMute || _insertMarkerType == InsertMarkerType.ByNoteWithoutMute)
                {
                    InsertMarkerTypeWidth = 152;
                }
                else
                {
                    InsertMarkerTypeWidth = 60;
                }
            }
        }
        public ObservableCollection<string> NoteTypeItems
        {
            get => _noteTypeItems;
            set
            {
                if (_noteTypeItems == value) return;
                _noteTypeItems = value;
                RaisePropertyChanged("NoteTypeItems");
            }
        }
        public string NoteTypeItem
        {
            get => _noteTypeItem;
            set
            {
                if (_noteTypeItem == value) return;
                _noteTypeItem = value;
                RaisePropertyChanged("NoteTypeItem");
            }
        }
        public ObservableCollection<string> PitchItems
        {
            get => _pitchItems;
            set
            {
                if (_pitchItems == value) return;
                _pitchItems = value;
                RaisePropertyChanged("PitchItems");
            }
        }

        /// <summary>
        /// Holds the selected pitch text for by-note insertion. It starts as an empty string.
        /// </summary>
        public string InsertMarkerPitch
        {
            get => _insertMarkerPitch;
            set
            {
                if (_insertMarkerPitch == value) return;

                _insertMarkerPitch = value;
                RaisePropertyChanged("InsertMarkerPitch");
            }
        }

        /// <summary>
        /// Computed from _icSeries, so it needs its own PropertyChanged after the series changes
        /// before bindings can see the new value.
        /// </summary>
        public bool SupportMultiMarkerType => _icSeries == IcSeries.NY8L;
        /// <summary>
        /// After notifying, this refreshes the marker list first and the track list second. Both
        /// depend on the new _markerType, which is already stored when they run.
        /// </summary>
        public MarkerType MarkerType
        {
            get => _markerType;
            set
            {
                if (_markerType == value) return;
                _markerType = value;
                RaisePropertyChanged("MarkerType");
                RefreshMarkerItems();
                RefreshTrackItems();
            }
        }
        public ObservableCollection<string> MarkerItems
        {
            get => _markerItems;
            set
            {
                if (_markerItems == value) return;
                _markerItems = value;
                RaisePropertyChanged("MarkerItems");
            }
        }
        /// <summary>
        /// Backed by _marker, not by a field named after the property. It holds the marker text
        /// chosen for insertion.
        /// </summary>
        public string InsertMarker
        {
            get => _marker;
            set
            {
                if (_marker == value) return;
                _marker = value;
                RaisePropertyChanged("InsertMarker");
            }
        }

        /// <summary>
        /// Replacing the whole collection raises TrackItems. Adding or removing items in place
        /// relies on ObservableCollection's own change events instead.
        /// </summary>
        public ObservableCollection<int> TrackItems
        {
            get => _trackItems;
            set
            {
                if (_trackItems == value) return;
                _trackItems = value;
                RaisePropertyChanged("TrackItems");
            }
        }

        public int Track
        {
            get => _track;
            set
            {
                if (_track == value) return;
                _track = value;
                RaisePropertyChanged("Track");
            }
        }
        /// <summary>
        /// Color is a struct, so the equality check compares channel values, not references. The
        /// default is red.
        /// </summary>
        public Color MarkerColor
        {
            get => _markerColor;
            set
            {
                if (_markerColor == value) return;
                _markerColor = value;
                RaisePropertyChanged("MarkerColor");
            }
        }
        public ObservableCollection<MarkerColorItem> MarkerColorItems
        {
            get => _markerColorItems;
            set
            {
                if (_markerColorItems == value) return;
                _markerColorItems = value;
                RaisePropertyChanged("MarkerColorItems");
            }
        }
        /// <summary>
        /// Both flags are computed from _undoManager on each read. After an undo step is added or
        /// executed, bindings see the new state only if PropertyChanged is raised for these names.
        /// </summary>
        public bool CanUndo => _undoManager.CanUndo;
        public bool CanRedo => _undoManager.CanRedo;
        /// <summary>
        /// Changing the unit immediately redraws the note location text through
        /// RefreshMidiNoteLocation with an argument of 0.
        /// </summary>
        public MidiTimeUnit MidiTimeUnit
        {
            get => _midiTimeUnit;
            set
            {
                if (_midiTimeUnit == value) return;
                _midiTimeUnit = value;
                RaisePropertyChanged("MidiTimeUnit");
                RefreshMidiNoteLocation(0);
            }
        }
        /// <summary>
        /// Text shown for the note position. It is rebuilt whenever MidiTimeUnit changes.
        /// </summary>
        public string MidiNoteLocation
        {
            get => _midiNoteLocation;
            set
            {
                if (_midiNoteLocation == value) return;
                _midiNoteLocation = value;
                RaisePropertyChanged("MidiNoteLocation");
            }
        }
        public string MidiNotePitch
        {
            get => _midiNotePitch;
            set
            {
                if (_midiNotePitch == value) return;
                _midiNotePitch = value;
                RaisePropertyChanged("MidiNotePitch");
            }
        }
        /// <summary>
        /// Shape collections for the piano keys and pitch labels live in the view model so the view
        /// can bind to them as items.
        /// </summary>
        public ObservableCollection<Rectangle> WhiteKeyRectangles
        {
            get => _whiteKeyRectangles;
            set
            {
                if (_whiteKeyRectangles == value) return;
                _whiteKeyRectangles = value;
                RaisePropertyChanged("WhiteKeyRectangles");
            }
        }
        public ObservableCollection<Rectangle> BlackKeyRectangles
        {
            get => _blackKeyRectangles;
            set
            {
                if (_blackKeyRectangles == value) return;
                _blackKeyRectangles = value;
                RaisePropertyChanged("BlackKeyRectangles");
            }
        }
        public ObservableCollection<TextBlock> PitchTextBlocks
        {
            get => _pitchTextBlocks;
            set
            {
                if (_pitchTextBlocks == value) return;
                _pitchTextBlocks = value;
                RaisePropertyChanged("PitchTextBlocks");
            }
        }
        public bool CursorLineIsVisible
        {
            get => _cursorLineIsVisible;
            set
            {
                if (_cursorLineIsVisible == value) return;
                _cursorLineIsVisible = value;
                RaisePropertyChanged("CursorLineIsVisible");
            }
        }
        /// <summary>
        /// Pixel position of the cursor line. An exact double comparison means even tiny changes
        /// raise PropertyChanged.
        /// </summary>
        public double CursorLinePosX
        {
            get => _cursorLinePosX;
            set
            {
                if (_cursorLinePosX == value) return;
                _cursorLinePosX = value;
                RaisePropertyChanged("CursorLinePosX");
            }
        }
        public double CursorLineHeight
        {
            get => _cursorLineHeight;
            set
            {
                if (_cursorLineHeight == value) return;
                _cursorLineHeight = value;
                RaisePropertyChanged("CursorLineHeight");
            }
        }
        /// <summary>
        /// Read-only view of the ruler width taken from _hRulerSize. It starts at 659.
        /// </summary>
        public double HRulerWidth => _hRulerSize.Width;
        public ObservableCollection<Line> HRulerScaleLines
        {
            get => _hRulerScaleLines;
            set
            {
                if (_hRulerScaleLines == value) return;
                _hRulerScaleLines = value;
                RaisePropertyChanged("HRulerScaleLines");
            }
        }
        public ObservableCollection<TextBlock> HRulerScaleTextBlocks
        {
            get => _hRulerScaleTextBlocks;
            set
            {
                if (_hRulerScaleTextBlocks == value) return;
                _hRulerScaleTextBlocks = value;
                RaisePropertyChanged("HRulerScaleTextBlocks");
            }
        }
        /// <summary>
        /// Controls whether marker text blocks are shown. It starts as true.
        /// </summary>
        public bool ShowMidiMarkerText
        {
            get => _showMidiMarkerText;
            set
            {
                if (_showMidiMarkerText == value) return;
                _showMidiMarkerText = value;
                RaisePropertyChanged("ShowMidiMarkerText");
            }
        }
        public ObservableCollection<TextBlock> MidiMarkerTextBlocks
        {
            get => _midiMarkerTextBlocks;
            set
            {
                if (_midiMarkerTextBlocks == value) return;
                _midiMarkerTextBlocks = value;
                RaisePropertyChanged("MidiMarkerTextBlocks");
            }
        }
        public ObservableCollection<Polygon> MidiMarkerPolygons
        {
            get => _midiMarkerPolygons;
            set
            {
                if (_midiMarkerPolygons == value) return;
                _midiMarkerPolygons = value;
                RaisePropertyChanged("MidiMarkerPolygons");
            }
        }
        public ObservableCollection<Line> MarkerLines
        {
            get => _markerLines;
            set
            {
                if (_markerLines == value) return;
                _markerLines = value;
                RaisePropertyChanged("MarkerLines");
            }
        }
        /// <summary>
        /// Exposes the horizontal grid lines of the note viewer, stored in
        /// _midiNoteViwerHGridLines.
        /// </summary>
        public ObservableCollection<Line> HorizontalScaleLines
        {
            get => _midiNoteViwerHGridLines;
            set
            {
                if (_midiNoteViwerHGridLines == value) return;
                _midiNoteViwerHGridLines = value;
                RaisePropertyChanged("HorizontalScaleLines");
            }
        }
        /// <summary>
        /// Exposes the vertical grid lines of the note viewer, stored in _midiNoteViwerVGridLines.
        /// </summary>
        public ObservableCollection<Line> VerticalScaleLines
        {
            get => _midiNoteViwerVGridLines;
            set
            {
                if (_midiNoteViwerVGridLines == value) return;
                _midiNoteViwerVGridLines = value;
                RaisePropertyChanged("VerticalScaleLines");
            }
        }
        /// <summary>
        /// Rectangles for the drawn MIDI notes. HasSelectMidiNote below is true while one of them
        /// is held as the selection.
        /// </summary>
        public ObservableCollection<Rectangle> MidiNoteRectangles
        {
            get => _midiNoteRectangles;
            set
            {
                if (_midiNoteRectangles == value) return;
                _midiNoteRectangles = value;
                RaisePropertyChanged("MidiNoteRectangles");
            }
        }
        public bool HasSelectMidiNote => _selectMidiNoteRectangle != null;
        /// <summary>
        /// The scroll bar setters only store and notify. They do not clamp Value between Minimum
        /// and Maximum, so whoever sets them must keep the three consistent.
        /// </summary>
        public double VScrollBarMinimum
        {
            get => _vScrollBarMinimum;
            set
            {
                if (_vScrollBarMinimum == value) return;
                _vScrollBarMinimum = value;
                RaisePropertyChanged("VScrollBarMinimum");
            }
        }
        public double VScrollBarMaximum
        {
            get => _vScrollBarMaximum;
            set
            {
                if (_vScrollBarMaximum == value) return;
                _vScrollBarMaximum = value;
                RaisePropertyChanged("VScrollBarMaximum");
            }
        }
        public double VScrollBarValue
        {
            get => _vScrollBarValue;
            set
            {
                if (_vScrollBarValue == value) return;
                _vScrollBarValue = value;
                RaisePropertyChanged("VScrollBarValue");
            }
        }
        public double VScrollBarViewportSize
        {
            get => _vScrollBarViewportSize;
            set
            {
                if (_vScrollBarViewportSize == value) return;
                _vScrollBarViewportSize = value;
                RaisePropertyChanged("VScrollBarViewportSize");
            }
        }
        /// <summary>
        /// Horizontal scroll bar values follow the same store-and-notify pattern, with no range
        /// checks between Minimum, Maximum and Value.
        /// </summary>
        public double HScrollBarMinimum
        {
            get => _hScrollBarMinimum;
            set
            {
                if (_hScrollBarMinimum == value) return;
                _hScrollBarMinimum = value;
                RaisePropertyChanged("HScrollBarMinimum");
            }
        }
        public double HScrollBarMaximum
        {
            get => _hScrollBarMaximum;
            set
            {
                if (_hScrollBarMaximum == value) return;
                _hScrollBarMaximum = value;
                RaisePropertyChanged("HScrollBarMaximum");
            }
        }
        public double HScrollBarValue
        {
            get => _hScrollBarValue;
            set
            {
                if (_hScrollBarValue == value) return;
                _hScrollBarValue = value;
                RaisePropertyChanged("HScrollBarValue");
            }
        }
        public double HScrollBarViewportSize
        {
            get => _hScrollBarViewportSize;
            set
            {
                if (_hScrollBarViewportSize == value) return;
                _hScrollBarViewportSize = value;
                RaisePropertyChanged("HScrollBarViewportSize");
            }
        }
        /// <summary>
        /// True only while no MciPlayer is assigned to _myPlayer, so track settings are available
        /// only while nothing is playing through it.
        /// </summary>
        public bool EnableTrackSettings => _myPlayer == null;
        /// <summary>
        /// Per-track settings shown to the user. The field is initialised, so the collection is
        /// never null before it is first replaced.
        /// </summary>
        public ObservableCollection<TrackSettingItem> TrackSettingItems
        {
            get => _trackSettingItems;
            set
            {
                if (_trackSettingItems == value) return;
                _trackSettingItems = value;
                RaisePropertyChanged("TrackSettingItems");
            }
        }
        #endregion
    }
}
