/*
 * Holds a numbered, named instrument and its collection of pitch sections. Each set of Number,
 * Name or PitchSections raises a property-changed notification, even when the value is unchanged.
 * Adding or removing items in PitchSections is reported by the ObservableCollection itself, not by
 * this class.
 */
using GalaSoft.MvvmLight;

using System.Collections.ObjectModel;

namespace Q_Midi
{
    public class Instrument : ObservableObject
    {
        int _number;

        ObservableCollection<PitchSection> _pitchSections;

        string _name = string.Empty;

        /// <summary>
        /// Starts with an empty collection so PitchSections is non-null until a caller assigns a
        /// different one; the setter does not reject null.
        /// </summary>
        public Instrument()
        {
            _pitchSections = new ObservableCollection<PitchSection>();
        }

        public int Number
        {
            set
            {
                _number = value;
                RaisePropertyChanged("Number");
            }
            get
            {
                return _number;
            }
        }

        /// <summary>
        /// This property is instrument name.
        /// </summary>
        public string Name
        {
            set
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// This property is pitch section collection.
        /// </summary>
        public ObservableCollection<PitchSection> PitchSections
        {
            set
            {
                _pitchSections = value;
                RaisePropertyChanged("PitchSections");
            }
            get
            {
                return _pitchSections;
            }
        }
    }
}
