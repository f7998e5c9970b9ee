using System.Linq;

namespace Q_Midi
{
    /// <summary>
    /// This class use to describe the track message that load from the mid file.
    /// </summary>
    public class MidTrack : GalaSoft.MvvmLight.ObservableObject
    {
        private int _number = 1;

        private string _name = string.Empty;

        private int _key;

        private int _volume = -1;

        private bool _mute;

        private bool _solo;

        private int _patchNumber = -1;

        /// <summary>
        /// This constructor use to initialize the object.
        /// </summary>
        public MidTrack()
        {
        }

        /// <summary>
        /// This property modify the track number.
        /// </summary>
        public int Number
        {
            get { return _number; }
            set
            {
                if(_number == value)
                {
                    _number = value;
                }
                _number = value;
                RaisePropertyChanged("Number");
            }
        }

        /// <summary>
        /// This property modify the track name.
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name == value)
                {
                    return;
                }
                _name = value;
                RaisePropertyChanged("Name");
            }
        }

        /// <summary>
        /// This property modify key.
        /// </summary>
        public int Key
        {
            get { return _key; }
            set
            {
                if (_key == value)
                {
                    return;
                }
                _key = value;
                RaisePropertyChanged("Key");
            }
        }

        /// <summary>
        /// This property modify volume.
        /// </summary>
        public int Volume
        {
            get { return _volume; }
            set
            {
                if (_volume == value)
                {
                    return;
                }
                _volume = value;
                RaisePropertyChanged("Volume");
            }
        }

        /// <summary>
        /// This property modify mute.
        /// </summary>
        public bool Mute
        {
            get { return _mute; }
            set
            {
                if (_mute == value)
                {
                    return;
                }
                _mute = value;
                RaisePropertyChanged("Mute");
            }
        }

        /// <summary>
        /// This property modify solo.
        /// </summary>
        public bool Solo
        {
            get { return _solo; }
            set
            {
                if (_solo == value)
                {
                    return;
                }
                _solo = value;
                RaisePropertyChanged("Solo");
            }
        }

        /// <summary>
        /// This property modify patch number.
        /// </summary>
        public int PatchNumber
        {
            get { return _patchNumber; }
            set
            {
                if (_patchNumber == value)
                {
                    return;
                }
                _patchNumber = value;
                RaisePropertyChanged("PatchNumber");
            }
        }
    }
}
