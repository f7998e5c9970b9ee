/*
 * Bindable percussion entry holding a number, a name, its collection of timbres and the timbre
 * currently applied. Unlike most setters in this code, these raise PropertyChanged on every
 * assignment, even when the value is unchanged.
 */
using System.Collections.ObjectModel;

namespace Q_Midi
{
    public class Percussion : GalaSoft.MvvmLight.ObservableObject
    {
        private int _number;
        private string _name = string.Empty;
        private ObservableCollection<Timbre> _timbres;
        private Timbre _applyTimbre;

        public Percussion()
        {
            // Timbres starts as an empty collection; ApplyTimbre stays null until set, and nothing
            // here requires it to be one of the Timbres.
            _timbres = new ObservableCollection<Timbre>();
        }

        public int Number
        {
            get { return _number; }
            set
            {
                _number = value;
                RaisePropertyChanged("Number");
            }
        }

        public string Name
        {
            get { return _name; }
            set 
            {
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        public ObservableCollection<Timbre> Timbres
        {
            get { return _timbres; }
            set 
            {
                _timbres = value;
                RaisePropertyChanged("Timbres");
            }
        }

        public Timbre ApplyTimbre
        {
            get { return _applyTimbre; }
            set 
            {
                _applyTimbre = value;
                RaisePropertyChanged("ApplyTimbre");
            }
        }
    }
}
