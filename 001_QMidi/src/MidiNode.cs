/*
 * Data classes for MIDI notes. MidNotePosition holds a plain measure, beat and tick location,
 * MidNoteEvent holds an event's fields as display text, and MidiNote holds a note's track, start
 * tick, length and pitch as numbers. The two ObservableObject classes share one setter pattern: an
 * unchanged value returns early, otherwise the field is stored and PropertyChanged is raised with
 * the property's name. MidNotePosition raises no notifications.
 */
namespace Q_Midi
{
    /// <summary>
    /// This class provides properties describing the note.
    /// </summary>
    public class MidNotePosition
    {
        /// <summary>
        /// This property gets or sets measure number of the note.
        /// </summary>
        public int Measure { get; set; } = 1;

        /// <summary>
        /// This property gets or sets beat number of the note.
        /// </summary>
        public int Beat { get; set; } = 1;

        /// <summary>
        /// This property gets or sets tick number, the count shift during current beat.
        /// </summary>
        public int Tick { get; set; }
    }

    /// <summary>
    /// Every field is a string, so values are stored and shown as given and are never parsed or
    /// validated here.
    /// </summary>
    public class MidNoteEvent : GalaSoft.MvvmLight.ObservableObject
    {
        /// <summary>
        /// Each field starts with a sample value, so a newly built event already shows filled-in
        /// text until its properties are set.
        /// </summary>
        private string _trackNumber = "1";
        private string _time = "00:00:02:46";
        private string _position = "3:02:096";
        private string _channel = "1";
        private string _noteType = "Note";
        private string _pitchNumber = "C1";

        public MidNoteEvent()
        {

        }

        public string TrackNumber
        {
            get { return _trackNumber; }
            set
            {
                // String == compares contents, so assigning an equal string built elsewhere raises
                // no notification.
                if (_trackNumber == value)
                {
                    return;
                }
                _trackNumber = value;
                RaisePropertyChanged("TrackNumber");
            }
        }

        public string Time
        {
            get { return _time; }
            set
            {
                if (_time == value)
                {
                    return;
                }
                _time = value;
                RaisePropertyChanged("Time");
            }
        }

        public string Position
        {
            get { return _position; }
            set
            {
                // Position, like Time, is free text; the setter compares whole strings, so a
                // differently formatted but equivalent value still counts as a change.
                if (_position == value)
                {
                    return;
                }
                _position = value;
                RaisePropertyChanged("Position");
            }
        }

        public string Channel
        {
            get { return _channel; }
            set
            {
                if (_channel == value)
                {
                    return;
                }
                _channel = value;
                RaisePropertyChanged("Channel");
            }
        }

        public string NoteType
        {
            get { return _noteType; }
            set
            {
                if (_noteType == value)
                {
                    return;
                }
                _noteType = value;
                RaisePropertyChanged("NoteType");
            }
        }

        public string PitchNumber
        {
            get { return _pitchNumber; }
            set
            {
                if (_pitchNumber == value)
                {
                    return;
                }
                _pitchNumber = value;
                RaisePropertyChanged("PitchNumber");
            }
        }
    }

    /// <summary>
    /// Unlike MidNoteEvent, every value here is numeric and starts at 0.
    /// </summary>
    public class MidiNote : GalaSoft.MvvmLight.ObservableObject
    {
        private int _trackNumber;
        /// <summary>
        /// Tick and Length are 64-bit, so tick counts beyond the int range can be stored.
        /// </summary>
        private long _tick;
        private long _length;
        /// <summary>
        /// PitchNumber is an int here but text in MidNoteEvent; nothing in these classes converts
        /// between the two.
        /// </summary>
        private int _pitchNumber;

        /// <summary>
        /// This constructor use to initialize the object.
        /// </summary>
        public MidiNote()
        {
        }

        /// <summary>
        /// This property modify track number.
        /// </summary>
        public int TrackNumber
        {
            get { return _trackNumber; }
            set
            {
                // Setting the current track number again raises nothing.
                if (_trackNumber == value)
                {
                    return;
                }
                _trackNumber = value;
                RaisePropertyChanged("TrackNumber");
            }
        }

        /// <summary>
        /// This property modify tick.
        /// </summary>
        public long Tick
        {
            get { return _tick; }
            set
            {
                if (_tick == value)
                {
                    return;
                }
                _tick = value;
                RaisePropertyChanged("Tick");
            }
        }

        /// <summary>
        /// This property modify length.
        /// </summary>
        public long Length
        {
            get { return _length; }
            set
            {
                // Length is stored as given; no check here keeps it non-negative or relates it to
                // Tick.
                if (_length == value)
                {
                    return;
                }
                _length = value;
                RaisePropertyChanged("Length");
            }
        }

        /// <summary>
        /// This property modify pitch number.
        /// </summary>
        public int PitchNumber
        {
            get { return _pitchNumber; }
            set
            {
                if (_pitchNumber == value)
                {
                    return;
                }
                _pitchNumber = value;
                RaisePropertyChanged("PitchNumber");
            }
        }
    }
}
