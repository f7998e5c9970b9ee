/*
 * Backs a MIDI mark editor. It draws the loaded file's notes on a piano-roll canvas with a
 * keyboard and a measure ruler, plays the file from a cursor, and inserts, edits and deletes
 * marks. Each mark is kept both in the model's MarkCollection and as a marker event in its
 * DataBase. UiDataService events drive the state: ChangedMidi builds track items, the ruler and
 * the scroll ranges through GenerateMidi, while removal, reload and source changes reset
 * everything through ClearAllData. Screen X is derived as tick × RulerPixelPerTick minus the
 * floored HorizontalScrollValue, and each MIDI note number owns one PianoLength-high row counted
 * down from the top. Playback copies the file to a temporary .mid played by MCIDeviceService, and
 * a 20 ms DispatcherTimer moves the cursor; mark insertions and deletions go to an undo manager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Media;
using System.Windows;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using GalaSoft.MvvmLight;
using QMelody.Ui.Service;
using GalaSoft.MvvmLight.CommandWpf;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Nyquest.Audio.Midi;
using QMelody.Ui.Model.Mark;
using QMelody.Ui.Enum;
using QMelody.Ui.Model.Track;
using Nyquest.Util;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using QMelody.Ui.ViewControl;
using QMelody.Ui.Utils;
using QMelody.Ui.View;
using System.Windows.Controls;
using QMelody.Ui.Infomation;
using System.Windows.Shapes;
using QMelody.Ui.Model.Piano;
using QMelody.Ui.Model.Project;
using QMelody.Ui.Model.Audio;
using QMelody.Ui.Model.UndoRedo;
using QMelody.Ui.Model.UndoRedo.Data;

namespace QMelody.Ui.ViewModel
{
    using File = System.IO.File;

    /// <summary>
    /// All of its subscriptions to the data service are made in the constructor, and this class has
    /// no matching unsubscribe.
    /// </summary>
    public class MarkEditorViewModel : ViewModelBase
    {
        #region Fields

        private const int PixelTick = 120;

        private const int RulerZoomRatio = 2;

        #endregion
        #region Attributes

        /// <summary>
        /// Playback timer, created with a 20 ms interval in the constructor, started by
        /// PlayBtnClick and stopped by StopMidi. Its IsEnabled flag serves as the "is playing" test
        /// in several handlers.
        /// </summary>
        private DispatcherTimer Dispatcher { get; set; }

        /// <summary>
        /// Path of the temporary .mid copy being played; StopMidi deletes the file and resets the
        /// path to empty.
        /// </summary>
        private string TempMidiPlayPath { get; set; }

        /// <summary>
        /// Parsed copy of the file being played, used by the timer to convert between the device
        /// position in time and ticks; null whenever nothing is playing.
        /// </summary>
        private NormalMidiFile PlayNormalMidiFile { get; set; }

        /// <summary>
        /// Ticks that one timer interval lasts in the played file, computed in PlayBtnClick; the
        /// timer uses it to estimate the cursor while the device position stands still.
        /// </summary>
        private long IntervalTick { get; set; }
        /// <summary>
        /// Device playing the temporary file; a new one is created for each play, and StopMidi
        /// closes it and drops it.
        /// </summary>
        private MCIDeviceService MCIDevice { get; set; }
        /// <summary>
        /// Last tick read from the device position that moved past the previous reading; the timer
        /// compares each new reading against it.
        /// </summary>
        private long PrevTick { get; set; }

        /// <summary>
        /// Tick at which the cursor was last drawn during playback, the base for the next estimated
        /// position.
        /// </summary>
        private long CountTick { get; set; }

        /// <summary>
        /// Milliseconds the previous timer handler took; the next tick converts it to ticks and
        /// adds it to the estimate.
        /// </summary>
        private double Makeup { get; set; }

        /// <summary>
        /// Handle of the MIDI output opened when a piano key is pressed, kept so that the button-up
        /// handler can stop the note and close the output.
        /// </summary>
        private IntPtr PianoHandle { get; set; }

        /// <summary>
        /// Keeps at most 100 undo steps; entries are UndoRedoMarkListData objects created by the
        /// insert and delete paths.
        /// </summary>
        private UndoRedoManager UndoRedoManager { get; } = new UndoRedoManager()
        {
            MaximumUndoLimit = 100
        };

        /// <summary>
        /// Time-signature numerator used to group ruler cells into measures; 4 until a file is
        /// loaded, and 0 after ClearAllData.
        /// </summary>
        private int BeatPerMeasure { get; set; } = 4;

        private DialogService DialogService { get; } = new DialogService();

        /// <summary>
        /// The loaded MIDI; null means no file is open, and most handlers return early on it.
        /// </summary>
        private MidiModel MidiModel { get; set; }

        /// <summary>
        /// Mark picked on the mark strip; it enables the Edit and Delete commands and is reset to
        /// null by each click on the canvas or ruler.
        /// </summary>
        private InsertMarkModel SelectInsertMark { get; set; }

        private bool _isMarkEditorEnable;

        /// <summary>
        /// Set to true by GenerateMidi, and back to false by every path that calls ClearAllData.
        /// </summary>
        public bool IsMarkEditorEnable
        {
            get => _isMarkEditorEnable;
            set
            {
                _isMarkEditorEnable = value;
                RaisePropertyChanged("IsMarkEditorEnable");
            }
        }

        private bool _isNotationEnable;

        /// <summary>
        /// Turned on by MarkMethodChanged only for the ByBeat method, whose insertion filters notes
        /// by notation length.
        /// </summary>
        public bool IsNotationEnable
        {
            get => _isNotationEnable;
            set
            {
                _isNotationEnable = value;
                RaisePropertyChanged("IsNotationEnable");
            }
        }

        private bool _isPitchEnable;

        /// <summary>
        /// Turned on by MarkMethodChanged only for the ByPitch method, whose insertion filters
        /// notes by pitch.
        /// </summary>
        public bool IsPitchEnable
        {
            get => _isPitchEnable;
            set
            {
                _isPitchEnable = value;
                RaisePropertyChanged("IsPitchEnable");
            }
        }

        private List<MarkType> _markTypeList;

        public List<MarkType> MarkTypeList
        {
            get => _markTypeList;
            set
            {
                _markTypeList = value;
                RaisePropertyChanged("MarkTypeList");
            }
        }

        private List<MarkMethodType> _markMethodList;

        public List<MarkMethodType> MarkMethodList
        {
            get => _markMethodList;
            set
            {
                _markMethodList = value;
                RaisePropertyChanged("MarkMethodList");
            }
        }

        private List<MarkNumberModel> _markNumberList;

        /// <summary>
        /// Numbers offered for the selected mark type under the current IC series; UpdateMarkNumber
        /// refills it when either changes.
        /// </summary>
        public List<MarkNumberModel> MarkNumberList
        {
            get => _markNumberList;
            set
            {
                _markNumberList = value;
                RaisePropertyChanged("MarkNumberList");
            }
        }

        private List<NotationType> _markNotationList;

        public List<NotationType> MarkNotationList
        {
            get => _markNotationList;
            set
            {
                _markNotationList = value;
                RaisePropertyChanged("MarkNotationList");
            }
        }

        private List<string> _markPitchList;

        /// <summary>
        /// Pitch names built once by UpdatePitch; a name's position in this list plus 24 becomes
        /// the note number that ByPitch insertion matches.
        /// </summary>
        public List<string> MarkPitchList
        {
            get => _markPitchList;
            set
            {
                _markPitchList = value;
                RaisePropertyChanged("MarkPitchList");
            }
        }

        private List<int> _outputPinList;

        public List<int> OutputPinList
        {
            get => _outputPinList;
            set
            {
                _outputPinList = value;
                RaisePropertyChanged("OutputPinList");
            }
        }

        private int _selectOutputPin;

        /// <summary>
        /// UpdateOutputPin keeps this in the range 1 to 5, resetting to 1 when outside.
        /// </summary>
        public int SelectOutputPin
        {
            get => _selectOutputPin;
            set
            {
                _selectOutputPin = value;
                RaisePropertyChanged("SelectOutputPin");
            }
        }

        private string _selectMarkPitch;

        public string SelectMarkPitch
        {
            get => _selectMarkPitch;
            set
            {
                _selectMarkPitch = value;
                RaisePropertyChanged("SelectMarkPitch");
            }
        }

        private NotationType _selectNotationType;

        public NotationType SelectNotationType
        {
            get => _selectNotationType;
            set
            {
                _selectNotationType = value;
                RaisePropertyChanged("SelectNotationType");
            }
        }

        private MarkType _selectMarkType;

        /// <summary>
        /// Set by the toolbar; UpdateMarkType replaces it with the series default when the series
        /// no longer offers it.
        /// </summary>
        public MarkType SelectMarkType
        {
            get => _selectMarkType;
            set
            {
                _selectMarkType = value;
                RaisePropertyChanged("SelectMarkType");
            }
        }

        private MarkMethodType _selectMarkMethodType;

        public MarkMethodType SelectMarkMethodType
        {
            get => _selectMarkMethodType;
            set
            {
                _selectMarkMethodType = value;
                RaisePropertyChanged("SelectMarkMethodType");
            }
        }

        private MarkNumberModel _selectMarkNumber;

        public MarkNumberModel SelectMarkNumber
        {
            get => _selectMarkNumber;
            set
            {
                _selectMarkNumber = value;
                RaisePropertyChanged("SelectMarkNumber");
            }
        }

        private ObservableCollection<MarkColorModel> _markColorItems = new ObservableCollection<MarkColorModel>();

        public ObservableCollection<MarkColorModel> MarkColorItems
        {
            get => _markColorItems;
            set
            {
                _markColorItems = value;
                RaisePropertyChanged("MarkColorItems");
            }
        }

        private MarkColorModel _selectMarkColor;

        public MarkColorModel SelectMarkColor
        {
            get => _selectMarkColor;
            set
            {
                _selectMarkColor = value;
                RaisePropertyChanged("SelectMarkColor");
            }
        }

        private bool _isColorPopup;

        public bool IsColorPopup
        {
            get => _isColorPopup;
            set
            {
                _isColorPopup = value;
                RaisePropertyChanged("IsColorPopup");
            }
        }

        private long _cursorLineTicks;

        /// <summary>
        /// Cursor position in ticks. CursorLinePosX is its pixel position after scrolling, and the
        /// tempo shown follows the tempo event found at this tick.
        /// </summary>
        public long CursorLineTicks
        {
            get => _cursorLineTicks;
            set
            {
                _cursorLineTicks = value;
                RaisePropertyChanged("CursorLineTicks");
            }
        }

        private bool _cursorLineIsVisible = true;

        /// <summary>
        /// Cleared by UpdateCursorLine when the cursor tick falls outside the visible canvas, and
        /// set again when the user clicks.
        /// </summary>
        public bool CursorLineIsVisible
        {
            get => _cursorLineIsVisible;
            set
            {
                _cursorLineIsVisible = value;
                RaisePropertyChanged("CursorLineIsVisible");
            }
        }

        private double _cursorLinePosX;

        public double CursorLinePosX
        {
            get => _cursorLinePosX;
            set
            {
                _cursorLinePosX = value;
                RaisePropertyChanged("CursorLinePosX");
            }
        }

        private int _tickPerBeat;

        /// <summary>
        /// Ticks of one beat, taken from GetSignatureValue; GenerateMidi derives RulerPixelPerTick
        /// as 120 / TickPerBeat from it.
        /// </summary>
        public int TickPerBeat
        {
            get => _tickPerBeat;
            set
            {
                _tickPerBeat = value;
                RaisePropertyChanged("TickPerBeat");
            }
        }

        private int _tempo;

        public int Tempo
        {
            get => _tempo;
            set
            {
                // An unchanged value returns before SupportTempo is refreshed, which is why the
                // settings and IC-series handlers assign SupportTempo = Tempo directly.
                if (_tempo == value) return;
                _tempo = value;
                SupportTempo = value;
                RaisePropertyChanged("Tempo");
            }
        }

        private int _supportTempo;

        /// <summary>
        /// The tempo adapted to what the current IC series supports; it differs from Tempo only for
        /// Ny5B5C with Ny5BcProjectSettingModel settings.
        /// </summary>
        public int SupportTempo
        {
            get => _supportTempo;
            set
            {
                var uiDataService = DataService;
                var icSeries = uiDataService.IcSeries;
                // Only Ny5B5C adapts the value, using the project's TimeBase; if its settings
                // entry is not a Ny5BcProjectSettingModel, the tempo passes through unchanged.
                if (icSeries == IcSeries.Ny5B5C)
                {
                    var m = uiDataService.ProjectSettingDictionary[icSeries] as Ny5BcProjectSettingModel;
                    _supportTempo = m == null ? value : MidiUtils.GetNy5BcSupportTempo(m.TimeBase, value);
                }
                else
                {
                    _supportTempo = value;
                }
                RaisePropertyChanged("SupportTempo");
            }
        }


        /// <summary>
        /// Starting row height in pixels, restored on each load; the keyboard builders also use it
        /// as the 12 semitones of one octave.
        /// </summary>
        private const int DefaultPianoLength = 12;

        private const int DefaultPianoStartIndex = 0;

        private string _midiName;

        public string MidiName
        {
            get => _midiName;
            set
            {
                _midiName = value;
                RaisePropertyChanged("MidiName");
            }
        }

        /// <summary>
        /// Width of a white key; black keys are drawn at half this width.
        /// </summary>
        private double WhiteKeyWidth { get; set; } = 78.5;

        /// <summary>
        /// Step by which vertical zoom changes PianoLength, and the divisor in GetWhiteHeight.
        /// </summary>
        private const int PianoMultiple = 4;

        private int _pianoLength = DefaultPianoLength;

        /// <summary>
        /// Height in pixels of one note row; ZoomVertically keeps it at 4, 8, 12, 16 or 20 when
        /// starting from 12.
        /// </summary>
        public int PianoLength
        {
            get => _pianoLength;
            set
            {
                _pianoLength = value;
                RaisePropertyChanged("PianoLength");
            }
        }

        private double _pianoPanelTop;

        /// <summary>
        /// Negative pixel offset of the keyboard and note rows, equal to -(VerticalScrollValue ×
        /// PianoLength).
        /// </summary>
        public double PianoPanelTop
        {
            get => _pianoPanelTop;
            set
            {
                _pianoPanelTop = value;
                RaisePropertyChanged("PianoPanelTop");
            }
        }

        private int _pianoOffset;

        /// <summary>
        /// Row offset within the 12-row octave pattern, VerticalScrollValue modulo
        /// PianoDemarcationIndex.
        /// </summary>
        public int PianoOffset
        {
            get => _pianoOffset;
            set
            {
                _pianoOffset = value;
                RaisePropertyChanged("PianoOffset");
            }
        }

        private bool _isPianoNoteBorderVisible;

        public bool IsPianoNoteBorderVisible
        {
            get => _isPianoNoteBorderVisible;
            set
            {
                _isPianoNoteBorderVisible = value;
                RaisePropertyChanged("IsPianoNoteBorderVisible");
            }
        }

        private double _pianoNoteBorderTop;

        public double PianoNoteBorderTop
        {
            get => _pianoNoteBorderTop;
            set
            {
                _pianoNoteBorderTop = value;
                RaisePropertyChanged("PianoNoteBorderTop");
            }
        }

        /// <summary>
        /// Rows per octave band on the canvas grid, 12.
        /// </summary>
        private int _pianoDemarcationIndex = DefaultPianoLength;

        public int PianoDemarcationIndex
        {
            get => _pianoDemarcationIndex;
            set
            {
                _pianoDemarcationIndex = value;
                RaisePropertyChanged("PianoDemarcationIndex");
            }
        }

        /// <summary>
        /// 132 rows, 11 octaves of 12; the top row is note 131 and the bottom row note 0, matching
        /// the keys GetWhiteKey and GetBlackKey number.
        /// </summary>
        private int _pianoMaxCellCount = DefaultPianoLength * 11;

        public int PianoMaxCellCount
        {
            get => _pianoMaxCellCount;
            set
            {
                _pianoMaxCellCount = value;
                RaisePropertyChanged("PianoMaxCellCount");
            }
        }

        private ObservableCollection<AbstractKeyboard> _pianoWhiteKeyBoard = new ObservableCollection<AbstractKeyboard>();

        public ObservableCollection<AbstractKeyboard> PianoWhiteKeyBoard
        {
            get => _pianoWhiteKeyBoard;
            set
            {
                _pianoWhiteKeyBoard = value;
                RaisePropertyChanged("PianoWhiteKeyBoard");
            }
        }

        private ObservableCollection<AbstractKeyboard> _pianoBlackKeyBoard = new ObservableCollection<AbstractKeyboard>();

        public ObservableCollection<AbstractKeyboard> PianoBlackKeyBoard
        {
            get => _pianoBlackKeyBoard;
            set
            {
                _pianoBlackKeyBoard = value;
                RaisePropertyChanged("PianoBlackKeyBoard");
            }
        }

        private ObservableCollection<TrackItemModel> _trackItemList = new ObservableCollection<TrackItemModel>();

        public ObservableCollection<TrackItemModel> TrackItemList
        {
            get => _trackItemList;
            set
            {
                _trackItemList = value;
                // A non-empty list selects its first track; an empty or null list leaves
                // SelectTrackItem unchanged.
                if (value?.Count > 0)
                {
                    SelectTrackItem = value.FirstOrDefault();
                }
                RaisePropertyChanged("TrackItemList");
            }
        }

        private TrackItemModel _selectTrackItem;

        public TrackItemModel SelectTrackItem
        {
            get => _selectTrackItem;
            set
            {
                _selectTrackItem = value;
                RaisePropertyChanged("SelectTrackItem");
            }
        }

        private ObservableCollection<NoteModel> _displayNote = new ObservableCollection<NoteModel>();

        /// <summary>
        /// Holds only the notes inside the visible canvas, rebuilt from scratch by
        /// UpdateDisplayMidiNote on every scroll, zoom or resize.
        /// </summary>
        public ObservableCollection<NoteModel> DisplayNote
        {
            get => _displayNote;
            set
            {
                _displayNote = value;
                RaisePropertyChanged("DisplayNote");
            }
        }

        private MarkCollectionModel _selectMarkCollectionModel;

        /// <summary>
        /// Replaced with a new instance by UpdateDisplayInsertMark instead of being edited in
        /// place; deletion handlers remove from its MarkModels directly.
        /// </summary>
        public MarkCollectionModel SelectMarkCollectionModel
        {
            get => _selectMarkCollectionModel;
            set
            {
                _selectMarkCollectionModel = value;
                RaisePropertyChanged("SelectMarkCollectionModel");
            }
        }

        private int _verticalScrollValue;

        /// <summary>
        /// Counted in note rows, not pixels; UpdateVerticalScroll clamps it to 0 through
        /// VerticalScrollMaximum.
        /// </summary>
        public int VerticalScrollValue
        {
            get => _verticalScrollValue;
            set
            {
                _verticalScrollValue = value;
                RaisePropertyChanged("VerticalScrollValue");
            }
        }

        private int _verticalScrollMinimum;

        public int VerticalScrollMinimum
        {
            get => _verticalScrollMinimum;
            set
            {
                _verticalScrollMinimum = value;
                RaisePropertyChanged("VerticalScrollMinimum");
            }
        }

        private int _verticalScrollMaximum;

        public int VerticalScrollMaximum
        {
            get => _verticalScrollMaximum;
            set
            {
                _verticalScrollMaximum = value;
                RaisePropertyChanged("VerticalScrollMaximum");
            }
        }

        private int _verticalScrollViewportSize;

        public int VerticalScrollViewportSize
        {
            get => _verticalScrollViewportSize;
            set
            {
                _verticalScrollViewportSize = value;
                RaisePropertyChanged("VerticalScrollViewportSize");
            }
        }

        private double _horizontalScrollValue;

        /// <summary>
        /// Counted in pixels at the current zoom; code that turns it into positions floors it
        /// first.
        /// </summary>
        public double HorizontalScrollValue
        {
            get => _horizontalScrollValue;
            set
            {
                _horizontalScrollValue = value;
                RaisePropertyChanged("HorizontalScrollValue");
            }
        }

        private double _horizontalScrollMinimum;

        public double HorizontalScrollMinimum
        {
            get => _horizontalScrollMinimum;
            set
            {
                _horizontalScrollMinimum = value;
                RaisePropertyChanged("HorizontalScrollMinimum");
            }
        }

        private double _horizontalScrollMaximum;

        public double HorizontalScrollMaximum
        {
            get => _horizontalScrollMaximum;
            set
            {
                _horizontalScrollMaximum = value;
                RaisePropertyChanged("HorizontalScrollMaximum");
            }
        }

        private double _horizontalScrollViewportSize;

        public double HorizontalScrollViewportSize
        {
            get => _horizontalScrollViewportSize;
            set
            {
                _horizontalScrollViewportSize = value;
                RaisePropertyChanged("HorizontalScrollViewportSize");
            }
        }

        private int _rulerStartNumber = 1;

        /// <summary>
        /// RulerStartNumber, RulerStartIndex and RulerOffset are derived together from the
        /// horizontal scroll value by UpdateHorizontallyScrollValue.
        /// </summary>
        public int RulerStartNumber
        {
            get => _rulerStartNumber;
            set
            {
                _rulerStartNumber = value;
                RaisePropertyChanged("RulerStartNumber");
            }
        }

        private int _rulerOffset;

        public int RulerOffset
        {
            get => _rulerOffset;
            set
            {
                _rulerOffset = value;
                RaisePropertyChanged("RulerOffset");
            }
        }

        private int _rulerStartIndex;

        public int RulerStartIndex
        {
            get => _rulerStartIndex;
            set
            {
                _rulerStartIndex = value;
                RaisePropertyChanged("RulerStartIndex");
            }
        }

        private int _rulerCellSize = 20;

        /// <summary>
        /// Pixel width of one beat, floor(TickPerBeat × RulerPixelPerTick); 120 right after a load.
        /// </summary>
        public int RulerCellSize
        {
            get => _rulerCellSize;
            set
            {
                _rulerCellSize = value;
                RaisePropertyChanged("RulerCellSize");
            }
        }

        private int _rulerDemarcationIndex = 4;

        public int RulerDemarcationIndex
        {
            get => _rulerDemarcationIndex;
            set
            {
                _rulerDemarcationIndex = value;
                RaisePropertyChanged("RulerDemarcationIndex");
            }
        }

        private double _rulerPixelPerTick = 1;

        /// <summary>
        /// Horizontal scale in pixels per tick; zoom halves or doubles it within the limits of the
        /// CanZoom checks.
        /// </summary>
        public double RulerPixelPerTick
        {
            get => _rulerPixelPerTick;
            set
            {
                _rulerPixelPerTick = value;
                RaisePropertyChanged("RulerPixelPerTick");
            }
        }

        private double _midiNoteCanvasHeight;

        /// <summary>
        /// GenerateMidi sets both canvas dimensions to NaN so that layout, not this view model,
        /// sizes the canvas.
        /// </summary>
        public double MidiNoteCanvasHeight
        {
            get => _midiNoteCanvasHeight;
            set
            {
                _midiNoteCanvasHeight = value;
                RaisePropertyChanged("MidiNoteCanvasHeight");
            }
        }

        private double _midiNoteCanvasWidth;

        public double MidiNoteCanvasWidth
        {
            get => _midiNoteCanvasWidth;
            set
            {
                _midiNoteCanvasWidth = value;
                RaisePropertyChanged("MidiNoteCanvasWidth");
            }
        }

        /// <summary>
        /// Last canvas size reported by SizeChanged; it is the visible area for note culling, mark
        /// culling, cursor visibility and auto-scroll.
        /// </summary>
        private Size MidiNoteCanvasActionSize { get; set; }

        private string _midiNoteLocation;

        /// <summary>
        /// Measure, beat and tick under the mouse, formatted by UpdateMidiNoteLocation.
        /// </summary>
        public string MidiNoteLocation
        {
            get => _midiNoteLocation;
            set
            {
                _midiNoteLocation = value;
                RaisePropertyChanged("MidiNoteLocation");
            }
        }

        private string _midiNotePitch;

        public string MidiNotePitch
        {
            get => _midiNotePitch;
            set
            {
                // The equality guard skips notifications on mouse moves that stay on the same
                // pitch row.
                if (_midiNotePitch == value) return;
                _midiNotePitch = value;
                RaisePropertyChanged("MidiNotePitch");
            }
        }

        private bool _isTrackCheckEnable = true;

        /// <summary>
        /// False during playback so that the used-track selection cannot change while the temporary
        /// file is playing.
        /// </summary>
        public bool IsTrackCheckEnable
        {
            get => _isTrackCheckEnable;
            set
            {
                _isTrackCheckEnable = value;
                RaisePropertyChanged("IsTrackCheckEnable");
            }
        }

        private double _playToolBarLeft = 350;

        /// <summary>
        /// Horizontal position of the play toolbar, recomputed on resize to sit near the canvas
        /// centre.
        /// </summary>
        public double PlayToolBarLeft
        {
            get => _playToolBarLeft;
            set
            {
                _playToolBarLeft = value;
                RaisePropertyChanged("PlayToolBarLeft");
            }
        }

        public UiDataService DataService { get; private set; }
        #endregion
        #region Constructor

        /// <summary>
        /// Wires the data-service events and fills the keyboard, mark option lists and colour
        /// palette before any MIDI exists.
        /// </summary>
        public MarkEditorViewModel(UiDataService dataService)
        {
            DataService = dataService;
            DataService.ChangedMidi += DataService_ChangedMidi;
            DataService.RemoveMidiModels += DataService_RemoveMidiModels;
            DataService.ChangeProjectSource += DataService_ChangeProjectSource;
            DataService.ChangedIcSeries += DataService_ChangedIcSeries;
            DataService.ReloadingMidiEvent += DataService_ReloadingMidiEvent;
            DataService.ReloadedMidiEvent += DataService_ReloadedMidiEvent;
            DataService.StopPlayAudioEvent += DataService_StopPlayAudioEvent;
            DataService.ProjectSettingChangeEvent += DataService_ProjectSettingChangeEvent;
            UpdatePiano();
            UpdateMarkFunction(DataService.IcSeries);
            UpdateMarkColorItems();
            // The tick handler is attached once here; PlayBtnClick only starts the timer, and
            // StopMidi only stops it.
            Dispatcher = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 20) };
            Dispatcher.Tick += DispatcherTimer_Tick;
        }

        /// <summary>
        /// Recomputes the IC-supported tempo, since the project's TimeBase may have changed while
        /// Tempo did not.
        /// </summary>
        private void DataService_ProjectSettingChangeEvent(object sender)
        {
            if (MidiModel == null) return;
            SupportTempo = Tempo;
        }

        private void DataService_StopPlayAudioEvent(object sender, string functionName)
        {
            // Reacts only while playing; StopMidi would otherwise still delete the empty temporary
            // path and reset the flags.
            if (Dispatcher.IsEnabled)
            {
                StopMidi();
            }
        }

        private void DataService_ReloadedMidiEvent(object sender, MidiModel model, string message)
        {
        }

        /// <summary>
        /// Compares by reference; only a reload of the model shown here clears the editor.
        /// </summary>
        private void DataService_ReloadingMidiEvent(object sender, MidiModel model)
        {
            if (MidiModel != model) return;
            ClearAllData();
            IsMarkEditorEnable = false;
        }

        private void DataService_RemoveMidiModels(object sender, List<MidiModel> midiModelList)
        {
            if (MidiModel == null) return;
            var midi = MidiModel;
            // Clears only when the model shown here is among those removed.
            if (!midiModelList.Any(m => midi == m)) return;
            ClearAllData();
            IsMarkEditorEnable = false;
        }

        /// <summary>
        /// Returns the editor to its empty state; callers set IsMarkEditorEnable to false
        /// afterwards.
        /// </summary>
        private void ClearAllData()
        {
            // Playback stops first so the device and the temporary file are released before the
            // model they came from is dropped.
            StopMidi();
            MidiModel = null;
            BeatPerMeasure = 0;
            TickPerBeat = 0;
            // Through the Tempo setter this also resets SupportTempo, unless Tempo is already 0.
            Tempo = 0;
            CursorLineTicks = 0;
            MidiName = string.Empty;
            // The same collection instances are kept and emptied, so a change notification is
            // raised by hand for each.
            TrackItemList?.Clear();
            RaisePropertyChanged("TrackItemList");
            DisplayNote?.Clear();
            RaisePropertyChanged("DisplayNote");
            SelectMarkCollectionModel = null;
            MidiNoteLocation = string.Empty;
            MidiNotePitch = string.Empty;
            // Undo entries point at the dropped model, so they cannot outlive it.
            UndoRedoManager?.ClearAll();
        }

        private void DataService_ChangedIcSeries(object sender, IcSeries ic)
        {
            if (MidiModel == null) return;
            // Undo history is dropped because the mark types offered, and the marks drawn for each
            // track, depend on the series.
            UndoRedoManager?.ClearAll();
            UpdateMarkFunction(DataService.IcSeries);
            // Track colours and used-track checkboxes differ between the Ny2 and Ny5B5C series.
            UpdateTrackItem(DataService.IcSeries, TrackItemList);
            UpdateDisplayInsertMark();
            // Re-evaluates SupportTempo for the new series even though Tempo itself is unchanged.
            SupportTempo = Tempo;
        }

        private void DataService_ChangeProjectSource(object sender)
        {
            if (MidiModel == null) return;
            // Option lists are rebuilt for the current series before the data is cleared; this
            // handler does nothing when no MIDI is loaded.
            UpdateMarkFunction(DataService.IcSeries);
            ClearAllData();
            IsMarkEditorEnable = false;
        }

        private void DataService_ChangedMidi(object sender, MidiModel midi)
        {
            // Playback stops even when the same model is sent again, which then returns without
            // reloading.
            StopMidi();
            if (midi == MidiModel) return;
            // A file with no tracks empties the editor instead of loading.
            if (midi.TrackDataList.Count <= 0)
            {
                ClearAllData();
                IsMarkEditorEnable = false;
                return;
            }
            UndoRedoManager?.ClearAll();
            var icSeries = DataService.IcSeries;
            // GenerateMidi sets RulerPixelPerTick, so it is read afterwards and passed as both the
            // old and the new scale, which keeps the scroll value's scale unchanged.
            GenerateMidi(icSeries, midi);
            var rulerPixel = RulerPixelPerTick;
            // Uses the first note of the first entry in NoteOnEventsByTrack to choose the initial
            // vertical position.
            var firstTrack = midi.DataBase.NoteOnEventsByTrack.FirstOrDefault();
            var firstNote = firstTrack.Value.FirstOrDefault();
            if (firstNote != null)
            {
                // Restores the default row height and recomputes VerticalScrollMaximum for the
                // current canvas before the value is clamped against it.
                ZoomVertically(DefaultPianoLength);
                var pianoLength = PianoLength;
                // Scrolls so that the first note's row is at the top; with 132 rows, note 60 gives
                // 131 − 60 = 71 rows down, capped at the maximum.
                var value = PianoMaxCellCount - 1 - firstNote.NoteNumber;
                VerticalScrollValue = value > VerticalScrollMaximum ? VerticalScrollMaximum : value;
                UpdateVerticalScrollValue(VerticalScrollValue, pianoLength);
            }
            // The view starts at the left edge and the cursor at tick 0; ruler, scroll range,
            // notes, marks and cursor are rebuilt in this order because each step reads values set
            // by the previous ones.
            var startValue = 0;
            HorizontalScrollValue = startValue;
            UpdateRuler();
            UpdateHorizontallyScrollValue(startValue);
            UpdateHorizontallyScroll(MidiNoteCanvasActionSize, rulerPixel, rulerPixel);
            UpdateDisplayMidiNote();
            // Fills the per-track MarkTypeCollection that the mark strip and the insert methods
            // check.
            UpdateMarkType(icSeries);
            UpdateDisplayInsertMark();
            CursorLineTicks = 0;
            UpdateCursorLine();
        }

        #endregion
        #region EventHandle

        /// <summary>
        /// Backing fields for the lazily created commands; each property below creates its
        /// RelayCommand on first read and returns the same instance afterwards.
        /// </summary>
        private RelayCommand<MouseEventArgs> _markEditorControlMouseEnterCommand;

        private RelayCommand<MouseButtonEventArgs> _whiteKeyPreviewMouseLeftButtonDownCommand;

        private RelayCommand<MouseButtonEventArgs> _blackKeyPreviewMouseLeftButtonDownCommand;

        private RelayCommand<MouseButtonEventArgs> _whiteKeyPreviewMouseLeftButtonUpCommand;

        private RelayCommand<MouseButtonEventArgs> _blackKeyPreviewMouseLeftButtonUpCommand;

        private RelayCommand _zoomInVerticallyCommand;

        private RelayCommand _zoomOutVerticallyCommand;

        private RelayCommand _zoomInHorizontallyCommand;

        private RelayCommand _zoomOutHorizontallyCommand;

        private RelayCommand<SizeChangedEventArgs> _midiNoteCanvasSizeChangedCommand;

        private RelayCommand<MouseEventArgs> _midiNoteCanvasPreviewMouseMoveCommand;

        private RelayCommand<MouseWheelEventArgs> _midiNoteCanvasPreviewMouseWheelCommand;

        private RelayCommand<ScrollEventArgs> _verticalScrollCommand;

        private RelayCommand<ScrollEventArgs> _horizontallyScrollCommand;

        private RelayCommand<SelectionChangedEventArgs> _selectMarkTypeCommand;

        private RelayCommand<SelectionChangedEventArgs> _selectMarkMethodCommand;

        private RelayCommand<MouseButtonEventArgs> _markColorPopupMouseDownCommand;

        private RelayCommand<MouseButtonEventArgs> _markEditPreviewMouseDownCommand;

        private RelayCommand<MouseButtonEventArgs> _rulerCanvasPreviewMouseDownCommand;

        private RelayCommand<RoutedEventArgs> _checkedTrackUsedCommand;

        private RelayCommand<RoutedEventArgs> _uncheckedTrackUsedCommand;

        private RelayCommand _insertMarkBtnCommand;

        private RelayCommand _insertMarkCommand;

        private RelayCommand _clearAllMarkByTrackCommand;

        private RelayCommand _clearAllMarkCommand;

        private RelayCommand _deleteMarkCommand;

        private RelayCommand _editMarkCommand;

        private RelayCommand _markListCommand;

        private RelayCommand _playMidiBtnCommand;

        private RelayCommand _stopMidiBtnCommand;

        private RelayCommand _hotKeyPlayMidiCommand;

        private RelayCommand _goToStartMidiBtnCommand;

        private RelayCommand _goToEndMidiBtnCommand;

        private RelayCommand _redoBtnCommand;

        private RelayCommand _undoBtnCommand;
        public ICommand WhiteKeyPreviewMouseLeftButtonDownCommand =>
            _whiteKeyPreviewMouseLeftButtonDownCommand ?? (_whiteKeyPreviewMouseLeftButtonDownCommand =
                new RelayCommand<MouseButtonEventArgs>(WhiteKeyPreviewMouseLeftButtonDown));

        public ICommand WhiteKeyPreviewMouseLeftButtonUpCommand =>
            _whiteKeyPreviewMouseLeftButtonUpCommand ?? (_whiteKeyPreviewMouseLeftButtonUpCommand =
                new RelayCommand<MouseButtonEventArgs>(WhiteKeyPreviewMouseLeftButtonUp));

        public ICommand BlackKeyPreviewMouseLeftButtonDownCommand =>
            _blackKeyPreviewMouseLeftButtonDownCommand ?? (_blackKeyPreviewMouseLeftButtonDownCommand =
                new RelayCommand<MouseButtonEventArgs>(BlackKeyPreviewMouseLeftButtonDown));

        public ICommand BlackKeyPreviewMouseLeftButtonUpCommand =>
            _blackKeyPreviewMouseLeftButtonUpCommand ?? (_blackKeyPreviewMouseLeftButtonUpCommand =
                new RelayCommand<MouseButtonEventArgs>(BlackKeyPreviewMouseLeftButtonUp));

        /// <summary>
        /// The zoom commands carry CanExecute predicates; the mouse-wheel handler calls the same
        /// predicates and then raises CanExecuteChanged so the buttons follow.
        /// </summary>
        public ICommand ZoomOutVerticallyCommand =>
            _zoomOutVerticallyCommand ?? (_zoomOutVerticallyCommand =
                new RelayCommand(ZoomOutVerticallyMethod, CanZoomOutVertically));

        public ICommand ZoomInVerticallyCommand =>
            _zoomInVerticallyCommand ?? (_zoomInVerticallyCommand =
                new RelayCommand(ZoomInVerticallyMethod, CanZoomInVertically));

        public ICommand ZoomInHorizontallyCommand =>
            _zoomInHorizontallyCommand ?? (_zoomInHorizontallyCommand =
                new RelayCommand(ZoomInHorizontallyMethod, CanZoomInHorizontally));

        public ICommand ZoomOutHorizontallyCommand =>
            _zoomOutHorizontallyCommand ?? (_zoomOutHorizontallyCommand =
                new RelayCommand(ZoomOutHorizontallyMethod, CanZoomOutHorizontally));

        public ICommand MidiNoteCanvasSizeChangedCommand =>
            _midiNoteCanvasSizeChangedCommand ?? (_midiNoteCanvasSizeChangedCommand =
                new RelayCommand<SizeChangedEventArgs>(MidiNoteCanvasSizeChanged));

        public ICommand MidiNoteCanvasPreviewMouseMoveCommand =>
            _midiNoteCanvasPreviewMouseMoveCommand ?? (_midiNoteCanvasPreviewMouseMoveCommand =
                new RelayCommand<MouseEventArgs>(MidiNoteCanvasPreviewMouseMove));

        public ICommand MidiNoteCanvasPreviewMouseWheelCommand =>
            _midiNoteCanvasPreviewMouseWheelCommand ?? (_midiNoteCanvasPreviewMouseWheelCommand =
                new RelayCommand<MouseWheelEventArgs>(MidiNoteCanvasPreviewMouseWheel));

        public ICommand VerticalScrollCommand =>
            _verticalScrollCommand ?? (_verticalScrollCommand =
                new RelayCommand<ScrollEventArgs>(VerticalScrollChanged));

        public ICommand HorizontallyScrollCommand =>
            _horizontallyScrollCommand ?? (_horizontallyScrollCommand =
                new RelayCommand<ScrollEventArgs>(HorizontallyScrollChanged));

        public ICommand SelectMarkTypeCommand =>
            _selectMarkTypeCommand ?? (_selectMarkTypeCommand =
                new RelayCommand<SelectionChangedEventArgs>(SelectMarkTypeEvent));

        public ICommand SelectMarkMethodCommand =>
            _selectMarkMethodCommand ?? (_selectMarkMethodCommand =
                new RelayCommand<SelectionChangedEventArgs>(SelectMarkMethodEvent));

        public ICommand MarkColorPopupMouseDownCommand =>
            _markColorPopupMouseDownCommand ?? (_markColorPopupMouseDownCommand =
                new RelayCommand<MouseButtonEventArgs>(MarkColorPopupMouseDown));

        public ICommand InsertMarkBtnCommand =>
            _insertMarkBtnCommand ?? (_insertMarkBtnCommand =
                new RelayCommand(InsertMarkBtnClick));

        public ICommand InsertMarkCommand =>
            _insertMarkCommand ?? (_insertMarkCommand =
                new RelayCommand(InsertMarkClick));

        public ICommand ClearAllMarkByTrackCommand =>
            _clearAllMarkByTrackCommand ?? (_clearAllMarkByTrackCommand =
                new RelayCommand(ClearAllMarkByTrackClick));

        public ICommand ClearAllMarkCommand =>
            _clearAllMarkCommand ?? (_clearAllMarkCommand =
                new RelayCommand(ClearAllMarkClick));

        /// <summary>
        /// Edit and Delete can execute only while a mark on the strip is selected.
        /// </summary>
        public ICommand DeleteMarkCommand =>
            _deleteMarkCommand ?? (_deleteMarkCommand =
                new RelayCommand(DeleteMarkClick, CanDeleteMark));

        public ICommand EditMarkCommand =>
            _editMarkCommand ?? (_editMarkCommand =
                new RelayCommand(EditMarkClick, CanEditMark));

        public ICommand MarkListCommand =>
            _markListCommand ?? (_markListCommand =
                new RelayCommand(MarkListClick));

        public ICommand MarkEditorControlMouseEnterCommand =>
            _markEditorControlMouseEnterCommand ?? (_markEditorControlMouseEnterCommand =
                new RelayCommand<MouseEventArgs>(MarkEditorControlMouseEnter));

        public ICommand MarkEditPreviewMouseDownCommand =>
            _markEditPreviewMouseDownCommand ?? (_markEditPreviewMouseDownCommand =
                new RelayCommand<MouseButtonEventArgs>(MarkEditPreviewMouseDown));

        public ICommand RulerCanvasPreviewMouseDownCommand =>
            _rulerCanvasPreviewMouseDownCommand ?? (_rulerCanvasPreviewMouseDownCommand =
                new RelayCommand<MouseButtonEventArgs>(RulerCanvasPreviewMouseDown));

        public ICommand PlayMidiBtnCommand =>
            _playMidiBtnCommand ?? (_playMidiBtnCommand =
                new RelayCommand(PlayBtnClick));

        public ICommand StopMidiBtnCommand =>
            _stopMidiBtnCommand ?? (_stopMidiBtnCommand =
                new RelayCommand(StopBtnClick));

        public ICommand HotKeyPlayMidiCommand =>
            _hotKeyPlayMidiCommand ?? (_hotKeyPlayMidiCommand =
                new RelayCommand(HotKeyPlayInput));

        public ICommand GoToStartMidiBtnCommand =>
            _goToStartMidiBtnCommand ?? (_goToStartMidiBtnCommand =
                new RelayCommand(GoToStartBtnClick));

        public ICommand GoToEndMidiBtnCommand =>
            _goToEndMidiBtnCommand ?? (_goToEndMidiBtnCommand =
                new RelayCommand(GoToEndBtnClick));

        /// <summary>
        /// After the manager reapplies a step, the mark strip is rebuilt from MarkCollection, and
        /// the project is flagged dirty unless it already is.
        /// </summary>
        public ICommand RedoBtnCommand =>
            _redoBtnCommand ?? (_redoBtnCommand =
                new RelayCommand(() =>
                {
                    UndoRedoManager.Redo();
                    UpdateDisplayInsertMark();
                    var service = DataService;
                    if (service.IsProjectDirty) return;
                    service.ProjectDirty(this);
                }, () => UndoRedoManager?.CanRedo ?? false));

        /// <summary>
        /// Mirrors redo: undo, rebuild the mark strip, then flag the project dirty unless it
        /// already is.
        /// </summary>
        public ICommand UndoBtnCommand =>
            _undoBtnCommand ?? (_undoBtnCommand =
                new RelayCommand(() =>
                {
                    UndoRedoManager.Undo();
                    UpdateDisplayInsertMark();
                    var service = DataService;
                    if (service.IsProjectDirty) return;
                    service.ProjectDirty(this);
                }, () => UndoRedoManager?.CanUndo ?? false));

        public ICommand CheckedTrackUsedCommand =>
            _checkedTrackUsedCommand ?? (_checkedTrackUsedCommand =
                new RelayCommand<RoutedEventArgs>(CheckedTrackUsed));

        public ICommand UnCheckedTrackUsedCommand =>
            _uncheckedTrackUsedCommand ?? (_uncheckedTrackUsedCommand =
                new RelayCommand<RoutedEventArgs>(UncheckedTrackUsed));

        /// <summary>
        /// Runs after a track's used checkbox is cleared.
        /// </summary>
        private void UncheckedTrackUsed(RoutedEventArgs e)
        {
            if ((e.Source as FrameworkElement)?.DataContext is not TrackItemModel t) return;
            DataService.ProjectDirty(this);
            // If no track is left in use, the one just cleared is checked again, so at least one
            // track stays used.
            if (TrackItemList.Any(i => i.IsTrackUsed)) return;
            t.IsTrackUsed = true;
        }

        /// <summary>
        /// Runs after a track's used checkbox is set and keeps at most four tracks in use.
        /// </summary>
        private void CheckedTrackUsed(RoutedEventArgs e)
        {
            var ele = e.Source as FrameworkElement;
            if (MidiModel == null) return;

            if (ele?.DataContext is not TrackItemModel t) return;
            DataService.ProjectDirty(this);
            var usedList = TrackItemList.Where(i => i.IsTrackUsed).ToList();
            // Four or fewer used tracks are allowed as they stand.
            if (usedList.Count <= 4) return;
            // Unchecks the surplus count, taken from the start of the list and skipping the track
            // just checked; with five used, one other is unchecked, and with six, two.
            var s = usedList.Count - 4;
            var j = 1;
            foreach (var item in usedList)
            {
                if (item == t) continue;
                item.IsTrackUsed = false;
                j++;
                if (j > s) break;
            }
        }
        #endregion
        #region EventAction
        /// <summary>
        /// Moves the cursor during playback from the device position, estimates it when the device
        /// reading has not advanced, and scrolls the view to keep the cursor visible.
        /// </summary>
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            var nowCount = DateTime.Now;
            var midiModel = MidiModel;
            // The locals cross over: prevTick holds CountTick (last drawn tick) and countTick
            // holds PrevTick (last advancing device reading).
            var prevTick = CountTick;
            var countTick = PrevTick;
            var intervalTick = IntervalTick;
            var makeup = Makeup;
            var device = MCIDevice;
            var nyMidiFile = PlayNormalMidiFile;
            if (midiModel == null) return;
            if (device == null) return;
            if (nyMidiFile == null) return;
            var endTick = nyMidiFile.EndTick;
            // The device position is in time, so the played file's tempo map converts it to ticks.
            var currentTick = nyMidiFile.CalculateTimeToTick(device.Position);
            // The estimate is the last drawn tick plus one timer interval, plus the ticks matching
            // the time the previous handler took.
            var calcTick = prevTick + intervalTick;

            // 再生時、マスク音等の影響を補正する
            calcTick += nyMidiFile.CalculateTimeToTick(makeup);
            // A device reading beyond the last advancing one is accepted and becomes the new
            // reference; otherwise the estimate is drawn instead.
            if (currentTick > countTick)
            {
                PrevTick = currentTick;
            }
            else
            {
                currentTick = calcTick;
            }
            CountTick = currentTick;
            var actionSize = MidiNoteCanvasActionSize;
            var rulerPixel = RulerPixelPerTick;
            // Left edge and width of the visible area, both converted from pixels into ticks by
            // dividing by the scale.
            var panelPixelStartX = (long)Math.Floor(HorizontalScrollValue) / rulerPixel;
            var scrollMaxValue = HorizontalScrollMaximum;
            var canvasWidth = actionSize.Width / rulerPixel;
            // Reaching the end tick stops playback and parks the cursor on the end, scrolling
            // first if the end is off screen.
            if (currentTick >= endTick)
            {
                StopMidi();
                if (endTick > panelPixelStartX + canvasWidth || endTick < panelPixelStartX)
                {
                    // Puts the end tick one sixth of the visible width in from the left; unlike
                    // the path below, this value is not clamped.
                    var z = (long)((endTick - (canvasWidth / 6)) * rulerPixel);
                    HorizontalScrollValue = z;
                    UpdateHorizontallyScrollValue((long)HorizontalScrollValue);
                    UpdateDisplayMidiNote();
                    UpdateDisplayInsertMark();
                }
                CursorLineTicks = endTick;
                UpdateCursorLine();
                return;
            }
            // The view scrolls only when the cursor leaves it, not on every tick.
            if (currentTick > panelPixelStartX + canvasWidth || currentTick < panelPixelStartX)
            {
                // Places the cursor one sixth of the visible width from the left; at 0.25 px per
                // tick and 600 px width (2400 ticks), tick 5000 gives (5000 − 400) × 0.25 = 1150.
                var startValue = (currentTick - (canvasWidth / 6)) * rulerPixel;
                var endValue = scrollMaxValue - (canvasWidth * rulerPixel);
                // The scroll value is capped at the maximum minus the visible pixels, or at the
                // maximum when that difference is negative, then floored at zero.
                var resultValue = endValue < 0 ? scrollMaxValue : endValue;
                if (startValue >= resultValue)
                {
                    startValue = resultValue;
                }
                if (startValue < 0)
                {
                    startValue = 0;
                }
                var n = (long)startValue;
                HorizontalScrollValue = n;
                UpdateHorizontallyScrollValue((long)HorizontalScrollValue);
                UpdateDisplayMidiNote();
                UpdateDisplayInsertMark();
            }
            CursorLineTicks = currentTick;
            UpdateCursorLine();
            // Measured only on ticks that reach this line; the early-return paths keep the
            // previous value.
            var endCount = DateTime.Now;
            Makeup = endCount.Subtract(nowCount).TotalMilliseconds;
        }

        /// <summary>
        /// Starts playback from the cursor; a second press while the timer runs does nothing.
        /// </summary>
        private void PlayBtnClick()
        {
            var midiModel = MidiModel;
            var uiDataService = DataService;
            var dispatcher = Dispatcher;
            if (dispatcher.IsEnabled) return;
            if (midiModel == null) return;
            if (!File.Exists(midiModel.FilePath)) return;
            NormalMidiFile nyMidiFile = null;
            // The parsed file arrives through the callback, which is not invoked on failure, so a
            // null file ends the method at the check below.
            TempMidiPlayPath = GetPlayMidiPath(a => nyMidiFile = a, midiModel, uiDataService.IcSeries);
            PlayNormalMidiFile = nyMidiFile;
            var tempSourceFile = TempMidiPlayPath;
            var normalMidiFile = PlayNormalMidiFile;
            if (!File.Exists(tempSourceFile)) return;
            if (normalMidiFile == null) return;

            var tick = CursorLineTicks;
            // The cursor tick is converted to a device position using the played file's tempo map.
            var timeToTick = normalMidiFile.CalculateTickToTime(tick);

            // Fractional positions are rounded half up, e.g. 1234.6 becomes 1235 and 1234.4
            // becomes 1234.
            if (timeToTick % 1 != 0)
            {
                timeToTick = (int)(timeToTick + 0.5);
            }
            // Track selection is frozen until StopMidi re-enables it.
            IsTrackCheckEnable = false;
            var t = Dispatcher;
            // Derived from the timer's current interval, which the constructor set to 20 ms.
            IntervalTick = normalMidiFile.CalculateTimeToTick(t.Interval.TotalMilliseconds);
            // Both playback references start at the cursor, so the first estimate counts forward
            // from where playback begins.
            CountTick = CursorLineTicks;
            PrevTick = CursorLineTicks;
            MCIDevice = new MCIDeviceService();
            MCIDevice.Load(tempSourceFile);
            MCIDevice.Position = (int)timeToTick;
            MCIDevice.Play();
            t.Interval = new TimeSpan(0, 0, 0, 0, 20);
            t.Start();
        }

        /// <summary>
        /// Writes a playable .mid into the temp folder and returns its path, passing the parsed
        /// file to the callback on success.
        /// </summary>
        private string GetPlayMidiPath(Action<NormalMidiFile> action, MidiModel model, IcSeries icBody)
        {
            // GetTempFileName creates a file; only its name is kept, with a .mid extension, and
            // the created file is deleted.
            var tempPath = Path.GetTempFileName();
            var midiModel = model;
            var icSeries = icBody;
            var destinationPath = Path.ChangeExtension(tempPath, ".mid");
            FileUtility.DeleteFile(tempPath);
            // For Ny5B5C, the played file is rewritten so that only used tracks sound and their
            // patches are replaced, matching the track and instrument settings.
            if (icSeries == IcSeries.Ny5B5C)
            {
                try
                {
                    // The source is copied into a scratch folder that is disposed at the end of
                    // this block, so the original is never modified.
                    using var tempDir = new TempDir("QMelodyPlayMidiSource", null);
                    var sourceFilePath = midiModel.FilePath;
                    var tempFilePath = Path.Combine(tempDir.WorkDir, Path.GetFileName(sourceFilePath));
                    File.Copy(sourceFilePath, tempFilePath, true);
                    var file = new NormalMidiFile(tempFilePath);
                    var usedTrack = GetUsedTrack(midiModel);
                    var reverseTrackChannel = new ReserveTrackChannel(0, usedTrack);
                    var instrumentReplacement = ConvertInstrumentReplacement(midiModel);
                    var converterList = new List<IMidiModify> { reverseTrackChannel, instrumentReplacement };
                    // Both modifiers are applied in list order: track-channel reservation first,
                    // then instrument replacement.
                    var reverseFile = file.MidiModify(converterList);
                    reverseFile.SaveMidi(destinationPath);
                    action(reverseFile);
                }
                catch (Exception e)
                {
                    // Any failure is shown to the user; the path is still returned, but without
                    // the callback PlayBtnClick stops at its null check.
                    DialogService.ShowMessageBox(this, e.Message,
                        ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title)),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Other series play a plain copy of the source file.
                try
                {
                    var tempFilePath = midiModel.FilePath;
                    File.Copy(tempFilePath, destinationPath, true);
                    var file = new NormalMidiFile(destinationPath);
                    action(file);
                }
                catch (Exception e)
                {
                    DialogService.ShowMessageBox(this, e.Message,
                        ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title)),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            // The returned path is stored by the caller even when writing failed, so StopMidi can
            // delete whatever was written.
            return destinationPath;
        }

        /// <summary>
        /// Indexes of tracks flagged as used, in TrackDataList order.
        /// </summary>
        private List<int> GetUsedTrack(MidiModel model)
        {
            return model.TrackDataList.Where(i => i.IsUsedTrack).Select(i => i.Index).ToList();
        }

        private InstrumentReplacement ConvertInstrumentReplacement(MidiModel model)
        {
            var converterDictionary = GetInstrumentReplaceData(model);
            return new InstrumentReplacement(0, converterDictionary);
        }

        /// <summary>
        /// Maps each used track's index to its list of (PatchId, ChangedPatchId) pairs.
        /// </summary>
        private Dictionary<int, List<InstReplaceInfo>> GetInstrumentReplaceData(MidiModel model)
        {
            var trackModelList = model.TrackDataList.Where(i => i.IsUsedTrack).ToList();
            var convertDictionary = new Dictionary<int, List<InstReplaceInfo>>();
            foreach (var trackKeyValuePair in trackModelList)
            {
                var trackIndex = trackKeyValuePair.Index;
                var sourcePatchList = trackKeyValuePair.PatchCollection.ToList();
                var replaceList = new List<InstReplaceInfo>();
                foreach (var patchModel in sourcePatchList)
                {
                    var replaceInfo = new InstReplaceInfo(patchModel.PatchId, patchModel.ChangedPatchId);
                    replaceList.Add(replaceInfo);
                }
                // Dictionary.Add throws on a repeated key, so each used track's Index must be
                // distinct.
                convertDictionary.Add(trackIndex, replaceList);
            }
            return convertDictionary;
        }

        private void StopBtnClick()
        {
            if (MidiModel == null) return;
            StopMidi();
        }

        /// <summary>
        /// Toggles playback: stop if the timer runs, otherwise play.
        /// </summary>
        private void HotKeyPlayInput()
        {
            var dispatcher = Dispatcher;
            if (Dispatcher == null) return;
            if (dispatcher.IsEnabled)
            {
                StopBtnClick();
                return;
            }
            PlayBtnClick();
        }

        /// <summary>
        /// Releases everything playback holds; each step tolerates being called when nothing is
        /// playing, and ClearAllData relies on that.
        /// </summary>
        private void StopMidi()
        {
            Dispatcher?.Stop();
            MCIDevice?.Stop();
            MCIDevice?.Close();
            MCIDevice = null;
            FileUtility.DeleteFile(TempMidiPlayPath);
            TempMidiPlayPath = string.Empty;
            PlayNormalMidiFile = null;
            IsTrackCheckEnable = true;
        }

        /// <summary>
        /// Stops playback, moves the cursor to the file's end tick and scrolls so that it appears
        /// one third of the visible width from the left.
        /// </summary>
        private void GoToEndBtnClick()
        {
            var midiModel = MidiModel;
            if (midiModel == null) return;
            if (!File.Exists(midiModel.FilePath)) return;
            StopMidi();
            var endTick = midiModel.DataBase.EndTick;
            var actionSize = MidiNoteCanvasActionSize;
            var rulerPixelPerTick = RulerPixelPerTick;
            // With 600 px at 0.25 px per tick (2400 ticks visible) and end tick 10000, the left
            // edge is (10000 − 800) × 0.25 = 2300 px.
            var endValue = (long)(endTick - (actionSize.Width / rulerPixelPerTick / 3)) * rulerPixelPerTick;
            CursorLineTicks = endTick;
            // Short files whose end already fits on screen give a negative value, clamped to 0.
            HorizontalScrollValue = endValue < 0 ? 0 : endValue;
            UpdateHorizontallyScrollValue((long)HorizontalScrollValue);
            UpdateDisplayMidiNote();
            UpdateDisplayInsertMark();
            UpdateCursorLine();
        }

        /// <summary>
        /// Stops playback and returns both the cursor and the view to tick 0.
        /// </summary>
        private void GoToStartBtnClick()
        {
            var midiModel = MidiModel;
            if (midiModel == null) return;
            if (!File.Exists(midiModel.FilePath)) return;
            StopMidi();
            CursorLineTicks = 0;
            HorizontalScrollValue = 0;
            UpdateHorizontallyScrollValue((long)HorizontalScrollValue);
            UpdateDisplayMidiNote();
            UpdateDisplayInsertMark();
            UpdateCursorLine();
        }

        /// <summary>
        /// Opens the mark list dialog for the marks shown under the current series, then applies
        /// its edits and deletions to both MarkCollection and the DataBase marker events.
        /// </summary>
        private void MarkListClick()
        {
            var dialogService = DialogService;
            var uiDataService = DataService;
            var midiModel = MidiModel;
            if (midiModel == null) return;
            var icSeries = uiDataService.IcSeries;
            var markList = MarkTypeList;
            var markService = new MarkService();
            // Only marks whose type is offered for the series and supported on their track are
            // listed.
            var viewModel = new MarkListDialogViewModel(
                midiModel.MarkCollection.Where(i => markList.Contains(i.Type) &&
                    markService.SupportMarkType(icSeries, i.Type, i.TrackIndex)).ToList(), icSeries);
            var result = dialogService.ShowDialog<MarkListDialog>(this, viewModel);
            if (result != true) return;

            // Edits are applied in place to the source marks; they mark the project dirty but add
            // no undo entry.
            var editMarkList = viewModel.EditMarkList?.ToList();
            if (editMarkList?.Count > 0)
            {
                foreach (var item in editMarkList)
                {
                    var markModel = item.Source;
                    // The old marker text is taken before the fields change, because the DataBase
                    // marker event is found by its text and time.
                    var oldMarkText = MarkService.ConvertMarkString(markModel);
                    var oldAbTime = markModel.AbsoluteTime;
                    markModel.MarkColor = item.MarkColor.Clone();
                    markModel.Index = item.Index;
                    markModel.OutputPin = item.OutputPin;
                    var newMarkText = MarkService.ConvertMarkString(markModel);
                    var newAbTime = markModel.AbsoluteTime;
                    midiModel.DataBase.ReplaceMarkerEvent( oldMarkText, oldAbTime, newMarkText, newAbTime);
                }
                uiDataService.ProjectDirty(this);
            }

            // Deletions are grouped into one Remove undo entry, and the strip is rebuilt
            // afterwards.
            var deleteMarkList = viewModel.DeleteMarkList?.ToList();
            if (deleteMarkList?.Count > 0)
            {
                var deleteList = new List<MarkModel>();
                foreach (var item in deleteMarkList)
                {
                    var markModel = item.Source;
                    var oldMarkText = MarkService.ConvertMarkString(markModel);
                    // Marks whose text converts to empty have no marker event to remove, only the
                    // collection entry.
                    if (!string.IsNullOrEmpty(oldMarkText))
                    {
                        midiModel.DataBase.RemoveMarkerEvent(oldMarkText, markModel.AbsoluteTime);
                    }
                    midiModel.MarkCollection.Remove(markModel);
                    deleteList.Add(markModel);
                }
                var data = new UndoRedoMarkListData(this, midiModel, deleteList, 
                    NotifyCollectionChangedAction.Remove, nameof(MarkListClick));
                UndoRedoManager.Add(data);
                UpdateDisplayInsertMark();
                uiDataService.ProjectDirty(this);
            }
        }

        private bool CanEditMark() => SelectInsertMark != null;

        /// <summary>
        /// Edits the selected mark's colour, number and output pin through the insert dialog in
        /// edit mode; the type and time stay the same.
        /// </summary>
        private void EditMarkClick()
        {
            var markModel = SelectInsertMark;
            var midiModel = MidiModel;
            var dialogService = DialogService;
            var uiDataService = DataService;
            var icSeries = uiDataService.IcSeries;
            var markType = markModel.Mark.Type;
            var color = markModel.Mark.MarkColor;
            var number = markModel.Mark.Index;
            var output = markModel.Mark.OutputPin;
            var trackIndex = markModel.TrackItem.Index;
            // The dialog is offered only the mark's own type, so the type cannot change during an
            // edit.
            var list = new List<MarkType> { markType };
            var viewModel = new InsertMarkDialogViewModel(markType, list, icSeries, true)
            {
                OutputPinList = OutputPinList.ToList(),
                SelectColor = color.Clone(),
                SelectTrackIndex = trackIndex,
                SelectOutputPin = output
            };
            // Preselects the dialog entry whose Index equals the mark's current number.
            viewModel.SelectMarkNumber = viewModel.MarkNumberList.FirstOrDefault(i => i.Index == number);
            var result = dialogService.ShowDialog<InsertMarkDialog>(this, viewModel);
            if (result != true) return;

            // The old text and time are read before the mark changes, so ReplaceMarkerEvent can
            // find the existing marker event.
            var oldMarkText = MarkService.ConvertMarkString(markModel.Mark);
            var oldAbTime = markModel.Mark.AbsoluteTime;
            markModel.Mark.MarkColor = viewModel.SelectColor.Clone();
            markModel.Mark.Index = viewModel.SelectMarkNumber.Index;
            markModel.Mark.OutputPin = viewModel.SelectOutputPin;
            var newMarkText = MarkService.ConvertMarkString(markModel.Mark);
            var newAbTime = markModel.Mark.AbsoluteTime;
            midiModel.DataBase.ReplaceMarkerEvent( oldMarkText, oldAbTime, newMarkText, newAbTime);
            uiDataService.ProjectDirty(this);
        }

        private bool CanDeleteMark() => SelectInsertMark != null;

        /// <summary>
        /// Removes the selected mark from the DataBase, MarkCollection and the visible strip, and
        /// records a Remove undo entry.
        /// </summary>
        private void DeleteMarkClick()
        {
            var midiModel = MidiModel;
            var selectMark = SelectInsertMark;
            var collection = SelectMarkCollectionModel;
            var oldMarkText = MarkService.ConvertMarkString(selectMark.Mark);
            if (!string.IsNullOrEmpty(oldMarkText))
            {
                midiModel.DataBase.RemoveMarkerEvent(oldMarkText, selectMark.Mark.AbsoluteTime);
            }
            midiModel.MarkCollection.Remove(selectMark.Mark);
            // The visible model is removed directly, so the strip updates without a full rebuild.
            collection.MarkModels.Remove(selectMark);
            var data = new UndoRedoMarkListData(this, midiModel, new List<MarkModel> { selectMark.Mark }, 
                NotifyCollectionChangedAction.Remove, nameof(DeleteMarkClick));
            UndoRedoManager.Add(data);
            DataService.ProjectDirty(this);
        }

        /// <summary>
        /// Deletes every mark on the selected track whose type that track supports, on every tick,
        /// not only the visible ones.
        /// </summary>
        private void ClearAllMarkByTrackClick()
        {
            var selectTrack = SelectTrackItem;
            var supportMarkList = selectTrack.MarkTypeCollection.Select(i => i.MarkType).ToList();
            var markCollection = SelectMarkCollectionModel;
            var midiModel = MidiModel;
            // Materialised with ToList so MarkCollection can be modified while the loop runs.
            var deleteMarkList = midiModel.MarkCollection
                .Where(i => i.TrackIndex == selectTrack.Index && supportMarkList.Contains(i.Type)).ToList();
            foreach (var mark in deleteMarkList)
            {
                var markText = MarkService.ConvertMarkString(mark);
                if (!string.IsNullOrEmpty(markText))
                {
                    midiModel.DataBase.RemoveMarkerEvent(markText, mark.AbsoluteTime);
                }
                midiModel.MarkCollection.Remove(mark);
            }
            // Only strip entries whose Mark is among the deleted ones are removed, so marks of
            // other tracks stay on screen.
            var dataModels = markCollection.MarkModels.ToList();
            foreach (var model in dataModels)
            {
                if (deleteMarkList.Any(i => i == model.Mark))
                {
                    markCollection.MarkModels.Remove(model);
                }
            }
            var data = new UndoRedoMarkListData(this, midiModel, deleteMarkList.ToList(), 
                NotifyCollectionChangedAction.Remove, nameof(ClearAllMarkByTrackClick));
            UndoRedoManager.Add(data);
            DataService.ProjectDirty(this);
        }

        /// <summary>
        /// Deletes every mark whose type is offered for the current series, on every track.
        /// </summary>
        private void ClearAllMarkClick()
        {
            var markCollection = SelectMarkCollectionModel;
            var midiModel = MidiModel;
            var typeList = MarkTypeList;
            var deleteMarkList = midiModel.MarkCollection.Where(i => typeList.Contains(i.Type)).ToList();
            foreach (var mark in deleteMarkList)
            {
                var markText = MarkService.ConvertMarkString(mark);
                if (!string.IsNullOrEmpty(markText))
                {
                    midiModel.DataBase.RemoveMarkerEvent(markText, mark.AbsoluteTime);
                }
                midiModel.MarkCollection.Remove(mark);
            }
            // The whole strip is emptied since every drawn mark belongs to an offered type; the
            // notification is raised by hand.
            markCollection.MarkModels.Clear();
            markCollection.RaisePropertyChanged("MarkModels");
            var data = new UndoRedoMarkListData(this, midiModel, deleteMarkList.ToList(), 
                NotifyCollectionChangedAction.Remove, nameof(ClearAllMarkClick));
            UndoRedoManager.Add(data);
            DataService.ProjectDirty(this);
        }

        /// <summary>
        /// Gives keyboard focus to the control under the mouse when the pointer enters, unless it
        /// already has focus.
        /// </summary>
        private void MarkEditorControlMouseEnter(MouseEventArgs e)
        {
            if (!(e.Source is FrameworkElement c)) return;
            if (c.IsFocused) return;
            c.Focus();
        }

        /// <summary>
        /// A click on the mark strip moves the cursor there and tries to select the mark under the
        /// pointer; a left double click opens the edit dialog.
        /// </summary>
        private void MarkEditPreviewMouseDown(MouseButtonEventArgs e)
        {
            var source = e.Source as FrameworkElement;
            var position = e.GetPosition(source);
            SetCursorLineByPoint(position);
            // Selection is reset before hit-testing, so a click on empty space deselects.
            SelectInsertMark = null;
            var control = UiHelpers.TryFindFromPoint<InsertMarkControl>(source, position);
            if (control == null) return;
            if (control.DataContext is not InsertMarkModel model) return;
            // Marks belonging to another track than the selected one cannot be selected.
            if (SelectTrackItem != model.TrackItem) return;
            SelectInsertMark = model;
            if (e.LeftButton != MouseButtonState.Pressed || e.ClickCount != 2) return;
            if (SelectInsertMark == null) return;
            EditMarkClick();
        }

        private void RulerCanvasPreviewMouseDown(MouseButtonEventArgs e)
        {
            var source = e.Source as FrameworkElement;
            var position = e.GetPosition(source);
            SetCursorLineByPoint(position);
            SelectInsertMark = null;
        }

        /// <summary>
        /// Moves the cursor to a click, snapping it to a whole tick and showing the tempo at that
        /// tick.
        /// </summary>
        private void SetCursorLineByPoint(Point point)
        {
            var p = point;
            if (CursorLineIsVisible == false) CursorLineIsVisible = true;
            var rulerPixel = RulerPixelPerTick;
            var startX = Math.Floor(HorizontalScrollValue);
            // The tick is truncated and the pixel recomputed from it; at 2 px per tick, scroll 100
            // and x 51 give tick 75 and cursor X 50.
            CursorLineTicks = ConvertToAbsoluteTime(p.X, rulerPixel, startX);
            CursorLinePosX = ConvertToPositionX(CursorLineTicks, rulerPixel, startX);
            // Tempo shows the tempo event found at the new tick, if any.
            var tempo = MidiModel?.DataBase?.FindTempoEvent(CursorLineTicks)?.Tempo;
            if (tempo != null)
            {
                Tempo = (int)tempo.Value;
            }
            SelectInsertMark = null;
        }

        /// <summary>
        /// Opens the insert dialog pre-filled from the toolbar lists for the selected track, then
        /// inserts at the cursor with the dialog's choices.
        /// </summary>
        private void InsertMarkClick()
        {
            var trackModel = SelectTrackItem;
            var uiDataService = DataService;
            var selectMarkType = SelectMarkType;
            var pitchList = MarkPitchList.ToList();
            var supportMarkList = new List<MarkType>();
            foreach (var markTypeModel in trackModel.MarkTypeCollection)
            {
                supportMarkList.Add(markTypeModel.MarkType);
            }
            // If the toolbar's type is not supported on this track, the dialog opens on the
            // track's first supported type.
            if (supportMarkList.Contains(selectMarkType) == false)
            {
                selectMarkType = supportMarkList.FirstOrDefault();
            }
            var icSeries = uiDataService.IcSeries;
            // The dialog starts with output pin 1 instead of the toolbar's selection.
            var viewModel = new InsertMarkDialogViewModel(selectMarkType, supportMarkList, icSeries, false)
            {
                MarkMethodList = MarkMethodList.ToList(),
                MarkPitchList = pitchList,
                MarkNotationList = MarkNotationList.ToList(),
                OutputPinList = OutputPinList.ToList(),
                SelectTrackIndex = trackModel.Index,
                SelectOutputPin = 1
            };
            var result = DialogService.ShowDialog<InsertMarkDialog>(this, viewModel);
            if (result != true) return;

            var midiModel = MidiModel;
            var absoluteTime = CursorLineTicks;
            // The selected pitch's position in MarkPitchList plus 24 becomes the note number
            // matched by ByPitch.
            var infomation = 
                new InsertMarkInfo()
                {
                    Method = viewModel.SelectMarkMethodType,
                    NotationType = viewModel.SelectNotationType,
                    AbsoluteTime = absoluteTime,
                    Pitch = viewModel.SelectMarkPitch,
                    PitchIndex = pitchList.IndexOf(viewModel.SelectMarkPitch) + 24,
                    MarkType = viewModel.SelectMarkType,
                    Number = viewModel.SelectMarkNumber.Index,
                    Color = viewModel.SelectColor.Clone(),
                    OutputPin = viewModel.SelectOutputPin,
                    MidiModel = midiModel,
                    TrackModel = trackModel,
                    IcSeries = icSeries
                };
            InsertMark(infomation);
            UpdateDisplayInsertMark();
            uiDataService.ProjectDirty(this);
        }

        /// <summary>
        /// Inserts at the cursor straight from the toolbar selections without a dialog;
        /// SelectMarkNumber and SelectMarkColor must be set.
        /// </summary>
        private void InsertMarkBtnClick()
        {
            var midiModel = MidiModel;
            var trackModel = SelectTrackItem;
            var uiDataService = DataService;
            if (midiModel == null || trackModel == null) return;

            var method = SelectMarkMethodType;
            var notation = SelectNotationType;
            var pitch = SelectMarkPitch;
            // An unknown pitch gives IndexOf −1, so the note number becomes 23.
            var pitchIndex = MarkPitchList.IndexOf(pitch) + 24;
            var absoluteTime = CursorLineTicks;
            var markType = SelectMarkType;
            var number = SelectMarkNumber;
            var color = SelectMarkColor;
            var output = SelectOutputPin;
            var icSeries = uiDataService.IcSeries;
            var infomation = 
                new InsertMarkInfo()
                {
                    Method = method,
                    NotationType = notation,
                    AbsoluteTime = absoluteTime,
                    Pitch = SelectMarkPitch,
                    PitchIndex = pitchIndex,
                    MarkType = markType,
                    Number = number.Index,
                    Color = color.MarkColor.Clone(),
                    MidiModel = midiModel,
                    TrackModel = trackModel,
                    OutputPin = output,
                    IcSeries = icSeries
                };
            InsertMark(infomation);
            UpdateDisplayInsertMark();
            uiDataService.ProjectDirty(this);
        }

        /// <summary>
        /// Rebuilds the mark strip from MarkCollection for the visible range, grouped by mark type
        /// in MarkTypeList order.
        /// </summary>
        private void UpdateDisplayInsertMark()
        {
            if (MidiModel == null) return;
            var markList = MidiModel.MarkCollection;
            var trackItemList = TrackItemList;
            var canvasActionSize = MidiNoteCanvasActionSize;
            var rulerPixel = RulerPixelPerTick;
            var panelStarX = Math.Floor(HorizontalScrollValue);
            var typeList = MarkTypeList;
            var displayList = new List<InsertMarkModel>();
            var icSeries = DataService.IcSeries;
            var markService = new MarkService();
            foreach (var markType in typeList)
            {
                // Sorted by time so that the loop below can stop at the first mark past the right
                // edge.
                var orderByMarkList = markList
                    .Where(i => i.Type == markType && markService.SupportMarkType(icSeries, markType, i.TrackIndex))
                    .OrderBy(o => o.AbsoluteTime).ToList();
                var list = new List<InsertMarkModel>();
                foreach (var mark in orderByMarkList)
                {
                    var positionX = Math.Floor(ConvertToPositionX(mark.AbsoluteTime, rulerPixel, panelStarX));
                    // Marks left of the view are skipped; once one passes the right edge, every
                    // later mark of that type does too.
                    if (0 > positionX) continue;
                    if (positionX > canvasActionSize.Width) break;
                    // TrackItem and MarkTypeModel stay null when no track item or no supported
                    // type matches.
                    var trackModel = trackItemList.FirstOrDefault(i => i.Index == mark.TrackIndex);
                    var supportMark = trackModel?.MarkTypeCollection.FirstOrDefault(i => i.MarkType == mark.Type);
                    var insertMarkModel = new InsertMarkModel()
                    {
                        Left = positionX,
                        Top = 0,
                        Mark = mark,
                        TrackItem = trackModel,
                        MarkTypeModel = supportMark
                    };
                    list.Add(insertMarkModel);
                }
                displayList.AddRange(list);
            }
            // A fresh collection model replaces the old one, so bindings see a single property
            // change.
            var model = new MarkCollectionModel();
            foreach (var insertMarkModel in displayList)
            {
                model.MarkModels.Add(insertMarkModel);
            }
            SelectMarkCollectionModel = model;
        }

        /// <summary>
        /// Shows the cursor at its tick if it falls inside the canvas, hides it otherwise, and
        /// updates the tempo shown.
        /// </summary>
        private void UpdateCursorLine()
        {
            var ticks = CursorLineTicks;
            var rulerPixel = RulerPixelPerTick;
            var actionSize = MidiNoteCanvasActionSize;
            var startX = Math.Floor(HorizontalScrollValue);
            var positionX = Math.Floor(ConvertToPositionX(ticks, rulerPixel, startX));
            // The check uses the floored pixel position against the canvas width recorded by the
            // last SizeChanged.
            if (0 > positionX || positionX > actionSize.Width)
            {
                CursorLineIsVisible = false;
                return;
            }
            CursorLineIsVisible = true;
            CursorLinePosX = positionX;
            var tempo = MidiModel?.DataBase?.FindTempoEvent(ticks)?.Tempo;
            if (tempo != null)
            {
                Tempo = (int)tempo.Value;
            }
        }

        /// <summary>
        /// Dispatches to the insertion method chosen in the info and records one Add undo entry for
        /// every mark it created.
        /// </summary>
        private void InsertMark(InsertMarkInfo insertMarkInfo)
        {
            var infomation = insertMarkInfo;
            var listMarkModel = new List<MarkModel>();
            switch (infomation.Method)
            {
                case MarkMethodType.ByBeat:
                    // 音楽記号を付与する音符：拍指定
                    InsertMarkByBeat(l => listMarkModel = l, infomation);
                    break;
                case MarkMethodType.ByNoteWithMute:
                    // 音楽記号を付与する音符：音声のみ
                    InsertMarkByNoteWithMute(l => listMarkModel = l, infomation);
                    break;
                case MarkMethodType.ByNoteWithoutMute:
                    // 音楽記号を付与する音符：消音込み
                    InsertMarkByNoteWithoutMute(l => listMarkModel = l, infomation);
                    break;
                case MarkMethodType.ByPitch:
                    // 音楽記号付与時のピッチ指定
                    InsertMarkByPitch(l => listMarkModel = l, infomation);
                    break;
                case MarkMethodType.BySingleNote:
                    // 音楽記号を付与する音符：カーソル下の単一音
                    InsertMarkBySingleNote(l => listMarkModel = l, infomation);
                    break;
            }
            // Methods that return early leave the list empty, so the user gets a message naming
            // the method instead of an undo entry.
            if (listMarkModel.Count <= 0)
            {
                var msg = string.Format(
                    ResourceHelp.GetResourceValue<string>(MessageType.M0017),
                    EnumHelp.GetString(infomation.Method));
                DialogService.ShowMessageBox(this, msg,
                    ResourceHelp.GetResourceValue<string>(EnumHelp.GetString(UiResourceType.Title)),
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            var midiModel = infomation.MidiModel;
            var data = new UndoRedoMarkListData(this, midiModel, listMarkModel, 
                NotifyCollectionChangedAction.Add, nameof(InsertMark));
            UndoRedoManager.Add(data);
        }

        /// <summary>
        /// Inserts one mark on the note of the selected track closest to the cursor, within three
        /// ticks and in the same measure and beat.
        /// </summary>
        private void InsertMarkBySingleNote(Action<List<MarkModel>> action, InsertMarkInfo insertMarkInfo)
        {
            var infomation = insertMarkInfo;
            var midiModel = infomation.MidiModel;
            var trackModel = infomation.TrackModel;
            var markTypeValue = infomation.MarkType;
            var number = infomation.Number;
            var color = infomation.Color;
            var output = infomation.OutputPin;
            // Returns without a mark when the track does not support the mark type.
            if (!trackModel.MarkTypeCollection.Any(i => i.MarkType == markTypeValue)) return;

            var noteOnEventsByTrack = midiModel.DataBase.NoteOnEventsByTrack;
            if (noteOnEventsByTrack == null || noteOnEventsByTrack.Count <= 0) return;
            var noteOnEvents = noteOnEventsByTrack[trackModel.Index];
            // Creates MarkCollection on first use, so the Add calls below always have a target.
            var markList = midiModel.MarkCollection ?? (midiModel.MarkCollection = new ObservableCollection<MarkModel>());
            var displayDiffDictionary = new Dictionary<NoteOnEventInfo, int>();
            // Collects each candidate note with its tick difference from the cursor, as cursor
            // tick minus note tick.
            foreach (var noteOn in noteOnEvents)
            {
                // each musical note tick value
                var startLocation = midiModel.DataBase.TickToLocation(infomation.AbsoluteTime);
                var endLocation = midiModel.DataBase.TickToLocation(noteOn.AbsoluteTime);
                // On Ny2A2B and Ny2C, the first note of the track cannot receive a CombineMark.
                if (markTypeValue == MarkType.CombineMark)
                {
                    if ((infomation.IcSeries == IcSeries.Ny2A2B || infomation.IcSeries == IcSeries.Ny2C) &&
                        noteOnEvents.IndexOf(noteOn) == 0)
                    {
                        continue;
                    }
                }
                // Notes in another measure or beat are excluded even when close in ticks; a cursor
                // at the end of beat 1 does not match a note on beat 2 tick 0.
                if (startLocation.Measure != endLocation.Measure ||
                    startLocation.Beat != endLocation.Beat) continue;
                var diff = startLocation.Tick - endLocation.Tick;
                // With the cursor at tick 10 of a beat, a note at tick 12 (difference −2) is kept
                // and one at tick 5 (difference 5) is dropped.
                if (Math.Abs(diff) > 3) continue;
                displayDiffDictionary.Add(noteOn, diff);
            }
            if (displayDiffDictionary.Count <= 0) return;
            var display = new List<MarkModel>();
            Tuple<NoteOnEventInfo, int> noteOnInfo = null;
            // Chooses the smallest absolute difference; on a tie, the negative difference wins,
            // i.e. the note after the cursor.
            foreach (var item in displayDiffDictionary)
            {
                if (noteOnInfo == null)
                {
                    noteOnInfo = Tuple.Create(item.Key, item.Value);
                    continue;
                }
                if (Math.Abs(noteOnInfo.Item2) < Math.Abs(item.Value)) continue;
                if (Math.Abs(noteOnInfo.Item2) == Math.Abs(item.Value) && item.Value > noteOnInfo.Item2) continue;
                noteOnInfo = Tuple.Create(item.Key, item.Value);
            }
            if (noteOnInfo == null) return;
            var selectNoteOn = noteOnInfo.Item1;
            var locationDiff = midiModel.DataBase.TickToLocation(selectNoteOn.AbsoluteTime);
            var displayMarkModel = new MarkModel() 
            { 
                TrackIndex = trackModel.Index,
                AbsoluteTime = selectNoteOn.AbsoluteTime, 
                Index = number,
                MarkColor = color.Clone(),
                Type = markTypeValue, 
                Measure = locationDiff.Measure,
                Beat = locationDiff.Beat, 
                Tick = locationDiff.Tick,
                OutputPin = output
            };
            
            var oldMarkText = MarkService.ConvertMarkString(displayMarkModel);
            // If the mark has no marker text, nothing is inserted and the empty result triggers
            // the message in InsertMark.
            if (string.IsNullOrEmpty(oldMarkText)) return;
            midiModel.DataBase.InsertMarkerEvent(oldMarkText, displayMarkModel.AbsoluteTime);
            markList.Add(displayMarkModel);
            display.Add(displayMarkModel);
            action.Invoke(display);
        }

        /// <summary>
        /// Marks every note of the selected track whose note number equals PitchIndex.
        /// </summary>
        private void InsertMarkByPitch(Action<List<MarkModel>> action, InsertMarkInfo insertMarkInfo)
        {
            var infomation = insertMarkInfo;
            var midiModel = infomation.MidiModel;
            var trackModel = infomation.TrackModel;
            var markTypeValue = infomation.MarkType;
            var number = infomation.Number;
            var color = infomation.Color;
            var output = infomation.OutputPin;
            if (!trackModel.MarkTypeCollection.Any(i => i.MarkType == markTypeValue)) return;

            var noteOnEventsByTrack = midiModel.DataBase.NoteOnEventsByTrack;
            if (noteOnEventsByTrack == null || noteOnEventsByTrack.Count <= 0) return;
            var noteOnEvents = noteOnEventsByTrack[trackModel.Index];
            var markList = midiModel.MarkCollection ?? (midiModel.MarkCollection = new ObservableCollection<MarkModel>());
            var display = new List<MarkModel>();
            // Every occurrence of that pitch gets a mark, at most one per tick.
            foreach (var noteOn in noteOnEvents.Where(noteOn => noteOn.NoteNumber == infomation.PitchIndex))
            {
                if ((markTypeValue == MarkType.CombineMark) &&
                    (infomation.IcSeries == IcSeries.Ny2A2B || infomation.IcSeries == IcSeries.Ny2C) &&
                    noteOnEvents.IndexOf(noteOn) == 0)
                {
                    // ティンパニのみのパーカッションは火花が1音目から出るようにする
                    continue;
                }
                // Only marks created in this call are checked for a same-time duplicate, not marks
                // already in the collection.
                if (display.Any(i => i.AbsoluteTime == noteOn.AbsoluteTime)) continue;
                var location = midiModel.DataBase.TickToLocation(noteOn.AbsoluteTime);
                var displayMarkModel = new MarkModel()
                {
                    TrackIndex = trackModel.Index,
                    AbsoluteTime = noteOn.AbsoluteTime,
                    Index = number,
                    MarkColor = color.Clone(),
                    Type = markTypeValue,
                    Measure = location.Measure,
                    Beat = location.Beat,
                    Tick = location.Tick,
                    OutputPin = output
                };
                var oldMarkText = MarkService.ConvertMarkString(displayMarkModel);
                if (!string.IsNullOrEmpty(oldMarkText))
                {
                    midiModel.DataBase.InsertMarkerEvent(oldMarkText, displayMarkModel.AbsoluteTime);
                }
                // Unlike the single-note method, the mark is added to the collection even when it
                // has no marker text.
                markList.Add(displayMarkModel);
                display.Add(displayMarkModel);
            }
            action.Invoke(display);
        }

        /// <summary>
        /// Marks every note of the selected track except note-on events with zero velocity, at most
        /// one per tick.
        /// </summary>
        private void InsertMarkByNoteWithoutMute(Action<List<MarkModel>> action, InsertMarkInfo insertMarkInfo)
        {
            var infomation = insertMarkInfo;
            var midiModel = infomation.MidiModel;
            var trackModel = infomation.TrackModel;
            var markTypeValue = infomation.MarkType;
            var number = infomation.Number;
            var color = infomation.Color;
            var output = infomation.OutputPin;
            if (!trackModel.MarkTypeCollection.Any(i => i.MarkType == markTypeValue)) return;

            var noteOnEventsByTrack = midiModel.DataBase.NoteOnEventsByTrack;
            if (noteOnEventsByTrack == null || noteOnEventsByTrack.Count <= 0) return;
            var noteOnEvents = noteOnEventsByTrack[trackModel.Index];
            var markList = midiModel.MarkCollection ?? (midiModel.MarkCollection = new ObservableCollection<MarkModel>());
            var display = new List<MarkModel>();
            foreach (var noteOn in noteOnEvents)
            {
                // Note-on events with zero velocity are skipped here; InsertMarkByNoteWithMute
                // keeps them.
                if (noteOn.Velocity <= 0) continue;
                if ((markTypeValue == MarkType.CombineMark) &&
                    (infomation.IcSeries == IcSeries.Ny2A2B || infomation.IcSeries == IcSeries.Ny2C) &&
                    noteOnEvents.IndexOf(noteOn) == 0)
                {
                    // ティンパニのみのパーカッションは火花が1音目から出るようにする
                    continue;
                }
                if (display.Any(i => i.AbsoluteTime == noteOn.AbsoluteTime)) continue;
                var location = midiModel.DataBase.TickToLocation(noteOn.AbsoluteTime);
                var displayMarkModel = new MarkModel()
                {
                    TrackIndex = trackModel.Index,
                    AbsoluteTime = noteOn.AbsoluteTime,
                    Index = number,
                    MarkColor = color.Clone(),
                    Type = markTypeValue,
                    Measure = location.Measure,
                    Beat = location.Beat,
                    Tick = location.Tick,
                    OutputPin = output
                };
                var oldMarkText = MarkService.ConvertMarkString(displayMarkModel);
                if (!string.IsNullOrEmpty(oldMarkText))
                {
                    midiModel.DataBase.InsertMarkerEvent(oldMarkText, displayMarkModel.AbsoluteTime);
                }
                markList.Add(displayMarkModel);
                display.Add(displayMarkModel);
            }
            action.Invoke(display);
        }

        /// <summary>
        /// Marks every note-on event of the selected track, including those with zero velocity, at
        /// most one per tick.
        /// </summary>
        private void InsertMarkByNoteWithMute(Action<List<MarkModel>> action, InsertMarkInfo insertMarkInfo)
        {
            var infomation = insertMarkInfo;
            var midiModel = infomation.MidiModel;
            var trackModel = infomation.TrackModel;
            var markTypeValue = infomation.MarkType;
            var number = infomation.Number;
            var color = infomation.Color;
            var output = infomation.OutputPin;
            if (!trackModel.MarkTypeCollection.Any(i => i.MarkType == markTypeValue)) return;

            var noteOnEventsByTrack = midiModel.DataBase.NoteOnEventsByTrack;
            if (noteOnEventsByTrack == null || noteOnEventsByTrack.Count <= 0) return;
            var noteOnEvents = noteOnEventsByTrack[trackModel.Index];
            var markList = midiModel.MarkCollection ?? (midiModel.MarkCollection = new ObservableCollection<MarkModel>());
            var display = new List<MarkModel>();
            foreach (var noteOn in noteOnEvents)
            {
                if ((markTypeValue == MarkType.CombineMark) &&
                    (infomation.IcSeries == IcSeries.Ny2A2B || infomation.IcSeries == IcSeries.Ny2C) &&
                    noteOnEvents.IndexOf(noteOn) == 0)
                {
                    // ティンパニのみのパーカッションは火花が1音目から出るようにする
                    continue;
                }
                if (display.Any(i => i.AbsoluteTime == noteOn.AbsoluteTime)) continue;
                var location = midiModel.DataBase.TickToLocation(noteOn.AbsoluteTime);
                var displayMarkModel = new MarkModel()
                {
                    TrackIndex = trackModel.Index,
                    AbsoluteTime = noteOn.AbsoluteTime,
                    Index = number,
                    MarkColor = color.Clone(),
                    Type = markTypeValue,
                    Measure = location.Measure,
                    Beat = location.Beat,
                    Tick = location.Tick,
                    OutputPin = output
                };
                var oldMarkText = MarkService.ConvertMarkString(displayMarkModel);
                if (!string.IsNullOrEmpty(oldMarkText))
                {
                    midiModel.DataBase.InsertMarkerEvent(oldMarkText, displayMarkModel.AbsoluteTime);
                }
                markList.Add(displayMarkModel);
                display.Add(displayMarkModel);
            }
            action.Invoke(display);
        }

        /// <summary>
        /// Marks every note of the selected track whose length equals the chosen notation value.
        /// </summary>
        private void InsertMarkByBeat(Action<List<MarkModel>> action, InsertMarkInfo insertMarkInfo)
        {
            var infomation = insertMarkInfo;
            var midiModel = infomation.MidiModel;
            var trackModel = infomation.TrackModel;
            long deltaTicks = 0;
            // Lengths come from ticks per quarter note; at 480, Semibreve is 1920, Quaver 240 and
            // Demisemiquaver 60.
            switch (infomation.NotationType)
            {
                case NotationType.Semibreve:
                    // 全音符
                    deltaTicks = midiModel.DataBase.DeltaTicksPerQuarterNote * 4;
                    break;
                case NotationType.Minim:
                    // 2分音符
                    deltaTicks = midiModel.DataBase.DeltaTicksPerQuarterNote * 2;
                    break;
                case NotationType.Crotchet:
                    // 4分音符
                    deltaTicks = midiModel.DataBase.DeltaTicksPerQuarterNote;
                    break;
                case NotationType.Quaver:
                    // 8分音符
                    deltaTicks = midiModel.DataBase.DeltaTicksPerQuarterNote / 2;
                    break;
                case NotationType.Semiquaver:
                    // 16分音符
                    deltaTicks = midiModel.DataBase.DeltaTicksPerQuarterNote / 4;
                    break;
                case NotationType.Demisemiquaver:
                    // 32分音符
                    deltaTicks = midiModel.DataBase.DeltaTicksPerQuarterNote / 8;
                    break;
            }
            // An unhandled notation, or a resolution too small for the integer division, gives 0
            // and no marks.
            if (deltaTicks == 0) return;
            var markTypeValue = infomation.MarkType;
            var number = infomation.Number;
            var color = infomation.Color;
            var output = infomation.OutputPin;
            if (!trackModel.MarkTypeCollection.Any(i => i.MarkType == markTypeValue)) return;

            var noteOnEventsByTrack = midiModel.DataBase.NoteOnEventsByTrack;
            if (noteOnEventsByTrack == null || noteOnEventsByTrack.Count <= 0) return;
            var noteOnEvents = noteOnEventsByTrack[trackModel.Index];
            var markList = midiModel.MarkCollection ?? (midiModel.MarkCollection = new ObservableCollection<MarkModel>());
            var display = new List<MarkModel>();
            foreach (var noteOn in noteOnEvents)
            {
                // The match is exact; a note one tick shorter or longer than the notation value is
                // not marked.
                if (noteOn.NoteLength != deltaTicks) continue;
                if ((markTypeValue == MarkType.CombineMark) &&
                    (infomation.IcSeries == IcSeries.Ny2A2B || infomation.IcSeries == IcSeries.Ny2C) &&
                    noteOnEvents.IndexOf(noteOn) == 0)
                {
                    // ティンパニのみのパーカッションは火花が1音目から出るようにする
                    continue;
                }
                if (display.Any(i => i.AbsoluteTime == noteOn.AbsoluteTime)) continue;
                var location = midiModel.DataBase.TickToLocation(noteOn.AbsoluteTime);
                var displayMarkModel = new MarkModel()
                {
                    TrackIndex = trackModel.Index,
                    AbsoluteTime = noteOn.AbsoluteTime,
                    Index = number,
                    MarkColor = color.Clone(),
                    Type = markTypeValue,
                    OutputPin = output,
                    Measure = location.Measure,
                    Beat = location.Beat,
                    Tick = location.Tick
                };
                var oldMarkText = MarkService.ConvertMarkString(displayMarkModel);
                if (!string.IsNullOrEmpty(oldMarkText))
                {
                    midiModel.DataBase.InsertMarkerEvent(oldMarkText, displayMarkModel.AbsoluteTime);
                }
                markList.Add(displayMarkModel);
                display.Add(displayMarkModel);
            }
            action.Invoke(display);
        }

        /// <summary>
        /// A left click on a swatch moves the single selection flag to it and closes the popup.
        /// </summary>
        private void MarkColorPopupMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;
            if ((e.OriginalSource as FrameworkElement)?.DataContext is not MarkColorModel model) return;
            var selectModel = SelectMarkColor;
            if (selectModel != null) selectModel.IsSelected = false;
            model.IsSelected = true;
            SelectMarkColor = model;
            IsColorPopup = false;
        }

        /// <summary>
        /// Enables or disables the notation and pitch pickers for the method just chosen.
        /// </summary>
        private void SelectMarkMethodEvent(SelectionChangedEventArgs e)
        {
            var method = SelectMarkMethodType;
            MarkMethodChanged(method);
        }

        /// <summary>
        /// Reloads the numbers offered for the new mark type.
        /// </summary>
        private void SelectMarkTypeEvent(SelectionChangedEventArgs e)
        {
            var uiDataService = DataService;
            var markType = SelectMarkType;
            UpdateMarkNumber(uiDataService.IcSeries, markType);
        }

        /// <summary>
        /// Alt plus wheel zooms rows vertically; the plain wheel zooms time horizontally, one step
        /// per event.
        /// </summary>
        private void MidiNoteCanvasPreviewMouseWheel(MouseWheelEventArgs e)
        {
            var source = e.Source as FrameworkElement;
            if (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt))
            {
                // 縦の拡大縮小
                if (e.Delta > 0)
                {
                    if (!CanZoomInVertically()) return;
                    ZoomInVerticallyMethod();
                    _zoomInVerticallyCommand.RaiseCanExecuteChanged();
                    _zoomOutVerticallyCommand.RaiseCanExecuteChanged();
                }
                else if (e.Delta < 0)
                {
                    if (!CanZoomOutVertically()) return;
                    ZoomOutVerticallyMethod();
                    _zoomInVerticallyCommand.RaiseCanExecuteChanged();
                    _zoomOutVerticallyCommand.RaiseCanExecuteChanged();
                }
            }
            else
            {
                // 横の拡大縮小
                if (e.Delta > 0)
                {
                    if (!CanZoomInHorizontally()) return;
                    ZoomInHorizontallyMethod();
                    _zoomInHorizontallyCommand.RaiseCanExecuteChanged();
                    _zoomOutHorizontallyCommand.RaiseCanExecuteChanged();
                }
                else if (e.Delta < 0)
                {
                    if (!CanZoomOutHorizontally()) return;
                    ZoomOutHorizontallyMethod();
                    _zoomInHorizontallyCommand.RaiseCanExecuteChanged();
                    _zoomOutHorizontallyCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Updates the location and pitch read-outs under the mouse.
        /// </summary>
        private void MidiNoteCanvasPreviewMouseMove(MouseEventArgs e)
        {
            if (!(e.Source is FrameworkElement source)) return;
            var position = e.GetPosition(source);
            UpdateMidiNoteLocation(position);
            UpdateMidiPitchLocation(position, source);
        }

        /// <summary>
        /// Names the pitch of the row under the mouse, only while the pointer is over the note
        /// canvas itself.
        /// </summary>
        private void UpdateMidiPitchLocation(Point position, FrameworkElement element)
        {
            if (MidiModel == null) return;
            if (element.Name != "MidiNoteCanvas")
            {
                MidiNotePitch = string.Empty;
                return;
            };
            var pianoPanelTop = PianoPanelTop;
            var pianoLength = PianoLength;
            var pianoMaxCellCount = PianoMaxCellCount;
            var offset = 0;
            // Row = floor((scrolled pixels + y) / row height), and the note is 131 − row; at row
            // height 12, top −600 and y 30, row 52 gives note 79.
            var pitchName = MidiUtils.GetMusicAlphabet(pianoMaxCellCount + offset - 1 - (int)Math.Floor((Math.Abs(pianoPanelTop) + position.Y) / pianoLength));
            MidiNotePitch = pitchName;
        }

        /// <summary>
        /// Shows the measure, beat and tick under the mouse's X position.
        /// </summary>
        private void UpdateMidiNoteLocation(Point position)
        {
            var midiModel = MidiModel;
            if (midiModel == null) return;
            var rulerPixel = RulerPixelPerTick;
            var start = (long)Math.Floor(HorizontalScrollValue);
            var absoluteTime = ConvertToAbsoluteTime(position.X, rulerPixel, start);
            var location = midiModel.DataBase?.TickToLocation(absoluteTime);
            if (location == null) return;
            // Beat is padded to two digits and tick to three, e.g. "3 : 02 : 045".
            MidiNoteLocation = $@"{location.Measure} : {location.Beat:D2} : {location.Tick:D3}";
        }

        /// <summary>
        /// Adopts the scroll bar's new floored value and redraws notes, marks and cursor for it.
        /// </summary>
        private void HorizontallyScrollChanged(ScrollEventArgs e)
        {
            var value = (long)Math.Floor(e.NewValue);
            if (HorizontalScrollValue != value)
            {
                HorizontalScrollValue = value;
            }
            UpdateHorizontallyScrollValue(value);
            UpdateDisplayMidiNote();
            UpdateDisplayInsertMark();
            UpdateCursorLine();
        }

        /// <summary>
        /// Derives the ruler's first measure number and the partial cell at the left edge from the
        /// scroll pixels; cell size and beats per measure must be non-zero.
        /// </summary>
        private void UpdateHorizontallyScrollValue(long scrollValue)
        {
            var pixel = RulerCellSize;
            var beatPerMeasure = BeatPerMeasure;
            var value = scrollValue < 0 ? 0 : scrollValue;
            // With 120 px cells and 4 beats, 500 px gives offset 20, start index ceil(20 / 120) =
            // 1 and start number ceil(500 / 480) + 1 = 3.
            RulerOffset = (int)(value % pixel);
            RulerStartIndex = (int)Math.Ceiling((double)(value % (pixel * beatPerMeasure)) / pixel);
            RulerStartNumber = (int)Math.Ceiling((double)value / (pixel * beatPerMeasure)) + 1;
        }

        /// <summary>
        /// Applies the new row offset and redraws the notes; marks and cursor do not depend on
        /// vertical scroll.
        /// </summary>
        private void VerticalScrollChanged(ScrollEventArgs e)
        {
            var multiple = PianoLength;
            var value = (int)Math.Floor(e.NewValue);
            UpdateVerticalScrollValue(value, multiple);
            UpdateDisplayMidiNote();
        }

        /// <summary>
        /// Turns a row count into the keyboard's pixel offset and the grid's octave phase; 50 rows
        /// at 12 px give top −600 and offset 2.
        /// </summary>
        private void UpdateVerticalScrollValue(int scrollValue, int pianoLength)
        {
            var value = scrollValue < 0 ? 0 : scrollValue;
            var pianoPanelTop = value * pianoLength;
            var pianoOffset = value % PianoDemarcationIndex;
            PianoPanelTop = -pianoPanelTop;
            PianoOffset = pianoOffset;
        }

        /// <summary>
        /// Recomputes scroll ranges only for the dimension that changed, then stores the size and
        /// redraws.
        /// </summary>
        public void MidiNoteCanvasSizeChanged(SizeChangedEventArgs e)
        {
            var panelSize = e.NewSize;
            var rulerPixel = RulerPixelPerTick;
            // The size is compared with the stored one before it is overwritten, so that order
            // must be kept.
            if (Math.Abs(MidiNoteCanvasActionSize.Height - panelSize.Height) > 0)
            {
                UpdateVerticalScroll(panelSize);
            }
            if (Math.Abs(MidiNoteCanvasActionSize.Width - panelSize.Width) > 0)
            {
                // The same scale is passed as old and new, so only the range and viewport change,
                // not the scroll value.
                UpdateHorizontallyScroll(panelSize, rulerPixel, rulerPixel);
            }
            MidiNoteCanvasActionSize = panelSize;
            // Centres a toolbar of roughly 200 px; narrow canvases clamp it to 0.
            var left = Math.Floor(panelSize.Width / 2) - 100;
            PlayToolBarLeft = left < 0 ? 0 : left;
            UpdateDisplayMidiNote();
            UpdateDisplayInsertMark();
        }

        /// <summary>
        /// Row heights grow by 4 up to 20.
        /// </summary>
        private bool CanZoomInVertically() => PianoLength < 20;

        private void ZoomInVerticallyMethod()
        {
            var length = PianoLength + PianoMultiple;
            ZoomVertically(length);
            UpdateDisplayMidiNote();
        }

        /// <summary>
        /// Row heights shrink by 4 down to 4.
        /// </summary>
        private bool CanZoomOutVertically() => PianoLength > PianoMultiple;

        private void ZoomOutVerticallyMethod()
        {
            var length = PianoLength - PianoMultiple;
            ZoomVertically(length);
            UpdateDisplayMidiNote();
        }

        /// <summary>
        /// Rebuilds the keyboard for the new row height and rescales the vertical scroll range,
        /// which depends on it.
        /// </summary>
        private void ZoomVertically(int pianoLength)
        {
            PianoLength = pianoLength;
            UpdatePiano();
            UpdateVerticalScroll(MidiNoteCanvasActionSize);
        }

        /// <summary>
        /// Allows zooming out while the halved beat width stays at least 30 px; at 480 ticks per
        /// beat, 0.25 px per tick can drop to 0.0625 but no further.
        /// </summary>
        private bool CanZoomOutHorizontally()
            => (RulerPixelPerTick * TickPerBeat / 120 / 2) >= 0.25;

        /// <summary>
        /// Halves the scale, then rebuilds ruler, scroll range and scroll value from the old-to-new
        /// ratio, and redraws.
        /// </summary>
        private void ZoomOutHorizontallyMethod()
        {
            var oldRuler = RulerPixelPerTick;
            RulerPixelPerTick /= 2;
            UpdateRuler();
            UpdateHorizontallyScroll(MidiNoteCanvasActionSize, oldRuler, RulerPixelPerTick);
            UpdateHorizontallyScrollValue((long)HorizontalScrollValue);
            UpdateDisplayMidiNote();
            UpdateDisplayInsertMark();
            UpdateCursorLine();
        }

        /// <summary>
        /// Allows zooming in while the doubled beat width stays at most 1920 px, i.e. 16 times the
        /// 120 px at load.
        /// </summary>
        private bool CanZoomInHorizontally()
            => (RulerPixelPerTick * TickPerBeat / 120 * 2) <= 16;

        private void ZoomInHorizontallyMethod()
        {
            var oldRuler = RulerPixelPerTick;
            RulerPixelPerTick *= 2;
            UpdateRuler();
            UpdateHorizontallyScroll(MidiNoteCanvasActionSize, oldRuler, RulerPixelPerTick);
            UpdateHorizontallyScrollValue((long)HorizontalScrollValue);
            UpdateDisplayMidiNote();
            UpdateDisplayInsertMark();
            UpdateCursorLine();
        }

        /// <summary>
        /// Button-up on a black key stops the note and closes the output opened on button-down.
        /// </summary>
        private void BlackKeyPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if ((e.Source as Rectangle)?.DataContext is not AbstractKeyboard keyboard) return;
            ((Rectangle)e.Source).ReleaseMouseCapture();
            var pianoHandle = PianoHandle;
            StopPianoNote(keyboard.Number, pianoHandle);
            PianoBorderAtNoteClose();
        }

        /// <summary>
        /// The mouse is captured so that the matching button-up reaches this key even if the
        /// pointer leaves it, stopping the note.
        /// </summary>
        private void BlackKeyPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if ((e.Source as Rectangle)?.DataContext is not AbstractKeyboard keyboard) return;
            ((Rectangle)e.Source).CaptureMouse();
            var pianoHandle = PianoHandle;
            PlayPianoNote(keyboard.Number, ref pianoHandle);
            PianoHandle = pianoHandle;
            PianoBorderAtNoteDisplay(keyboard);
        }

        private void WhiteKeyPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if ((e.Source as Rectangle)?.DataContext is not AbstractKeyboard keyboard) return;
            ((Rectangle)e.Source).ReleaseMouseCapture();
            var pianoHandle = PianoHandle;
            StopPianoNote(keyboard.Number, pianoHandle);
            PianoBorderAtNoteClose();
        }

        /// <summary>
        /// Unlike the black-key path, the handle starts from zero for every press rather than from
        /// the stored one.
        /// </summary>
        private void WhiteKeyPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            if ((e.Source as Rectangle)?.DataContext is not AbstractKeyboard keyboard) return;
            ((Rectangle)e.Source).CaptureMouse();
            var pianoHandle = IntPtr.Zero;
            PlayPianoNote(keyboard.Number, ref pianoHandle);
            PianoHandle = pianoHandle;
            PianoBorderAtNoteDisplay(keyboard);
        }

        /// <summary>
        /// Opens a MIDI output and sends a packed short message carrying the key's note number;
        /// nothing is sent if the open call does not return zero.
        /// </summary>
        private void PlayPianoNote(int pitchNumber, ref IntPtr pianoHandle)
        {
            if (NativeMethod.midiOutOpen(ref pianoHandle, 0, null, 0, 0) != 0) return;
            var note = Convert.ToByte(pitchNumber);
            // The pitch is shifted into the second byte of the packed message.
            var msg = 8323072 + (note << 8) + 144;
            NativeMethod.midiOutShortMsg(pianoHandle, msg);
        }

        /// <summary>
        /// Sends the message for releasing the key and closes the output, so each press/release
        /// pair opens and closes it once.
        /// </summary>
        private void StopPianoNote(int pitchNumber, IntPtr pianoHandle)
        {
            var note = Convert.ToByte(pitchNumber);
            // Differs from the message in PlayPianoNote only in its lowest byte.
            var msg = 8323072 + (note << 8) + 128;
            NativeMethod.midiOutShortMsg(pianoHandle, msg);
            NativeMethod.midiOutClose(pianoHandle);
        }

        /// <summary>
        /// Both key collections are replaced, so the keyboard redraws for the current row height.
        /// </summary>
        private void UpdatePiano()
        {
            var whiteKeyBoard = GetWhiteKey();
            var blackKeyBoard = GetBlackKey();
            PianoWhiteKeyBoard = whiteKeyBoard;
            PianoBlackKeyBoard = blackKeyBoard;
        }

        private ObservableCollection<AbstractKeyboard> GetPianoKeyBoard()
        {
            var pianoModelList = GetWhiteKey();
            var blackKeyModels = GetBlackKey();
            var keyboardCollection = new ObservableCollection<AbstractKeyboard>();
            foreach (var model in pianoModelList)
            {
                keyboardCollection.Add(model);
            }
            foreach (var model in blackKeyModels)
            {
                keyboardCollection.Add(model);
            }
            return keyboardCollection;
        }

        /// <summary>
        /// Builds 77 white keys, 11 octaves of 7, from the top octave down, so that each octave's
        /// keys span exactly 12 rows.
        /// </summary>
        private ObservableCollection<AbstractKeyboard> GetWhiteKey()
        {
            var modelCollection = new ObservableCollection<AbstractKeyboard>();

            var length = PianoLength;
            if (length == 0) return modelCollection;

            var multiple = PianoMultiple;
            // At row height 12 each white key is 12 + 6 + 3 = 21 px, and the lowest key of an
            // octave is 21 − 3 = 18 px; 6 × 21 + 18 = 144 = 12 × 12.
            var whiteHeight = GetWhiteHeight(length, multiple);
            var whiteWidth = WhiteKeyWidth;
            var index = 0;
            var lastIndex = (int)Math.Floor((double)length / multiple);
            var lastHeight = whiteHeight - lastIndex;
            var offset = 0;
            var start = DefaultPianoLength;
            // Octave i runs from 9 down to −1; for the bottom one, the numbers come out as 11, 9,
            // 7, 5, 4, 2, 0.
            for (var i = 9; i >= -1; i--)
            {
                // Seeded two above the octave's top key, since each key first subtracts its step;
                // for i = 9 the keys become 131 down to 120.
                var number = (i + 1) * DefaultPianoLength + start - 1 + 2;
                for (var j = 6; j >= 0; j--)
                {
                    var key = MidiUtils.GetPianoWhiteKeyName(j);
                    var height = j == 0 ? lastHeight : whiteHeight;
                    // Keys step down by two numbers except the step after j = 3, which is one.
                    var nextNumber = j == 2 ? 1 : 2;
                    // Top subtracts the short last key's deficit for every completed octave, so
                    // the second octave starts at 147 − 3 = 144 px.
                    var model = new WhiteKey
                    {
                        Index = i,
                        Height = height,
                        Width = whiteWidth,
                        Name = key,
                        Top = whiteHeight * index - (offset * lastIndex),
                        Left = 0,
                        IsNameVisibility = j == 0,
                        Number = number = number - nextNumber
                    };
                    modelCollection.Add(model);
                    // Counts completed octaves for the Top correction.
                    if (j == 0) offset++;
                    index++;
                }
            }

            return modelCollection;
        }

        /// <summary>
        /// Builds black keys as single rows; the row counter starts at 1 and advances two rows
        /// where a name exists and one row where it does not.
        /// </summary>
        private ObservableCollection<AbstractKeyboard> GetBlackKey()
        {
            var modelCollection = new ObservableCollection<AbstractKeyboard>();

            var length = PianoLength;
            if (length == 0) return modelCollection;

            var blackLength = length;
            var blackWidth = WhiteKeyWidth / 2;
            var blackLeft = 0;
            var index = 1;
            var start = DefaultPianoLength;
            for (var i = 9; i >= -1; i--)
            {
                // The note counter for each octave starts at its top plus one and steps down
                // together with the row counter.
                var number = (i + 1) * DefaultPianoLength + start - 1 + 1;
                for (var j = 6; j >= 0; j--)
                {
                    var key = MidiUtils.GetPianoBlackKeyName(j);
                    if (!string.IsNullOrEmpty(key))
                    {
                        // Top is the row counter times the row height, so black keys sit on the
                        // note-row grid.
                        var blackTop = blackLength * index;
                        var model = new BlackKey
                        {
                            Index = i,
                            Height = blackLength,
                            Width = blackWidth,
                            Name = key,
                            Top = blackTop,
                            Left = blackLeft,
                            Number = number = number - 2
                        };
                        modelCollection.Add(model);
                        index += 2;
                        continue;
                    }
                    // Slots without a black key still advance one row and one note number, keeping
                    // counter and grid aligned.
                    index++;
                    number--;
                }
            }
            return modelCollection;
        }

        /// <summary>
        /// Integer divisions; for each height 4 to 20 in steps of 4 this makes six keys plus one
        /// key shorter by length / 4 add up to 12 rows.
        /// </summary>
        private double GetWhiteHeight(int length, int multiple) => length + (length / 2) + (length / multiple);

        /// <summary>
        /// Highlights the pressed key's row beside the keyboard, taking vertical scroll into
        /// account.
        /// </summary>
        private void PianoBorderAtNoteDisplay(AbstractKeyboard model)
        {
            var pianoLength = PianoLength;
            var pianoPanelTop = PianoPanelTop;
            var keyboard = model;
            var topValue = GetPianoKeyTopValue(keyboard, pianoLength, pianoPanelTop);
            PianoNoteBorderTop = topValue;
            IsPianoNoteBorderVisible = true;
        }

        private void PianoBorderAtNoteClose()
        {
            PianoNoteBorderTop = 0;
            IsPianoNoteBorderVisible = false;
        }

        /// <summary>
        /// Snaps a key's top up to the next row boundary and applies scroll; a white key at 21 px
        /// with 12 px rows lands on row 2, i.e. 24 px, the row of note 129.
        /// </summary>
        private double GetPianoKeyTopValue(AbstractKeyboard model, int pianoLength, double pianoPanelTop)
        {
            var length = pianoLength;
            var top = pianoPanelTop;
            var value = model.Top;
            return (Math.Ceiling(value / length) * length) + top;
        }


        /// <summary>
        /// Loads a model into the editor: derives meter and tempo, builds the track items and sets
        /// the scale so that one beat is 120 px.
        /// </summary>
        private void GenerateMidi(IcSeries series, MidiModel midiModel)
        {
            MidiNoteCanvasHeight = double.NaN;
            MidiNoteCanvasWidth = double.NaN;
            IsMarkEditorEnable = true;
            var model = midiModel;
            var trackModels = ConvertTrackModelCollection(series, model);
            var endTick = model.DataBase.EndTick;
            var beatPerMeasure = 0;
            var tickPerBeat = 0;
            // The meter is taken at the file's end tick, so one signature governs the whole ruler.
            GetSignatureValue(
                (m, t) =>
                {
                    beatPerMeasure = m;
                    tickPerBeat = t;
                }, endTick, model);
            BeatPerMeasure = beatPerMeasure;
            TickPerBeat = tickPerBeat;
            var ticks = CursorLineTicks;
            var tempo = model?.DataBase?.FindTempoEvent(ticks)?.Tempo;
            if (tempo != null)
            {
                Tempo = (int)tempo.Value;
            }
            // MidiModel is set before TrackItemList, whose setter selects the first track.
            MidiModel = model;
            MidiName = model.DisplayName;
            TrackItemList = trackModels;
            // At 480 ticks per beat this gives 0.25 px per tick.
            RulerPixelPerTick = 120.0 / TickPerBeat;
        }

        /// <summary>
        /// Creates one track item per track in NoteOnEventsByTrack, joined to TrackDataList by
        /// index, then applies series colours.
        /// </summary>
        private ObservableCollection<TrackItemModel> ConvertTrackModelCollection(IcSeries series, MidiModel midiModel)
        {
            var model = midiModel;
            var dic = model.DataBase.NoteOnEventsByTrack;
            var trackModelList = model.TrackDataList;
            var trackItemCollection = new ObservableCollection<TrackItemModel>();
            foreach (var item in dic)
            {
                var index = item.Key;
                // TrackModel stays null when no entry of TrackDataList has that index.
                var trackModel = trackModelList?.FirstOrDefault(i => i.Index == index);
                var noteCollection = item.Value;
                var trackItemModel = new TrackItemModel()
                {
                    Index = index,
                    NoteData = noteCollection,
                    TrackModel = trackModel
                };
                trackItemCollection.Add(trackItemModel);
            }
            UpdateTrackItem(series, trackItemCollection);
            return trackItemCollection;
        }

        /// <summary>
        /// Series other than those listed leave the items unchanged.
        /// </summary>
        private void UpdateTrackItem(IcSeries series, ObservableCollection<TrackItemModel> items)
        {
            switch (series)
            {
                case IcSeries.Ny2A2B:
                case IcSeries.Ny2C:
                    UpdateNy2TrackItem(items);
                    break;
                case IcSeries.Ny5B5C:
                    UpdateNy5BcTrackItem(items);
                    break;
            }
        }

        /// <summary>
        /// On Ny5B5C the used-track checkbox is shown, and unused tracks are drawn grey.
        /// </summary>
        private void UpdateNy5BcTrackItem(ObservableCollection<TrackItemModel> items)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                item.IsTrackUsedVisible = true;
                item.NoteColor = !item.TrackModel.IsUsedTrack ? Brushes.Gray : CustomColorUtils.GetTrackColor(item.Index);
            }
        }

        /// <summary>
        /// On Ny2 series the checkbox is hidden, and tracks with index above 2 are drawn grey.
        /// </summary>
        private void UpdateNy2TrackItem(ObservableCollection<TrackItemModel> items)
        {
            if (items == null) return;
            foreach (var item in items)
            {
                item.IsTrackUsedVisible = false;
                item.NoteColor = item.Index > 2 ? Brushes.Gray : CustomColorUtils.GetTrackColor(item.Index);
            }
        }

        /// <summary>
        /// Rebuilds DisplayNote from scratch with one rectangle for each note inside the visible
        /// canvas, clipped at the left and right edges.
        /// </summary>
        private void UpdateDisplayMidiNote()
        {
            DisplayNote.Clear();

            var trackItemList = TrackItemList;
            var rulerPixelPerTick = RulerPixelPerTick;
            var startX = Math.Floor(HorizontalScrollValue);
            var pianoLength = PianoLength;
            var actionAreaSize = MidiNoteCanvasActionSize;
            var startY = PianoPanelTop;
            foreach (var track in trackItemList)
            {
                foreach (NoteOnEventInfo source in track.NoteData)
                {
                    var positionX = ConvertToPositionX(source.AbsoluteTime, rulerPixelPerTick, startX);
                    var pianoModel = FindPianoModel(source.NoteNumber);
                    // The row comes from the matching keyboard key's snapped top, so notes line up
                    // with the keys.
                    var positionY = GetPianoKeyTopValue(pianoModel, pianoLength, startY);
                    var width = source.NoteLength * rulerPixelPerTick;
                    var height = (double)pianoLength;
                    if (IsNoteDisplay(positionX, positionY, width, height, actionAreaSize))
                    {
                        // Clips horizontally: x −30 and width 100 become x 0 and width 70; on a
                        // 600 px canvas, x 550 and width 100 become width 50.
                        var destinationWidth =
                            positionX < 0 ? width + positionX : positionX + width > actionAreaSize.Width ? actionAreaSize.Width - positionX : width;
                        var destinationX = positionX < 0 ? 0 : positionX;
                        var destinationHeight = height;
                        var destinationY = positionY;
                        var noteModel = new NoteModel(track)
                        {
                            Left = destinationX,
                            Top = destinationY,
                            Width = destinationWidth,
                            Height = destinationHeight
                        };
                        DisplayNote.Add(noteModel);
                    }
                }
            }
        }

        /// <summary>
        /// The inverse of ConvertToPositionX, truncated to a whole tick by the cast.
        /// </summary>
        private long ConvertToAbsoluteTime(double positionX, double rulerPixel, double start)
            => (long)((positionX + start) / rulerPixel);

        private double ConvertToPositionX(long absoluteTime, double rulerPixel, double start)
            => (absoluteTime * rulerPixel) - start;

        /// <summary>
        /// A note counts as visible when its top or bottom edge is inside the height and its left
        /// edge, its right edge, or its span covers the width.
        /// </summary>
        private bool IsNoteDisplay(double x, double y, double width, double height, Size actionSize)
        {
            var result = false;
            var right = x + width;
            var bottom = y + height;
            if (0 <= y && y <= actionSize.Height)
            {
                if (0 <= x && x <= actionSize.Width) { result = true; }
                if (0 <= right && right <= actionSize.Width) { result = true; }
                if (x <= 0 && right >= actionSize.Width) { result = true; }
            }
            if (0 <= bottom && bottom <= actionSize.Height)
            {
                if (0 <= x && x <= actionSize.Width) { result = true; }
                if (0 <= right && right <= actionSize.Width) { result = true; }
                if (x <= 0 && right >= actionSize.Width) { result = true; }
            }
            return result;
        }

        /// <summary>
        /// Finds the white or black key with that note number; null if none has it.
        /// </summary>
        private AbstractKeyboard FindPianoModel(int number)
        {
            var list = new List<AbstractKeyboard>();
            list.AddRange(PianoWhiteKeyBoard);
            list.AddRange(PianoBlackKeyBoard);
            var resultList = list.OrderBy(i => i.Number);
            return resultList.FirstOrDefault(key => key.Number == number);
        }

        #endregion

        /// <summary>
        /// Rows are the scroll unit: 133 positions minus the visible rows; a 600 px canvas at 12 px
        /// rows shows 50 rows and gets a maximum of 83.
        /// </summary>
        private void UpdateVerticalScroll(Size panelSize)
        {
            var panelHeight = panelSize.Height;
            var length = PianoLength;
            var totalMax = PianoMaxCellCount + 1;
            var surfaceCount = (int)Math.Ceiling(panelHeight / length);
            var maxValue = totalMax - surfaceCount;
            var ratio = VerticalScrollValue / (double)VerticalScrollMaximum;
            VerticalScrollViewportSize = surfaceCount;
            VerticalScrollMaximum = maxValue;
            VerticalScrollMinimum = 0;
            // A negative maximum resets the value to 0; a value above the maximum is clamped down
            // to it.
            if (VerticalScrollMaximum < 0 || VerticalScrollMaximum * ratio < 0)
            {
                VerticalScrollValue = 0;
            }
            else if (VerticalScrollValue > VerticalScrollMaximum)
            {
                VerticalScrollValue = VerticalScrollMaximum;
            }
            UpdateVerticalScrollValue(VerticalScrollValue, length);
        }

        /// <summary>
        /// Sets the range from the file length in ticks and rescales the current scroll value by
        /// the zoom ratio, so the left edge stays near the same tick.
        /// </summary>
        private void UpdateHorizontallyScroll(Size panelSize, double oldRulerPerTick, double newRulerPerTick)
        {
            var panelWidth = panelSize.Width;
            var midiModel = MidiModel;
            var oldRuler = oldRulerPerTick;
            var newRuler = newRulerPerTick;
            var beatPerMeasure = BeatPerMeasure;
            var tickPerBeat = TickPerBeat;
            var rulerPercentage = newRuler / oldRuler;
            var maxValue = GetHorizontallyScrollMaxValue(midiModel, beatPerMeasure, tickPerBeat);
            var maxDemarcationValue = maxValue * newRuler;
            HorizontalScrollMinimum = 0;
            HorizontalScrollMaximum = maxDemarcationValue;
            HorizontalScrollViewportSize = panelWidth;
            // Zooming in from 0.25 to 0.5 px per tick turns a scroll value of 1150 into 2300.
            HorizontalScrollValue = Math.Ceiling(HorizontalScrollValue * rulerPercentage);
        }

        /// <summary>
        /// Rounds the end tick back to the start of its measure and adds one whole measure, giving
        /// the end of the last measure; 0 without a database.
        /// </summary>
        private long GetHorizontallyScrollMaxValue(MidiModel midiModel, int beatPerMeasure, int tickPerBeat)
        {
            var model = midiModel;
            if (model?.DataBase == null) return default;
            var tick = model.DataBase.EndTick;
            var location = model.DataBase.TickToLocation(tick);
            // At 480 ticks per beat and 4 beats, end 5000 is beat 3 tick 200 of measure 3: 5000 −
            // 200 − 960 + 1920 = 5760.
            tick = tick - location.Tick - ((location.Beat - 1) * tickPerBeat) + (beatPerMeasure * tickPerBeat);
            return tick;
        }

        /// <summary>
        /// One ruler cell per beat, with a demarcation every beatPerMeasure cells.
        /// </summary>
        private void UpdateRuler()
        {
            var ruler = RulerPixelPerTick;
            var beatPerMeasure = BeatPerMeasure;
            var tickPerBeat = TickPerBeat;
            RulerCellSize = (int)Math.Floor(tickPerBeat * ruler);
            RulerDemarcationIndex = beatPerMeasure;
        }

        /// <summary>
        /// The type is settled before the numbers, because the number list depends on the selected
        /// type.
        /// </summary>
        private void UpdateMarkFunction(IcSeries series)
        {
            var markService = new MarkService();
            UpdateMarkType(series, markService);
            var markType = SelectMarkType;
            UpdateMarkNumber(series, markType, markService);
            UpdateMarkMethod(series, markService);
        }

        /// <summary>
        /// Resets the method to BySingleNote and the notation to Semibreve each time; pitch and
        /// output lists are only filled the first time.
        /// </summary>
        private void UpdateMarkMethod(IcSeries series, MarkService markService = null)
        {
            var methodList = (markService ?? new MarkService()).GetMarkMethodTypeList();
            MarkMethodList = methodList;
            SelectMarkMethodType = MarkMethodType.BySingleNote;
            UpdateNotation();
            UpdatePitch();
            UpdateOutputPin();
        }

        /// <summary>
        /// Only ByBeat needs a notation and only ByPitch a pitch; other methods disable both
        /// pickers.
        /// </summary>
        private void MarkMethodChanged(MarkMethodType type)
        {
            switch (type)
            {
                case MarkMethodType.ByBeat:
                    IsNotationEnable = true;
                    IsPitchEnable = false;
                    break;
                case MarkMethodType.ByPitch:
                    IsNotationEnable = false;
                    IsPitchEnable = true;
                    break;
                default:
                    IsNotationEnable = false;
                    IsPitchEnable = false;
                    break;
            }
        }

        /// <summary>
        /// Keeps the current mark type if the series still offers it, else uses the series default,
        /// and refreshes each track's supported types.
        /// </summary>
        private void UpdateMarkType(IcSeries series, MarkService markService = null)
        {
            var markService1 = markService ?? new MarkService();
            var markList = markService1.GetMarkTypeList(series);
            var selectMarkType = SelectMarkType;
            if (markList.Contains(selectMarkType) == false)
            {
                selectMarkType = markService1.GetDefaultMarkType(series);
            }
            MarkTypeList = markList;
            SelectMarkType = selectMarkType;
            foreach (var model in TrackItemList)
            {
                var index = model.Index;
                var trackItemModel = markService1.GetMarkTypeModelList(series, markList, index);
                model.MarkTypeCollection = trackItemModel;
            }
        }

        /// <summary>
        /// An empty list for the type leaves the previous numbers and selection as they were.
        /// </summary>
        private void UpdateMarkNumber(IcSeries series, MarkType type, MarkService markService = null)
        {
            var list = (markService ?? new MarkService()).GetMarkNumberList(series, type);
            if (list.Count == 0) return;
            MarkNumberList = list;
            SelectMarkNumber = MarkNumberList.FirstOrDefault();
        }

        private void UpdateNotation(MarkService markService = null)
        {
            var notationList = (markService ?? new MarkService()).GetNotationTypeList();
            MarkNotationList = notationList;
            SelectNotationType = NotationType.Semibreve;
        }

        /// <summary>
        /// Builds pitch names for octaves 1 to 8, inserting the black-key name before the white-key
        /// name where one exists, and defaults the selection to "C8".
        /// </summary>
        private void UpdatePitch()
        {
            if (MarkPitchList == null)
            {
                var pitchList = new List<string>();
                for (var i = 1; i < 9; i++)
                {
                    for (var j = 0; j < 7; j++)
                    {
                        var num = i;
                        var blackKey = MidiUtils.GetPianoBlackKeyName(j);
                        if (!string.IsNullOrEmpty(blackKey))
                        {
                            pitchList.Add($@"{blackKey}{num}");
                        }
                        var whiteKey = MidiUtils.GetPianoWhiteKeyName(j);
                        pitchList.Add($@"{whiteKey}{num}");
                    }
                }
                MarkPitchList = pitchList;
            }
            if (string.IsNullOrEmpty(SelectMarkPitch))
            {
                SelectMarkPitch = "C8";
            }
        }

        /// <summary>
        /// Keeps a selected pin from 1 to 5 and resets any other value to 1.
        /// </summary>
        private void UpdateOutputPin()
        {
            if (OutputPinList == null)
            {
                var service = new MarkService();
                OutputPinList = service.GetOutputPinList();
            }
            if (SelectOutputPin < 1 || SelectOutputPin > 5)
            {
                SelectOutputPin = 1;
            }
        }

        /// <summary>
        /// Wraps each brush in CustomColorUtils.MarkColor in a selectable model and preselects the
        /// fourth; the list needs at least four entries, all SolidColorBrush.
        /// </summary>
        private void UpdateMarkColorItems()
        {
            var origin = CustomColorUtils.MarkColor;
            var collection = new ObservableCollection<MarkColorModel>();
            for (var i = 0; i < origin.Count; i++)
            {
                var model = new MarkColorModel
                {
                    MarkColor = (SolidColorBrush)origin[i]
                };
                collection.Add(model);
            }
            var item = collection[3];
            item.IsSelected = true;
            MarkColorItems = collection;
            SelectMarkColor = item;
        }

        /// <summary>
        /// Reports the numerator and the ticks of one denominator note for the signature in force
        /// at absoluteTime, defaulting to 4 and a quarter note.
        /// </summary>
        private void GetSignatureValue(Action<int, int> action, long absoluteTime, MidiModel midiModel)
        {
            // Returned with 0 ticks when there is no database at all.
            const int startMeasure = 4;

            var model = midiModel;
            if (model?.DataBase == null)
            {
                action(startMeasure, 0);
                return;
            }
            var ticksPerQuarter = model.DataBase.DeltaTicksPerQuarterNote;
            var tickPerMeasure = ticksPerQuarter;
            var numerator = startMeasure;

            var signatures = model.DataBase.TimeSignatures;
            // Scans from the last signature back and takes the first one that starts at or before
            // the given tick.
            for (var i = signatures.Count - 1; i >= 0; i--)
            {
                var signature = signatures[i];
                if (absoluteTime < signature.Offset) continue;
                numerator = signature.Numerator;
                // The denominator is used as a power of two: with 480 ticks per quarter, a value
                // of 3 gives 8 and 480 × 4 / 8 = 240 ticks.
                var denominator = (int)Math.Pow(2, signature.Denominator);
                tickPerMeasure = (int)(ticksPerQuarter * (4.0 / denominator));
                break;
            }
            action(numerator, tickPerMeasure);
        }
    }
}
