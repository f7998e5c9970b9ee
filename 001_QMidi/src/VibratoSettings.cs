/*
 * Stores vibrato parameters as a bindable object: an enable flag, an integer frequency and depth,
 * and a double delay. Each setter raises PropertyChanged only when the assigned value differs from
 * the stored one.
 */
using System.Windows;

using GalaSoft.MvvmLight;

namespace Q_Midi
{
    public class VibratoSettings : ObservableObject
    {
        private bool _isEnabled;
        /// <summary>
        /// Defaults are disabled, frequency 6, depth 8 and delay 0. No setter clamps its input, so
        /// any int or double, including a negative one, is stored as given.
        /// </summary>
        private int _frequency = 6;
        private int _depth = 8;
        private double _delay;

        public bool IsEnabled
        {
            get
            {
                return _isEnabled;
            }
            set
            {
                if (_isEnabled == value)
                {
                    return;
                }
                _isEnabled = value;
                RaisePropertyChanged("IsEnabled");
            }
        }

        public int Frequency
        {
            get
            {
                return _frequency;
            }
            set
            {
                if (_frequency == value)
                {
                    return;
                }
                _frequency = value;
                RaisePropertyChanged("Frequency");
            }
        }

        public int Depth
        {
            get
            {
                return _depth;
            }
            set
            {
                if (_depth == value)
                {
                    return;
                }
                _depth = value;
                RaisePropertyChanged("Depth");
            }
        }

        public double Delay
        {
            get
            {
                return _delay;
            }
            set
            {
                // Uses exact double comparison, so assigning 0.1 + 0.2 after 0.3 counts as a
                // change and raises a notification.
                if (_delay == value)
                {
                    return;
                }
                _delay = value;
                RaisePropertyChanged("Delay");
            }
        }
    }
}
