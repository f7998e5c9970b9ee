/*
 * Backs a WPF dialog that collects marker-insertion settings: which tracks, measures and pitches
 * to cover, which marker colour and number to use, and the pitch, length, interval and beat
 * conditions. The view binds to the notifying properties and commands. Preview-text commands
 * filter keystrokes, and mouse commands drive colour picking, dragging and editing of the beat
 * list. OkCommand turns the range and condition strings into number lists and compare modes, which
 * a caller reads after the dialog closes with DialogResult true. InitializeSettings refills the
 * fields from an earlier AdvancedInsertMarkerSettings and turns stored lists back into compact
 * text such as "1-3,5". The marker type drives both the marker item list and the track choices, so
 * those lists are rebuilt whenever it changes.
 */
namespace Q_Midi.ViewModel
{
    #region ========== Reference ==========

    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Q_Midi.Converters;
    using Q_Midi.Service;
    using Q_Midi.Utility;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using Point = System.Windows.Point;

    #endregion ========== Reference ==========

    /// <summary>
    /// Derives from MVVM Light's ViewModelBase. Every notifying setter below calls
    /// RaisePropertyChanged with its property name as a literal string, so renaming a property
    /// means renaming that string too.
    /// </summary>
    public class CustomInsertMarkerWindowViewModel : ViewModelBase
    {
        #region ========== Field ==========

        /// <summary>
        /// Range mode for each of the three range groups; each starts at the enum's default value.
        /// In ExecuteOk, a range string that fails to parse blocks OK only while its mode is
        /// Custom.
        /// </summary>
        private RnageType _trackRangeType;
        private RnageType _measureRangeType;
        private RnageType _pitchRangeType;
        /// <summary>
        /// Enable flag and raw text for each range group. The Generate*RangeNumbers methods rewrite
        /// the text without spaces, writing the field directly and raising no change notification.
        /// </summary>
        private bool _enableTrackRange = true;
        private string _trackRangeStr = String.Empty;
        private bool _enableMeasureRange = true;
        private string _measureRangeStr = String.Empty;
        private bool _enablePitchRange = true;
        private string _pitchRangeStr = String.Empty;

        /// <summary>
        /// One MarkerColorItem per entry of _markColors, built in the same order by
        /// InitialMelodyMarkGroup. Through this view model's handlers at most one item is marked
        /// Selected, and _applyMarkerColorItem points to it.
        /// </summary>
        private ObservableCollection<MarkerColorItem> _markerColorItems = new ObservableCollection<MarkerColorItem>();
        private List<Color> _markColors = new List<Color>();
        /// <summary>
        /// Chosen colour, set from a clicked swatch or from the gradient arrow's position. The
        /// constructor replaces this initial Red with the first swatch's colour.
        /// </summary>
        private Color _markerColor = Colors.Red;

        private MarkerColorItem _applyMarkerColorItem;
        private bool _enableColorRandom;

        /// <summary>
        /// _markerNumberMax is the top of the M-number list. RefreshMarkerItems copies it from
        /// _ny5PlusMarkerNumberMax for NY5Plus and from _midiMarkerNumberMax otherwise. All three
        /// are 255 here, so "M1" to "M255" are offered.
        /// </summary>
        private IcSeries _icSeries = IcSeries.NY7;
        private int _markerNumberMax = 255;
        private int _midiMarkerNumberMax = 255;
        private int _ny5PlusMarkerNumberMax = 255;
        /// <summary>
        /// Items are display strings of one prefix letter followed by a decimal number, such as
        /// "M1", "E0" or "I15". ExecuteOk and InitializeSettings both rely on that layout when they
        /// read the number back.
        /// </summary>
        private ObservableCollection<string> _markerItems;
        private string _markerItem = String.Empty;

        /// <summary>
        /// Switch flag and maximum, stored and restored with the settings; nothing in this class
        /// reads them.
        /// </summary>
        private bool _enableMarkerNumberSwitch;
        private int _markerNumberSwitchMaximum = 255;

        private bool _supportMultiMarkerType = false;

        /// <summary>
        /// Chooses which marker items and track numbers are offered; setting it through the
        /// MarkerType property rebuilds both lists.
        /// </summary>
        private MarkerType _markerType = MarkerType.MusicMarker;

        /// <summary>
        /// Tracks offered for the chosen marker type. The constructor's 1, 2, 3 list is replaced by
        /// RefreshTrackNumbers once the marker type changes.
        /// </summary>
        private ObservableCollection<int> _trackNumbers = new ObservableCollection<int>();

        private int _track = 1;

        private bool _enablePitchCondition = true;
        private EnumPitchCondition _pitchCondition;
        private string _pitchConditionStr = String.Empty;

        /// <summary>
        /// Each compare combo lists "&gt;=", "=", "&lt;=" in that order. ExecuteOk maps positions
        /// 0, 1 and 2 to IsMoreThanOrEqualTo, IsEqualTo and IsLessThanOrEqualTo, and
        /// InitializeSettings maps them back, so the order must match in all three places.
        /// </summary>
        private ObservableCollection<string> _pitchConditionItems;
        private string _pitchConditionItem;

        private ObservableCollection<string> _pitchIntervalConditionItems;
        private string _pitchIntervalConditionItem;
        private int _pitchInterval;

        private bool _enableLengthCondition = true;
        /// <summary>
        /// Decides which characters ExecuteConditionLengthTextParsing lets into the length field.
        /// </summary>
        private NoteIntervalUnit _noteIntervalUnit;
        private NoteCondition _noteCondition;

        private ObservableCollection<string> _noteConditionItems;
        private string _noteConditionItem = String.Empty;
        private double _noteDuration = 1;

        private ObservableCollection<string> _noteIntervalConditionItems;
        private string _noteIntervalConditionItem;
        private int _noteInterval = 120;

        private bool _enableMeasureCondition = true;
        private MeasureCondition _measureCondition;
        private string _serialNoteStr = String.Empty;
        private string _specifyBeatStr = string.Empty;

        /// <summary>
        /// Editable beat rows, exposed through ApplyBeatItems. _selectApplyBeatItems holds the
        /// currently selected rows, and the handlers keep it in step with each row's IsSelected and
        /// IsFocused flags.
        /// </summary>
        private ObservableCollection<SpecifyBeatItem> _spicifyBeatItems = new ObservableCollection<SpecifyBeatItem>();
        private List<SpecifyBeatItem> _selectApplyBeatItems = new List<SpecifyBeatItem>();

        /// <summary>
        /// Parsed results of the range strings, filled on OK. After InitializeSettings these may be
        /// the very list objects of the earlier settings, because the properties assign by
        /// reference and the Generate methods clear and refill in place.
        /// </summary>
        private List<int> _trackRangeNumbers = new List<int>();
        private List<int> _measureRangeNumbers = new List<int>();
        private List<int> _pitchRangeNumbers = new List<int>();

        /// <summary>
        /// Filled on OK from the chosen marker item text, e.g. "M12" gives 12.
        /// </summary>
        private int _markerNumber = 1;

        /// <summary>
        /// Serial-note numbers parsed from SerialNoteStr by GenerateSerialNote.
        /// </summary>
        private List<int> _serialNoteNumbers = new List<int>();

        /// <summary>
        /// Beat positions parsed from SpecifyBeatStr by GenerateSpecifyBeats; every entry has
        /// Measure 1.
        /// </summary>
        private List<MBT> _specifyBeats = new List<MBT>();

        /// <summary>
        /// Compare mode and pitch number produced on OK. The default 24 reads as "C1" through
        /// PitchNumberToPitchString. PitchConditionNumber keeps its last value when the pitch text
        /// cannot be read and the pitch condition is not enforced.
        /// </summary>
        public MathematicalCompare PitchCompare { get; set; } = MathematicalCompare.IsEqualTo;
        public int PitchConditionNumber { get; set; } = 24;
        public MathematicalCompare PitchIntervalCompare { get; set; } = MathematicalCompare.IsEqualTo;
        /// <summary>
        /// Order matters here. InitialMelodyMarkGroup creates _markerItems, which the MarkerType
        /// and IcSeries setters later clear and refill, so it must run before either setter is
        /// used.
        /// </summary>
        public CustomInsertMarkerWindowViewModel()
        {
            InitialMelodyMarkGroup();

            InitialConditionGroup();

            // Seeds eight beat rows with the arguments i and i * 50, e.g. row 3 gets 3 and 150.
            // All rows start unselected; the lines after the loop then select and focus only the
            // first.
            for (int i = 1; i <= 8; i++)
            {
                SpecifyBeatItem item = new SpecifyBeatItem(i, i * 50);
                item.IsSelected = false;
                item.IsFocused = false;
                _spicifyBeatItems.Add(item);
            }
            SpecifyBeatItem firstItem = _spicifyBeatItems[0];
            firstItem.IsFocused = true;
            firstItem.IsSelected = true;
            // Also puts the first row in _selectApplyBeatItems, so Insert and Remove have a target
            // before any click.
            _selectApplyBeatItems.Add(firstItem);

            // Initial track choices, used until RefreshTrackNumbers replaces them with the set for
            // a marker type.
            _trackNumbers = new ObservableCollection<int>
            {
                1,2,3
            };
            _track = 1;

            // The hue bar's colours, top to bottom, evenly spaced.
            foreach (Color hue in new[] { Colors.Red, Colors.Yellow, Colors.Lime, Colors.Cyan, Colors.Blue, Colors.Magenta, Colors.Red })
            {
                _markerColorGradientStops.Add(new GradientStop(hue, _markerColorGradientStops.Count / 6.0));
            }
        }

        #endregion ========== Field ==========

        #region ========== Property ==========

        /// <summary>
        /// Result lists with a plain get and set and no change notification. The caller reads them
        /// after OK; they do not refresh bindings.
        /// </summary>
        public List<int> TrackRangeNumbers
        {
            get
            {
                return _trackRangeNumbers;
            }

            set
            {
                _trackRangeNumbers = value;
            }
        }

        public List<int> MeasureRangeNumbers
        {
            get
            {
                return _measureRangeNumbers;
            }

            set
            {
                _measureRangeNumbers = value;
            }
        }

        public List<int> PitchRangeNumbers
        {
            get
            {
                return _pitchRangeNumbers;
            }

            set
            {
                _pitchRangeNumbers = value;
            }
        }

        /// <summary>
        /// Replacing this list does not rebuild MarkerColorItems, so the swatches keep the colours
        /// they were built with.
        /// </summary>
        public List<Color> MarkColors
        {
            get
            {
                return _markColors;
            }

            set
            {
                _markColors = value;
            }
        }

        /// <summary>
        /// No change notification; ExecuteOk writes the backing field directly.
        /// </summary>
        public int MarkerNumber
        {
            get
            {
                return _markerNumber;
            }

            set
            {
                _markerNumber = value;
            }
        }

        /// <summary>
        /// Set by ExecuteOk from the length and note-interval compare combos, and by
        /// InitializeSettings from stored settings.
        /// </summary>
        public MathematicalCompare NoteCompare { get; set; }
        public MathematicalCompare NoteIntervalCompare { get; set; }

        public List<int> SerialNoteNumbers
        {
            get
            {
                return _serialNoteNumbers;
            }

            set
            {
                _serialNoteNumbers = value;
            }
        }

