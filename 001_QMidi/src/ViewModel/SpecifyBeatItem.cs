/*
 * Holds one observable beat-list row: a beat number, a tick and a location string, plus selection
 * and focus flags, each raising a change notification only when its value actually changes. The
 * constructor is the only place that ties the three together, building the location as beat,
 * colon, tick; after that, Beat, Tick and Location are each stored and notified on their own.
 */
using GalaSoft.MvvmLight;

namespace Q_Midi.ViewModel
{
    /// <summary>
    /// One row of the custom insert-marker dialog's beat list: a location typed as "beat:tick",
    /// and the beat and tick read back from it.
    /// </summary>
    public class SpecifyBeatItem : ObservableObject
    {
        private int _beat = 1;

        private long _tick;

        private string _location = string.Empty;

        private bool _isSelected;

        private bool _isFocused;

        /// <summary>
        /// For beat 2 and tick 240 the location becomes "2:240". The constructor writes the fields
        /// directly, so no change notification is raised for the initial values.
        /// </summary>
        public SpecifyBeatItem(int beat, long tick)
        {
            _beat = beat;
            _tick = tick;
            _location = beat.ToString() + ":" + tick.ToString();
        }

        public int Beat
        {
            get
            {
                return _beat;
            }
            set
            {
                // The equality check stops a binding that writes back the same value from raising
                // a notification again; every setter in this class follows this pattern.
                if (_beat == value)
                {
                    return;
                }

                _beat = value;
                RaisePropertyChanged(nameof(Beat));
            }
        }

        public long Tick
        {
            get
            {
                return _tick;
            }
            set
            {
                if (_tick == value)
                {
                    return;
                }

                _tick = value;
                RaisePropertyChanged(nameof(Tick));
            }
        }

        /// <summary>
        /// Location as the user types it, e.g. "2:240".
        /// </summary>
        public string Location
        {
            get
            {
                return _location;
            }
            set
            {
                // Strings compare by value here, so retyping identical text such as "2:240" raises
                // nothing.
                if (_location == value)
                {
                    return;
                }

                _location = value;
                RaisePropertyChanged(nameof(Location));
            }
        }

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        public bool IsFocused
        {
            get
            {
                return _isFocused;
            }
            set
            {
                if (_isFocused == value)
                {
                    return;
                }

                _isFocused = value;
                RaisePropertyChanged(nameof(IsFocused));
            }
        }
    }
}
