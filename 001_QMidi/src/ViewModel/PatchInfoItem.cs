using GalaSoft.MvvmLight;


namespace Q_Midi.ViewModel
{
    /// <summary>
    /// This class contains properties that a View can data bind to.
    /// <para>
    /// Use the <strong>mvvminpc</strong> snippet to add bindable properties to this ViewModel.
    /// </para>
    /// <para>
    /// You can also use Blend to data bind with the tool's support.
    /// </para>
    /// <para>
    /// See http://www.galasoft.ch/mvvm
    /// </para>
    /// </summary>
    public class PatchInfoItem : ObservableObject
    {
        #region - Fields -
        string _patchText = string.Empty;
        string _minPitch = string.Empty;
        string _maxPitch = string.Empty;
        string _minPitchText = string.Empty;
        string _maxPitchText = string.Empty;  
        #endregion

        public PatchInfoItem()
        {}
        public string PatchText
        {
            get { return _patchText; }
            set
            {
                if (_patchText == value) return;
                _patchText = value;
                RaisePropertyChanged("PatchText");
            }
        }
        public string MinPitch
        {
            get { return _minPitch; }
            set
            {
                if (_minPitch == value) return;
                _minPitch = value;
                RaisePropertyChanged("MinPitch");
            }
        }
        public string MaxPitch
        {
            get { return _maxPitch; }
            set
            {
                if (_maxPitch == value) return;
                _maxPitch = value;
                RaisePropertyChanged("MaxPitch");
            }
        }
        public string MinPitchText
        {
            get { return _minPitchText; }
            set
            {
                if (_minPitchText == value) return;
                _minPitchText = value;
                RaisePropertyChanged("MinPitchText");
            }
        }
        public string MaxPitchText
        {
            get { return _maxPitchText; }
            set
            {
                if (_maxPitchText == value) return;
                _maxPitchText = value;
                RaisePropertyChanged("MaxPitchText");
            }
        }
    }
}