        public List<MBT> SpecifyBeats
        {
            get
            {
                return _specifyBeats;
            }

            set
            {
                _specifyBeats = value;
            }
        }

        #endregion ========== Property ==========

        #region ========== Event ==========

        /// <summary>
        /// Each command is created on the first get and cached in its backing field, so the view
        /// always receives the same instance. The preview-text commands reject a typed string that
        /// fails their pattern by setting e.Handled to true.
        /// </summary>
        private RelayCommand<TextCompositionEventArgs> _numberRangeTextParsing;
        public RelayCommand<TextCompositionEventArgs> NumberRangePreviewTextInputCommand
        {
            get
            {
                return _numberRangeTextParsing ?? (_numberRangeTextParsing = new RelayCommand<TextCompositionEventArgs>(ExecuteNumberRangeTextParsing));
            }
        }

        private RelayCommand<TextCompositionEventArgs> _pitchRangeTextParsing;
        public RelayCommand<TextCompositionEventArgs> PitchRangePreviewTextInputCommand
        {
            get
            {
                return _pitchRangeTextParsing ?? (_pitchRangeTextParsing = new RelayCommand<TextCompositionEventArgs>(ExecutePitchRangeTextParsing));
            }
        }

        private RelayCommand<TextCompositionEventArgs> _pitchTextParsing;
        public RelayCommand<TextCompositionEventArgs> PitchPreviewTextInputCommand
        {
            get
            {
                return _pitchTextParsing ?? (_pitchTextParsing = new RelayCommand<TextCompositionEventArgs>(ExecutePitchTextParsing));
            }
        }

        private RelayCommand<TextCompositionEventArgs> _signNumberTextParsing;
        public RelayCommand<TextCompositionEventArgs> SignNumberPreviewTextInputCommand
        {
            get
            {
                return _signNumberTextParsing ?? (_signNumberTextParsing = new RelayCommand<TextCompositionEventArgs>(ExecuteSignNumberTextParsing));
            }
        }

        private RelayCommand<TextCompositionEventArgs> _numberTextParsing;
        public RelayCommand<TextCompositionEventArgs> NumberPreviewTextInputCommand
        {
            get
            {
                return _numberTextParsing ?? (_numberTextParsing = new RelayCommand<TextCompositionEventArgs>(ExecuteNumberTextParsing));
            }
        }

        private RelayCommand<TextCompositionEventArgs> _conditionLengthTextParsing;
        public RelayCommand<TextCompositionEventArgs> ConditionLengthPreviewTextInputCommand
        {
            get
            {
                return _conditionLengthTextParsing ?? (_conditionLengthTextParsing = new RelayCommand<TextCompositionEventArgs>(ExecuteConditionLengthTextParsing));
            }
        }

        private RelayCommand<TextCompositionEventArgs> _beatPerMeasureTextParsing;
        public RelayCommand<TextCompositionEventArgs> BeatPerMeasurePreviewTextInputCommand
        {
            get
            {
                return _beatPerMeasureTextParsing ?? (_beatPerMeasureTextParsing = new RelayCommand<TextCompositionEventArgs>(ExecuteBeatPerMeasureTextParsing));
            }
        }

        /// <summary>
        /// Swatch mouse commands. Only the mouse-down handler changes state: it selects the clicked
        /// swatch.
        /// </summary>
        private RelayCommand<MouseButtonEventArgs> _markerColorItemMouseDown;
        /// <summary>
        /// Gets the MarkerColorItemMouseDownCommand.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> MarkerColorItemMouseDownCommand
        {
            get
            {
                return _markerColorItemMouseDown
                    ?? (_markerColorItemMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteMarkerColorItemMouseDown));
            }
        }

        private RelayCommand<MouseEventArgs> _markerColorItemMouseMove;
        /// <summary>
        /// Gets the MarkerColorItemMouseMoveCommand.
        /// </summary>
        public RelayCommand<MouseEventArgs> MarkerColorItemMouseMoveCommand
        {
            get
            {
                return _markerColorItemMouseMove
                    ?? (_markerColorItemMouseMove = new RelayCommand<MouseEventArgs>(ExecuteMarkerColorItemMouseMove));
            }
        }

