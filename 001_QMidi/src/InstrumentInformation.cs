/*
 * Holds an instrument's number and an optional pitch range as a bindable object. Each setter skips
 * a value equal to the current one and otherwise raises PropertyChanged with the property's name.
 * The constructors assign through the properties, so passing 0 as the number raises nothing,
 * because 0 equals the field's default.
 */
using System;

namespace Q_Midi
{
    public class InstrumentInformation : GalaSoft.MvvmLight.ObservableObject
    {
        private int _number;
        private Range _pitchRange;

        public InstrumentInformation()
        {

        }

        public InstrumentInformation(int instrumentNumner)
        {
            Number = instrumentNumner;
        }

        public InstrumentInformation(int instrumentNumner, int minPitch, int maxPitch)
        {
            Number = instrumentNumner;
            // PitchRange stays null unless this constructor runs or the property is set later.
            PitchRange = new Range(minPitch, maxPitch);
        }

        public int Number
        {
            get { return _number; }
            set 
            {
                if (_number == value)
                {
                    return;
                }
                _number = value; 
                RaisePropertyChanged("Number");
            }
        }

        public Range PitchRange
        {
            get { return _pitchRange; }
            set 
            {
                if (_pitchRange == value)
                {
                    return;
                }
                _pitchRange = value; 
                RaisePropertyChanged("PitchRange");
            }
        }
    }
}
