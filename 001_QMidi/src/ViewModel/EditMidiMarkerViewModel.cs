/*
 * Backs a dialog that edits a MIDI marker: its numbered name (M, E or I), type, track, colour and
 * position. The position can be typed either as measure/beat/tick or as
 * hour/minute/second/millisecond, and it is held twice: as int fields and as the text fields the
 * view binds to. The int property setters write the padded text, and the two Refresh time methods
 * convert one text form into the other through the assigned MidiFile's tick conversion. Changing
 * MarkerType rebuilds the marker and track choices, and changing IcSeries rebuilds the marker
 * list. The OK command validates the form being edited, syncs the other form, parses every text
 * back into the int fields and closes the window with DialogResult true.
 */
namespace Q_Midi.ViewModel
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.CommandWpf;
    using Nyquest.Audio.Midi;
    using Q_Midi.Utility;
    using Q_Midi.Service;
    using System.Windows.Shapes;

    public class EditMidiMarkerViewModel : ViewModelBase
    {
        private string _marker = string.Empty;
        private ObservableCollection<string> _markerItems;
        private int _measure = 0;
        private int _beat = 0;
        private int _tick = 0;
        private int _hour = 0;
        private int _minute = 0;
        private int _second = 0;
        private int _millisecond = 0;
        private int _frame = 0;
        /// <summary>
        /// Upper bound for music marker names M1..Mn; RefreshMarkerItems picks it from the NY5Plus
        /// limit or the general MIDI limit, both 255 here.
        /// </summary>
        private int _markerNumberMax = 255;
        private int _midiMarkerNumberMax = 255;
        private int _ny5PlusMarkerNumberMax = 255;
        private bool _suportMultiMarkerType = false;
        private IcSeries _icSeries = IcSeries.NY7;
        MidiTimeCode _midiTimeCode = MidiTimeCode.Frame_30;
        MarkerType _markerType = MarkerType.MusicMarker;
        private ObservableCollection<int> _trackItems;
        private int _track = 1;
        private string _measureText = "00";
        private string _beatText = "00";
        private string _tickText = "000";
        private string _hourText = "00";
        private string _minuteText = "00";
        private string _secondText = "00";
        private string _millisecondText = "000";
        private string _frameText = "00";
        /// <summary>
        /// Which of the two time forms the user is editing; ExecuteTimeUnitMouseDown toggles it and
        /// ExecuteOk validates only this form.
        /// </summary>
        private MidiTimeUnit _timeUnit;
        /// <summary>
        /// _regex1 accepts strings made only of the digits 1 to 9, so a typed 0 is refused; _regex2
        /// accepts any digit. Both also match the empty string.
        /// </summary>
        private Regex _regex1 = new Regex("^[1-9]*$");
        private Regex _regex2 = new Regex("^[0-9]*$");
        private NormalMidiFile _midFile;
        /// <summary>
        /// _brushes and _markerColorItems are filled in the same order in the constructor, and the
        /// MarkerColor setter relies on one index addressing the same colour in both lists.
        /// </summary>
        private ObservableCollection<MarkerColorItem> _markerColorItems = new ObservableCollection<MarkerColorItem>();
        private Color _markerColor = Colors.Red;
        private List<SolidColorBrush> _brushes;
        private MarkerColorItem _applyMarkerColorItem;
        /// <summary>
        /// Adds the hour, minute, second and millisecond texts into one millisecond total, turns
        /// that into a tick through the MIDI file, and writes measure, beat and tick through their
        /// properties, which also refresh the MBT texts. It returns without changing anything when
        /// no MIDI file is set or any of the four texts is not an integer. Example: 0, 1, 30, 500
        /// gives 60000 + 30000 + 500 = 90500 ms before the tick lookup.
        /// </summary>
        private void RefreshTimeMBT()
        {
            if (_midFile == null)
            {
                return;
            }

            double time = 0;

            int hour;
            if (int.TryParse(_hourText, out hour))
            {
                time += hour * 60 * 60 * 1000;
            }
            else
            {
                return;
            }

            int minute;
            if (int.TryParse(_minuteText, out minute))
            {
                time += minute * 60 * 1000;
            }
            else
            {
                return;
            }

            int second;
            if (int.TryParse(_secondText, out second))
            {
                time += second * 1000;
            }
            else
            {
                return;
            }

            int millisecond;
            if (int.TryParse(_millisecondText, out millisecond))
            {
                time += millisecond;
            }
            else
            {
                return;
            }

            // The time is first turned into an absolute tick, and only then split into measure,
            // beat and tick by the file.
            long tick = _midFile.CalculateTimeToTick(time);
            MidiLocation location = _midFile.TickToLocation(tick);
            this.Measure = location.Measure;
            this.Beat = location.Beat;
            this.Tick = location.Tick;
        }

        /// <summary>
        /// Reverse direction: parses the measure/beat/tick texts, converts them to a tick with
        /// MidiUtility.MbtToTick and then to milliseconds, and splits that into hours, minutes,
        /// seconds and milliseconds by repeated division and subtraction. Like its counterpart, it
        /// does nothing when there is no MIDI file or a text does not parse.
        /// </summary>
        private void RefreshTimeHMSM()
        {
            if (_midFile == null)
            {
                return;
            }

            int measure;
            if (!int.TryParse(_measureText, out measure))
            {
                return;
            }

            int beat;
            if (!int.TryParse(_beatText, out beat))
            {
                return;
            }

            int tick;
            if (!int.TryParse(_tickText, out tick))
            {
                return;
            }

            long mTick = MidiUtility.MbtToTick(_midFile, measure, beat, tick);

            double time = _midFile.CalculateTickToTime(mTick);

            // Example: 3723456.7 ms gives hour 1 (remainder 123456.7), then minute 2 (3456.7),
            // then second 3 (456.7).
            int HOUR = 3600 * 1000;
            this._hour = (int)(time / HOUR);
            time = time - (HOUR * _hour);

            int MINUTE = 60 * 1000;
            this._minute = (int)(time / MINUTE);
            time = time - (MINUTE * _minute);

            int SECOND = 1000;
            this._second = (int)(time / SECOND);
            time = time - (SECOND * _second);

            // A fractional remainder is rounded half up, so 456.7 becomes (int)457.2 = 457; a
            // whole value is kept as it is.
            if (time % 1 != 0)
            {
                time = (int)(time + 0.5);
            }
            this._millisecond = (int)time;

            // The int fields were set directly above, so the texts are written here, zero-padded
            // to two digits or to three for milliseconds, which raises the change notifications
            // for the view.
            this.HourText = _hour.ToString("D2");
            this.MinuteText = _minute.ToString("D2");
            this.SecondText = _second.ToString("D2");
            this.MillisecondText = _millisecond.ToString("D3");
        }

        /// <summary>
        /// Replaces the track choices for the current marker type. Envelope and music markers may
        /// use track 1 or 2 and default to 1; instrument markers may only use track 3. The fields
        /// are written directly and both notifications are raised at the end, so the view reads a
        /// list and a selection that already agree.
        /// </summary>
        private void RefreshTrackItems()
        {
            if (this._markerType == MarkerType.EnvelopeMarker)
            {
                this._trackItems = new ObservableCollection<int>() { 1, 2 };
                this._track = 1;
            }
            else if (this._markerType == MarkerType.InstrumentMarker)
            {
                this._trackItems = new ObservableCollection<int>() { 3 };
                this._track = 3;
            }
            else if (this._markerType == MarkerType.MusicMarker)
            {
                this._trackItems = new ObservableCollection<int>() { 1, 2 };
                this._track = 1;
            }

            this.RaisePropertyChanged("TrackItems");
            this.RaisePropertyChanged("Track");
        }

        /// <summary>
        /// Rebuilds the marker names for the current type and resets the selection: E0 to E15 for
        /// envelope, I0 to I15 for instrument, and M1 up to _markerNumberMax for music markers. The
        /// music limit is chosen from the IC series before the list is built.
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

            if (this._markerType == MarkerType.EnvelopeMarker)
            {
                this._markerItems = new ObservableCollection<string>();
                for (int i = 0; i <= 15; i++)
                {
                    string marker = "E" + i.ToString();
                    this._markerItems.Add(marker);
                }

                this.Marker = this._markerItems[0];
            }
            else if (this._markerType == MarkerType.InstrumentMarker)
            {
                this._markerItems = new ObservableCollection<string>();
                for (int i = 0; i <= 15; i++)
                {
                    string marker = "I" + i.ToString();
                    this._markerItems.Add(marker);
                }

                this.Marker = this._markerItems[0];
            }
            else if (this._markerType == MarkerType.MusicMarker)
            {
                this._markerItems = new ObservableCollection<string>();
                for (int i = 1; i <= this._markerNumberMax; i++)
                {
                    string marker = "M" + i.ToString();
                    this._markerItems.Add(marker);
                }

                this.Marker = "M1";
            }

            // MarkerItems is raised here because the collection field was replaced without going
            // through its setter.
            this.RaisePropertyChanged("MarkerItems");
            this.RaisePropertyChanged("Marker");
        }

        private RelayCommand<TextCompositionEventArgs> _number1PreviewTextInput = null;
        public RelayCommand<TextCompositionEventArgs> Number1PreviewTextInputCommand
        {
            get
            {
                return this._number1PreviewTextInput ?? (this._number1PreviewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecuteNumber1PreviewTextInput));
            }
        }

        private RelayCommand<TextCompositionEventArgs> _number2PreviewTextInput = null;
        public RelayCommand<TextCompositionEventArgs> Number2PreviewTextInputCommand
        {
            get
            {
                return this._number2PreviewTextInput ?? (this._number2PreviewTextInput = new RelayCommand<TextCompositionEventArgs>(ExecuteNumber2PreviewTextInput));
            }
        }

        /// <summary>
        /// Bound to a TextBox preview input. Setting Handled to true discards the typed text, so
        /// only characters matching _regex1 reach the box.
        /// </summary>
        private void ExecuteNumber1PreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !_regex1.IsMatch(e.Text);
        }

        /// <summary>
        /// Same filter using _regex2, which lets every digit from 0 to 9 through.
        /// </summary>
        private void ExecuteNumber2PreviewTextInput(TextCompositionEventArgs e)
        {
            e.Handled = !_regex2.IsMatch(e.Text);
        }

        /// <summary>
        /// Toggles the entry form when the unit label is clicked. Leaving HMSM computes MBT from
        /// the HMSM texts; any other current unit switches to HMSM and computes it from the MBT
        /// texts, so the newly shown fields reflect what was entered before.
        /// </summary>
        private void ExecuteTimeUnitMouseDown(MouseButtonEventArgs e)
        {
            // 반전
            if (_timeUnit == MidiTimeUnit.HMSM)
            {
                this.TimeUnit = MidiTimeUnit.MBT;
                this.RefreshTimeMBT();
            }
            else
            {
                this.TimeUnit = MidiTimeUnit.HMSM;
                this.RefreshTimeHMSM();
            }
        }

        private RelayCommand<MouseButtonEventArgs> _timeUnitMouseDown = null;
        public RelayCommand<MouseButtonEventArgs> TimeUnitMouseDownCommand
        {
            get
            {
                return _timeUnitMouseDown ?? (_timeUnitMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteTimeUnitMouseDown));
            }
        }

        private RelayCommand<MouseButtonEventArgs> _markerColorItemMouseDown = null;
        public RelayCommand<MouseButtonEventArgs> MarkerColorItemMouseDownCommand
        {
            get
            {
                return this._markerColorItemMouseDown ?? (this._markerColorItemMouseDown = new RelayCommand<MouseButtonEventArgs>(ExecuteMarkerColorItemMouseDown));
            }
        }

        /// <summary>
        /// Selects the colour swatch under a left click. The previous item is deselected first, and
        /// the new item is the DataContext of the clicked Rectangle. The colour is written to the
        /// field directly, skipping the setter's palette search, since the item is already known.
        /// </summary>
        private void ExecuteMarkerColorItemMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                if (_applyMarkerColorItem != null)
                {
                    _applyMarkerColorItem.Selected = false;
                }

                Rectangle rect = e.OriginalSource as Rectangle;
                if (rect != null)
                {
                    MarkerColorItem item = rect.DataContext as MarkerColorItem;
                    _applyMarkerColorItem = item;
                    _applyMarkerColorItem.Selected = true;
                    _markerColor = _applyMarkerColorItem.MarkerColor.Color;
                    this.RaisePropertyChanged("MarkerColor");
                }
            }
        }

        private RelayCommand<MouseEventArgs> _markerColorItemMouseMove = null;
        public RelayCommand<MouseEventArgs> MarkerColorItemMouseMoveCommand
        {
            get
            {
                return this._markerColorItemMouseMove ?? (this._markerColorItemMouseMove = new RelayCommand<MouseEventArgs>(ExecuteMarkerColorItemMouseMove));
            }
        }

        private void ExecuteMarkerColorItemMouseMove(MouseEventArgs e)
        {
        }

        private RelayCommand<MouseButtonEventArgs> _markerColorItemMouseUp = null;
        public RelayCommand<MouseButtonEventArgs> MarkerColorItemMouseUpCommand
        {
            get
            {
                return this._markerColorItemMouseUp ?? (this._markerColorItemMouseUp = new RelayCommand<MouseButtonEventArgs>(ExecuteMarkerColorItemMouseUp));
            }
        }

        private void ExecuteMarkerColorItemMouseUp(MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Returns true only when the measure, beat and tick texts all parse as integers, stopping
        /// at the first one that fails; the values themselves are not range-checked.
        /// </summary>
        private bool CheckTimeMBT()
        {
            bool result = true;

            // 마디
            int m;
            result = int.TryParse(_measureText, out m);
            if (!result) return result;

            // 박자
            int p;
            result = int.TryParse(_beatText, out p);
            if (!result) return result;

            // 틱
            int t;
            result = int.TryParse(_tickText, out t);

            return result;
        }

        /// <summary>
        /// Same check applied to the hour, minute, second and millisecond texts.
        /// </summary>
        private bool CheckTimeHMSM()
        {
            bool result = true;

            // 시
            int h;
            result = int.TryParse(_hourText, out h);
            if (!result) return result;

            // 분
            int m;
            result = int.TryParse(_minuteText, out m);
            if (!result) return result;

            // 초
            int s;
            result = int.TryParse(_secondText, out s);
            if (!result) return result;

            // 밀리초
            int t;
            result = int.TryParse(_millisecondText, out t);

            return result;
        }

        private RelayCommand<Window> _ok = null;
        public RelayCommand<Window> OkCommand
        {
            get
            {
                return this._ok ?? (this._ok = new RelayCommand<Window>(ExecuteOk));
            }
        }

        /// <summary>
        /// Validates the time form being edited, and on failure shows message 101 and keeps the
        /// dialog open. Any unit other than MBT or HMSM always fails.
        /// </summary>
        private void ExecuteOk(Window window)
        {
            bool result = true;
            if (_timeUnit == MidiTimeUnit.MBT) // 마디 박자 틱
            {
                result = CheckTimeMBT();
            }
            else if (_timeUnit == MidiTimeUnit.HMSM) // 시 분 초 1/1000초
            {
                result = CheckTimeHMSM();
            }
            else // 프레임
            {
                result = false;
            }

            if (!result)
            {
                MessageBox.Show(MessageService.GetMessage(101), "Q-MIDI", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // Regenerates the other form from the validated one, so both sets of texts describe
            // the same position when the caller reads them.
            if (_timeUnit == MidiTimeUnit.HMSM)
            {
                this.RefreshTimeMBT();
            }
            else
            {
                this.RefreshTimeHMSM();
            }

            // Copies every text back into its int field, so the Measure to Millisecond getters
            // match what is displayed.
            _measure = Convert.ToInt32(_measureText);
            _beat = Convert.ToInt32(_beatText);
            _tick = Convert.ToInt32(_tickText);
            _hour = Convert.ToInt32(_hourText);
            _minute = Convert.ToInt32(_minuteText);
            _second = Convert.ToInt32(_secondText);
            _millisecond = Convert.ToInt32(_millisecondText);

            // DialogResult true closes a modal dialog and reports acceptance to the code that
            // showed it; with a null window the dialog is left open.
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        private RelayCommand<Window> _cancel = null;
        public RelayCommand<Window> CancelCommand
        {
            get
            {
                return this._cancel ?? (this._cancel = new RelayCommand<Window>(ExecuteCancel));
            }
        }

        /// <summary>
        /// Closes with DialogResult false and leaves the edited values as they are.
        /// </summary>
        private void ExecuteCancel(Window window)
        {
            if (window != null)
            {
                window.DialogResult = false;
                window.Close();
            }
        }

        /// <summary>
        /// Starts as a music marker. It fills M1 to M255 and selects M1, builds the 24-colour
        /// palette with one item per brush in the same order, selects the first item (light gray)
        /// as the current colour, and offers tracks 1 and 2.
        /// </summary>
        public EditMidiMarkerViewModel()
        {
            this._markerItems = new ObservableCollection<string>();
            for (int i = 1; i <= this._markerNumberMax; i++)
            {
                string marker = "M" + i.ToString();
                this._markerItems.Add(marker);
            }

            _marker = _markerItems[0];

            _brushes = new List<SolidColorBrush>()
            {
                Brushes.LightGray,

                Brushes.Orange,

                Brushes.Aquamarine,

                Brushes.Blue,

                Brushes.Fuchsia,

                Brushes.Green,

                Brushes.GreenYellow,

                Brushes.HotPink,

                Brushes.LightBlue,

                Brushes.LightGreen,

                Brushes.LightPink,

                Brushes.Lime,

                Brushes.Navy,

                Brushes.Pink,

                Brushes.Purple,

                Brushes.Red,

                Brushes.RoyalBlue,

                Brushes.SeaGreen,

                Brushes.SkyBlue,

                Brushes.Tomato,

                Brushes.Violet,

                Brushes.Wheat,

                Brushes.Yellow,

                Brushes.YellowGreen
            };

            for (int i = 0; i < _brushes.Count; i++)
            {
                MarkerColorItem item = new MarkerColorItem();
                item.MarkerColor = _brushes[i];
                _markerColorItems.Add(item);
            }

            if (_markerColorItems.Count > 0)
            {
                MarkerColorItem item = _markerColorItems[0];
                item.Selected = true;
                _applyMarkerColorItem = item;
                // This replaces the Red initial value of _markerColor, so a new dialog starts with
                // light gray.
                _markerColor = item.MarkerColor.Color;
            }

            this._trackItems = new ObservableCollection<int>() { 1, 2 };
        }

        /// <summary>
        /// Setting an int position property also writes its text, padded to two digits (three for
        /// Tick). This is how RefreshTimeMBT updates the view.
        /// </summary>
        public int Measure
        {
            get { return _measure; }
            set
            {
                this._measure = value;
                this.MeasureText = this._measure.ToString("D2");
            }
        }

        public int Beat
        {
            get { return _beat; }
            set
            {
                this._beat = value;
                this.BeatText = this._beat.ToString("D2");
            }
        }

        public int Tick
        {
            get { return _tick; }
            set
            {
                this._tick = value;
                this.TickText = this._tick.ToString("D3");
            }
        }

        /// <summary>
        /// Hour and Millisecond write their text without padding, so 5 shows as "5", whereas
        /// RefreshTimeHMSM writes "05".
        /// </summary>
        public int Hour
        {
            get { return _hour; }
            set
            {
                this._hour = value;
                this.HourText = this._hour.ToString();
            }
        }

        public int Minute
        {
            get { return _minute; }
            set
            {
                this._minute = value;
                this.MinuteText = this._minute.ToString("D2");
            }
        }

        public int Second
        {
            get { return _second; }
            set
            {
                this._second = value;
                this.SecondText = this._second.ToString("D2");
            }
        }

        public int Millisecond
        {
            get { return _millisecond; }
            set
            {
                this._millisecond = value;
                this.MillisecondText = this._millisecond.ToString();
            }
        }

        public string Marker
        {
            get { return _marker; }
            set
            {
                if (this._marker == value)
                    return;

                this._marker = value;
                this.RaisePropertyChanged("Marker");
            }
        }

        public ObservableCollection<string> MarkerItems
        {
            get { return _markerItems; }
            set
            {
                if (this._markerItems == value)
                    return;

                this._markerItems = value;
                this.RaisePropertyChanged("MarkerItems");
            }
        }

        /// <summary>
        /// The text properties are what the input boxes bind to. They raise a change only when the
        /// value differs and do no parsing, so they can hold non-numeric text until a CheckTime or
        /// Refresh method parses them.
        /// </summary>
        public string MeasureText
        {
            get { return _measureText; }
            set
            {
                if (this._measureText == value)
                    return;

                this._measureText = value;
                this.RaisePropertyChanged("MeasureText");
            }
        }

        public string BeatText
        {
            get { return _beatText; }
            set
            {
                if (this._beatText == value)
                    return;

                this._beatText = value;
                this.RaisePropertyChanged("BeatText");
            }
        }

        public string TickText
        {
            get { return _tickText; }
            set
            {
                if (this._tickText == value)
                    return;

                this._tickText = value;
                this.RaisePropertyChanged("TickText");
            }
        }

        public string HourText
        {
            get { return _hourText; }
            set
            {
                if (this._hourText == value)
                    return;

                this._hourText = value;
                this.RaisePropertyChanged("HourText");
            }
        }

        public string MinuteText
        {
            get { return _minuteText; }
            set
            {
                if (this._minuteText == value)
                    return;

                this._minuteText = value;
                this.RaisePropertyChanged("MinuteText");
            }
        }

        public string SecondText
        {
            get { return _secondText; }
            set
            {
                if (this._secondText == value)
                    return;

                this._secondText = value;
                this.RaisePropertyChanged("SecondText");
            }
        }

        public string MillisecondText
        {
            get { return _millisecondText; }
            set
            {
                if (this._millisecondText == value)
                    return;

                this._millisecondText = value;
                this.RaisePropertyChanged("MillisecondText");
            }
        }

        public string FrameText
        {
            get { return _frameText; }
            set
            {
                if (this._frameText == value)
                    return;

                this._frameText = value;
                this.RaisePropertyChanged("FrameText");
            }
        }

        public MidiTimeUnit TimeUnit
        {
            get { return _timeUnit; }
            set
            {
                if (this._timeUnit == value)
                    return;

                this._timeUnit = value;
                this.RaisePropertyChanged("TimeUnit");
            }
        }

        /// <summary>
        /// Must be set before any time conversion; while it is null, both Refresh time methods
        /// return without changes.
        /// </summary>
        public NormalMidiFile MidiFile
        {
            get { return _midFile; }
            set { _midFile = value; }
        }

        public ObservableCollection<MarkerColorItem> MarkerColorItems
        {
            get { return this._markerColorItems; }
            set
            {
                if (this._markerColorItems == value)
                    return;

                this._markerColorItems = value;
                this.RaisePropertyChanged("MarkerColorItems");
            }
        }

        /// <summary>
        /// Accepts only palette colours. A match selects the item at the brush's index; any other
        /// colour falls back to the first palette entry. Example: Colors.Red matches index 15, so
        /// item 15 becomes selected and red is stored; Colors.Black matches nothing, so light gray
        /// is stored instead. Setting the current colour returns early and changes no selection.
        /// </summary>
        public Color MarkerColor
        {
            get { return _markerColor; }
            set
            {
                if (this._markerColor == value)
                {
                    return;
                }

                bool isMatched = false;
                foreach (SolidColorBrush brush in _brushes)
                {
                    if (brush.Color == value)
                    {
                        isMatched = true;
                        if (_applyMarkerColorItem != null)
                        {
                            _applyMarkerColorItem.Selected = false;
                        }

                        int idx = _brushes.IndexOf(brush);
                        MarkerColorItem item = _markerColorItems[idx];
                        item.Selected = true;
                        _applyMarkerColorItem = item;

                        break;
                    }
                }

                if (isMatched)
                {
                    this._markerColor = value;
                }
                else
                {
                    if (_applyMarkerColorItem != null)
                    {
                        _applyMarkerColorItem.Selected = false;
                    }

                    _applyMarkerColorItem = _markerColorItems[0];
                    _applyMarkerColorItem.Selected = true;
                    this._markerColor = _brushes[0].Color;
                }

                this.RaisePropertyChanged("MarkerColor");
            }
        }

        /// <summary>
        /// A new type rebuilds the marker names first and the track choices second, and each resets
        /// its selection to the first allowed value.
        /// </summary>
        public MarkerType MarkerType
        {
            get { return _markerType; }
            set
            {
                if (this._markerType == value)
                {
                    return;
                }

                _markerType = value;
                this.RaisePropertyChanged("MarkerType");

                this.RefreshMarkerItems();
                this.RefreshTrackItems();
            }
        }

        public ObservableCollection<int> TrackItems
        {
            get { return _trackItems; }
            set
            {
                if (this._trackItems == value)
                {
                    return;
                }

                this._trackItems = value;
                this.RaisePropertyChanged("TrackItems");
            }
        }

        public int Track
        {
            get { return _track; }
            set
            {
                if (this._track == value)
                {
                    return;
                }

                this._track = value;
                this.RaisePropertyChanged("Track");
            }
        }

        public bool SupportMultiMarkerType
        {
            get { return _suportMultiMarkerType; }
            set
            {
                if (this._suportMultiMarkerType == value)
                {
                    return;
                }

                _suportMultiMarkerType = value;
                this.RaisePropertyChanged("SupportMultiMarkerType");
            }
        }

        /// <summary>
        /// Has no equality check, so every assignment rebuilds the marker list and resets Marker
        /// for the current type, even when the series is unchanged. No change notification is
        /// raised for IcSeries itself.
        /// </summary>
        public IcSeries IcSeries
        {
            get { return _icSeries; }
            set
            {
                _icSeries = value;
                this.RefreshMarkerItems();
            }
        }
    }
}
