/*
 * Bindable record pairing a maximum channel count with the measure, beat and tick where that count
 * occurs. Each setter returns early when the value is unchanged and otherwise stores it and raises
 * PropertyChanged with the property's name.
 */
namespace Q_Midi
{
    public class MaxChannelCountPosition : GalaSoft.MvvmLight.ObservableObject
    {
        private int _maxChannelCount;
        private int _measure;
        private int _beat;
        private int _tick;

        /// <summary>
        /// All four values start at 0 with this constructor.
        /// </summary>
        public MaxChannelCountPosition()
        {

        }

        /// <summary>
        /// Writes the fields directly and bypasses the setters, so construction raises no change
        /// notifications; the value passed as channel becomes MaxChannelCount.
        /// </summary>
        public MaxChannelCountPosition(int channel, int measure, int beat, int tick)
        {
            _maxChannelCount = channel;
            _measure = measure;
            _beat = beat;
            _tick = tick;
        }

        public int MaxChannelCount
        {
            get { return _maxChannelCount; }
            set
            {
                // The equality guard stops repeated assignments of the same count from notifying
                // bound views.
                if (_maxChannelCount == value)
                {
                    return;
                }
                _maxChannelCount = value;
                RaisePropertyChanged("MaxChannelCount");
            }
        }

        public int Measure
        {
            get { return _measure; }
            set
            {
                if (_measure == value)
                {
                    return;
                }
                _measure = value;
                RaisePropertyChanged("Measure");
            }
        }

        public int Beat
        {
            get { return _beat; }
            set
            {
                if (_beat == value)
                {
                    return;
                }
                _beat = value;
                RaisePropertyChanged("Beat");
            }
        }

        public int Tick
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
    }
}