        private RelayCommand<MouseButtonEventArgs> _markerColorItemMouseUp;
        /// <summary>
        /// Gets the MarkerColorItemMouseUpCommand.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> MarkerColorItemMouseUpCommand
        {
            get
            {
                return _markerColorItemMouseUp
                    ?? (_markerColorItemMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteMarkerColorItemMouseUp));
            }
        }

        /// <summary>
        /// The four beat commands below edit ApplyBeatItems and keep _selectApplyBeatItems in step
        /// with the rows' flags.
        /// </summary>
        private RelayCommand _addApplyBeat;
        /// <summary>
        /// Gets the AddApplyBeatCommand.
        /// </summary>
        public RelayCommand AddApplyBeatCommand
        {
            get
            {
                return _addApplyBeat
                    ?? (_addApplyBeat = new RelayCommand(ExecuteAddApplyBeat));
            }
        }

        private RelayCommand _insertApplyBeat;
        /// <summary>
        /// Gets the InsertApplyBeatCommand.
        /// </summary>
        public RelayCommand InsertApplyBeatCommand
        {
            get
            {
                return _insertApplyBeat
                    ?? (_insertApplyBeat = new RelayCommand(ExecuteInsertApplyBeat));
            }
        }

        private RelayCommand _removeApplyBeat;
        /// <summary>
        /// Gets the RemoveApplyBeatCommand.
        /// </summary>
        public RelayCommand RemoveApplyBeatCommand
        {
            get
            {
                return _removeApplyBeat
                    ?? (_removeApplyBeat = new RelayCommand(ExecuteRemoveApplyBeat));
            }
        }

        private RelayCommand _clearApplyBeat;
        /// <summary>
        /// Gets the ClearApplyBeatCommand.
        /// </summary>
        public RelayCommand ClearApplyBeatCommand
        {
            get
            {
                return _clearApplyBeat
                    ?? (_clearApplyBeat = new RelayCommand(ExecuteClearApplyBeat));
            }
        }

        /// <summary>
        /// Runs the row hit-test that gives the beat list single-click, single-row selection.
        /// </summary>
        private RelayCommand<MouseEventArgs> _previewMouseDown;
        /// <summary>
        /// Gets the PreviewMouseDownCommand.
        /// </summary>
        public RelayCommand<MouseEventArgs> PreviewMouseDownCommand
        {
            get
            {
                return _previewMouseDown
                    ?? (_previewMouseDown = new RelayCommand<MouseEventArgs>(ExecutePreviewMouseDown));
            }
        }

        /// <summary>
        /// Takes the dialog Window as its parameter. With a null window, the outputs are still
        /// computed but nothing is closed.
        /// </summary>
        private RelayCommand<Window> _ok;
        /// <summary>
        /// Gets the OkCommand.
        /// </summary>
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return _ok
                    ?? (_ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        private RelayCommand<Window> _cancel;
        /// <summary>
        /// Gets the CancelCommand.
        /// </summary>
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return _cancel
                    ?? (_cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }

        #endregion ========== Event ==========

        #region ========== Method ==========

        /// <summary>
        /// Writes _track directly rather than through Track, then raises both notifications by hand
        /// so the view gets the new list and its default together. Envelope markers offer tracks 1 and
        /// 2 with default 1. Instrument markers offer only 3. Any other type offers only 1.
        /// </summary>
        private void RefreshTrackNumbers()
        {
            // Clears the collection in place rather than replacing it, so a view bound to it keeps
            // the same instance.
            _trackNumbers.Clear();

            if (_markerType == MarkerType.EnvelopeMarker)
            {
                _trackNumbers.Add(1);
                _trackNumbers.Add(2);
                _track = 1;
            }
            else if (_markerType == MarkerType.InstrumentMarker)
            {
                _trackNumbers.Add(3);
                _track = 3;
            }
            else
            {
                _trackNumbers.Add(1);
                _track = 1;
            }

            RaisePropertyChanged("TrackNumbers");
            RaisePropertyChanged("Track");
        }

        /// <summary>
        /// Sets the highest M number from the IC series, then rebuilds the items in place and
        /// always reselects the first one. Envelope markers get "E0" to "E15" and instrument markers
        /// "I0" to "I15" (16 items each). Other types get "M1" up to "M" plus the maximum, the only
        /// list the maximum affects.
        /// </summary>
        private void RefreshMarkerItems()
        {
            if (_icSeries == IcSeries.NY5Plus)
            {
                _markerNumberMax = _ny5PlusMarkerNumberMax;
            }
            else
            {
                _markerNumberMax = _midiMarkerNumberMax;
            }

            _markerItems.Clear();

            if (_markerType == MarkerType.EnvelopeMarker)
            {
                for (int number = 0; number <= 15; number++)
                {
                    _markerItems.Add("E" + number.ToString());
                }
                _markerItem = _markerItems[0];
            }
            else if (_markerType == MarkerType.InstrumentMarker)
            {
                for (int number = 0; number <= 15; number++)
                {
                    _markerItems.Add("I" + number.ToString());
                }
                _markerItem = _markerItems[0];
            }
            else
            {
                for (int number = 1; number <= _markerNumberMax; number++)
                {
                    _markerItems.Add("M" + number.ToString());
                }
                _markerItem = _markerItems[0];
            }

            RaisePropertyChanged("MarkerItems");
            RaisePropertyChanged("MarkerItem");
        }

        /// <summary>
        /// Builds the swatches from the fixed colour table, makes the first swatch (LightGray) the
        /// current colour, and creates the first M-number list. The MarkerType and IcSeries setters
        /// later clear and refill that list.
        /// </summary>
        private void InitialMelodyMarkGroup()
        {
            _markColors = new List<Color>()
            {
                Colors.LightGray,
                Colors.Orange,
                Colors.Aquamarine,
                Colors.Blue,
                Colors.Fuchsia,
                Colors.Green,
                Colors.GreenYellow,
                Colors.HotPink,
                Colors.LightBlue,
                Colors.LightGreen,
                Colors.LightPink,
                Colors.Lime,
                Colors.Navy,
                Colors.Pink,
                Colors.Purple,
                Colors.Red,
                Colors.RoyalBlue,
                Colors.SeaGreen,
                Colors.SkyBlue,
                Colors.Tomato,
                Colors.Violet,
                Colors.Wheat,
                Colors.Yellow,
                Colors.YellowGreen
            };

            // Wraps each Color in a SolidColorBrush for the view to paint. The selected colour is
            // read back from that brush through MarkerColor.Color.
            List<SolidColorBrush> brushes = new List<SolidColorBrush>();
            foreach (Color color in _markColors)
            {
                brushes.Add(new SolidColorBrush(color));
            }

            for (int i = 0; i < brushes.Count; i++)
            {
                MarkerColorItem item = new MarkerColorItem();
                item.MarkerColor = brushes[i];
                _markerColorItems.Add(item);
            }

            // Guards the selection of the first swatch against an empty colour table.
            if (_markerColorItems.Count > 0)
            {
                MarkerColorItem firstItem = _markerColorItems[0];
                firstItem.Selected = true;
                _applyMarkerColorItem = firstItem;
                _markerColor = firstItem.MarkerColor.Color;
            }

            // Uses _markerNumberMax at its initial 255, because IcSeries has not been applied yet.
            _markerItems = new ObservableCollection<string>();
            for (int number = 1; number <= _markerNumberMax; number++)
            {
                _markerItems.Add("M" + number.ToString());
            }
            _markerItem = _markerItems[0];
        }

        /// <summary>
        /// Each combo defaults to position 0, "&gt;=", which ExecuteOk maps to IsMoreThanOrEqualTo.
        /// </summary>
        private void InitialConditionGroup()
        {
            _pitchConditionItems = new ObservableCollection<string>() { ">=", "=", "<=" };
            _pitchConditionItem = _pitchConditionItems[0];

            _pitchIntervalConditionItems = new ObservableCollection<string>() { ">=", "=", "<=" };
            _pitchIntervalConditionItem = _pitchIntervalConditionItems[0];

            _noteConditionItems = new ObservableCollection<string>() { ">=", "=", "<=" };
            _noteConditionItem = _noteConditionItems[0];

            _noteIntervalConditionItems = new ObservableCollection<string>() { ">=", "=", "<=" };
            _noteIntervalConditionItem = _noteIntervalConditionItems[0];
        }

        /// <summary>
        /// Runs on PreviewTextInput; setting Handled to true stops the text from reaching the box.
        /// Anything but digits, commas and hyphens is dropped. The pattern is anchored at both ends
        /// and also matches an empty string.
        /// </summary>
        private void ExecuteNumberRangeTextParsing(TextCompositionEventArgs e)
        {
            Regex re = new Regex("^[0-9,-]*$");

            e.Handled = !re.IsMatch(e.Text);
        }

        /// <summary>
        /// Accepts upper-case note letters A to G, digits, "#" and the punctuation listed in the
        /// class. Lower-case letters are rejected here, although PitchRangeIsValid upper-cases its
        /// input before checking.
        /// </summary>
        private void ExecutePitchRangeTextParsing(TextCompositionEventArgs e)
        {
            Regex re = new Regex("^[A-G0-9,-/#]*$");

            e.Handled = !re.IsMatch(e.Text);
        }

        /// <summary>
        /// Single-pitch field: accepts note letters in either case, digits, "/" and "#", but no
        /// comma or hyphen, so "c#4" can be typed but a list cannot.
        /// </summary>
        private void ExecutePitchTextParsing(TextCompositionEventArgs e)
        {
            Regex re = new Regex("^[a-gA-G0-9/#]*$");

            e.Handled = !re.IsMatch(e.Text);
        }

        /// <summary>
        /// Digits and hyphen only, so a minus sign can be typed but no decimal point.
        /// </summary>
        private void ExecuteSignNumberTextParsing(TextCompositionEventArgs e)
        {
            Regex re = new Regex("^[0-9-]*$");

            e.Handled = !re.IsMatch(e.Text);
        }

        /// <summary>
        /// Digits only.
        /// </summary>
        private void ExecuteNumberTextParsing(TextCompositionEventArgs e)
        {
            Regex re = new Regex("^[0-9]*$");

            e.Handled = !re.IsMatch(e.Text);
        }


        /// <summary>
        /// Only the Beat and Tick units filter input. For any other unit Handled is left unchanged
        /// and every character gets through. Beat allows a decimal point, e.g. "1.5"; Tick allows
        /// whole numbers only.
        /// </summary>
        private void ExecuteConditionLengthTextParsing(TextCompositionEventArgs e)
        {
            if (_noteIntervalUnit == NoteIntervalUnit.Beat)
            {
                Regex re = new Regex( "^[0-9.]*$");

                e.Handled = !re.IsMatch(e.Text);
            }
            else if (_noteIntervalUnit == NoteIntervalUnit.Tick)
            {
                Regex re = new Regex("^[0-9]*$");

                e.Handled = !re.IsMatch(e.Text);
            }
        }

        /// <summary>
        /// Digits, colon, comma and hyphen, the same characters SpecifyBeatsIsValid accepts later,
        /// e.g. "1-3,2:480".
        /// </summary>
        private void ExecuteBeatPerMeasureTextParsing(TextCompositionEventArgs e)
        {
            Regex re = new Regex("^[0-9:,-]*$");

            e.Handled = !re.IsMatch(e.Text);
        }

        /// <summary>
        /// Left-click on a swatch. It first clears the previous selection so at most one swatch
        /// shows selected. It then takes the clicked Rectangle's DataContext as the new item and
        /// copies that brush's colour into MarkerColor, which raises change notification. A click
        /// on anything other than a Rectangle only clears the old selection.
        /// </summary>
        private void ExecuteMarkerColorItemMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (_applyMarkerColorItem != null)
                {
                    _applyMarkerColorItem.Selected = false;
                }

                var markerColorRectangle = e.OriginalSource as Rectangle;
                if (markerColorRectangle != null)
                {
                    _applyMarkerColorItem = markerColorRectangle.DataContext as MarkerColorItem;
                    _applyMarkerColorItem.Selected = true;

                    MarkerColor = _applyMarkerColorItem.MarkerColor.Color;
                }
            }
        }

        private void ExecuteMarkerColorItemMouseMove(MouseEventArgs e)
        {
        }

        private void ExecuteMarkerColorItemMouseUp(MouseButtonEventArgs e)
        {
        }


        /// <summary>
        /// Gives the beat list single selection. On a left press inside an ItemsControl, it finds
        /// the UserControl under the pointer with UiUtility.TryFindFromPoint, clears every
        /// previously selected row, and marks that row's SpecifyBeatItem selected and focused. A
        /// press that finds no row changes nothing.
        /// </summary>
        private void ExecutePreviewMouseDown(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && e.Source is ItemsControl)
            {
                ItemsControl itemsControlOwner = e.Source as ItemsControl;

                // Takes the position relative to the ItemsControl, the same element the hit search
                // starts from.
                Point p = e.GetPosition(itemsControlOwner);

                UserControl listBoxItem = UiUtility.TryFindFromPoint<UserControl>(itemsControlOwner, p);
                if (listBoxItem != null)
                {
                    foreach (SpecifyBeatItem oldItem in _selectApplyBeatItems)
                    {
                        oldItem.IsFocused = false;
                        oldItem.IsSelected = false;
                    }
                    _selectApplyBeatItems.Clear();

                    SpecifyBeatItem item = listBoxItem.DataContext as SpecifyBeatItem;

                    item.IsSelected = true;
                    item.IsFocused = true;

                    _selectApplyBeatItems.Add(item);
                }
            }
        }

        /// <summary>
        /// Appends a new row built with the arguments 1 and 0. The flags on every existing row are
        /// cleared first, so the new row ends up as the only selected and focused one.
        /// </summary>
        private void ExecuteAddApplyBeat()
        {
            foreach (SpecifyBeatItem oldItem in _spicifyBeatItems)
            {
                oldItem.IsFocused = false;
                oldItem.IsSelected = false;
            }

            SpecifyBeatItem item = new SpecifyBeatItem(1, 0);
            item.IsSelected = true;
            item.IsFocused = true;

            _spicifyBeatItems.Add(item);

            _selectApplyBeatItems.Clear();
            _selectApplyBeatItems.Add(item);
        }

        /// <summary>
        /// Acts only when exactly one row is selected. The new row is inserted at that row's index,
        /// which pushes the current row down, so the insert lands before it: with rows A, B, C and
        /// B selected, the result is A, new, B, C with the new row selected.
        /// </summary>
        private void ExecuteInsertApplyBeat()
        {
            if (_selectApplyBeatItems.Count == 1)
            {
                SpecifyBeatItem curItem = _selectApplyBeatItems[0];
                curItem.IsFocused = false;
                curItem.IsSelected = false;

                int index = _spicifyBeatItems.IndexOf(curItem);

                SpecifyBeatItem item = new SpecifyBeatItem(1, 0);
                item.IsFocused = true;
                item.IsSelected = true;

                _spicifyBeatItems.Insert(index, item);

                _selectApplyBeatItems.Clear();
                _selectApplyBeatItems.Add(item);
            }
        }

        /// <summary>
        /// Removes every selected row, then moves focus to the row that now sits where the focused
        /// one was, or to the last row if the focused row was at the end.
        /// </summary>
        private void ExecuteRemoveApplyBeat()
        {
            int focusedIndex = -1;
            List<int> indexs = new List<int>();
            foreach (SpecifyBeatItem item in _selectApplyBeatItems)
            {
                int index = _spicifyBeatItems.IndexOf(item);

                if (item.IsFocused)
                {
                    focusedIndex = index;
                }
                if (item.IsSelected)
                {
                    indexs.Add(index);
                }
            }

            if (indexs.Count > 0)
            {
                // Removes indexes from highest to lowest so each RemoveAt leaves the lower indexes
                // valid. Removing 5 then 2 from seven rows hits the intended rows; removing 2
                // first would shift the old row 5 to index 4.
                indexs.Sort();
                indexs.Reverse();
                foreach (int index in indexs)
                {
                    _spicifyBeatItems.RemoveAt(index);
                }

                _selectApplyBeatItems.Clear();
                // focusedIndex is the old index of the focused row, and after removal that slot
                // holds the row that followed it. For rows 0 to 4 with row 2 focused and removed,
                // index 2 now holds the old row 3, which becomes selected. An emptied list leaves
                // nothing selected.
                if (focusedIndex != -1)
                {
                    if (focusedIndex < _spicifyBeatItems.Count)
                    {
                        SpecifyBeatItem item = _spicifyBeatItems[focusedIndex];
                        item.IsFocused = true;
                        item.IsSelected = true;

                        _selectApplyBeatItems.Add(item);
                    }
                    else
                    {
                        if (_spicifyBeatItems.Count > 0)
                        {
                            SpecifyBeatItem item = _spicifyBeatItems[_spicifyBeatItems.Count - 1];
                            item.IsFocused = true;
                            item.IsSelected = true;

                            _selectApplyBeatItems.Add(item);
                        }
                    }
                }
            }

            indexs = null;
        }

        /// <summary>
        /// Empties both the rows and the selection. Insert, which needs exactly one selected row,
        /// does nothing until Add creates a row.
        /// </summary>
        private void ExecuteClearApplyBeat()
        {
            _selectApplyBeatItems.Clear();
            _spicifyBeatItems.Clear();
        }

        /// <summary>
        /// Character-level check only. It returns false for an empty string or for any character
        /// other than a digit, comma or hyphen, stopping at the first bad character. Shape is not
        /// checked, so "1--2,," passes here; GenerateNumbers then yields nothing for such pieces.
        /// </summary>
        private bool NumberRangeIsValid(string numberString)
        {
            bool isValid = true;

            if (numberString != string.Empty)
            {
                string tmpStr = string.Empty;
                foreach (char ch in numberString)
                {
                    tmpStr = string.Empty;
                    tmpStr += ch.ToString();

                    switch (tmpStr)
                    {
                        case "0":
                        case "1":
                        case "2":
                        case "3":
                        case "4":
                        case "5":
                        case "6":
                        case "7":
                        case "8":
                        case "9":
                        case ",":
                        case "-":
                            break;

                        default:
                            {
                                isValid = false;
                            }
                            break;
                    }

                    if (!isValid)
                    {
                        break;
                    }
                }
            }
            else
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Same character check as NumberRangeIsValid, run after upper-casing and with the note
        /// letters A to G and "#" added. Whether a piece names a real pitch is left to PitchTable
        /// during GeneratePitchNumbers.
        /// </summary>
        private bool PitchRangeIsValid(string pitchString)
        {
            bool isValid = true;

            if (pitchString != string.Empty)
            {
                string pitchStr = pitchString.ToUpper();

                string tmpStr = string.Empty;
                foreach (char ch in pitchStr)
                {
                    tmpStr = string.Empty;
                    tmpStr += ch.ToString();

                    switch (tmpStr)
                    {
                        case "C":
                        case "D":
                        case "E":
                        case "F":
                        case "G":
                        case "A":
                        case "B":
                        case "#":
                        case "0":
                        case "1":
                        case "2":
                        case "3":
                        case "4":
                        case "5":
                        case "6":
                        case "7":
                        case "8":
                        case "9":
                        case ",":
                        case "-":
                            break;

                        default:
                            {
                                isValid = false;
                            }
                            break;
                    }

                    if (!isValid)
                    {
                        break;
                    }
                }
            }
            else
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// Checks one "beat:tick" location: digits and colons only, with at most one colon. IndexOf
        /// and LastIndexOf both return -1 when there is no colon, so "3" passes as well as "3:120",
        /// while "3:1:2" fails.
        /// </summary>
        private bool SpecifyBeatIsValid(string beatString)
        {
            bool isValid = true;

            if (beatString != string.Empty)
            {
                string tmpStr = string.Empty;
                foreach (char ch in beatString)
                {
                    tmpStr = string.Empty;
                    tmpStr += ch.ToString();

                    switch (tmpStr)
                    {
                        case "0":
                        case "1":
                        case "2":
                        case "3":
                        case "4":
                        case "5":
                        case "6":
                        case "7":
                        case "8":
                        case "9":
                        case ":":
                            break;

                        default:
                            {
                                isValid = false;
                            }
                            break;
                    }

                    if (!isValid)
                    {
                        break;
                    }
                }

                int first = beatString.IndexOf(":");
                int last = beatString.LastIndexOf(":");
                if (first != last)
                {
                    isValid = false;
                }
            }
            else
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// List form of the beat check. It also allows commas and hyphens and does not limit the
        /// number of colons; per-piece parsing in GenerateSpecifyBeats decides the rest.
        /// </summary>
        private bool SpecifyBeatsIsValid(string beatString)
        {
            bool isValid = true;

            if (beatString != string.Empty)
            {
                string tmpStr = string.Empty;
                foreach (char ch in beatString)
                {
                    tmpStr = string.Empty;
                    tmpStr += ch.ToString();

                    switch (tmpStr)
                    {
                        case "0":
                        case "1":
                        case "2":
                        case "3":
                        case "4":
                        case "5":
                        case "6":
                        case "7":
                        case "8":
                        case "9":
                        case ":":
                        case ",":
                        case "-":
                            break;

                        default:
                            {
                                isValid = false;
                            }
                            break;
                    }

                    if (!isValid)
                    {
                        break;
                    }
                }
            }
            else
            {
                isValid = false;
            }

            return isValid;
        }

        /// <summary>
        /// 使用分隔符分割字符串
        /// </summary>
        /// <param name="originalString"></param>
        /// <param name="splitString"></param>
        /// <returns></returns>
        private List<string> GenerateSplitStrings(string originalString, string splitString)
        {
            List<string> strings = null;

            if (originalString != string.Empty)
            {
                strings = new List<string>();

                string source = originalString;

                if (source.Contains(splitString))
                {
                    while (source.Contains(splitString))
                    {
                        int index = source.IndexOf(splitString);

                        string str = source.Substring(0, index);

                        strings.Add(str);

                        // Drops the piece just taken plus its separator, e.g. "1,3" becomes "3"
                        // once "1" is added.
                        source = source.Remove(0, index + 1);
                    }
                }

                strings.Add(source);
            }

            return strings;
        }

        /// <summary>
        /// 根据数字字符串返回具体数组
        /// </summary>
        /// <param name="numberString"></param>
        /// <returns></returns>
        private List<int> GenerateNumbers(string numberString)
        {
            List<int> numbers = null;

            if (numberString != string.Empty)
            {
                if (numberString.Contains("-"))
                {
                    int first = numberString.IndexOf("-");
                    int last = numberString.LastIndexOf("-");
                    if (first != last)
                    {
                        return numbers;
                    }

                    // Splits at the single hyphen: "3-7" gives "3" and "7", while "-5" gives an
                    // empty left side that fails TryParse.
                    string leftStr = numberString.Substring(0, first);
                    string rightStr = numberString.Substring(first + 1);

                    int left = -1;
                    int right = -1;

                    bool convertResult = Int32.TryParse(leftStr, out left);
                    if (convertResult)
                    {
                        convertResult = Int32.TryParse(rightStr, out right);
                    }

                    if (convertResult)
                    {
                        // Min and Max make the range independent of the order in which its ends
                        // are typed.
                        int min = Math.Min(left, right);
                        int max = Math.Max(left, right);

                        numbers = new List<int>();
                        for (int number = min; number <= max; number++)
                        {
                            numbers.Add(number);
                        }
                    }
                }
                else
                {
                    int number = -1;
                    if (Int32.TryParse(numberString, out number))
                    {
                        numbers = new List<int>();

                        numbers.Add(number);
                    }
                }
            }

            return numbers;
        }

        /// <summary>
        /// 根据pitch字符串返回具体数组
        /// </summary>
        /// <param name="pitchNumberString"></param>
        /// <returns></returns>
        private List<int> GeneratePitchNumbers(string pitchNumberString)
        {
            List<int> pitchNumbers = null;

            if (pitchNumberString != string.Empty)
            {
                if (pitchNumberString.Contains("-"))
                {
                    int first = pitchNumberString.IndexOf("-");
                    int last = pitchNumberString.LastIndexOf("-");
                    if (first != last)
                    {
                        return pitchNumbers;
                    }

                    string leftStr = pitchNumberString.Substring(0, first);
                    leftStr = leftStr.ToUpper();
                    string rightStr = pitchNumberString.Substring(first + 1);
                    rightStr = rightStr.ToUpper();

                    try
                    {
                        int leftNumber = PitchTable.GetPitchNumberByStringFromExtendPitchTable(leftStr);
                        int rightNumber = PitchTable.GetPitchNumberByStringFromExtendPitchTable(rightStr);

                        int min = Math.Min(leftNumber, rightNumber);
                        int max = Math.Max(leftNumber, rightNumber);

                        pitchNumbers = new List<int>();
                        for (int i = min; i <= max; i++)
                        {
                            pitchNumbers.Add(i);
                        }
                    }
                    catch (Exception exception)
                    {
                        string exceptionMessage = exception.Message;
                    }
                }
                else
                {
                    string str = pitchNumberString.ToUpper();

                    try
                    {
                        int number = PitchTable.GetPitchNumberByStringFromExtendPitchTable(str);
                        pitchNumbers = new List<int>();
                        pitchNumbers.Add(number);
                    }
                    catch (Exception exception)
                    {
                        string exceptionMessage = exception.Message;
                    }
                }
            }

            return pitchNumbers;
        }

        /// <summary>
        /// Rebuilds _trackRangeNumbers from _trackRangeStr. It strips spaces, checks characters,
        /// splits on commas, expands each piece with GenerateNumbers and appends numbers not yet
        /// present, keeping first-seen order: "5, 1-3, 2" becomes 5, 1, 2, 3. The return value is
        /// only the character check's result, and pieces that do not parse add nothing. The list is
        /// cleared even when the check fails, leaving it empty.
        /// </summary>
        private bool GenerateTrackRangeNumbers()
        {
            bool isValid = true;

            _trackRangeNumbers.Clear();

            _trackRangeStr = _trackRangeStr.Replace(" ", "");
            isValid = NumberRangeIsValid(_trackRangeStr);
            if (isValid)
            {
                List<string> splitStrings = GenerateSplitStrings(_trackRangeStr, ",");
                if (splitStrings != null)
                {
                    foreach (string str in splitStrings)
                    {
                        List<int> numbers = GenerateNumbers(str);
                        if (numbers != null)
                        {
                            foreach (int number in numbers)
                            {
                                // Skips duplicates from overlapping pieces while keeping the order
                                // in which numbers first appear.
                                if (!_trackRangeNumbers.Contains(number))
                                {
                                    _trackRangeNumbers.Add(number);
                                }
                            }
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// Same steps as GenerateTrackRangeNumbers, applied to the measure text and
        /// _measureRangeNumbers.
        /// </summary>
        private bool GenerateMeasureRangeNumbers()
        {
            bool isValid = true;

            _measureRangeNumbers.Clear();

            _measureRangeStr = _measureRangeStr.Replace(" ", "");
            isValid = NumberRangeIsValid(_measureRangeStr);
            if (isValid)
            {
                List<string> splitStrings = GenerateSplitStrings(_measureRangeStr, ",");
                if (splitStrings != null)
                {
                    foreach (string str in splitStrings)
                    {
                        List<int> numbers = GenerateNumbers(str);
                        if (numbers != null)
                        {
                            foreach (int number in numbers)
                            {
                                if (!_measureRangeNumbers.Contains(number))
                                {
                                    _measureRangeNumbers.Add(number);
                                }
                            }
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// Same steps applied to the pitch text, but pieces go through GeneratePitchNumbers, so a
        /// piece such as "C4-D4" expands to every pitch number between the two lookups.
        /// </summary>
        private bool GeneratePitchRangeNumbers()
        {
            bool isValid = true;

            _pitchRangeNumbers.Clear();

            _pitchRangeStr = _pitchRangeStr.Replace(" ", "");
            isValid = PitchRangeIsValid(_pitchRangeStr);
            if (isValid)
            {
                List<string> splitStrings = GenerateSplitStrings(_pitchRangeStr, ",");
                if (splitStrings != null)
                {
                    foreach (string str in splitStrings)
                    {
                        List<int> numbers = GeneratePitchNumbers(str);
                        if (numbers != null)
                        {
                            foreach (int number in numbers)
                            {
                                if (!_pitchRangeNumbers.Contains(number))
                                {
                                    _pitchRangeNumbers.Add(number);
                                }
                            }
                        }
                        else if (str != string.Empty)
                        {
                            isValid = false;
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// Same parsing as the track range, applied to the serial-note text. Empty text fails the
        /// character check and leaves _serialNoteNumbers empty.
        /// </summary>
        private bool GenerateSerialNote()
        {
            bool isValid = true;

            _serialNoteNumbers.Clear();

            _serialNoteStr = _serialNoteStr.Replace(" ", "");
            isValid = NumberRangeIsValid(_serialNoteStr);
            if (isValid)
            {
                List<string> splitStrings = GenerateSplitStrings(_serialNoteStr, ",");
                if (splitStrings != null)
                {
                    foreach (string str in splitStrings)
                    {
                        List<int> numbers = GenerateNumbers(str);
                        if (numbers != null)
                        {
                            foreach (int number in numbers)
                            {
                                if (!_serialNoteNumbers.Contains(number))
                                {
                                    _serialNoteNumbers.Add(number);
                                }
                            }
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// 根据mbt字符串返回MBT变量
        /// </summary>
        /// <param name="mbtStr"></param>
        /// <returns></returns>
        private MBT GenerateBeatPerMeasure(string mbtStr)
        {
            MBT measureBeatTick = null;

            if (mbtStr != string.Empty)
            {
                if (mbtStr.Contains(":"))
                {
                    int first = mbtStr.IndexOf(":");
                    int last = mbtStr.LastIndexOf(":");
                    if (first == last)
                    {
                        string beat = mbtStr.Substring(0, first);
                        string tick = mbtStr.Substring(first + 1);

                        try
                        {
                            measureBeatTick = new MBT();
                            // Only beat and tick come from the text; the measure is fixed.
                            measureBeatTick.Measure = 1;
                            measureBeatTick.Beat = Convert.ToInt32(beat);
                            measureBeatTick.Tick = Convert.ToInt64(tick);
                        }
                        catch (Exception exception)
                        {
                            string exceptionMessage = exception.Message;
                        }
                    }
                }
                else
                {
                    try
                    {
                        measureBeatTick = new MBT();
                        measureBeatTick.Measure = 1;
                        measureBeatTick.Beat = Convert.ToInt32(mbtStr);
                        measureBeatTick.Tick = 0;
                    }
                    catch (Exception exception)
                    {
                        string exceptionMessage = exception.Message;
                    }
                }
            }

            return measureBeatTick;
        }

        /// <summary>
        /// Rebuilds _specifyBeats from the comma list in _specifyBeatStr, reading each piece in one
        /// of three ways. A piece with a colon is a beat and tick, e.g. "2:480" gives beat 2, tick
        /// 480. A piece with a hyphen is a beat range with tick 0, e.g. "1-3" gives beats 1, 2 and
        /// 3. Anything else must parse as a single beat.
        /// </summary>
        private bool GenerateSpecifyBeats()
        {
            bool isValid = true;

            _specifyBeats.Clear();

            _specifyBeatStr = _specifyBeatStr.Replace(" ", "");

            isValid = SpecifyBeatsIsValid(_specifyBeatStr);
            if (isValid)
            {
                List<string> splitStrings = GenerateSplitStrings(_specifyBeatStr, ",");

                if (splitStrings != null)
                {
                    foreach (string str in splitStrings)
                    {
                        if (str.Contains(":"))
                        {
                            MBT mbt = GenerateBeatPerMeasure(str);
                            if (mbt != null)
                            {
                                _specifyBeats.Add(mbt);
                            }
                        }
                        else if (str.Contains("-"))
                        {
                            List<int> numbers = GenerateNumbers(str);

                            if (numbers != null)
                            {
                                foreach (int beat in numbers)
                                {
                                    MBT mbt = new MBT(1, beat, 0);
                                    _specifyBeats.Add(mbt);
                                }
                            }
                        }
                        else
                        {
                            int beat = -1;
                            // A piece that is not a plain integer, including the empty piece in
                            // "1,,2", sets the result to false and stops the loop; entries added
                            // before it stay in the list.
                            isValid = Int32.TryParse(str, out beat);
                            if (!isValid)
                            {
                                break;
                            }

                            MBT mbt = new MBT(1, beat, 0);
                            _specifyBeats.Add(mbt);
                        }
                    }
                }
            }

            return isValid;
        }

        /// <summary>
        /// Walks the beat rows and strips spaces from each Location. For a location that passes
        /// SpecifyBeatIsValid, it writes the parsed Beat and Tick back onto the row. Returns the
        /// locations that failed the check, so an empty list means every row passed. A location
        /// without a colon passes the check but splits into one piece, so its Beat and Tick are
        /// left unchanged.
        /// </summary>
        private List<string> GenerateSpecifyBeat()
        {
            List<string> isValidBeat = new List<string>();

            foreach (SpecifyBeatItem item in _spicifyBeatItems)
            {
                item.Location = item.Location.Replace(" ", "");

                if (SpecifyBeatIsValid(item.Location))
                {
                    List<string> splitStrings = GenerateSplitStrings(item.Location, ":");
                    if (splitStrings != null && splitStrings.Count == 2)
                    {
                        string beatString = splitStrings[0];
                        string tickString = splitStrings[1];
                        int beat = 1;
                        // Writes Tick only after the beat has parsed. "3:" gives beat 3 and leaves
                        // Tick unchanged, because an empty tick string does not parse.
                        if (Int32.TryParse(beatString, out beat))
                        {
                            item.Beat = beat;

                            long tick = 0;
                            if (Int64.TryParse(tickString, out tick))
                            {
                                item.Tick = tick;
                            }
                        }
                    }
                }
                else
                {
                    isValidBeat.Add(item.Location);
                }
            }

            return isValidBeat;
        }

        /// <summary>
        /// Turns every field into the outputs the caller reads, in a fixed order: range enable
        /// check, track, measure and pitch ranges, marker number, compare modes, condition pitch,
        /// serial notes, then beats. The first blocking error shows a message box and returns,
        /// leaving the dialog open. Only when every step passes does it set DialogResult true and
        /// close.
        /// </summary>
        private void ExecuteOk(Window window)
        {
            // With all three range groups switched off, OK is refused outright.
            if (!_enableTrackRange && !_enableMeasureRange && !_enablePitchRange)
            {
                MessageBox.Show(MessageService.GetMessage(87), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // The Generate call is the left operand, so it always runs and refreshes
            // TrackRangeNumbers even when the range is off or not Custom. A failed parse blocks OK
            // only when the range is enabled and Custom. The measure and pitch checks below follow
            // the same pattern.
            if (!GenerateTrackRangeNumbers() && _enableTrackRange && _trackRangeType == RnageType.Custom)
            {
                MessageBox.Show(MessageService.GetMessage(86), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (!GenerateMeasureRangeNumbers() && _enableMeasureRange && _measureRangeType == RnageType.Custom)
            {
                MessageBox.Show(MessageService.GetMessage(91), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            if (!GeneratePitchRangeNumbers() && _enablePitchRange && _pitchRangeType == RnageType.Custom)
            {
                MessageBox.Show(MessageService.GetMessage(89), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Drops the one-letter prefix of the chosen item, so "M12" gives 12 and "E0" gives 0.
            _markerNumber = Convert.ToInt32(_markerItem.Remove(0, 1));

            // The item's position in the combo list picks the compare mode: 0 is ">=", 1 is "=", 2
            // is "<=". An item not in the list gives -1 and falls back to IsMoreThanOrEqualTo.
            switch (_pitchConditionItems.IndexOf(_pitchConditionItem))
            {
                case 0:
                    {
                        PitchCompare = MathematicalCompare.IsMoreThanOrEqualTo;
                    }
                    break;

                case 1:
                    {
                        PitchCompare = MathematicalCompare.IsEqualTo;
                    }
                    break;

                case 2:
                    {
                        PitchCompare = MathematicalCompare.IsLessThanOrEqualTo;
                    }
                    break;

                default:
                    {
                        PitchCompare = MathematicalCompare.IsMoreThanOrEqualTo;
                    }
                    break;
            }

            // PitchTable can throw for text it cannot read. The error blocks OK only when the
            // pitch condition is enabled and set to Pitch; otherwise PitchConditionNumber keeps
            // its earlier value and OK continues.
            try
            {
                PitchConditionNumber = PitchTable.GetPitchNumberByStringFromExtendPitchTable(_pitchConditionStr);
            }
            catch (Exception exception)
            {
                if (_enablePitchCondition && _pitchCondition == EnumPitchCondition.Pitch)
                {
                    string exceptionMessage = exception.Message;

                    MessageBox.Show(MessageService.GetMessage(88), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
            }

            // Same position mapping, applied to the pitch interval compare.
            switch (_pitchIntervalConditionItems.IndexOf(_pitchIntervalConditionItem))
            {
                case 0:
                    {
                        PitchIntervalCompare = MathematicalCompare.IsMoreThanOrEqualTo;
                    }
                    break;

                case 1:
                    {
                        PitchIntervalCompare = MathematicalCompare.IsEqualTo;
                    }
                    break;

                case 2:
                    {
                        PitchIntervalCompare = MathematicalCompare.IsLessThanOrEqualTo;
                    }
                    break;

                default:
                    {
                        PitchIntervalCompare = MathematicalCompare.IsMoreThanOrEqualTo;
                    }
                    break;
            }

            // Same position mapping, applied to the note length compare.
            switch (_noteConditionItems.IndexOf(_noteConditionItem))
            {
                case 0:
                    {
                        NoteCompare = MathematicalCompare.IsMoreThanOrEqualTo;
                    }
                    break;

                case 1:
                    {
                        NoteCompare = MathematicalCompare.IsEqualTo;
                    }
                    break;

                case 2:
                    {
                        NoteCompare = MathematicalCompare.IsLessThanOrEqualTo;
                    }
                    break;

                default:
                    {
                        NoteCompare = MathematicalCompare.IsMoreThanOrEqualTo;
                    }
                    break;
            }

            // Same position mapping, applied to the note interval compare.
            switch (_noteIntervalConditionItems.IndexOf(_noteIntervalConditionItem))
            {
                case 0:
                    {
                        NoteIntervalCompare = MathematicalCompare.IsMoreThanOrEqualTo;
                    }
                    break;

                case 1:
                    {
                        NoteIntervalCompare = MathematicalCompare.IsEqualTo;
                    }
                    break;

                case 2:
                    {
                        NoteIntervalCompare = MathematicalCompare.IsLessThanOrEqualTo;
                    }
                    break;

                default:
                    {
                        NoteIntervalCompare = MathematicalCompare.IsMoreThanOrEqualTo;
                    }
                    break;
            }

            // The nested ifs empty the beat list when its text is blank or only whitespace and the
            // Serial measure condition is in use.
            if (string.IsNullOrWhiteSpace(_specifyBeatStr))
                if (_enableMeasureCondition && _measureCondition == MeasureCondition.Serial)
                {
                    _specifyBeats.Clear();
                }

            // GenerateSerialNote always runs; its failure blocks OK only when the measure
            // condition is enabled and set to Serial.
            if (!GenerateSerialNote() && _enableMeasureCondition && _measureCondition == MeasureCondition.Serial)
            {
                MessageBox.Show(MessageService.GetMessage(90), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Mirror of the check above: empties the serial-note list when its text is blank and
            // the Beat condition is in use.
            if (string.IsNullOrWhiteSpace(_serialNoteStr))
                if (_enableMeasureCondition && _measureCondition == MeasureCondition.Beat)
                {
                    _serialNoteNumbers.Clear();
                }

            // GenerateSpecifyBeats always runs; its failure blocks OK only when the measure
            // condition is enabled and set to Beat.
            if (!GenerateSpecifyBeats() && _enableMeasureCondition && _measureCondition == MeasureCondition.Beat)
            {
                MessageBox.Show(MessageService.GetMessage(92), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // DialogResult true is how the caller learns the settings were accepted. With a null
            // window the outputs are still computed.
            if (window != null)
            {
                window.DialogResult = true;

                window.Close();
            }
        }

        /// <summary>
        /// Leaves every output as it was and reports false to the caller through DialogResult.
        /// </summary>
        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;

                window.Close();
            }
        }

        #endregion ========== Method ==========

        #region ========== Property ==========

        /// <summary>
        /// The notifying properties below share one pattern: return early when the value is
        /// unchanged, store it, then call RaisePropertyChanged with the property's own name, so
        /// bindings refresh only on real changes.
        /// </summary>
        public bool EnableTrackRange
        {
            get
            {
                return _enableTrackRange;
            }

            set
            {
                if (_enableTrackRange == value)
                {
                    return;
                }

                _enableTrackRange = value;
                RaisePropertyChanged("EnableTrackRange");
            }
        }

        public RnageType TrackRangeType
        {
            get
            {
                return _trackRangeType;
            }

            set
            {
                if (_trackRangeType == value)
                {
                    return;
                }

                _trackRangeType = value;
                RaisePropertyChanged("TrackRangeType");
            }
        }

        public string TrackRangeStr
        {
            get
            {
                return _trackRangeStr;
            }

            set
            {
                if (_trackRangeStr == value)
                {
                    return;
                }

                _trackRangeStr = value;
                RaisePropertyChanged("TrackRangeStr");
            }
        }

        public bool EnableMeasureRange
        {
            get
            {
                return _enableMeasureRange;
            }

            set
            {
                if (_enableMeasureRange == value)
                {
                    return;
                }

                _enableMeasureRange = value;
                RaisePropertyChanged("EnableMeasureRange");
            }
        }

        public RnageType MeasureRangeType
        {
            get
            {
                return _measureRangeType;
            }

            set
            {
                if (_measureRangeType == value)
                {
                    return;
                }

                _measureRangeType = value;
                RaisePropertyChanged("MeasureRangeType");
            }
        }

        public string MeasureRangeStr
        {
            get
            {
                return _measureRangeStr;
            }

            set
            {
                if (_measureRangeStr == value)
                {
                    return;
                }

                _measureRangeStr = value;
                RaisePropertyChanged("MeasureRangeStr");
            }
        }

        public bool EnablePitchRange
        {
            get
            {
                return _enablePitchRange;
            }

            set
            {
                if (_enablePitchRange == value)
                {
                    return;
                }

                _enablePitchRange = value;
                RaisePropertyChanged("EnablePitchRange");
            }
        }

        public RnageType PitchRangeType
        {
            get
            {
                return _pitchRangeType;
            }

            set
            {
                if (_pitchRangeType == value)
                {
                    return;
                }

                _pitchRangeType = value;
                RaisePropertyChanged("PitchRangeType");
            }
        }

        public string PitchRangeStr
        {
            get
            {
                return _pitchRangeStr;
            }

            set
            {
                if (_pitchRangeStr == value)
                {
                    return;
                }

                _pitchRangeStr = value;
                RaisePropertyChanged("PitchRangeStr");
            }
        }

        public ObservableCollection<MarkerColorItem> MarkerColorItems
        {
            get
            {
                return _markerColorItems;
            }

            set
            {
                if (_markerColorItems == value)
                {
                    return;
                }

                _markerColorItems = value;
                RaisePropertyChanged("MarkerColorItems");
            }
        }

        public Color MarkerColor
        {
            get
            {
                return _markerColor;
            }

            set
            {
                if (_markerColor == value)
                {
                    return;
                }

                _markerColor = value;
                RaisePropertyChanged("MarkerColor");
            }
        }

        public bool EnableColorRandom
        {
            get
            {
                return _enableColorRandom;
            }

            set
            {
                if (_enableColorRandom == value)
                {
                    return;
                }

                _enableColorRandom = value;
                RaisePropertyChanged("EnableColorRandom");
            }
        }

        /// <summary>
        /// Unlike the other setters, this one neither compares values nor raises a notification for
        /// itself. Every set rebuilds the marker items and resets the chosen item to the first one.
        /// </summary>
        public IcSeries IcSeries
        {
            get
            {
                return _icSeries;
            }

            set
            {
                _icSeries = value;
                RefreshMarkerItems();
            }
        }

        public ObservableCollection<string> MarkerItems
        {
            get
            {
                return _markerItems;
            }

            set
            {
                if (_markerItems == value)
                {
                    return;
                }

                _markerItems = value;
                RaisePropertyChanged("MarkerItems");
            }
        }

        public string MarkerItem
        {
            get
            {
                return _markerItem;
            }

            set
            {
                if (_markerItem == value)
                {
                    return;
                }

                _markerItem = value;
                RaisePropertyChanged("MarkerItem");
            }
        }

        public bool EnableMarkerNumberSwitch
        {
            get
            {
                return _enableMarkerNumberSwitch;
            }

            set
            {
                if (_enableMarkerNumberSwitch == value)
                {
                    return;
                }

                _enableMarkerNumberSwitch = value;
                RaisePropertyChanged("EnableMarkerNumberSwitch");
            }
        }

        public int MarkerNumberSwitchMaximum
        {
            get
            {
                return _markerNumberSwitchMaximum;
            }

            set
            {
                if (_markerNumberSwitchMaximum == value)
                {
                    return;
                }

                _markerNumberSwitchMaximum = value;
                RaisePropertyChanged("MarkerNumberSwitchMaximum");
            }
        }

        public bool SupportMultiMarkerType
        {
            get
            {
                return _supportMultiMarkerType;
            }

            set
            {
                if (_supportMultiMarkerType == value)
                {
                    return;
                }

                _supportMultiMarkerType = value;
                RaisePropertyChanged("SupportMultiMarkerType");
            }
        }

        /// <summary>
        /// A change rebuilds the marker items and the track list, each reset to its first choice
        /// (track 3 for instrument markers). Any Track or MarkerItem value must therefore be set
        /// after MarkerType.
        /// </summary>
        public MarkerType MarkerType
        {
            get
            {
                return _markerType;
            }

            set
            {
                if (_markerType == value)
                {
                    return;
                }

                _markerType = value;
                RaisePropertyChanged("MarkerType");

                RefreshMarkerItems();
                RefreshTrackNumbers();
            }
        }

        public ObservableCollection<int> TrackNumbers
        {
            get
            {
                return _trackNumbers;
            }

            set
            {
                if (_trackNumbers == value)
                {
                    return;
                }

                _trackNumbers = value;
                RaisePropertyChanged("TrackNumbers");
            }
        }

        /// <summary>
        /// Does not check that the value is among TrackNumbers.
        /// </summary>
        public int Track
        {
            get
            {
                return _track;
            }

            set
            {
                if (_track == value)
                {
                    return;
                }

                _track = value;
                RaisePropertyChanged("Track");
            }
        }

        public bool EnablePitchCondition
        {
            get
            {
                return _enablePitchCondition;
            }

            set
            {
                if (_enablePitchCondition == value)
                {
                    return;
                }

                _enablePitchCondition = value;
                RaisePropertyChanged("EnablePitchCondition");
            }
        }

        public EnumPitchCondition PitchCondition
        {
            get
            {
                return _pitchCondition;
            }

            set
            {
                if (_pitchCondition == value)
                {
                    return;
                }

                _pitchCondition = value;
                RaisePropertyChanged("PitchCondition");
            }
        }

        public ObservableCollection<string> PitchConditionItems
        {
            get
            {
                return _pitchConditionItems;
            }

            set
            {
                if (_pitchConditionItems == value)
                {
                    return;
                }

                _pitchConditionItems = value;
                RaisePropertyChanged("PitchConditionItems");
            }
        }

        public string PitchConditionItem
        {
            get
            {
                return _pitchConditionItem;
            }

            set
            {
                if (_pitchConditionItem == value)
                {
                    return;
                }

                _pitchConditionItem = value;
                RaisePropertyChanged("PitchConditionItem");
            }
        }

        public string PitchConditionStr
        {
            get
            {
                return _pitchConditionStr;
            }

            set
            {
                if (_pitchConditionStr == value)
                {
                    return;
                }

                _pitchConditionStr = value;
                RaisePropertyChanged("PitchConditionStr");
            }
        }

        public ObservableCollection<string> PitchIntervalConditionItems
        {
            get
            {
                return _pitchIntervalConditionItems;
            }

            set
            {
                if (_pitchIntervalConditionItems == value)
                {
                    return;
                }

                _pitchIntervalConditionItems = value;
                RaisePropertyChanged("PitchIntervalConditionItems");
            }
        }

        public string PitchIntervalConditionItem
        {
            get
            {
                return _pitchIntervalConditionItem;
            }

            set
            {
                if (_pitchIntervalConditionItem == value)
                {
                    return;
                }

                _pitchIntervalConditionItem = value;
                RaisePropertyChanged("PitchIntervalConditionItem");
            }
        }

        public int PitchInterval
        {
            get
            {
                return _pitchInterval;
            }

            set
            {
                if (_pitchInterval == value)
                {
                    return;
                }

                _pitchInterval = value;
                RaisePropertyChanged("PitchInterval");
            }
        }

        public bool EnableLengthCondition
        {
            get
            {
                return _enableLengthCondition;
            }

            set
            {
                if (_enableLengthCondition == value)
                {
                    return;
                }

                _enableLengthCondition = value;
                RaisePropertyChanged("EnableLengthCondition");
            }
        }

        public NoteIntervalUnit NoteIntervalUnit
        {
            get
            {
                return _noteIntervalUnit;
            }

            set
            {
                if (_noteIntervalUnit == value)
                {
                    return;
                }

                _noteIntervalUnit = value;
                RaisePropertyChanged("NoteIntervalUnit");
            }
        }

        public NoteCondition NoteCondition
        {
            get
            {
                return _noteCondition;
            }

            set
            {
                if (_noteCondition == value)
                {
                    return;
                }

                _noteCondition = value;
                RaisePropertyChanged("NoteCondition");
            }
        }

        public ObservableCollection<string> NoteConditionItems
        {
            get
            {
                return _noteConditionItems;
            }

            set
            {
                if (_noteConditionItems == value)
                {
                    return;
                }

                _noteConditionItems = value;
                RaisePropertyChanged("NoteConditionItems");
            }
        }

        public string NoteConditionItem
        {
            get
            {
                return _noteConditionItem;
            }

            set
            {
                if (_noteConditionItem == value)
                {
                    return;
                }

                _noteConditionItem = value;
                RaisePropertyChanged("NoteConditionItem");
            }
        }

        public double NoteDuration
        {
            get
            {
                return _noteDuration;
            }

            set
            {
                if (_noteDuration == value)
                {
                    return;
                }

                _noteDuration = value;
                RaisePropertyChanged("NoteDuration");
            }
        }

        public ObservableCollection<string> NoteIntervalConditionItems
        {
            get
            {
                return _noteIntervalConditionItems;
            }

            set
            {
                if (_noteIntervalConditionItems == value)
                {
                    return;
                }

                _noteIntervalConditionItems = value;
                RaisePropertyChanged("NoteIntervalConditionItems");
            }
        }

        public string NoteIntervalConditionItem
        {
            get
            {
                return _noteIntervalConditionItem;
            }

            set
            {
                if (_noteIntervalConditionItem == value)
                {
                    return;
                }

                _noteIntervalConditionItem = value;
                RaisePropertyChanged("NoteIntervalConditionItem");
            }
        }

        public int NoteInterval
        {
            get
            {
                return _noteInterval;
            }

            set
            {
                if (_noteInterval == value)
                {
                    return;
                }

                _noteInterval = value;
                RaisePropertyChanged("NoteInterval");
            }
        }

        public bool EnableMeasureCondition
        {
            get
            {
                return _enableMeasureCondition;
            }

            set
            {
                if (_enableMeasureCondition == value)
                {
                    return;
                }

                _enableMeasureCondition = value;
                RaisePropertyChanged("EnableMeasureCondition");
            }
        }

        public MeasureCondition MeasureCondition
        {
            get
            {
                return _measureCondition;
            }

            set
            {
                if (_measureCondition == value)
                {
                    return;
                }

                _measureCondition = value;
                RaisePropertyChanged("MeasureCondition");
            }
        }

        public string SerialNoteStr
        {
            get
            {
                return _serialNoteStr;
            }

            set
            {
                if (_serialNoteStr == value)
                {
                    return;
                }

                _serialNoteStr = value;
                RaisePropertyChanged("SerialNoteStr");
            }
        }

        public string SpecifyBeatStr
        {
            get
            {
                return _specifyBeatStr;
            }

            set
            {
                if (_specifyBeatStr == value)
                {
                    return;
                }

                _specifyBeatStr = value;
                RaisePropertyChanged("SpecifyBeatStr");
            }
        }

        /// <summary>
        /// Hold the shape being dragged: set on left mouse down, used by the move handlers, and
        /// cleared on left mouse up. A move while nothing is held leaves the shapes untouched.
        /// </summary>
        private Ellipse _markerColorEllipse;
        private Polygon _markerColorArrow;

        private RelayCommand<MouseButtonEventArgs> _markerColorPointMouseDown;
        /// <summary>
        /// Gets the MarkerColorPointMouseDownCommand.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> MarkerColorPointMouseDownCommand
        {
            get
            {
                return _markerColorPointMouseDown
                    ?? (_markerColorPointMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteMarkerColorPointMouseDown));
            }
        }

        private RelayCommand<MouseEventArgs> _markerColorPointMouseMove;
        /// <summary>
        /// Gets the MarkerColorPointMouseMoveCommand.
        /// </summary>
        public RelayCommand<MouseEventArgs> MarkerColorPointMouseMoveCommand
        {
            get
            {
                return _markerColorPointMouseMove
                    ?? (_markerColorPointMouseMove = new RelayCommand<MouseEventArgs>(ExecuteMarkerColorPointMouseMove));
            }
        }

        private RelayCommand<MouseButtonEventArgs> _markerColorPointMouseUp;
        /// <summary>
        /// Gets the MarkerColorPointMouseUpCommand.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> MarkerColorPointMouseUpCommand
        {
            get
            {
                return _markerColorPointMouseUp
                    ?? (_markerColorPointMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteMarkerColorPointMouseUp));
            }
        }

        private RelayCommand<MouseButtonEventArgs> _markerColorArrowMouseDown;
        /// <summary>
        /// Gets the MarkerColorArrowMouseDownCommand.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> MarkerColorArrowMouseDownCommand
        {
            get
            {
                return _markerColorArrowMouseDown
                    ?? (_markerColorArrowMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteMarkerColorArrowMouseDown));
            }
        }

        private RelayCommand<MouseEventArgs> _markerColorArrowMouseMove;
        /// <summary>
        /// Gets the MarkerColorArrowMouseMoveCommand.
        /// </summary>
        public RelayCommand<MouseEventArgs> MarkerColorArrowMouseMoveCommand
        {
            get
            {
                return _markerColorArrowMouseMove
                    ?? (_markerColorArrowMouseMove = new RelayCommand<MouseEventArgs>(ExecuteMarkerColorArrowMouseMove));
            }
        }

        private RelayCommand<MouseButtonEventArgs> _markerColorArrowMouseUp;
        /// <summary>
        /// Gets the MarkerColorArrowMouseUpCommand.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> MarkerColorArrowMouseUpCommand
        {
            get
            {
                return _markerColorArrowMouseUp
                    ?? (_markerColorArrowMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteMarkerColorArrowMouseUp));
            }
        }

        private ObservableCollection<Rectangle> _markerColorRectangles = new ObservableCollection<Rectangle>();
        public ObservableCollection<Rectangle> MarkerColorRectangles
        {
            get
            {
                return _markerColorRectangles;
            }
            set
            {
                if (_markerColorRectangles == value)
                {
                    return;
                }

                _markerColorRectangles = value;
                RaisePropertyChanged("MarkerColorRectangles");
            }
        }

        /// <summary>
        /// Colour stops read by GetMarkerColor. They must be in rising Offset order, because each
        /// stop is compared only with the one after it.
        /// </summary>
        private GradientStopCollection _markerColorGradientStops = new GradientStopCollection();

        /// <summary>
        /// The hue bar's brush shows these stops.
        /// </summary>
        public GradientStopCollection MarkerColorGradientStops
        {
            get
            {
                return _markerColorGradientStops;
            }
        }

        /// <summary>
        /// Starts at 5, the same value as the lower clamp minY in ExecuteMarkerColorArrowMouseMove.
        /// </summary>
        private double _markerColorArrowPosY = 5;

        public double MarkerColorArrowPosY
        {
            get
            {
                return _markerColorArrowPosY;
            }
            set
            {
                if (_markerColorArrowPosY == value)
                {
                    return;
                }

                _markerColorArrowPosY = value;
                RaisePropertyChanged("MarkerColorArrowPosY");
            }
        }

        /// <summary>
        /// Exposes the beat rows that the add, insert, remove and clear commands edit and that
        /// GenerateSpecifyBeat reads.
        /// </summary>
        public ObservableCollection<SpecifyBeatItem> ApplyBeatItems
        {
            get
            {
                return _spicifyBeatItems;
            }

            set
            {
                if (_spicifyBeatItems == value)
                {
                    return;
                }

                _spicifyBeatItems = value;
                RaisePropertyChanged("ApplyBeatItems");
            }
        }

        #endregion ========== Property ==========

        #region ========== Method ==========

        /// <summary>
        /// Starts an ellipse drag. It remembers the Ellipse that was hit and captures the mouse on
        /// the UserControl that raised the event, so move and up events keep arriving even when the
        /// pointer leaves its bounds.
        /// </summary>
        private void ExecuteMarkerColorPointMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                UserControl owner = e.Source as UserControl;

                _markerColorEllipse = e.OriginalSource as Ellipse;

                owner.CaptureMouse();
            }
        }

        /// <summary>
        /// Centres the held ellipse on the pointer: for an ellipse 10 wide with the pointer at X
        /// 40, Canvas.Left becomes 35. The same is done vertically with the height.
        /// </summary>
        private void ExecuteMarkerColorPointMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                UserControl owner = e.Source as UserControl;

                Point p = e.GetPosition(owner);

                if (_markerColorEllipse != null)
                {
                    double left = p.X - _markerColorEllipse.Width / 2;
                    double top = p.Y - _markerColorEllipse.Height / 2;

                    Canvas.SetLeft(_markerColorEllipse, left);
                    Canvas.SetTop(_markerColorEllipse, top);
                }
            }
        }

        /// <summary>
        /// Releases the capture taken on mouse down and drops the ellipse, so later moves do
        /// nothing.
        /// </summary>
        private void ExecuteMarkerColorPointMouseUp(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                UserControl owner = e.Source as UserControl;
                owner.ReleaseMouseCapture();

                _markerColorEllipse = null;
            }
        }

        /// <summary>
        /// Starts an arrow drag in the same way as the ellipse drag: it remembers the Polygon and
        /// captures the mouse on the owning UserControl.
        /// </summary>
        private void ExecuteMarkerColorArrowMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                UserControl owner = e.Source as UserControl;

                _markerColorArrow = e.OriginalSource as Polygon;

                owner.CaptureMouse();
            }
        }

        /// <summary>
        /// Blends linearly between the two neighbouring stops that bracket the offset, channel by
        /// channel including alpha. With red (255,0,0) at 0 and blue (0,0,255) at 1, offset 0.25
        /// gives R = 0.25 * (0 - 255) / 1 + 255 = 191.25, cast to 191, and B = 63.75, cast to 63.
        /// With fewer than two stops, or no pair bracketing the offset, it returns Red.
        /// </summary>
        private Color GetMarkerColor(double offset)
        {
            Color color = Colors.Red;

            foreach (GradientStop stop in _markerColorGradientStops)
            {
                // IndexOf finds the current stop's position so the next stop can be read.
                int index = _markerColorGradientStops.IndexOf(stop);
                if (index + 1 < _markerColorGradientStops.Count)
                {
                    GradientStop nextStop = _markerColorGradientStops[index + 1];
                    if (stop.Offset <= offset && offset <= nextStop.Offset)
                    {
                        double distance = offset - stop.Offset;
                        double span = nextStop.Offset - stop.Offset;

                        color = new Color();
                        // The byte channels are promoted to int before subtracting, so a falling
                        // channel gives a negative step. The result is never below the lower
                        // stop's value, and the byte cast truncates the fraction.
                        color.A = (byte)(distance * (nextStop.Color.A - stop.Color.A) / span + stop.Color.A);
                        color.R = (byte)(distance * (nextStop.Color.R - stop.Color.R) / span + stop.Color.R);
                        color.G = (byte)(distance * (nextStop.Color.G - stop.Color.G) / span + stop.Color.G);
                        color.B = (byte)(distance * (nextStop.Color.B - stop.Color.B) / span + stop.Color.B);
                        break;
                    }
                }
            }

            return color;
        }

        /// <summary>
        /// Drags the arrow vertically only. Y is clamped to 5..120 and turned into a 0..1 offset as
        /// (posY - 5) / 115, so a pointer at 62.5 gives 0.5 and anything below 120 on screen past
        /// the limit gives 1. The colour at that offset becomes MarkerColor, so the binding updates
        /// while dragging.
        /// </summary>
        private void ExecuteMarkerColorArrowMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                UserControl owner = e.Source as UserControl;

                Point p = e.GetPosition(owner);

                double minY = 5;
                double maxY = 120;

                double posY = p.Y;
                if (posY < minY)
                {
                    posY = minY;
                }
                else if (posY > maxY)
                {
                    posY = maxY;
                }

                if (_markerColorArrow != null)
                {
                    Canvas.SetTop(_markerColorArrow, posY);

                    double offset = (posY - minY) / (maxY - minY);
                    MarkerColor = GetMarkerColor(offset);
                }
            }
        }

        /// <summary>
        /// Releases the capture and drops the arrow, ending the drag.
        /// </summary>
        private void ExecuteMarkerColorArrowMouseUp(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                UserControl owner = e.Source as UserControl;
                owner.ReleaseMouseCapture();

                _markerColorArrow = null;
            }
        }

        /// <summary>
        /// Names a pitch with twelve note names per octave and an octave label one below number /
        /// 12. For example, 60 gives octave 5 and index 0, so "C4"; 61 gives "C#4"; 24 gives "C1";
        /// 0 gives "C-1". Expects a number of zero or more so that the remainder indexes the name
        /// list.
        /// </summary>
        private string PitchNumberToPitchString(int number)
        {
            string pitchString = string.Empty;

            int octave = number / 12;
            // For non-negative numbers this equals number % 12, e.g. 61 gives 1.
            int index = number - octave * 12;

            List<string> mmArr = new List<string>() {
                "C",
                "C#",
                "D",
                "D#",
                "E",
                "F",
                "F#",
                "G",
                "G#",
                "A",
                "A#",
                "B"
            };

            string subPitchString = mmArr[index];

            pitchString = subPitchString + (octave - 1).ToString();

            return pitchString;
        }

        /// <summary>
        /// 根据概述返回字符串
        /// </summary>
        /// <param name="numbers"></param>
        /// <returns></returns>
        private string ConvertNumberString(List<int> numbers)
        {
            string numberString = string.Empty;

            List<int> tmpNumbers = new List<int>();
            foreach (int item in numbers)
            {
                tmpNumbers.Add(item);
            }
            tmpNumbers.Sort();

            List<Point> PointList= new List<Point>();

            for (int i = 0; i < tmpNumbers.Count; i++)
            {
                int currentNumber = tmpNumbers[i];
                if (i - 1 >= 0)
                {
                    int previousNuber = tmpNumbers[i - 1];
                    if (currentNumber - previousNuber == 1)
                    {
                        // Replaces the last run with one whose end is one higher, extending it to
                        // cover the current value.
                        Point point = PointList[PointList.Count - 1];
                        Point updatePoint = new Point(point.X, point.Y + 1);
                        PointList.RemoveAt(PointList.Count -1);

                        PointList.Add(updatePoint);
                    }
                    else if (currentNumber - previousNuber > 1)
                    {
                        Point point = new Point(currentNumber, currentNumber);
                        PointList.Add(point);
                    }
                }
                else
                {
                    Point point = new Point(currentNumber, currentNumber);
                    PointList.Add(point);
                }
            }

            for (int i = 0; i < PointList.Count; i++)
            {
                string subNumberString = PointList[i].X.ToString();

                // A run whose start is below its end prints as "start-end"; a single value prints
                // alone.
                if (PointList[i].X < PointList[i].Y)
                {
                    subNumberString = PointList[i].X.ToString() + "-" + PointList[i].Y.ToString();
                }

                numberString += subNumberString;

                if (i != PointList.Count-1)
                {
                    numberString += ',';
                }
            }

            return numberString;
        }

        /// <summary>
        /// 根据概述返回字符串
        /// </summary>
        /// <param name="numbers"></param>
        /// <returns></returns>
        private string ConvertPitchRangeString(List<int> numbers)
        {
            string numberString = string.Empty;

            List<int> tmpNumbers = new List<int>();
            foreach (int item in numbers)
            {
                tmpNumbers.Add(item);
            }
            tmpNumbers.Sort();

            List<Point> PointList = new List<Point>();

            for (int i = 0; i < tmpNumbers.Count; i++)
            {
                int currentNumber = tmpNumbers[i];
                if (i - 1 >= 0)
                {
                    int previousNuber = tmpNumbers[i - 1];
                    if (currentNumber - previousNuber == 1)
                    {
                        Point point = PointList[PointList.Count - 1];
                        Point updatePoint = new Point(point.X, point.Y + 1);
                        PointList.RemoveAt(PointList.Count -1);

                        PointList.Add(updatePoint);
                    }
                    else if (currentNumber - previousNuber > 1)
                    {
                        Point point = new Point(currentNumber, currentNumber);
                        PointList.Add(point);
                    }
                }
                else
                {
                    Point point = new Point(currentNumber, currentNumber);
                    PointList.Add(point);
                }
            }

            for (int i = 0; i < PointList.Count; i++)
            {
                string subNumberString = PitchNumberToPitchString((int)PointList[i].X);

                if (PointList[i].X < PointList[i].Y)
                {
                    subNumberString = PitchNumberToPitchString((int)PointList[i].X) + "-" + PitchNumberToPitchString((int)PointList[i].Y);
                }

                numberString += subNumberString;

                if (i != PointList.Count-1)
                {
                    numberString += ',';
                }
            }

            return numberString;
        }
        #endregion ========== Method ==========

        #region ========== Method ==========

        /// <summary>
        /// Copies an earlier settings object into the dialog through the public properties, so
        /// every setter's notification and side effects run. previousSettings and its lists must
        /// not be null. The number lists are shared by reference with previousSettings, and the
        /// Generate methods on OK clear and refill those same objects. A range text is rebuilt only
        /// when its list is non-empty; otherwise the current text stays.
        /// </summary>
        public void InitializeSettings(AdvancedInsertMarkerSettings previousSettings)
        {
            EnableTrackRange = previousSettings.EnableTrackRange;
            TrackRangeType = previousSettings.TrackRangeType;

            TrackRangeNumbers = previousSettings.TrackRangeNumbers;
            if (previousSettings.TrackRangeNumbers.Count > 0)
            {
                TrackRangeStr = ConvertNumberString(previousSettings.TrackRangeNumbers);
            }

            EnableMeasureRange = previousSettings.EnableMeasureRange;
            MeasureRangeType = previousSettings.MeasureRangeType;

            MeasureRangeNumbers = previousSettings.MeasureRangeNumbers;
            if (previousSettings.MeasureRangeNumbers.Count > 0)
            {
                MeasureRangeStr = ConvertNumberString(previousSettings.MeasureRangeNumbers);
            }

            EnablePitchRange = previousSettings.EnablePitchRange;
            PitchRangeType = previousSettings.PitchRangeType;

            PitchRangeNumbers = previousSettings.PitchRangeNumbers;
            if (previousSettings.PitchRangeNumbers.Count > 0)
            {
                PitchRangeStr = ConvertPitchRangeString(previousSettings.PitchRangeNumbers);
            }

            // Replaces only the colour table. The swatches built from the initial table are not
            // rebuilt, and no swatch selection follows MarkerColor.
            MarkColors = previousSettings.MarkerColors;
            MarkerColor = previousSettings.MarkerColor;
            EnableColorRandom = previousSettings.EnableColorRandom;

            // MarkerType must be set before Track and before MarkerItems is searched, because its
            // setter rebuilds both lists and resets Track to the type's default. If the stored
            // type equals the current one, the setter returns early and the lists stay as they
            // are.
            MarkerType = previousSettings.MarkerType;
            Track = previousSettings.Track;

            // Finds the item whose text after the prefix letter equals the stored number, so 12
            // matches "M12". If none matches, MarkerItem keeps its current value.
            MarkerNumber = previousSettings.MarkerNumber;
            foreach (string item in this.MarkerItems)
            {
                string numberString = item.Substring(1);
                if (numberString == MarkerNumber.ToString())
                {
                    MarkerItem = item;
                    break;
                }
            }

            EnableMarkerNumberSwitch = previousSettings.EnableMarkerNumberSwitch;
            MarkerNumberSwitchMaximum = previousSettings.MarkerNumberSwitchMaximum;

            EnablePitchCondition = previousSettings.EnablePitchCondition;
            PitchCondition =  previousSettings.PitchCondition;

            PitchCompare =  previousSettings.PitchCompare;
            // Reverse of ExecuteOk's mapping: IsEqualTo selects position 1, IsLessThanOrEqualTo
            // position 2, and anything else position 0.
            if (PitchCompare == MathematicalCompare.IsEqualTo)
            {
                PitchConditionItem = PitchConditionItems[1];
            }
            else if (PitchCompare == MathematicalCompare.IsLessThanOrEqualTo)
            {
                PitchConditionItem = PitchConditionItems[2];
            }
            else
            {
                PitchConditionItem = PitchConditionItems[0];
            }

            PitchConditionNumber =  previousSettings.PitchConditionNumber;
            // Shows the stored number as a pitch name, e.g. 24 as "C1". On OK that text is looked
            // up in PitchTable again.
            PitchConditionStr = PitchNumberToPitchString(previousSettings.PitchConditionNumber);

            PitchIntervalCompare =  previousSettings.PitchIntervalCompare;
            if (PitchIntervalCompare == MathematicalCompare.IsEqualTo)
            {
                PitchIntervalConditionItem = PitchIntervalConditionItems[1];
            }
            else if (PitchIntervalCompare == MathematicalCompare.IsLessThanOrEqualTo)
            {
                PitchIntervalConditionItem = PitchIntervalConditionItems[2];
            }
            else
            {
                PitchIntervalConditionItem = PitchIntervalConditionItems[0];
            }

            PitchInterval = previousSettings.PitchInterval;

            // The settings object calls this value EnableNoteCondition; here it drives the length
            // condition switch.
            EnableLengthCondition = previousSettings.EnableNoteCondition;
            NoteIntervalUnit = previousSettings.NoteIntervalUnit;
            NoteCondition = previousSettings.NoteCondition;

            NoteCompare = previousSettings.NoteCompare;
            if (NoteCompare == MathematicalCompare.IsEqualTo)
            {
                NoteConditionItem = NoteConditionItems[1];
            }
            else if (NoteCompare == MathematicalCompare.IsLessThanOrEqualTo)
            {
                NoteConditionItem = NoteConditionItems[2];
            }
            else
            {
                NoteConditionItem = NoteConditionItems[0];
            }

            NoteDuration = previousSettings.NoteDuration;

            NoteIntervalCompare = previousSettings.NoteIntervalCompare;
            if (NoteIntervalCompare == MathematicalCompare.IsEqualTo)
            {
                NoteIntervalConditionItem = NoteIntervalConditionItems[1];
            }
            else if (NoteIntervalCompare == MathematicalCompare.IsLessThanOrEqualTo)
            {
                NoteIntervalConditionItem = NoteIntervalConditionItems[2];
            }
            else
            {
                NoteIntervalConditionItem = NoteIntervalConditionItems[0];
            }

            NoteInterval = previousSettings.NoteInterval;

            EnableMeasureCondition = previousSettings.EnableMeasureCondition;
            MeasureCondition = previousSettings.MeasureCondition;

            SerialNoteNumbers = previousSettings.SerialNoteNumbers;
            if (previousSettings.SerialNoteNumbers.Count > 0)
            {
                SerialNoteStr = ConvertNumberString(previousSettings.SerialNoteNumbers);
            }

            SpecifyBeats = previousSettings.SpecifyBeats;

            // Only the beat of each stored MBT is shown again. Ticks are dropped, so 2:480 and 2:0
            // both appear as "2", and the beats are regrouped, e.g. 1, 2, 3, 5 gives "1-3,5".
            if (previousSettings.SpecifyBeats.Count > 0)
            {
                List<int> numbers = new List<int>();
                foreach (MBT mbt in previousSettings.SpecifyBeats)
                {
                    numbers.Add(mbt.Beat);
                }
                numbers.Sort();

                SpecifyBeatStr = ConvertNumberString(numbers);
            }
        }

        #endregion ========== Method ==========
    }
}
